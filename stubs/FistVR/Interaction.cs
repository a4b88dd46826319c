// Stand-in for the game's interaction layer: FVRInteractiveObject (the hold loop a hand drives),
// FVRViveHand with its input fields and haptics, FVRPhysicalObject, quickbelt slots and the game's
// global managers (GM, SM, AM). Plain: fields, and the least behaviour the project's code needs.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public class FVRInteractiveObject : MonoBehaviour
    {
        private static readonly List<FVRInteractiveObject> s_all = new List<FVRInteractiveObject>();

        static FVRInteractiveObject()
        {
            Engine.Resetting += () => s_all.Clear();
            // The game's own loop: FVRFixedUpdate and FVRUpdate for every active one, every frame.
            Engine.FixedUpdateHook += () => ForEachActive(o => o.FVRFixedUpdate());
            Engine.UpdateHook += () => ForEachActive(o => o.FVRUpdate());
        }

        private static void ForEachActive(Action<FVRInteractiveObject> call)
        {
            foreach (FVRInteractiveObject o in s_all.ToArray())
            {
                if (o != null && o.enabled && o.gameObject.activeInHierarchy) call(o);
            }
        }

        public FVRViveHand m_hand;
        public bool EndInteractionIfDistant = true;
        private Collider[] m_colliders;

        public bool IsHeld { get { return m_hand != null; } }

        public virtual void Awake()
        {
            s_all.Add(this);
            m_colliders = GetComponentsInChildren<Collider>(true);
        }

        public virtual void Start()
        {
        }

        public virtual void OnDestroy()
        {
            s_all.Remove(this);
        }

        public virtual bool IsInteractable() { return true; }

        public virtual void BeginInteraction(FVRViveHand hand)
        {
            if (m_hand != null && m_hand != hand) m_hand.CurrentInteractable = null;
            m_hand = hand;
            hand.CurrentInteractable = this;
        }

        public virtual void UpdateInteraction(FVRViveHand hand)
        {
        }

        public virtual void EndInteraction(FVRViveHand hand)
        {
            if (m_hand != null && m_hand.CurrentInteractable == this) m_hand.CurrentInteractable = null;
            m_hand = null;
        }

        public virtual void ForceBreakInteraction()
        {
            if (m_hand != null) EndInteraction(m_hand);
        }

        public virtual void Poke(FVRViveHand hand)
        {
        }

        public virtual void SimpleInteraction(FVRViveHand hand)
        {
        }

        public virtual void TestHandDistance()
        {
        }

        public virtual void FVRUpdate()
        {
        }

        public virtual void FVRFixedUpdate()
        {
        }

        /// <summary>The point of the segment a..b nearest to <paramref name="point"/>.</summary>
        public Vector3 GetClosestValidPoint(Vector3 a, Vector3 b, Vector3 point)
        {
            Vector3 ab = b - a;
            float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(point - a, ab) / ab.sqrMagnitude) : 0f;
            return a + ab * t;
        }

        public void SetAllCollidersToLayer(bool triggersToo, string layerName)
        {
            int layer = LayerMask.NameToLayer(layerName);
            foreach (Collider c in GetComponentsInChildren<Collider>(true))
            {
                if (triggersToo || !c.isTrigger) c.gameObject.layer = layer;
            }
        }
    }

    public class FVRViveHand : MonoBehaviour
    {
        public class HandInput
        {
            public Vector3 Pos;
            public Vector3 VelLinearWorld;
            public Vector3 Up = Vector3.up;
            public Vector3 FilteredRight = Vector3.right;
            public Vector3 PalmPos;
            public float TriggerFloat;
            public bool TriggerDown;
            public bool TriggerPressed;
            public bool TouchpadDown;
            public bool TouchpadPressed;
            public Vector2 TouchpadAxes;
            public bool AXButtonDown;
            public bool AXButtonPressed;
            public bool BYButtonDown;
            public bool BYButtonPressed;
            public bool Secondary2AxisNorthDown;
            public bool Secondary2AxisCenterDown;
        }

        public class HapticBuzzProfile
        {
        }

        public class HapticBuzzer
        {
            public HapticBuzzProfile Buzz_BeginInteraction = new HapticBuzzProfile();
            public HapticBuzzProfile Buzz_OnHoverInteractive = new HapticBuzzProfile();
        }

        /// <summary>
        /// Nothing here fills Input from a controller, so its fields hold whatever code writes to
        /// them; the game's hand reads them from the VR controller each frame.
        /// </summary>
        public HandInput Input = new HandInput();
        public HapticBuzzer Buzzer = new HapticBuzzer();
        public bool IsInStreamlinedMode;
        public Transform WholeRig;
        public Transform PalmTransform;
        public FVRInteractiveObject CurrentInteractable;

        /// <summary>Every buzz played, in order.</summary>
        public readonly List<HapticBuzzProfile> Buzzes = new List<HapticBuzzProfile>();

        /// <summary>
        /// Only records the profile; the game's hand vibrates the controller.
        /// </summary>
        public void Buzz(HapticBuzzProfile profile) { Buzzes.Add(profile); }

        public void ForceSetInteractable(FVRInteractiveObject interactable) { CurrentInteractable = interactable; }

        /// <summary>The hand drives the hold loop of what it holds, once a frame.</summary>
        private void Update()
        {
            FVRInteractiveObject held = CurrentInteractable;
            if (held != null && held.m_hand == this) held.UpdateInteraction(this);
        }
    }

    public class FVRQuickBeltSlot : MonoBehaviour
    {
    }

    public class FVRAlternateGrip : FVRInteractiveObject
    {
    }

    public class FVRPhysicalObject : FVRInteractiveObject
    {
        public enum InterpStyle
        {
            Translate,
            Rotation
        }

        public enum Axis
        {
            X,
            Y,
            Z
        }

        /// <summary>Melee settings; HandPoint and the owner link belong to the object itself.</summary>
        [Serializable]
        public class MeleeParams
        {
            public Transform HandPoint;
            public bool IsMeleeWeapon;
            public float DamageMultiplier = 1f;
            public List<Transform> StabPoints = new List<Transform>();
            public FVRPhysicalObject Owner;
        }

        public Rigidbody RootRigidbody;
        public FVRQuickBeltSlot QuickbeltSlot;
        public FVRObject ObjectWrapper;
        public MeleeParams MP = new MeleeParams();
        public FVRAlternateGrip AltGrip;
        public bool IsAltHeld;
        public Transform PoseOverride;

        private bool m_storedIsKinematic;

        public override void Awake()
        {
            base.Awake();
            if (RootRigidbody == null) RootRigidbody = GetComponent<Rigidbody>();
            MP.Owner = this;
        }

        public void StoreAndDestroyRigidbody()
        {
            if (RootRigidbody == null) return;
            m_storedIsKinematic = RootRigidbody.isKinematic;
            Destroy(RootRigidbody);
        }

        public void RecoverRigidbody()
        {
            if (RootRigidbody != null) return;
            RootRigidbody = gameObject.AddComponent<Rigidbody>();
            RootRigidbody.isKinematic = m_storedIsKinematic;
        }

        public virtual void SetQuickBeltSlot(FVRQuickBeltSlot slot) { QuickbeltSlot = slot; }

        public void ClearQuickbeltState() { QuickbeltSlot = null; }

        /// <summary>A new object from the ObjectWrapper's prefab, at this object's pose.</summary>
        public virtual GameObject DuplicateFromSpawnLock(FVRViveHand hand)
        {
            return Instantiate(ObjectWrapper.GetGameObject(), transform.position, transform.rotation);
        }
    }

    public class FVRObject : ScriptableObject
    {
        public GameObject Prefab;
        public FireArmRoundType RoundType;

        public GameObject GetGameObject() { return Prefab; }
    }

    public class AudioEvent
    {
    }

    public enum FVRPooledAudioType
    {
        Generic,
        GenericClose,
        UIChirp,
        AttachableFirearmPhysical
    }

    public class FVRSceneSettings
    {
        public event Action<FVRFireArm> ShotFiredEvent;

        public void OnShotFired(FVRFireArm firearm)
        {
            if (ShotFiredEvent != null) ShotFiredEvent(firearm);
        }
    }

    public class FVRMovementManager
    {
        public FVRViveHand[] Hands;
    }

    public class FVRPlayerBody
    {
        public Transform LeftHand;
        public Transform RightHand;
    }

    public static class GM
    {
        static GM() { Engine.Resetting += ResetState; }

        public static FVRSceneSettings CurrentSceneSettings = new FVRSceneSettings();
        public static FVRMovementManager CurrentMovementManager;
        public static FVRPlayerBody CurrentPlayerBody;

        private static void ResetState()
        {
            CurrentSceneSettings = new FVRSceneSettings();
            CurrentMovementManager = null;
            CurrentPlayerBody = null;
        }
    }

    public class SM
    {
        static SM() { Engine.Resetting += () => { Played.Clear(); Instance = new SM(); }; }

        public static SM Instance = new SM();
        /// <summary>Every core sound played, in order.</summary>
        public static readonly List<AudioEvent> Played = new List<AudioEvent>();

        public AudioEvent AudioEvent_AttachmentClick_Minor = new AudioEvent();

        public static void PlayCoreSound(FVRPooledAudioType type, AudioEvent audioEvent, Vector3 position)
        {
            // Only records the event and ignores type and position; the game plays it through its
            // pooled audio at that position.
            Played.Add(audioEvent);
        }
    }

    /// <summary>Round look-ups: one mesh, material and prefab per round type and class.</summary>
    public static class AM
    {
        private static readonly Dictionary<string, UnityEngine.Object> s_lookups = new Dictionary<string, UnityEngine.Object>();

        static AM() { Engine.Resetting += () => s_lookups.Clear(); }

        private static T LookUp<T>(string kind, FireArmRoundType type, FireArmRoundClass roundClass) where T : UnityEngine.Object, new()
        {
            string key = kind + ":" + type + ":" + roundClass;
            UnityEngine.Object found;
            if (!s_lookups.TryGetValue(key, out found))
            {
                // Makes an empty, named object the first time a key is asked for and returns that
                // same one afterwards; the game returns its loaded round assets.
                found = new T { name = key };
                s_lookups[key] = found;
            }
            return (T)found;
        }

        public static Mesh GetRoundMesh(FireArmRoundType type, FireArmRoundClass roundClass) { return LookUp<Mesh>("mesh", type, roundClass); }
        public static Material GetRoundMaterial(FireArmRoundType type, FireArmRoundClass roundClass) { return LookUp<Material>("material", type, roundClass); }
        public static FVRObject GetRoundSelfPrefab(FireArmRoundType type, FireArmRoundClass roundClass) { return LookUp<FVRObject>("prefab", type, roundClass); }
    }
}
