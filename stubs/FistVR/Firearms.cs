// Stand-in for the game's firearms: FVRFireArm and its kinds with the fields the project's code
// uses, the shot a held firearm fires from its trigger, magazines (Load and EjectMag), chambers, the
// belt display data, reload triggers, audio sets and the game's enums. Plain: fields, and the least
// behaviour that lets the project's code compute its results.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public enum FireArmMagazineType
    {
        None,
        TypeA,
        TypeB,
        TypeC
    }

    public enum FireArmClipType
    {
        None,
        ClipA,
        ClipB
    }

    public enum FireArmRoundType
    {
        None,
        RoundA,
        RoundB
    }

    public enum FireArmRoundClass
    {
        FMJ,
        AP
    }

    public enum FirearmAudioEventType
    {
        TopCoverUp,
        TopCoverDown,
        HandleDown
    }

    public enum FVRTailSoundClass
    {
        Default
    }

    public class FVRFirearmAudioSet : ScriptableObject
    {
        public AudioEvent BoltRelease;
        public AudioEvent BoltSlideBack;
        public AudioEvent BoltSlideForward;
        public AudioEvent BoltSlideBackHeld;
        public AudioEvent BoltSlideBackLocked;
        public AudioEvent BreachOpen;
        public AudioEvent BreachClose;
        public AudioEvent CatchOnSear;
        public AudioEvent ChamberManual;
        public AudioEvent FireSelector;
        public AudioEvent HammerHit;
        public AudioEvent HandleBack;
        public AudioEvent HandleBackEmpty;
        public AudioEvent HandleForward;
        public AudioEvent HandleForwardEmpty;
        public AudioEvent HandleUp;
        public AudioEvent HandleDown;
        public AudioEvent HandleGrab;
        public AudioEvent Prefire;
        public AudioEvent Safety;
        public AudioEvent TriggerReset;
        public AudioEvent TopCoverRelease;
        public AudioEvent TopCoverUp;
        public AudioEvent TopCoverDown;
        public AudioEvent StockOpen;
        public AudioEvent StockClosed;
        public AudioEvent BipodOpen;
        public AudioEvent BipodClosed;
        public AudioEvent BeltGrab;
        public AudioEvent BeltRelease;
        public AudioEvent BeltSeat;
        public AudioEvent BeltSettle;
        public AudioEvent MagazineIn;
        public AudioEvent MagazineOut;
    }

    public class FVRFireArmRecoilProfile : ScriptableObject
    {
        public float VerticalRotPerShot;
        public float HorizontalRotPerShot;
        public float ZLinearPerShot;
    }

    [Serializable]
    public class SecondaryMagazineSlot
    {
        public Transform MagazineMountPos;
        public Transform MagazineEjectPos;
        public FVRFireArmMagazine Magazine;
    }

    public class FVRFireArm : FVRPhysicalObject
    {
        public bool UsesMagazines;
        public FireArmMagazineType MagazineType;
        public Transform MagazineMountPos;
        public Transform MagazineEjectPos;
        public FVRFireArmMagazine Magazine;
        public FVRFireArmMagazine LastEjectedMag;
        public float EjectDelay;
        public SecondaryMagazineSlot[] SecondaryMagazineSlots = new SecondaryMagazineSlot[0];

        public bool UsesClips;
        public FireArmClipType ClipType;
        public Transform ClipMountPos;
        public Transform ClipEjectPos;
        public GameObject ClipTrigger;
        public FVRFireArmClip Clip;

        public bool UsesTopCover;
        public bool IsTopCoverUp;
        public FireArmRoundType RoundType;

        public bool UsesBelts;
        public bool HasBelt;
        public bool ConnectedToBox;
        public FVRFirearmBeltDisplayData BeltDD;
        public Transform BeltBoxMountPos;
        public Transform BeltBoxEjectPos;
        public bool RequiresBoltBackToSeatBelt;

        public FVRFirearmAudioSet AudioClipSet;
        public FVRFireArmRecoilProfile RecoilProfile;
        public Transform MuzzlePos;
        public Transform StockPos;
        public bool HasActiveShoulderStock;
        public AttachableMeleeWeapon AttachedMeleeWeapon;
        public AttachableFirearm IntegratedAttachableFirearm;

        /// <summary>Audio events played through PlayAudioEvent, in order.</summary>
        public readonly List<FirearmAudioEventType> PlayedAudioEvents = new List<FirearmAudioEventType>();

        private const float TriggerThreshold = 0.7f;
        protected float m_triggerFloat;
        private bool m_triggerPulled;

        public void PlayAudioEvent(FirearmAudioEventType eventType)
        {
            // Only records the event; the game's firearm plays the matching sound from its
            // AudioClipSet here.
            PlayedAudioEvents.Add(eventType);
        }

        public void RegisterAttachedMeleeWeapon(AttachableMeleeWeapon weapon) { AttachedMeleeWeapon = weapon; }

        public void SetIntegratedAttachableFirearm(AttachableFirearm firearm) { IntegratedAttachableFirearm = firearm; }

        public void SetAnimatedComponent(Transform t, Vector3 value, InterpStyle interp)
        {
            if (interp == InterpStyle.Translate) t.localPosition = value;
            else t.localEulerAngles = value;
        }

        public virtual List<FVRFireArmChamber> GetChambers()
        {
            return new List<FVRFireArmChamber>(GetComponentsInChildren<FVRFireArmChamber>(true));
        }

        /// <summary>Frees the seated magazine at the matching eject point.</summary>
        public void EjectMag(bool physicalRelease = false)
        {
            if (Magazine == null) return;
            FVRFireArmMagazine mag = Magazine;
            Magazine = null;
            Transform ejectPos = mag.IsBeltBox ? BeltBoxEjectPos : MagazineEjectPos;
            mag.FireArm = null;
            mag.State = FVRFireArmMagazine.MagazineState.Free;
            mag.transform.SetParent(null);
            if (ejectPos != null)
            {
                mag.transform.position = ejectPos.position;
                mag.transform.rotation = ejectPos.rotation;
            }
            LastEjectedMag = mag;
            EjectDelay = 0.4f;
        }

        public void EjectClip()
        {
            if (Clip == null) return;
            Clip.FireArm = null;
            Clip.transform.SetParent(null);
            if (ClipEjectPos != null) Clip.transform.position = ClipEjectPos.position;
            Clip = null;
        }

        public override void FVRUpdate()
        {
            base.FVRUpdate();
            if (EjectDelay > 0f) EjectDelay -= Time.deltaTime;
        }

        /// <summary>The held firearm reads its hand's trigger each frame.</summary>
        public override void UpdateInteraction(FVRViveHand hand)
        {
            base.UpdateInteraction(hand);
            m_triggerFloat = hand.Input.TriggerFloat;
            UpdateInputAndAnimate(hand);
        }

        /// <summary>Fires once each time m_triggerFloat passes the trigger threshold.</summary>
        protected virtual void UpdateInputAndAnimate(FVRViveHand hand)
        {
            // Any pull past 0.7 fires, with no check of chambers, rounds, safety or bolt; a
            // firearm in the game fires only when a round is chambered and its action allows it.
            if (m_triggerFloat >= TriggerThreshold)
            {
                if (!m_triggerPulled)
                {
                    m_triggerPulled = true;
                    Fire();
                }
            }
            else
            {
                m_triggerPulled = false;
            }
        }

        /// <summary>A shot: the mounted muzzle devices hear it, then the scene's shot event.</summary>
        private void Fire()
        {
            foreach (MuzzleDevice device in GetComponentsInChildren<MuzzleDevice>())
            {
                if (device.curMount != null) device.OnShot(this, FVRTailSoundClass.Default);
            }
            GM.CurrentSceneSettings.OnShotFired(this);
        }
    }

    public class ClosedBoltWeapon : FVRFireArm
    {
        public bool HasMagReleaseButton = true;
        public bool UsesDelinker;
        public ParticleSystem DelinkerSystem;
    }

    public class OpenBoltReceiver : FVRFireArm
    {
        public bool HasMagReleaseButton = true;
        public bool UsesDelinker;
        public ParticleSystem DelinkerSystem;
        public OpenBoltReceiverBolt Bolt;
    }

    public class Handgun : FVRFireArm
    {
        public bool HasMagReleaseButton = true;
    }

    public class BoltActionRifle : FVRFireArm
    {
        public bool HasMagEjectionButton = true;
    }

    public class LeverActionFirearm : FVRFireArm
    {
        public enum ZPos
        {
            Forward,
            Middle,
            Rear
        }

        public bool CanSpin = true;
        public bool m_isSpinning;
        public float xSpinRot;
        public float xSpinVel;
        public Transform PoseSpinHolder;
        public ZPos m_curLeverPos = ZPos.Forward;
    }

    public class OpenBoltReceiverBolt : FVRInteractiveObject
    {
        public enum BoltPos
        {
            Forward,
            ForwardToMid,
            Locked,
            LockedToRear,
            Rear
        }

        public BoltPos CurPos = BoltPos.Forward;
    }

    public class OpenBoltChargingHandle : FVRInteractiveObject
    {
        public enum BoltHandlePos
        {
            Forward,
            Middle,
            Rear
        }

        public float ForwardSpeed = 1f;
        public BoltHandlePos CurPos = BoltHandlePos.Forward;
    }

    public class FVRFireArmChamber : MonoBehaviour
    {
        public FireArmRoundType RoundType;
        public bool IsFull;

        public void Unload() { IsFull = false; }
    }

    public class FVRLoadedRound
    {
        public FireArmRoundClass LR_Class;
        public Mesh LR_Mesh;
        public Material LR_Material;
        public FVRObject LR_ObjectWrapper;
    }

    [Serializable]
    public class FVRFireArmMagazineLoadingPattern
    {
        public FireArmRoundClass[] Classes;
    }

    public class FVRFireArmMagazine : FVRPhysicalObject
    {
        public enum MagazineState
        {
            Free,
            Locked
        }

        public FVRFireArm FireArm;
        public MagazineState State = MagazineState.Free;
        public FireArmMagazineType MagazineType;
        public FireArmRoundType RoundType;
        public bool IsIntegrated;
        public bool IsBeltBox;
        public bool CanBeTornOut = true;
        public bool HidesAllDisplayBulletsWhenGrabbed;
        public bool UsesVizInterp = true;
        public int m_numRounds;
        public int m_capacity;
        public FVRLoadedRound[] LoadedRounds;
        public GameObject[] DisplayBullets;
        public MeshFilter[] DisplayMeshFilters;
        public Renderer[] DisplayRenderers;
        public FVRFireArmMagazineLoadingPattern DefaultLoadingPattern;
        public FVRFirearmBeltGrabTrigger BeltGrabTrigger;
        public FVRFirearmAudioSet Profile;
        public FVRFireArmMagazine MagParent;
        public FVRFireArmMagazine MagChild;
        private bool m_canPalm = true;

        /// <summary>Seats the magazine in the gun at its mount point; a hand holding it lets go.</summary>
        public void Load(FVRFireArm gun)
        {
            if (IsHeld) ForceBreakInteraction();
            FireArm = gun;
            State = MagazineState.Locked;
            gun.Magazine = this;
            Transform mount = IsBeltBox ? gun.BeltBoxMountPos : gun.MagazineMountPos;
            if (mount == null) mount = gun.MagazineMountPos != null ? gun.MagazineMountPos : gun.transform;
            transform.SetParent(gun.transform);
            transform.position = mount.position;
            transform.rotation = mount.rotation;
        }

        public void SetMagChild(FVRFireArmMagazine child) { MagChild = child; }
        public void SetMagParent(FVRFireArmMagazine parent) { MagParent = parent; }

        /// <summary>Shows one display bullet per round.</summary>
        public void UpdateBulletDisplay()
        {
            if (DisplayBullets == null) return;
            for (int i = 0; i < DisplayBullets.Length; i++)
            {
                if (DisplayBullets[i] != null) DisplayBullets[i].SetActive(i < m_numRounds);
            }
        }
    }

    public class FVRFireArmClip : FVRPhysicalObject
    {
        public FVRFireArm FireArm;
    }

    public class FVRFireArmReloadTriggerWell : MonoBehaviour
    {
        public FVRFireArm FireArm;
        public bool IsBeltBox;
        public bool UsesTypeOverride;
        public FireArmMagazineType TypeOverride;
    }

    public class FVRFireArmReloadTriggerMag : MonoBehaviour
    {
    }

    public class FVRFireArmMagazineReloadTrigger : MonoBehaviour
    {
        public FVRFireArmMagazine Magazine;
    }

    public class FVRFireArmClipTriggerWell : MonoBehaviour
    {
        public FVRFireArm FireArm;
    }

    public class FVRFireArmTopCover : MonoBehaviour
    {
        public FVRFireArm FireArm;
    }

    public class FVRFireArmTopCoverAdvanced : FVRInteractiveObject
    {
        public FVRFireArm FireArm;
        public Transform BaseVector;
        public Vector2 MinMaxAngle = new Vector2(0f, 90f);
        public Vector2 SnappingThresholds = new Vector2(10f, 80f);
    }

    public class FVRFireArmBeltRemovalTrigger : MonoBehaviour
    {
        public FVRFireArm FireArm;
    }

    public class FVRFirearmBeltGrabTrigger : FVRInteractiveObject
    {
    }

    public class FVRFirearmBeltDisplayData : MonoBehaviour
    {
        [Serializable]
        public class ChainPath
        {
            public List<Vector3> localPosList = new List<Vector3>();
            public List<Quaternion> localRotList = new List<Quaternion>();
        }

        public FVRFireArm Firearm;
        public List<FVRLoadedRound> BeltRounds = new List<FVRLoadedRound>();
        public List<Transform> ProxyRounds = new List<Transform>();
        public int BeltCapacity;
        public float DistanceBetweenRounds = 0.03f;
        public Transform GrabPoint_Box;
        public Transform GrabPoint_Gun;
        public Transform HiddenInBoxSpot;
        public ChainPath Chain_In = new ChainPath();
        public ChainPath Chain_Out = new ChainPath();
        public ChainPath ChainInterpolatedInOut = new ChainPath();
        public ChainPath ChainInterpolated01 = new ChainPath();
        private List<Renderer> m_proxyRends = new List<Renderer>();
        private List<MeshFilter> m_proxyMeshes = new List<MeshFilter>();

        /// <summary>Leaves <paramref name="count"/> rounds on the belt, moving rounds between the magazine and the belt.</summary>
        public void PullPushBelt(FVRFireArmMagazine mag, int count)
        {
            while (BeltRounds.Count < count && mag.m_numRounds > 0)
            {
                mag.m_numRounds--;
                FVRLoadedRound round = mag.LoadedRounds != null && mag.m_numRounds < mag.LoadedRounds.Length ? mag.LoadedRounds[mag.m_numRounds] : null;
                BeltRounds.Add(round ?? new FVRLoadedRound());
            }
            while (BeltRounds.Count > count)
            {
                BeltRounds.RemoveAt(BeltRounds.Count - 1);
                mag.m_numRounds++;
            }
        }

        public void RemoveRound(bool playSound)
        {
            if (BeltRounds.Count > 0) BeltRounds.RemoveAt(0);
        }

        /// <summary>Shows the first <paramref name="count"/> proxy rounds.</summary>
        public void UpdateProxyRounds(int count)
        {
            for (int i = 0; i < m_proxyRends.Count; i++)
            {
                if (m_proxyRends[i] != null) m_proxyRends[i].enabled = i < count;
            }
        }

        /// <summary>Lets go of a belt held by the hand; the stand-in holds no grabbed belt.</summary>
        public void ForceRelease()
        {
        }
    }
}
