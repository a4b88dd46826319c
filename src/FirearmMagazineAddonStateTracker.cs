/*
 * Snapshots a firearm's vanilla feed setup into public fields on a component: magazine and clip
 * type and mount/eject points, top cover, round type, belt settings, magazine audio, any
 * integrated magazine, and release-button or delinker settings for four receiver types.
 * CacheReceiverOriginalStates copies whatever the firearm holds at the moment it is called. A
 * later call overwrites the earlier snapshot.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using FistVR;
using BepInEx;

public class FirearmMagazineAddonStateTracker : MonoBehaviour
{
    /// <summary>
    /// This is a tracker classed to be added to receiver and other firearms
    /// affected by the Magazine Addon mod.
    /// </summary>
    public int ActiveAddonCount = 0;

    // Vanilla mag/clip state caches
    public bool OriginalUsesMagazines;
    public FireArmMagazineType OriginalMagazineType;
    public Transform OriginalMagazineMountPos;
    public Transform OriginalMagazineEjectPos;

    public bool OriginalUsesClips;
    public FireArmClipType OriginalClipType;
    public Transform OriginalClipMountPos;
    public Transform OriginalClipEjectPos;
    public GameObject OriginalClipTrigger;

    // Other custom variables
    public bool OriginalUsesTopCover;
    public bool OriginalIsTopCoverUp;
    public FireArmRoundType OriginalRoundType;

    // Belt Variables
    public bool OriginalUsesBelts;
    public FVRFirearmBeltDisplayData OriginalBeltDD;
    public Transform OriginalMagazineMountPosFallback;
    public Transform OriginalMagazineEjectPosFallback;

    public Transform OriginalBeltBoxMountPos;
    public Transform OriginalBeltBoxEjectPos;
    public bool OriginalRequiresBoltBack;

    /// <summary>
    /// These three fields are only written for the receiver types matched at the end of the cache
    /// method. For any other firearm they keep their previous values, which are false and null
    /// before the first call.
    /// </summary>
    public bool OrigUsesDelinker;
    public ParticleSystem OrigDelinkerSystem;
    public bool OrigMagReleaseState;

    // Global event and housing sounds
    public AudioEvent OriginalMagazineInAudio;
    public AudioEvent OriginalMagazineOutAudio;

    // References to receiver's original built-in magazine
    public FVRFireArmMagazine OriginalReceiverMagazine;

    // Reference to disabled trigger components for custom purposes
    public List<GameObject> DisabledReceiverGrabTriggers = new List<GameObject>();

    /// <summary>
    /// Bools and enums are captured by value. Transforms, GameObjects, the particle system and the
    /// belt display data are captured by reference, so later changes made to those objects are
    /// still visible through these fields. Only changes that reassign the firearm's own fields are
    /// not.
    /// </summary>
    public void CacheReceiverOriginalStates(FVRFireArm firearm)
        {
            this.OriginalUsesMagazines = firearm.UsesMagazines;
            this.OriginalMagazineType = firearm.MagazineType;
            this.OriginalMagazineMountPos = firearm.MagazineMountPos;
            this.OriginalMagazineEjectPos = firearm.MagazineEjectPos;
            this.OriginalUsesClips = firearm.UsesClips;
            this.OriginalClipType = firearm.ClipType;
            this.OriginalClipMountPos = firearm.ClipMountPos;
            this.OriginalClipEjectPos = firearm.ClipEjectPos;
            this.OriginalClipTrigger = firearm.ClipTrigger;
            this.OriginalUsesTopCover = firearm.UsesTopCover;
            this.OriginalIsTopCoverUp = firearm.IsTopCoverUp;
            this.OriginalRoundType = firearm.RoundType;
            this.OriginalUsesBelts = firearm.UsesBelts;
            this.OriginalBeltDD = firearm.BeltDD;
            this.OriginalBeltBoxMountPos = firearm.BeltBoxMountPos;
            this.OriginalBeltBoxEjectPos = firearm.BeltBoxEjectPos;
            this.OriginalRequiresBoltBack = firearm.RequiresBoltBackToSeatBelt;
            
            // With no clip set, both audio fields keep their previous values instead of being
            // cleared.
            if (firearm.AudioClipSet != null)
            {
                this.OriginalMagazineInAudio = firearm.AudioClipSet.MagazineIn;
                this.OriginalMagazineOutAudio = firearm.AudioClipSet.MagazineOut;
            }
            
            // Keeps a reference to the built-in magazine seated at cache time, or null if none was.
            this.OriginalReceiverMagazine = firearm.Magazine != null && firearm.Magazine.IsIntegrated ? firearm.Magazine : null;

            // The release button and delinker originals, for the receiver types that have them.
            if (firearm is ClosedBoltWeapon closedBolt)
            {
                // The type checks run in order and stop at the first match.
                this.OrigMagReleaseState = closedBolt.HasMagReleaseButton;
                this.OrigUsesDelinker = closedBolt.UsesDelinker;
                this.OrigDelinkerSystem = closedBolt.DelinkerSystem;
            }
            else if (firearm is OpenBoltReceiver openBolt)
            {
                this.OrigMagReleaseState = openBolt.HasMagReleaseButton;
                this.OrigUsesDelinker = openBolt.UsesDelinker;
                this.OrigDelinkerSystem = openBolt.DelinkerSystem;
            }
            else if (firearm is Handgun handgun)
            {
                // Handguns and bolt-action rifles only record the release setting, so their
                // delinker fields are left untouched.
                this.OrigMagReleaseState = handgun.HasMagReleaseButton;
            }
            else if (firearm is BoltActionRifle boltAction)
            {
                // The bolt-action eject button is stored in the same field as the other types'
                // release button.
                this.OrigMagReleaseState = boltAction.HasMagEjectionButton;
            }
        }
}
