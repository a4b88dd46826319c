using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using FistVR;
using BepInEx;

/// <summary>
/// Holds a firearm's feeding and loading settings as they were before any addon changed them, so
/// they can be put back later. ActiveAddonCount counts addons currently applied to the same
/// firearm.
/// </summary>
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
    /// Should run once, before any addon writes to the firearm; calling it after a change caches
    /// the changed values as the originals.
    /// </summary>
    public void CacheReceiverOriginalStates(FVRFireArm value)
        {
            this.OriginalUsesMagazines = value.UsesMagazines;
            this.OriginalMagazineType = value.MagazineType;
            this.OriginalMagazineMountPos = value.MagazineMountPos;
            this.OriginalMagazineEjectPos = value.MagazineEjectPos;
            this.OriginalUsesClips = value.UsesClips;
            this.OriginalClipType = value.ClipType;
            this.OriginalClipMountPos = value.ClipMountPos;
            this.OriginalClipEjectPos = value.ClipEjectPos;
            this.OriginalClipTrigger = value.ClipTrigger;
            this.OriginalUsesTopCover = value.UsesTopCover;
            this.OriginalIsTopCoverUp = value.IsTopCoverUp;
            this.OriginalRoundType = value.RoundType;
            this.OriginalUsesBelts = value.UsesBelts;
            this.OriginalBeltDD = value.BeltDD;
            this.OriginalBeltBoxMountPos = value.BeltBoxMountPos;
            this.OriginalBeltBoxEjectPos = value.BeltBoxEjectPos;
            this.OriginalRequiresBoltBack = value.RequiresBoltBackToSeatBelt;
            
            // Without an audio clip set the two audio fields keep their previous values, which are
            // null on a fresh tracker.
            if (value.AudioClipSet != null)
            {
                this.OriginalMagazineInAudio = value.AudioClipSet.MagazineIn;
                this.OriginalMagazineOutAudio = value.AudioClipSet.MagazineOut;
            }
            
            // Keeps a reference to the built-in magazine seated at cache time, or null if none was.
            this.OriginalReceiverMagazine = value.Magazine != null && value.Magazine.IsIntegrated ? value.Magazine : null;

            // The release button and delinker originals, for the receiver types that have them.
            if (value is ClosedBoltWeapon a)
            {
                this.OrigMagReleaseState = a.HasMagReleaseButton;
                this.OrigUsesDelinker = a.UsesDelinker;
                this.OrigDelinkerSystem = a.DelinkerSystem;
            }
            else if (value is OpenBoltReceiver b)
            {
                this.OrigMagReleaseState = b.HasMagReleaseButton;
                this.OrigUsesDelinker = b.UsesDelinker;
                this.OrigDelinkerSystem = b.DelinkerSystem;
            }
            else if (value is Handgun c)
            {
                this.OrigMagReleaseState = c.HasMagReleaseButton;
            }
            else if (value is BoltActionRifle d)
            {
                this.OrigMagReleaseState = d.HasMagEjectionButton;
            }
        }
}
