/*
 * Simulates a belt of display rounds hanging from a magazine as a chain of verlet nodes, and poses
 * each display bullet and its link along that chain. FixedUpdate counts down a reinsert cooldown
 * and, every fifth step, runs a proximity scan that loads the held magazine into a nearby belt-fed
 * firearm. It then advances the chain: pinned head, gravity, distance and plane constraints,
 * bending, collision, palm pushes and floor clamping. LateUpdate reacts to the loaded state
 * changing, lets the belt be torn out while the cover is open, tears everything down once no
 * rounds remain, and then calls PositionBullets. Awake records the magazine flags and
 * reload-trigger states that OnDisable and OnDestroy put back, and two context-menu methods build
 * or clear the bullet copies and resize the magazine's data arrays to match.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using FistVR;

/// <summary>
/// RequireComponent makes Unity add an FVRFireArmMagazine to this object, but Awake and both editor
/// methods still fall back to a parent's magazine when GetComponent returns none.
/// </summary>
[RequireComponent(typeof(FVRFireArmMagazine))]
public class BeltMagazinePhysics : MonoBehaviour
{
    /// <summary>
    /// HandleFeedTrayDetection also accepts a gun whose magazine type appears in this list, besides
    /// the magazine's own type; a null list adds nothing.
    /// </summary>
    public FireArmMagazineType[] CompatibleMagazineTypes;

    /// <summary>
    /// LateUpdate moves this container to the feed-tray anchor, with the gun's rotation, while the
    /// magazine is loaded, and resets it to local origin otherwise. The generator and
    /// ClearBeltRounds use this object's transform when it is unset.
    /// </summary>
    [Header("Visual Container")]
    [Tooltip("The actual child Transform inside the magazine prefab that represents the visual belt.")]
    public Transform VisualBeltContainer;

    /// <summary>
    /// GenerateBeltRounds copies this object; if it is already a child of the container it is
    /// reused as the first round instead of being copied.
    /// </summary>
    [Header("Belt Generator")]
    [Tooltip("Existing single bullet GameObject template containing the bullet model and child link.")]
    public GameObject BulletTemplate;

    /// <summary>
    /// Every use falls back to this component's own transform when no exit point is assigned, so
    /// the chain then starts at the magazine's pivot.
    /// </summary>
    [Header("Belt Chain")]
    [Tooltip("The point where the belt exits the magazine when not loaded.")]
    public Transform BeltExitPoint;
    /// <summary>
    /// Indexed by position on the tray, so entry 0 is the first snapped round. Where an entry
    /// exists it replaces FeedTrayRotationOffset for that round instead of adding to it.
    /// </summary>
    [Tooltip("Optional: per-bullet Euler rotation offsets for each bullet pinned to the feed tray.")]
    public Vector3[] FeedTrayPerBulletRotationOffsets;

    /// <summary>
    /// Shared by the feed-tray overlap, the downward floor ray and every per-node overlap; Awake
    /// fills in a default when the mask is left at zero.
    /// </summary>
    [Header("Collision and Physics Layers")]
    [Tooltip("Layers the belt chain will physically collide and raycast against.")]
    public LayerMask CollisionLayerMask;

    /// <summary>
    /// Compared against squared lengths in SignedAngle and in bullet posing, and against plain
    /// distances in the constraint, collision and palm code.
    /// </summary>
    private const float SqrMagnitudeEpsilon = 0.0001f;

    private FVRFireArmMagazine _magazine;
    /// <summary>
    /// Verlet state: velocity is implicit as current minus previous position, so setting a previous
    /// position equal to the current one zeroes that node's velocity.
    /// </summary>
    private Vector3[] _positions;
    private Vector3[] _prevPositions;
    /// <summary>
    /// The link cache arrays run parallel to DisplayBullets by index and are rebuilt whenever their
    /// length stops matching it.
    /// </summary>
    private Transform[] _cachedLinkTransforms;
    private Vector3[] _originalLinkLocalPositions;
    private Quaternion[] _originalLinkLocalRotations;
    private bool _originalIsBeltBox;
    private bool _originalCanBeTornOut;
    /// <summary>
    /// Reload triggers found under this object, with their component and collider enabled flags as
    /// Awake first saw them, so RestoreNativeStates can put them back.
    /// </summary>
    private FVRFireArmReloadTriggerMag[] _nativeTriggers;
    private bool[] _originalTriggerStates;
    private bool[] _originalColliderStates;
    private bool _originalHidesDisplayBullets;
    /// <summary>
    /// Wells of the last gun seen by the feed-tray scan; they are fetched again only when a
    /// different gun is hit.
    /// </summary>
    private FVRFireArmReloadTriggerWell[] _cachedTriggerWells;

    [Header("Debugging")]
    public bool EnableDebug = false;

    [Header("Compatibility")]
    public bool BypassTypeMatching = false;

    [Header("Loading Controls")]
    [Tooltip("Disable magazine reload triggers on Awake. Keep false for standard M249 box/drum magazines so they can mount.")]
    public bool DisableNativeReloadTriggers = false;

    /// <summary>
    /// The generator clamps this to at least one and sets ChainNodeCount to this plus two.
    /// </summary>
    [Tooltip("Total number of rounds to generate under VisualBeltContainer.")]
    public int GeneratorRoundCount = 50;

    /// <summary>
    /// Pinned nodes are placed along the exit direction every step and never simulated; OnValidate
    /// and UpdateChain keep at least one.
    /// </summary>
    [Tooltip("Number of physics nodes rigidly locked along the anchor exit axis before free simulation begins.")]
    public int PinnedNodes = 1;

    /// <summary>
    /// InitChain uses the larger of this and the display bullet count plus two.
    /// </summary>
    [Tooltip("Total number of simulation nodes in the chain.")]
    public int ChainNodeCount = 32;

    [Tooltip("Distance between each chain node in metres.")]
    public float NodeDistance = 0.02f;

    /// <summary>
    /// Multiplier on each free node's implied velocity per fixed step, so 0.95 keeps 95 percent of
    /// last step's motion.
    /// </summary>
    [Tooltip("Velocity damping per frame when not loaded in mid-air.")]
    [Range(0f, 1f)]
    public float Damping = 0.95f;

    [Tooltip("Gravity scale applied to chain nodes.")]
    public float GravityScale = 1f;

    /// <summary>
    /// More iterations make the belt stiffer in length, since each pass corrects only part of a
    /// stretch made by gravity.
    /// </summary>
    [Tooltip("Number of constraint solving iterations per frame.")]
    public int ConstraintIterations = 3;

    /// <summary>
    /// Fraction by which a node's previous position is pulled toward its current one on contact, so
    /// 0.85 removes 85 percent of its velocity.
    /// </summary>
    [Header("Surface Rest and Jitter Control")]
    [Range(0f, 1f)]
    [Tooltip("How much velocity is absorbed when resting on a floor/surface. Higher values (0.8 - 0.95) completely eliminate surface jitter.")]
    public float SurfaceFriction = 0.85f;
    /// <summary>
    /// After the floor clamp, a node whose vertical velocity is below this has it zeroed outright.
    /// </summary>
    [Tooltip("Minimum movement threshold below which resting nodes sleep to prevent micro-vibrations.")]
    public float FloorSleepVelocityThreshold = 0.002f;

    [Header("Hand Physics and Haptics")]
    [Tooltip("If true, the player hands can physically push and deflect the hanging belt.")]
    public bool EnableHandInteraction = true;
    /// <summary>
    /// A touched node is pushed out to exactly this distance from the palm position.
    /// </summary>
    [Tooltip("Physical radius of the player palm collision sphere.")]
    public float HandInteractionRadius = 0.055f;
    [Tooltip("Provides subtle haptic rumble to the hand when pushing the belt.")]
    public bool EnableHandHaptics = true;

    [Header("Gun Self-Collision")]
    [Tooltip("If true, the hanging belt will physically bump and collide against its own firearm body.")]
    public bool CollideWithOwnGun = true;
    /// <summary>
    /// Counted from the start of the chain, pinned nodes included, so with one pinned node and the
    /// default of two only node 1 is also exempt.
    /// </summary>
    [Tooltip("Number of nodes near the top feed tray that ignore gun collision so the belt does not snag on the feed lip.")]
    public int SkipGunCollisionNodeCount = 2;

    /// <summary>
    /// Applied after all other steps while loaded, as a lerp of each free node toward its straight
    /// position along the loaded exit direction.
    /// </summary>
    [Header("Loaded Physics Override")]
    [Range(0f, 1f)]
    [Tooltip("How rigid the belt becomes when loaded into the gun.")]
    public float LoadedRigidity = 0f;
    [Range(0f, 1f)]
    [Tooltip("Damping applied strictly when the belt is loaded into the gun.")]
    public float LoadedDamping = 0.9f;

    /// <summary>
    /// Each pass lerps a joint toward the midpoint of its two neighbours by this fraction.
    /// </summary>
    [Header("Bending Stiffness")]
    [Range(0f, 1f)]
    [Tooltip("How strongly the belt resists folding at each joint. 0 = fully floppy rope, 1 = nearly rigid straight line.")]
    public float BendingStiffness = 0f;

    [Header("Pin Transition Smoothing")]
    [Tooltip("How many free nodes right after the pinned section get extra straightening toward the pinned exit direction.")]
    public int PinTransitionNodeCount = 3;
    /// <summary>
    /// The pull falls off linearly, so 0.5 over three nodes gives 0.5, 0.333 and 0.167.
    /// </summary>
    [Range(0f, 1f)]
    [Tooltip("Strength of the pin transition pull on the first free node, easing to zero by the end of Pin Transition Node Count.")]
    public float PinTransitionRigidity = 0.5f;

    [Header("Bullet Orientation and Constraints")]
    [Tooltip("Base Euler rotation offset applied to flat bullets sitting on the gun feed tray.")]
    public Vector3 FeedTrayRotationOffset = Vector3.zero;
    [Tooltip("Euler rotation offset applied strictly to the dangling/simulated bullets hanging down.")]
    public Vector3 HangingRotationOffset = Vector3.zero;
    /// <summary>
    /// GetLinkChild matches any direct child whose name contains this text, ignoring case; an empty
    /// string turns link posing off.
    /// </summary>
    [Tooltip("The name of the child GameObject inside your bullet prefab representing the metal link (case-insensitive).")]
    public string LinkChildName = "link";
    /// <summary>
    /// Reverses which end of DisplayBullets is laid out first; ReverseBeltDirection only flips the
    /// direction that links and hanging bullets point.
    /// </summary>
    public bool ReverseBulletOrder = false;
    public bool ReverseBeltDirection = false;

    [Header("Snapped Feed Tray Rounds")]
    [Tooltip("How many bullets sit rigidly flat on the gun top feed tray cover before the belt hangs down dynamically.")]
    public int SnappedFeedTrayRounds = 4;

    [Header("Loading")]
    [Tooltip("Detection radius around BeltExitPoint for feed tray detection.")]
    public float LoadDetectionRadius = 0.12f;
    [Tooltip("After ejecting or removing the belt, how many seconds to wait before it can be loaded again.")]
    public float ReinsertCooldown = 1.0f;

    [Tooltip("If true, chain nodes will push out of solid objects in CollisionLayerMask in full 3D.")]
    public bool EnableNodeCollision = true;
    [Tooltip("Collision radius around each chain node.")]
    public float NodeCollisionRadius = 0.012f;
    /// <summary>
    /// When the downward ray finds no usable floor, the floor is taken as the anchor height minus
    /// this distance.
    /// </summary>
    public float MaxFloorRaycastDistance = 2.0f;
    public float FloorOffset = 0.015f;

    /// <summary>
    /// Both directions are in the anchor's local space and are normalized before use; the loaded
    /// one applies while the magazine reports a FireArm.
    /// </summary>
    public Vector3 LoadedExitDirection = new Vector3(-1f, 0f, 0f);
    public Vector3 UnloadedExitDirection = new Vector3(0f, -1f, 0f);

    // Runtime state
    private bool _chainInitialized = false;
    /// <summary>
    /// Edge detector for LateUpdate: comparing it with the current loaded state runs the load and
    /// unload branches once per change.
    /// </summary>
    private bool _wasLoadedLastFrame = false;
    private FVRFireArm _lastLoadedFireArm = null;
    /// <summary>
    /// Seconds left before the feed-tray scan may run again; set from ReinsertCooldown after an
    /// unload or a tear-out.
    /// </summary>
    private float _cooldownTimer = 0f;
    /// <summary>
    /// Set just before the object is destroyed for an empty belt, so FixedUpdate and LateUpdate
    /// stop touching the magazine.
    /// </summary>
    private bool _isBeingDestroyed = false;
    /// <summary>
    /// World Y of the floor below the anchor; Start sets it and UpdateChain refreshes it every
    /// tenth step.
    /// </summary>
    private float _currentFloorY = -100f;
    private int _floorScanThrottle = 0;
    private int _scanFrameThrottle = 0;

    /// <summary>
    /// Per-hand seconds left before the next haptic buzz; FixedUpdate counts them down and
    /// HandlePalmDeflection sets them.
    /// </summary>
    private float _leftHandHapticCooldown = 0f;
    private float _rightHandHapticCooldown = 0f;

    /// <summary>
    /// Buffers for non-allocating physics queries; a query reports at most as many hits as the
    /// buffer holds.
    /// </summary>
    private readonly Collider[] _overlapResults = new Collider[32];
    private readonly Collider[] _nodeCollisionBuffer = new Collider[32];
    private readonly RaycastHit[] _floorHitBuffer = new RaycastHit[16];
    private readonly List<Renderer> _cachedGunRenderers = new List<Renderer>();
    private readonly List<Collider> _cachedMagColliders = new List<Collider>();
    private readonly List<Collider> _cachedVisualBeltColliders = new List<Collider>();
    private FVRFireArm _lastScannedFireArm = null;
    /// <summary>
    /// Starts true so a closed cover is seen as a change on the first loaded frame that checks it.
    /// </summary>
    private bool _lastCoverState = true;
    private bool _collidersCached = false;

    /// <summary>
    /// Unity calls this in the editor when inspector values change. ChainNodeCount is clamped
    /// before PinnedNodes so the pin count is bounded by the corrected node count.
    /// </summary>
    private void OnValidate()
    {
        GeneratorRoundCount = Mathf.Max(1, GeneratorRoundCount);
        ChainNodeCount = Mathf.Max(2, ChainNodeCount);
        PinnedNodes = Mathf.Clamp(PinnedNodes, 1, ChainNodeCount);
        NodeDistance = Mathf.Max(0.001f, NodeDistance);
        ConstraintIterations = Mathf.Max(1, ConstraintIterations);
        LoadDetectionRadius = Mathf.Max(0.01f, LoadDetectionRadius);
        NodeCollisionRadius = Mathf.Max(0.001f, NodeCollisionRadius);
        MaxFloorRaycastDistance = Mathf.Max(0.1f, MaxFloorRaycastDistance);
        ReinsertCooldown = Mathf.Max(0f, ReinsertCooldown);
        SkipGunCollisionNodeCount = Mathf.Max(0, SkipGunCollisionNodeCount);
        SnappedFeedTrayRounds = Mathf.Max(0, SnappedFeedTrayRounds);
        PinTransitionNodeCount = Mathf.Max(0, PinTransitionNodeCount);
    }

    /// <summary>
    /// Editor and runtime helper that rebuilds the bullet copies in a straight line along the
    /// unloaded exit direction and points the magazine's display and data arrays at them.
    /// </summary>
    [ContextMenu("Generate Belt Rounds")]
    public void GenerateBeltRounds()
    {
        if (BulletTemplate == null)
        {
            Debug.LogError("[BeltMagazinePhysics] Cannot generate belt: BulletTemplate is not assigned.");
            return;
        }

        // Copies are parented under the container and placed from the exit anchor, so they start
        // where InitChain lays out the chain.
        Transform container = VisualBeltContainer != null ? VisualBeltContainer : transform;
        Transform anchor = BeltExitPoint != null ? BeltExitPoint : transform;

        Vector3 worldExitDir = anchor.TransformDirection(UnloadedExitDirection.normalized);
        Quaternion hangRotation = anchor.rotation * Quaternion.Euler(HangingRotationOffset);

        FVRFireArmMagazine mag = GetComponent<FVRFireArmMagazine>();
        if (mag == null)
        {
            mag = GetComponentInParent<FVRFireArmMagazine>();
        }

        List<GameObject> generatedBullets = new List<GameObject>();

        // Clean up previously generated siblings
        List<GameObject> siblingsToRemove = new List<GameObject>();
        // Every child except the template is removed, whether or not this method created it.
        for (int i = 0; i < container.childCount; i++)
        {
            Transform child = container.GetChild(i);
            if (child.gameObject == BulletTemplate) continue;
            siblingsToRemove.Add(child.gameObject);
        }

        // Destroy is deferred while playing and the children still count until the frame ends;
        // DestroyImmediate is the call that works outside play mode.
        for (int i = 0; i < siblingsToRemove.Count; i++)
        {
            if (Application.isPlaying) Destroy(siblingsToRemove[i]);
            else DestroyImmediate(siblingsToRemove[i]);
        }

        // A template outside the container is left untouched and all GeneratorRoundCount rounds
        // are copies; a template inside becomes round zero, so only count minus one copies are
        // made.
        bool isTemplateInside = (BulletTemplate.transform.parent == container);
        int startIndex = 0;

        // If the template is already inside the container, reuse it as index 0
        if (isTemplateInside)
        {
            BulletTemplate.name = "Bullet_00";
            BulletTemplate.transform.position = anchor.position;
            BulletTemplate.transform.rotation = hangRotation;
            BulletTemplate.SetActive(true);
            generatedBullets.Add(BulletTemplate);
            startIndex = 1;
        }

        // Generate subsequent sequential copies in line
        for (int i = startIndex; i < GeneratorRoundCount; i++)
        {
            // Copy i sits i times NodeDistance along the exit direction, so with 0.02 m spacing
            // Bullet_10 is 0.2 m from the anchor.
            GameObject copy = Instantiate(BulletTemplate, container);
            // D2 pads to at least two digits: Bullet_05, Bullet_49, and Bullet_100 for larger
            // counts.
            copy.name = string.Format("Bullet_{0:D2}", i);

            copy.transform.position = anchor.position + worldExitDir * (NodeDistance * i);
            copy.transform.rotation = hangRotation;
            copy.transform.localScale = BulletTemplate.transform.localScale;
            copy.SetActive(true);
            generatedBullets.Add(copy);
        }

        // Update magazine properties
        if (mag != null)
        {
            // The magazine is set full: rounds, capacity and display bullets all equal the
            // generated count, and the data arrays are then sized to match.
            mag.DisplayBullets = generatedBullets.ToArray();
            mag.m_numRounds = GeneratorRoundCount;
            mag.m_capacity = GeneratorRoundCount;
            EnsureMagazineDataModelsValid(mag);
        }

        // Update runtime chain node count
        ChainNodeCount = GeneratorRoundCount + 2;
        // In edit mode the chain is not built; Start builds it from these values when play begins.
        if (Application.isPlaying)
        {
            InitChain();
            CacheLinkTransforms();
        }

        Debug.Log($"[BeltMagazinePhysics] Successfully generated {GeneratorRoundCount} belt rounds in line.");
    }

    /// <summary>
    /// Removes every container child except the template and sets the magazine to hold either the
    /// template alone or nothing.
    /// </summary>
    [ContextMenu("Clear Belt Rounds")]
    public void ClearBeltRounds()
    {
        Transform container = VisualBeltContainer != null ? VisualBeltContainer : transform;

        List<GameObject> bulletsToRemove = new List<GameObject>();
        for (int i = 0; i < container.childCount; i++)
        {
            Transform child = container.GetChild(i);
            if (child.gameObject == BulletTemplate) continue;
            bulletsToRemove.Add(child.gameObject);
        }

        for (int i = 0; i < bulletsToRemove.Count; i++)
        {
            if (Application.isPlaying) Destroy(bulletsToRemove[i]);
            else DestroyImmediate(bulletsToRemove[i]);
        }

        FVRFireArmMagazine mag = GetComponent<FVRFireArmMagazine>();
        if (mag == null)
        {
            mag = GetComponentInParent<FVRFireArmMagazine>();
        }

        if (mag != null)
        {
            // The template counts as one round only while it is a child of the container;
            // otherwise the magazine is left empty.
            if (BulletTemplate != null && BulletTemplate.transform.parent == container)
            {
                mag.DisplayBullets = new GameObject[] { BulletTemplate };
                mag.m_numRounds = 1;
                mag.m_capacity = 1;
            }
            else
            {
                mag.DisplayBullets = new GameObject[0];
                mag.m_numRounds = 0;
                mag.m_capacity = 0;
            }
            EnsureMagazineDataModelsValid(mag);
        }

        if (Application.isPlaying)
        {
            InitChain();
            CacheLinkTransforms();
        }
    }

    /// <summary>
    /// Grows the magazine's round data to its capacity, fills empty slots with rounds of one class,
    /// and matches the display mesh filter and renderer arrays to the display bullets.
    /// </summary>
    private void EnsureMagazineDataModelsValid(FVRFireArmMagazine mag)
    {
        if (mag == null) return;

        // Capacity becomes the larger of the stored capacity and the display bullet count, with a
        // null display array counting as one; for example capacity 0 with an empty display array
        // stays 0.
        int targetCap = Mathf.Max(mag.m_capacity, mag.DisplayBullets == null ? 1 : mag.DisplayBullets.Length);
        mag.m_capacity = targetCap;

        // The round array only grows: existing entries are copied over, and an array longer than
        // the capacity is left as it is.
        if (mag.LoadedRounds == null || mag.LoadedRounds.Length < targetCap)
        {
            FVRLoadedRound[] newRounds = new FVRLoadedRound[targetCap];
            if (mag.LoadedRounds != null)
            {
                for (int i = 0; i < Mathf.Min(mag.LoadedRounds.Length, targetCap); i++)
                {
                    newRounds[i] = mag.LoadedRounds[i];
                }
            }
            mag.LoadedRounds = newRounds;
        }

        // The first class in the default loading pattern is used when there is one, FMJ otherwise.
        FireArmRoundClass roundClass = FireArmRoundClass.FMJ;
        if (mag.DefaultLoadingPattern != null && mag.DefaultLoadingPattern.Classes != null && mag.DefaultLoadingPattern.Classes.Length > 0)
        {
            roundClass = mag.DefaultLoadingPattern.Classes[0];
        }

        for (int i = 0; i < mag.LoadedRounds.Length; i++)
        {
            // Only empty slots are filled, so rounds already in the array keep their class; the
            // mesh, material and wrapper come from AM lookups by round type and class.
            if (mag.LoadedRounds[i] == null)
            {
                FVRLoadedRound newRound = new FVRLoadedRound();
                newRound.LR_Class = roundClass;
                newRound.LR_Mesh = AM.GetRoundMesh(mag.RoundType, roundClass);
                newRound.LR_Material = AM.GetRoundMaterial(mag.RoundType, roundClass);
                newRound.LR_ObjectWrapper = AM.GetRoundSelfPrefab(mag.RoundType, roundClass);
                mag.LoadedRounds[i] = newRound;
            }
        }

        if (mag.DisplayBullets != null && mag.DisplayBullets.Length > 0)
        {
            // A length mismatch reallocates the array and drops every earlier entry; the loop
            // below then refills each slot from the bullet's children, inactive ones included.
            if (mag.DisplayMeshFilters == null || mag.DisplayMeshFilters.Length != mag.DisplayBullets.Length)
            {
                mag.DisplayMeshFilters = new MeshFilter[mag.DisplayBullets.Length];
            }
            if (mag.DisplayRenderers == null || mag.DisplayRenderers.Length != mag.DisplayBullets.Length)
            {
                mag.DisplayRenderers = new Renderer[mag.DisplayBullets.Length];
            }

            for (int i = 0; i < mag.DisplayBullets.Length; i++)
            {
                if (mag.DisplayBullets[i] != null)
                {
                    if (mag.DisplayMeshFilters[i] == null)
                    {
                        mag.DisplayMeshFilters[i] = mag.DisplayBullets[i].GetComponentInChildren<MeshFilter>(true);
                    }
                    if (mag.DisplayRenderers[i] == null)
                    {
                        mag.DisplayRenderers[i] = mag.DisplayBullets[i].GetComponentInChildren<Renderer>(true);
                    }
                }
            }
        }

        // The round count may never exceed the capacity, since each live round needs a data slot.
        // Rounds past the display bullets stay counted; PositionBullets shows what bullets there are.
        mag.m_numRounds = Mathf.Clamp(mag.m_numRounds, 0, mag.m_capacity);
    }

    /// <summary>
    /// Records the magazine's original flags before overriding any of them, since
    /// RestoreNativeStates and the unload branch put those saved values back.
    /// </summary>
    private void Awake()
    {
        _magazine = GetComponent<FVRFireArmMagazine>();
        if (_magazine == null)
        {
            _magazine = GetComponentInParent<FVRFireArmMagazine>();
        }
        // A mask of zero would make every physics query in this class hit nothing, so a default
        // set of named layers is used instead.
        if (CollisionLayerMask == 0)
        {
            CollisionLayerMask = LayerMask.GetMask("Default", "Interactable", "Environment");
        }

        if (_magazine != null)
        {
            _originalHidesDisplayBullets = _magazine.HidesAllDisplayBulletsWhenGrabbed;
            _originalIsBeltBox = _magazine.IsBeltBox;
            _originalCanBeTornOut = _magazine.CanBeTornOut;
            _magazine.HidesAllDisplayBulletsWhenGrabbed = false;
            EnsureMagazineDataModelsValid(_magazine);
        }

        // Includes inactive children so triggers that are switched off at this point are still
        // restored later.
        _nativeTriggers = GetComponentsInChildren<FVRFireArmReloadTriggerMag>(true);
        _originalTriggerStates = new bool[_nativeTriggers.Length];
        _originalColliderStates = new bool[_nativeTriggers.Length];

        // States are read before DisableNativeTriggers runs, so the restore returns each trigger
        // to its authored value rather than to disabled.
        for (int i = 0; i < _nativeTriggers.Length; i++)
        {
            if (_nativeTriggers[i] == null)
            {
                continue;
            }
            _originalTriggerStates[i] = _nativeTriggers[i].enabled;
            Collider triggerCollider = _nativeTriggers[i].GetComponent<Collider>();
            if (triggerCollider != null)
            {
                _originalColliderStates[i] = triggerCollider.enabled;
            }
        }

        CacheMagazineAndVisualColliders();

        if (DisableNativeReloadTriggers)
        {
            DisableNativeTriggers();
        }
    }

    /// <summary>
    /// The chain is built here rather than in Awake, so the node count sees DisplayBullets after
    /// every Awake has run.
    /// </summary>
    private void Start()
    {
        InitChain();
        CacheLinkTransforms();

        Transform anchor = BeltExitPoint != null ? BeltExitPoint : transform;
        // Until the first floor ray runs, the floor is taken as the anchor height minus the ray
        // distance, for example 1.2 m minus 2 m gives -0.8 m.
        _currentFloorY = anchor.position.y - MaxFloorRaycastDistance;
    }

    /// <summary>
    /// Unity calls OnEnable after Awake and before Start, so on first enable the chain is not built
    /// yet and only the magazine flag and trigger state are applied.
    /// </summary>
    private void OnEnable()
    {
        // Re-enabling takes back from the magazine what OnDisable restored.
        if (_magazine != null) _magazine.HidesAllDisplayBulletsWhenGrabbed = false;
        if (DisableNativeReloadTriggers) DisableNativeTriggers();

        // On later enables the chain is reset to a straight line at the anchor, discarding any
        // motion from before the disable.
        if (_chainInitialized)
        {
            InitChain();
            CacheLinkTransforms();
        }
    }

    /// <summary>
    /// Fills the lists that SetAllMagazineCollidersEnabled toggles: every collider under the
    /// magazine, or under this object when there is none, plus those under the visual container.
    /// </summary>
    private void CacheMagazineAndVisualColliders()
    {
        _cachedMagColliders.Clear();
        _cachedVisualBeltColliders.Clear();

        if (_magazine != null)
        {
            Collider[] magCols = _magazine.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < magCols.Length; i++)
            {
                if (magCols[i] != null) _cachedMagColliders.Add(magCols[i]);
            }
        }
        else
        {
            Collider[] localCols = GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < localCols.Length; i++)
            {
                if (localCols[i] != null) _cachedMagColliders.Add(localCols[i]);
            }
        }

        if (VisualBeltContainer != null)
        {
            Collider[] visCols = VisualBeltContainer.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < visCols.Length; i++)
            {
                if (visCols[i] != null) _cachedVisualBeltColliders.Add(visCols[i]);
            }
        }

        // The lists are filled once; the toggle method rebuilds them only while this flag is
        // false.
        _collidersCached = true;
    }

    /// <summary>
    /// Turns off both the trigger component and its collider, so the magazine cannot be taken by
    /// the gun's native reload path.
    /// </summary>
    private void DisableNativeTriggers()
    {
        for (int i = 0; i < _nativeTriggers.Length; i++)
        {
            if (_nativeTriggers[i] == null)
            {
                continue;
            }
            _nativeTriggers[i].enabled = false;
            Collider triggerCollider = _nativeTriggers[i].GetComponent<Collider>();
            if (triggerCollider != null) triggerCollider.enabled = false;
        }
    }

    /// <summary>
    /// Order per step: timers count down, the feed-tray scan may run, then the chain is advanced.
    /// </summary>
    private void FixedUpdate()
    {
        if (_isBeingDestroyed) return;

        // The timer is forced back to exactly zero once it runs out, so a negative remainder never
        // delays the next scan.
        if (_cooldownTimer > 0f)
        {
            _cooldownTimer -= Time.fixedDeltaTime;
        }
        else
        {
            _cooldownTimer = 0f;
        }

        if (_leftHandHapticCooldown > 0f) _leftHandHapticCooldown -= Time.fixedDeltaTime;
        if (_rightHandHapticCooldown > 0f) _rightHandHapticCooldown -= Time.fixedDeltaTime;

        // The scan runs every fifth physics step and only with no cooldown; with a 0.02 s fixed
        // step that is every 0.1 s.
        if (_cooldownTimer <= 0f)
        {
            _scanFrameThrottle++;
            if (_scanFrameThrottle >= 5)
            {
                _scanFrameThrottle = 0;
                HandleFeedTrayDetection();
            }
        }

        if (_chainInitialized)
        {
            UpdateChain();
        }
    }

    /// <summary>
    /// A missing gun or one without a top cover counts as open, so neither loading nor tear-out is
    /// blocked for it.
    /// </summary>
    private bool IsGunTopCoverOpen(FVRFireArm gun)
    {
        if (gun == null) return true;
        if (!gun.UsesTopCover) return true;
        return gun.IsTopCoverUp;
    }

    /// <summary>
    /// Looks for a belt-fed gun near the held magazine whose first proxy round is in reach and
    /// whose type matches, and calls Load on the first one found.
    /// </summary>
    private void HandleFeedTrayDetection()
    {
        if (_isBeingDestroyed || _magazine == null) return;
        // The magazine counts as held when either its body or its belt grab trigger is held, and
        // it must be in the Free state.
        bool isHeld = _magazine.IsHeld || (_magazine.BeltGrabTrigger != null && _magazine.BeltGrabTrigger.IsHeld);
        if (!isHeld || _magazine.State != FVRFireArmMagazine.MagazineState.Free) return;

        Transform anchor = BeltExitPoint != null ? BeltExitPoint : transform;
        Vector3 sensorPos = anchor.position;

        // While the belt end is held, detection follows that hand's trigger instead of the exit
        // point.
        if (_magazine.BeltGrabTrigger != null && _magazine.BeltGrabTrigger.IsHeld)
        {
            sensorPos = _magazine.BeltGrabTrigger.transform.position;
        }

        // Triggers are included so a gun's trigger volumes near the feed tray count as hits.
        int overlapCount = Physics.OverlapSphereNonAlloc(
            sensorPos,
            LoadDetectionRadius,
            _overlapResults,
            CollisionLayerMask,
            QueryTriggerInteraction.Collide);

        for (int i = 0; i < overlapCount; i++)
        {
            Collider col = _overlapResults[i];
            if (col == null)
            {
                continue;
            }

            FVRFireArm gun = col.GetComponentInParent<FVRFireArm>();
            // Skips colliders that are not on a firearm, guns already holding a different
            // magazine, and guns without belts or a belt display.
            if (gun == null ||
                (gun.Magazine != null && gun.Magazine != _magazine) ||
                !gun.UsesBelts ||
                gun.BeltDD == null)
            {
                continue;
            }

            if (!IsGunTopCoverOpen(gun))
            {
                continue;
            }

            FVRFireArmReloadTriggerWell[] wells;
            // Well lookups are cached per gun, since the same gun is usually hit on scan after
            // scan.
            if (gun == _lastScannedFireArm)
            {
                wells = _cachedTriggerWells;
            }
            else
            {
                _lastScannedFireArm = gun;
                _cachedTriggerWells = gun.GetComponentsInChildren<FVRFireArmReloadTriggerWell>(true);
                wells = _cachedTriggerWells;
            }
            FireArmMagazineType gunMagazineType = gun.MagazineType;

            if (wells != null)
            {
                for (int w = 0; w < wells.Length; w++)
                {
                    FVRFireArmReloadTriggerWell well = wells[w];
                    if (well == null)
                    {
                        continue;
                    }

                    // The first well that either takes belt boxes when this magazine is one, or
                    // overrides its type to this magazine's type, ends the search; an override
                    // also replaces the gun's type.
                    if ((_magazine.IsBeltBox && well.IsBeltBox) ||
                        (well.UsesTypeOverride && well.TypeOverride == _magazine.MagazineType))
                    {
                        if (well.UsesTypeOverride) gunMagazineType = well.TypeOverride;
                        break;
                    }
                }
            }

            // A type listed in CompatibleMagazineTypes is rewritten to the magazine's own type, so
            // the check below accepts it.
            bool typeMatches = BypassTypeMatching || gunMagazineType == _magazine.MagazineType;
            if (!typeMatches && CompatibleMagazineTypes != null)
            {
                for (int m = 0; m < CompatibleMagazineTypes.Length; m++)
                {
                    if (gunMagazineType == CompatibleMagazineTypes[m])
                    {
                        gunMagazineType = _magazine.MagazineType;
                        break;
                    }
                }
            }

            // Since && binds tighter than ||, a gun is skipped when its type still differs after
            // the rewrite, or when it is in its eject delay and this magazine is the one it just
            // ejected.
            if (!typeMatches && gunMagazineType != _magazine.MagazineType ||
                (gun.EjectDelay > 0f && _magazine == gun.LastEjectedMag))
            {
                continue;
            }

            List<Transform> proxyRounds = gun.BeltDD.ProxyRounds;
            if (proxyRounds == null || proxyRounds.Count == 0 || proxyRounds[0] == null)
            {
                continue;
            }

            // The overlap only proves some collider of the gun is near; the first proxy round must
            // also lie within the detection radius.
            float distToGun = Vector3.Distance(sensorPos, proxyRounds[0].position);
            if (distToGun <= LoadDetectionRadius)
            {
                if (EnableDebug)
                    Debug.Log($"[BeltPhysicsDebug] Mounting belt into firearm: {gun.gameObject.name}");

                // The loop stops at the first gun loaded, so one scan loads into at most one gun.
                _magazine.Load(gun);
                break;
            }
        }
    }

    /// <summary>
    /// Runs after the gun's own updates each frame: handles an empty belt, the load and unload
    /// edges, cover changes and tear-out, then places the container and the bullets.
    /// </summary>
    private void LateUpdate()
    {
        if (!_chainInitialized || _magazine == null || _isBeingDestroyed) return;

        FVRFireArm gun = _magazine.FireArm;
        bool currentlyLoaded = (gun != null);

        // Rounds still in the magazine plus rounds already pulled into the gun's belt; for example
        // 0 plus 0 means the belt is spent.
        int totalRounds = _magazine.m_numRounds;
        if (currentlyLoaded && gun.BeltDD != null)
        {
            totalRounds += gun.BeltDD.BeltRounds.Count;
        }

        // When a loaded belt is spent, the flag and disable come first so no later update runs;
        // disabling also triggers OnDisable, which restores the native triggers.
        if (currentlyLoaded && totalRounds == 0)
        {
            _isBeingDestroyed = true;
            enabled = false;

            if (VisualBeltContainer != null)
            {
                VisualBeltContainer.gameObject.SetActive(false);
            }

            if (gun.BeltDD != null)
            {
                // Pulling zero rounds clears the gun's belt before the connection flags are
                // dropped.
                gun.BeltDD.PullPushBelt(_magazine, 0);
                gun.ConnectedToBox = false;
                gun.HasBelt = false;
            }

            SetGunProxyRenderersEnabled(true, gun);

            _magazine.ForceBreakInteraction();

            if (_magazine.QuickbeltSlot != null)
            {
                _magazine.ClearQuickbeltState();
            }

            // The magazine is ejected from the gun before this whole object is destroyed.
            gun.EjectMag(true);
            Destroy(gameObject);
            return;
        }

        // Runs once on the frame the magazine becomes loaded.
        if (currentlyLoaded && !_wasLoadedLastFrame)
        {
            _magazine.HidesAllDisplayBulletsWhenGrabbed = false;

            if (gun.BeltDD != null)
            {
                _magazine.IsBeltBox = true;
                gun.ConnectedToBox = true;
                gun.HasBelt = true;

                try
                {
                    // At most the gun's belt capacity is pulled in, never more than the rounds
                    // present; a capacity of 10 with 50 rounds moves 10.
                    int capacity = Mathf.Min(gun.BeltDD.BeltCapacity, _magazine.m_numRounds);
                    if (capacity > 0)
                    {
                        gun.BeltDD.PullPushBelt(_magazine, capacity);
                    }
                    // The connection flags are set again after the pull, so they hold even if
                    // PullPushBelt changes them.
                    gun.ConnectedToBox = true;
                    gun.HasBelt = true;
                }
                catch (Exception e)
                {
                    if (EnableDebug) Debug.LogError($"[BeltMagazinePhysics] PullPushBelt error: {e.Message}");
                }
            }
            else
            {
                _magazine.IsBeltBox = false;
            }

            // The gun's proxy round renderers are hidden because PositionBullets puts display
            // bullets in the same places.
            CacheGunRenderers(gun);
            SetGunProxyRenderersEnabled(false, gun);
            // Magazine colliders move to the NoCol layer while loaded; both unload paths put them
            // back on Default.
            _magazine.SetAllCollidersToLayer(false, "NoCol");

            _lastLoadedFireArm = gun;
            _wasLoadedLastFrame = true;
            // Snapshot of the cover state, so the check below reacts only when the cover changes.
            _lastCoverState = IsGunTopCoverOpen(gun);
        }
        else if (!currentlyLoaded && _wasLoadedLastFrame)
        {
            _magazine.HidesAllDisplayBulletsWhenGrabbed = false;

            _magazine.IsBeltBox = _originalIsBeltBox;
            _magazine.CanBeTornOut = _originalCanBeTornOut;

            if (_lastLoadedFireArm != null)
            {
                if (_lastLoadedFireArm.BeltDD != null)
                {
                    _lastLoadedFireArm.BeltDD.PullPushBelt(_magazine, 0);
                    _lastLoadedFireArm.ConnectedToBox = false;
                    _lastLoadedFireArm.HasBelt = false;
                }
                SetGunProxyRenderersEnabled(true, _lastLoadedFireArm);
            }

            _cachedGunRenderers.Clear();
            _lastLoadedFireArm = null;

            _magazine.SetAllCollidersToLayer(false, "Default");
            SetAllMagazineCollidersEnabled(true);

            _cooldownTimer = ReinsertCooldown;
            _wasLoadedLastFrame = false;
        }

        // While loaded, a cover change sets whether the belt can be torn out and turns the
        // magazine colliders on or off to match.
        if (currentlyLoaded)
        {
            bool coverUp = IsGunTopCoverOpen(gun);
            if (coverUp != _lastCoverState)
            {
                _magazine.CanBeTornOut = coverUp;
                SetAllMagazineCollidersEnabled(coverUp);
                _lastCoverState = coverUp;
            }

            // With the cover open, grabbing the magazine or its belt tears it out: the gun is
            // unloaded, the grip is broken and rebuilt so the same hand holds the freed magazine,
            // and the cooldown stops it being fed straight back in.
            if (coverUp)
            {
                bool isBeltTriggerHeld = _magazine.BeltGrabTrigger != null && _magazine.BeltGrabTrigger.IsHeld;
                if (isBeltTriggerHeld || _magazine.IsHeld)
                {
                    FVRViveHand hand = isBeltTriggerHeld ? _magazine.BeltGrabTrigger.m_hand : _magazine.m_hand;
                    if (hand != null)
                    {
                        _magazine.HidesAllDisplayBulletsWhenGrabbed = false;
                        _magazine.IsBeltBox = _originalIsBeltBox;
                        _magazine.CanBeTornOut = _originalCanBeTornOut;

                        if (gun.BeltDD != null)
                        {
                            gun.BeltDD.PullPushBelt(_magazine, 0);
                            gun.ConnectedToBox = false;
                            gun.HasBelt = false;
                        }
                        SetGunProxyRenderersEnabled(true, gun);
                        gun.EjectMag(false);

                        if (_magazine.BeltGrabTrigger != null)
                        {
                            _magazine.BeltGrabTrigger.ForceBreakInteraction();
                        }
                        _magazine.ForceBreakInteraction();

                        _magazine.SetAllCollidersToLayer(false, "Default");
                        SetAllMagazineCollidersEnabled(true);

                        hand.ForceSetInteractable(_magazine);
                        _magazine.BeginInteraction(hand);
                        _cooldownTimer = ReinsertCooldown;
                        // Clearing this makes the container reset to local origin below in the
                        // same frame.
                        currentlyLoaded = false;
                    }
                }
            }
            else
            {
                // With the cover closed, any grip on the magazine or belt is broken, so it cannot
                // be pulled out.
                if (_magazine.BeltGrabTrigger != null && _magazine.BeltGrabTrigger.IsHeld)
                {
                    _magazine.BeltGrabTrigger.ForceBreakInteraction();
                }
                if (_magazine.IsHeld)
                {
                    _magazine.ForceBreakInteraction();
                }
            }
        }

        if (VisualBeltContainer != null)
        {
            if (currentlyLoaded && gun != null)
            {
                // While loaded the container sits on the anchor from GetAnchorTransform, the last
                // snapped proxy round, and turns with the gun.
                Transform anchor = GetAnchorTransform();
                if (anchor != null)
                {
                    VisualBeltContainer.position = anchor.position;
                    VisualBeltContainer.rotation = gun.transform.rotation;
                }
            }
            else
            {
                VisualBeltContainer.localPosition = Vector3.zero;
                VisualBeltContainer.localRotation = Quaternion.identity;
            }
        }

        PositionBullets();
    }

    /// <summary>
    /// Only colliders whose state differs are written; the lists are rebuilt first if Awake has not
    /// filled them.
    /// </summary>
    private void SetAllMagazineCollidersEnabled(bool enabled)
    {
        if (!_collidersCached)
        {
            CacheMagazineAndVisualColliders();
        }

        for (int i = 0; i < _cachedMagColliders.Count; i++)
        {
            if (_cachedMagColliders[i] != null && _cachedMagColliders[i].enabled != enabled)
            {
                _cachedMagColliders[i].enabled = enabled;
            }
        }

        for (int i = 0; i < _cachedVisualBeltColliders.Count; i++)
        {
            if (_cachedVisualBeltColliders[i] != null && _cachedVisualBeltColliders[i].enabled != enabled)
            {
                _cachedVisualBeltColliders[i].enabled = enabled;
            }
        }
    }

    /// <summary>
    /// Allocates the node arrays and lays the nodes in a straight line along the unloaded exit
    /// direction with zero velocity. With 50 display bullets and ChainNodeCount 32 the chain gets
    /// 52 nodes; with no magazine or display list it falls back to 34.
    /// </summary>
    private void InitChain()
    {
        int nodeCount = Mathf.Max(ChainNodeCount, _magazine != null && _magazine.DisplayBullets != null ? _magazine.DisplayBullets.Length + 2 : 34);
        _positions = new Vector3[nodeCount];
        _prevPositions = new Vector3[nodeCount];

        Transform anchor = BeltExitPoint != null ? BeltExitPoint : transform;
        Vector3 origin = anchor.position;
        Vector3 worldExitDir = anchor.TransformDirection(UnloadedExitDirection.normalized);

        for (int i = 0; i < _positions.Length; i++)
        {
            _positions[i] = origin + worldExitDir * (NodeDistance * i);
            _prevPositions[i] = _positions[i];
        }

        _chainInitialized = true;
    }

    /// <summary>
    /// Advances the chain by one fixed step; PositionBullets reads the results in LateUpdate.
    /// </summary>
    private void UpdateChain()
    {
        Transform anchor = GetAnchorTransform();
        if (anchor == null) return;

        FVRFireArm gun = _magazine.FireArm;
        bool currentlyLoaded = (gun != null);
        // In a quickbelt slot the whole chain is laid out straight along the exit direction and
        // nothing is simulated.
        bool isHanging = (_magazine.QuickbeltSlot != null);

        Vector3 anchorPos = anchor.position;
        Vector3 exitDir = !currentlyLoaded
            ? anchor.TransformDirection(UnloadedExitDirection.normalized)
            : anchor.TransformDirection(LoadedExitDirection.normalized);

        // Clamped again here because the node arrays may be shorter than PinnedNodes.
        int pinned = Mathf.Clamp(PinnedNodes, 1, _positions.Length);

        if (isHanging)
        {
            for (int i = 0; i < _positions.Length; i++)
            {
                _positions[i] = anchorPos + exitDir * (NodeDistance * i);
                _prevPositions[i] = _positions[i];
            }
        }
        else
        {
            // Pinned nodes are placed on the anchor line with zero velocity before integration, so
            // they add no motion.
            for (int i = 0; i < pinned; i++)
            {
                _positions[i] = anchorPos + exitDir * (NodeDistance * i);
                _prevPositions[i] = _positions[i];
            }

            float activeDamping = !currentlyLoaded ? Damping : LoadedDamping;
            float dt = Time.fixedDeltaTime;

            for (int i = pinned; i < _positions.Length; i++)
            {
                // Verlet step: the damped implied velocity plus gravity times dt squared, for
                // example 9.81 times 0.02 squared is about 0.0039 m of extra fall per step.
                Vector3 velocity = (_positions[i] - _prevPositions[i]) * activeDamping;
                _prevPositions[i] = _positions[i];
                _positions[i] += velocity + Physics.gravity * GravityScale * dt * dt;
            }

            // The floor ray runs every tenth step, and the stored floor height is reused in
            // between.
            _floorScanThrottle++;
            if (_floorScanThrottle >= 10)
            {
                _floorScanThrottle = 0;
                int floorHitCount = Physics.RaycastNonAlloc(
                    anchorPos,
                    Vector3.down,
                    _floorHitBuffer,
                    MaxFloorRaycastDistance,
                    CollisionLayerMask);

                if (floorHitCount > 0)
                {
                    float closestDist = float.MaxValue;
                    bool foundValidFloor = false;

                    // The nearest hit is kept, ignoring anything under this object's root and,
                    // while loaded, under the gun's root, so neither the magazine nor the gun
                    // counts as floor.
                    for (int i = 0; i < floorHitCount; i++)
                    {
                        Collider hitCol = _floorHitBuffer[i].collider;
                        if (hitCol == null || hitCol.transform.root == transform.root)
                        {
                            continue;
                        }

                        if (currentlyLoaded && gun != null && hitCol.transform.root == gun.transform.root)
                        {
                            continue;
                        }

                        if (_floorHitBuffer[i].distance < closestDist)
                        {
                            closestDist = _floorHitBuffer[i].distance;
                            _currentFloorY = _floorHitBuffer[i].point.y;
                            foundValidFloor = true;
                        }
                    }

                    if (!foundValidFloor)
                    {
                        _currentFloorY = anchorPos.y - MaxFloorRaycastDistance;
                    }
                }
                else
                {
                    _currentFloorY = anchorPos.y - MaxFloorRaycastDistance;
                }
            }

            // Each pass re-pins, enforces segment lengths, flattens to the anchor plane, then
            // applies bending and pin-transition pulls.
            for (int iteration = 0; iteration < ConstraintIterations; iteration++)
            {
                for (int i = 0; i < pinned; i++)
                {
                    _positions[i] = anchorPos + exitDir * (NodeDistance * i);
                }

                // Segments with both ends pinned are skipped. The segment from the last pinned
                // node moves only the free node by the whole error; free pairs split it. Example:
                // spacing 0.02 and a gap of 0.03 give scalar 1/3 and a 0.01 correction, 0.005 for
                // each node.
                for (int i = 0; i < _positions.Length - 1; i++)
                {
                    if (i + 1 < pinned) continue;

                    Vector3 delta = _positions[i + 1] - _positions[i];
                    float dist = delta.magnitude;
                    if (dist < SqrMagnitudeEpsilon) continue;

                    float scalar = (dist - NodeDistance) / dist;
                    if (i < pinned)
                    {
                        _positions[i + 1] -= delta * scalar;
                    }
                    else
                    {
                        _positions[i] += delta * scalar * 0.5f;
                        _positions[i + 1] -= delta * scalar * 0.5f;
                    }
                }

                // Planar anchor constraint: strictly clamp all free nodes to the same Z-plane
                // as the hanging tray anchor to prevent depth drift without blocking the pinned exit.
                for (int i = pinned; i < _positions.Length; i++)
                {
                    // Free nodes are flattened onto the anchor's local z = 0 plane in every pass,
                    // so the belt can swing only within that plane.
                    Vector3 localPos = anchor.InverseTransformPoint(_positions[i]);
                    localPos.z = 0f;
                    _positions[i] = anchor.TransformPoint(localPos);
                }

                if (BendingStiffness > 0f)
                {
                    // A joint is pulled toward the midpoint of its neighbours, which straightens
                    // the fold there; pinned joints are left alone.
                    for (int i = 0; i < _positions.Length - 2; i++)
                    {
                        int nodeToBend = i + 1;
                        if (nodeToBend < pinned) continue;
                        Vector3 straightPoint = (_positions[i] + _positions[i + 2]) * 0.5f;
                        _positions[nodeToBend] = Vector3.Lerp(_positions[nodeToBend], straightPoint, BendingStiffness);
                    }
                }

                if (PinTransitionRigidity > 0f && PinTransitionNodeCount > 0)
                {
                    int transitionLimit = Mathf.Min(PinTransitionNodeCount, _positions.Length - pinned);
                    for (int i = 0; i < transitionLimit; i++)
                    {
                        int nodeIdx = pinned + i;
                        float falloff = PinTransitionRigidity * (1f - (float)i / transitionLimit);
                        if (falloff <= 0f) continue;

                        Vector3 straightTarget = anchorPos + exitDir * (NodeDistance * nodeIdx);
                        _positions[nodeIdx] = Vector3.Lerp(_positions[nodeIdx], straightTarget, falloff);
                    }
                }
            }

            if (EnableNodeCollision)
            {
                // Collision runs once after the constraint passes and pushes each free node out to
                // NodeCollisionRadius from the nearest surface point it overlaps.
                for (int i = pinned; i < _positions.Length; i++)
                {
                    int hitCount = Physics.OverlapSphereNonAlloc(
                        _positions[i],
                        NodeCollisionRadius,
                        _nodeCollisionBuffer,
                        CollisionLayerMask,
                        QueryTriggerInteraction.Ignore);

                    for (int h = 0; h < hitCount; h++)
                    {
                        Collider hitCol = _nodeCollisionBuffer[h];
                        if (hitCol == null || hitCol.isTrigger ||
                            hitCol.transform.root == transform.root)
                        {
                            continue;
                        }

                        if (currentlyLoaded && gun != null && hitCol.transform.root == gun.transform.root)
                        {
                            // Gun collision is skipped entirely when CollideWithOwnGun is off, and
                            // otherwise for the first SkipGunCollisionNodeCount chain indices.
                            if (!CollideWithOwnGun || i < SkipGunCollisionNodeCount)
                            {
                                continue;
                            }
                        }

                        Vector3 closest;
                        // Exact ClosestPoint applies only to primitive and convex mesh colliders;
                        // other colliders use their axis-aligned bounds, so nodes are pushed off
                        // the box around the mesh.
                        if (hitCol is BoxCollider || hitCol is SphereCollider || hitCol is CapsuleCollider || (hitCol is MeshCollider meshCol && meshCol.convex))
                        {
                            closest = hitCol.ClosestPoint(_positions[i]);
                        }
                        else
                        {
                            closest = hitCol.bounds.ClosestPoint(_positions[i]);
                        }

                        Vector3 diff = _positions[i] - closest;
                        float diffMag = diff.magnitude;

                        if (diffMag < NodeCollisionRadius)
                        {
                            // A node inside a collider gets itself back as its closest point and a
                            // zero distance, so it is pushed straight up by one radius instead.
                            if (diffMag > SqrMagnitudeEpsilon)
                            {
                                _positions[i] = closest + (diff / diffMag) * NodeCollisionRadius;
                            }
                            else
                            {
                                _positions[i] += Vector3.up * NodeCollisionRadius;
                            }
                            // Friction is applied by moving the previous position toward the new
                            // one, which removes that fraction of the node's velocity on contact.
                            _prevPositions[i] = Vector3.Lerp(_prevPositions[i], _positions[i], SurfaceFriction);
                        }
                    }
                }
            }

            if (EnableHandInteraction)
            {
                // Hands gripping the magazine or its belt are excluded, so the holding hand does
                // not push the belt it holds.
                FVRViveHand gunGrabHand = _magazine.IsHeld ? _magazine.m_hand : null;
                FVRViveHand beltGrabHand = (_magazine.BeltGrabTrigger != null && _magazine.BeltGrabTrigger.IsHeld) ? _magazine.BeltGrabTrigger.m_hand : null;

                if (GM.CurrentMovementManager != null && GM.CurrentMovementManager.Hands != null)
                {
                    // The counter goes up for every hand slot, skipped or not, so the first slot
                    // always uses the left cooldown and every later slot the right one.
                    int handCount = 0;
                    for (int i = 0; i < GM.CurrentMovementManager.Hands.Length; i++)
                    {
                        FVRViveHand hand = GM.CurrentMovementManager.Hands[i];
                        if (hand != null && hand != gunGrabHand && hand != beltGrabHand)
                        {
                            if (handCount == 0)
                                HandlePalmDeflection(hand, ref _leftHandHapticCooldown);
                            else
                                HandlePalmDeflection(hand, ref _rightHandHapticCooldown);
                        }
                        handCount++;
                    }
                }
                else if (GM.CurrentPlayerBody != null)
                {
                    if (GM.CurrentPlayerBody.LeftHand != null)
                    {
                        FVRViveHand leftHand = GM.CurrentPlayerBody.LeftHand.GetComponent<FVRViveHand>();
                        if (leftHand != null && leftHand != gunGrabHand && leftHand != beltGrabHand) HandlePalmDeflection(leftHand, ref _leftHandHapticCooldown);
                    }
                    if (GM.CurrentPlayerBody.RightHand != null)
                    {
                        FVRViveHand rightHand = GM.CurrentPlayerBody.RightHand.GetComponent<FVRViveHand>();
                        if (rightHand != null && rightHand != gunGrabHand && rightHand != beltGrabHand) HandlePalmDeflection(rightHand, ref _rightHandHapticCooldown);
                    }
                }
            }

            // The floor clamp starts at node 1, so the first node is never raised; pinned nodes
            // past it can be.
            for (int i = 1; i < _positions.Length; i++)
            {
                float floorTarget = _currentFloorY + FloorOffset;
                if (_positions[i].y < floorTarget)
                {
                    _positions[i].y = floorTarget;
                    _prevPositions[i] = Vector3.Lerp(_prevPositions[i], _positions[i], SurfaceFriction);

                    // After friction, a node still moving vertically by less than the sleep
                    // threshold has that motion zeroed, which stops it jittering on the floor.
                    if (Mathf.Abs(_positions[i].y - _prevPositions[i].y) < FloorSleepVelocityThreshold)
                    {
                        _prevPositions[i].y = _positions[i].y;
                    }
                }
            }

            if (currentlyLoaded && LoadedRigidity > 0f)
            {
                for (int i = pinned; i < _positions.Length; i++)
                {
                    Vector3 straightTarget = anchorPos + exitDir * (NodeDistance * i);
                    _positions[i] = Vector3.Lerp(_positions[i], straightTarget, LoadedRigidity);
                }
            }
        }
    }

    /// <summary>
    /// Pushes every chain node after the first that lies inside the palm sphere out to its surface,
    /// and buzzes the hand at most once per 0.08 s while touching.
    /// </summary>
    private void HandlePalmDeflection(FVRViveHand hand, ref float hapticCooldown)
    {
        if (hand == null || hand.PalmTransform == null) return;

        Vector3 palmPos = hand.Input.PalmPos;
        bool touchedAny = false;

        for (int i = 1; i < _positions.Length; i++)
        {
            Vector3 diff = _positions[i] - palmPos;
            float dist = diff.magnitude;

            if (dist < HandInteractionRadius)
            {
                // A node exactly at the palm position has no direction of its own, so it is pushed
                // along the palm's forward axis.
                Vector3 pushDir = dist > SqrMagnitudeEpsilon ? diff / dist : hand.PalmTransform.forward;
                _positions[i] = palmPos + pushDir * HandInteractionRadius;
                _prevPositions[i] = Vector3.Lerp(_prevPositions[i], _positions[i], SurfaceFriction);
                touchedAny = true;
            }
        }

        if (touchedAny && EnableHandHaptics && hapticCooldown <= 0f)
        {
            hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
            hapticCooldown = 0.08f;
        }
    }

    /// <summary>
    /// Finds each display bullet's link child and saves its local pose, since the posing code
    /// rotates links on top of that original rotation.
    /// </summary>
    private void CacheLinkTransforms()
    {
        if (_magazine == null || _magazine.DisplayBullets == null || _magazine.DisplayBullets.Length == 0) return;

        int len = _magazine.DisplayBullets.Length;
        _cachedLinkTransforms = new Transform[len];
        _originalLinkLocalPositions = new Vector3[len];
        _originalLinkLocalRotations = new Quaternion[len];

        for (int i = 0; i < len; i++)
        {
            GameObject bullet = _magazine.DisplayBullets[i];
            if (bullet == null)
            {
                continue;
            }

            Transform linkChild = GetLinkChild(bullet.transform);
            _cachedLinkTransforms[i] = linkChild;
            if (linkChild != null)
            {
                _originalLinkLocalPositions[i] = linkChild.localPosition;
                _originalLinkLocalRotations[i] = linkChild.localRotation;
            }
        }
    }

    private void RestoreLinkTransform(int bulletIndex)
    {
        if (_cachedLinkTransforms == null || bulletIndex < 0 || bulletIndex >= _cachedLinkTransforms.Length) return;

        Transform linkChild = _cachedLinkTransforms[bulletIndex];
        if (linkChild == null) return;

        linkChild.localPosition = _originalLinkLocalPositions[bulletIndex];
        linkChild.localRotation = _originalLinkLocalRotations[bulletIndex];
    }

    /// <summary>
    /// The unsigned angle from Vector3.Angle takes its sign from the cross product projected on the
    /// axis. From up to (1,0,0) around forward the cross is (0,0,-1), giving -90; Mathf.Sign
    /// returns 1 for zero, so opposite vectors give +180.
    /// </summary>
    private static float SignedAngle(Vector3 from, Vector3 to, Vector3 axis)
    {
        if (from.sqrMagnitude < SqrMagnitudeEpsilon || to.sqrMagnitude < SqrMagnitudeEpsilon)
        {
            return 0f;
        }

        float angle = Vector3.Angle(from, to);
        if (float.IsNaN(angle)) return 0f;

        float cross_x = from.y * to.z - from.z * to.y;
        float cross_y = from.z * to.x - from.x * to.z;
        float cross_z = from.x * to.y - from.y * to.x;
        float sign = Mathf.Sign(axis.x * cross_x + axis.y * cross_y + axis.z * cross_z);
        return angle * sign;
    }

    /// <summary>
    /// Places each display bullet: the first rounds go on the gun's proxy rounds, the rest on chain
    /// nodes, and bullets past the live round count are deactivated.
    /// </summary>
    private void PositionBullets()
    {
        if (_magazine == null || _magazine.DisplayBullets == null || _magazine.DisplayBullets.Length == 0) return;

        Transform anchor = BeltExitPoint != null ? BeltExitPoint : transform;

        if (_cachedLinkTransforms == null || _cachedLinkTransforms.Length != _magazine.DisplayBullets.Length)
        {
            CacheLinkTransforms();
        }

        FVRFireArm gun = _magazine.FireArm;
        bool currentlyLoaded = (gun != null);

        List<Transform> proxyRounds = (currentlyLoaded && gun.BeltDD != null) ? gun.BeltDD.ProxyRounds : null;

        int snappedCount = 0;
        if (currentlyLoaded && proxyRounds != null)
        {
            // Snapped rounds exist only while loaded and are capped by the setting, the rounds in
            // the gun's belt and the proxy round count; 4, 10 and 8 give 4.
            snappedCount = Mathf.Min(SnappedFeedTrayRounds, gun.BeltDD.BeltRounds.Count, proxyRounds.Count);
        }

        // For example 30 rounds left in the magazine plus 4 in the gun keep the first 34 bullets
        // visited active.
        int totalActiveBullets = _magazine.m_numRounds;
        if (currentlyLoaded && gun.BeltDD != null)
        {
            totalActiveBullets += gun.BeltDD.BeltRounds.Count;
        }

        // Advances only for non-null bullets, so empty slots never create gaps on the tray or in
        // the chain.
        int chainIndex = 0;

        Quaternion hangingRot = Quaternion.Euler(HangingRotationOffset);
        Quaternion anchorRot = !currentlyLoaded ? anchor.rotation : gun.transform.rotation;
        Quaternion snappedRot = anchorRot * Quaternion.Euler(FeedTrayRotationOffset);

        // The last snapped proxy round, or the anchor when none are snapped, is what the first
        // hanging bullet's link turns toward.
        Vector3 previousPos = anchor.position;

        int pinned = Mathf.Clamp(PinnedNodes, 1, _positions.Length);

        for (int bulletIndex = 0; bulletIndex < _magazine.DisplayBullets.Length; bulletIndex++)
        {
            int index = !ReverseBulletOrder ? bulletIndex : _magazine.DisplayBullets.Length - 1 - bulletIndex;
            GameObject bulletObj = _magazine.DisplayBullets[index];
            if (bulletObj == null)
            {
                continue;
            }

            bool isActive = chainIndex < totalActiveBullets;
            if (bulletObj.activeSelf != isActive)
            {
                bulletObj.SetActive(isActive);
            }
            if (!isActive)
            {
                continue;
            }

            Transform bulletTransform = bulletObj.transform;

            // Snapped tray rounds
            if (chainIndex < snappedCount && proxyRounds != null && chainIndex < proxyRounds.Count && proxyRounds[chainIndex] != null)
            {
                Transform proxyRound = proxyRounds[chainIndex];
                bulletTransform.position = proxyRound.position;

                Quaternion finalRot = snappedRot;
                if (FeedTrayPerBulletRotationOffsets != null && chainIndex < FeedTrayPerBulletRotationOffsets.Length)
                {
                    finalRot = anchorRot * Quaternion.Euler(FeedTrayPerBulletRotationOffsets[chainIndex]);
                }
                bulletTransform.rotation = finalRot;

                // A snapped round's link turns toward the next snapped round, or toward the first
                // simulated node after the last one; while loaded that is node 1, because node 0
                // sits on the anchor round.
                Transform linkChild = _cachedLinkTransforms[index];
                if (linkChild != null)
                {
                    linkChild.localPosition = _originalLinkLocalPositions[index];

                    Vector3 nextRoundPos;
                    if (chainIndex + 1 < snappedCount && proxyRounds[chainIndex + 1] != null)
                    {
                        nextRoundPos = proxyRounds[chainIndex + 1].position;
                    }
                    else
                    {
                        int firstSimulatedNodeIdx = currentlyLoaded ? 1 : 0;
                        if (firstSimulatedNodeIdx >= _positions.Length) firstSimulatedNodeIdx = _positions.Length - 1;
                        nextRoundPos = _positions[firstSimulatedNodeIdx];
                    }

                    Vector3 worldDir = (nextRoundPos - proxyRound.position).normalized;
                    if (ReverseBeltDirection) worldDir = -worldDir;

                    if (worldDir != Vector3.zero)
                    {
                        // The world direction is brought into the round's local space and
                        // flattened onto its local XY plane, and the link turns by the angle from
                        // local up about local Z.
                        Vector3 localDir = Quaternion.Inverse(finalRot) * worldDir;
                        Vector3 projected = Vector3.ProjectOnPlane(localDir, Vector3.forward).normalized;
                        if (projected.sqrMagnitude > SqrMagnitudeEpsilon)
                        {
                            float signedAngle = SignedAngle(Vector3.up, projected, Vector3.forward);
                            linkChild.localRotation = Quaternion.AngleAxis(signedAngle, Vector3.forward) * _originalLinkLocalRotations[index];
                        }
                        else
                        {
                            linkChild.localRotation = _originalLinkLocalRotations[index];
                        }
                    }
                    else
                    {
                        linkChild.localRotation = _originalLinkLocalRotations[index];
                    }
                }

                previousPos = proxyRound.position;
            }
            else
            {
                // Simulated nodes
                int simIdx = chainIndex - snappedCount;
                // While loaded, node 0 sits on the last snapped round, so hanging bullets start at
                // node 1: with 4 snapped, chain index 4 goes on node 1. Indices past the end share
                // the last node.
                int posIdx = currentlyLoaded ? simIdx + 1 : simIdx;
                if (posIdx >= _positions.Length) posIdx = _positions.Length - 1;

                Vector3 nodePos = _positions[posIdx];
                bulletTransform.position = nodePos;

                Vector3 pathDir = Vector3.zero;
                // Path direction is taken toward the next node, or from the previous one at the
                // end of the chain.
                if (posIdx < _positions.Length - 1)
                {
                    pathDir = (_positions[posIdx + 1] - _positions[posIdx]).normalized;
                }
                else if (posIdx > 0)
                {
                    pathDir = (_positions[posIdx] - _positions[posIdx - 1]).normalized;
                }

                if (ReverseBeltDirection)
                {
                    pathDir = -pathDir;
                }

                // The test uses the hanging index, not the node index, so while loaded one extra
                // bullet keeps the fixed rotation.
                if (simIdx < pinned)
                {
                    bulletTransform.rotation = currentlyLoaded ? gun.transform.rotation * hangingRot : anchor.rotation * hangingRot;
                }
                else
                {
                    if (pathDir.sqrMagnitude > SqrMagnitudeEpsilon)
                    {
                        Vector3 upRef = currentlyLoaded ? gun.transform.forward : anchor.forward;
                        Vector3 forwardRef = pathDir;

                        // When the path nearly lines up with the reference forward axis, |dot|
                        // above 0.98 or within about 11.5 degrees, LookRotation would be unstable,
                        // so the reference down axis is used as up instead.
                        if (Mathf.Abs(Vector3.Dot(upRef.normalized, forwardRef.normalized)) > 0.98f)
                        {
                            forwardRef = currentlyLoaded ? -gun.transform.up : -anchor.up;
                        }

                        // The bullet's forward stays on the gun or anchor forward axis and its up
                        // follows the belt path, before the hanging offset is added.
                        bulletTransform.rotation = Quaternion.LookRotation(upRef, forwardRef) * hangingRot;
                    }
                }

                Transform linkChild = _cachedLinkTransforms[index];
                if (linkChild != null)
                {
                    linkChild.localPosition = _originalLinkLocalPositions[index];
                    // A hanging bullet's link turns back toward the bullet placed before it, on
                    // the tray or in the chain.
                    Vector3 nextDir = previousPos - nodePos;
                    if (nextDir.sqrMagnitude > SqrMagnitudeEpsilon)
                    {
                        Vector3 worldDir = nextDir.normalized;
                        if (ReverseBeltDirection) worldDir = -worldDir;
                        Vector3 localDir = bulletTransform.InverseTransformDirection(worldDir).normalized;
                        Vector3 projected = Vector3.ProjectOnPlane(localDir, Vector3.forward).normalized;
                        if (projected.sqrMagnitude > SqrMagnitudeEpsilon)
                        {
                            float signedAngle = SignedAngle(Vector3.up, projected, Vector3.forward);
                            linkChild.localRotation = Quaternion.AngleAxis(signedAngle, Vector3.forward) * _originalLinkLocalRotations[index];
                        }
                        else
                        {
                            linkChild.localRotation = _originalLinkLocalRotations[index];
                        }
                    }
                    else
                    {
                        linkChild.localRotation = _originalLinkLocalRotations[index];
                    }
                }

                previousPos = nodePos;
            }
            chainIndex++;
        }
    }

    /// <summary>
    /// While loaded with snapped rounds, the chain hangs from the last snapped proxy round; with 4
    /// snapped that is proxy index 3. Otherwise it is the exit point or this transform.
    /// </summary>
    private Transform GetAnchorTransform()
    {
        if (_magazine.FireArm != null && _magazine.FireArm.BeltDD != null && _magazine.FireArm.BeltDD.ProxyRounds != null)
        {
            List<Transform> proxyRounds = _magazine.FireArm.BeltDD.ProxyRounds;
            if (proxyRounds.Count == 0) return BeltExitPoint != null ? BeltExitPoint : transform;

            int snappedCount = Mathf.Min(SnappedFeedTrayRounds, _magazine.FireArm.BeltDD.BeltRounds.Count, proxyRounds.Count);
            if (snappedCount <= 0) return BeltExitPoint != null ? BeltExitPoint : transform;

            int anchorBulletIdx = Mathf.Clamp(snappedCount - 1, 0, proxyRounds.Count - 1);

            if (anchorBulletIdx >= 0 && anchorBulletIdx < proxyRounds.Count && proxyRounds[anchorBulletIdx] != null)
            {
                return proxyRounds[anchorBulletIdx];
            }
        }
        return BeltExitPoint != null ? BeltExitPoint : transform;
    }

    /// <summary>
    /// Collects every renderer under each proxy round of the gun, inactive ones included, replacing
    /// any earlier list.
    /// </summary>
    private void CacheGunRenderers(FVRFireArm gunContext)
    {
        _cachedGunRenderers.Clear();
        if (gunContext == null) return;

        if (gunContext.BeltDD != null && gunContext.BeltDD.ProxyRounds != null)
        {
            List<Transform> proxyRounds = gunContext.BeltDD.ProxyRounds;
            for (int i = 0; i < proxyRounds.Count; i++)
            {
                if (proxyRounds[i] != null)
                {
                    Renderer[] rends = proxyRounds[i].GetComponentsInChildren<Renderer>(true);
                    _cachedGunRenderers.AddRange(rends);
                }
            }
        }
    }

    /// <summary>
    /// Only the renderers cached at load time are switched; the list is empty again after the
    /// unload branch clears it.
    /// </summary>
    private void SetGunProxyRenderersEnabled(bool enabled, FVRFireArm gunContext)
    {
        for (int i = 0; i < _cachedGunRenderers.Count; i++)
        {
            if (_cachedGunRenderers[i] != null)
            {
                _cachedGunRenderers[i].enabled = enabled;
            }
        }
    }

    /// <summary>
    /// Searches direct children only and returns the first whose name contains LinkChildName in any
    /// case, so both "Link" and "Bullet_link_01" match "link".
    /// </summary>
    private Transform GetLinkChild(Transform bulletParent)
    {
        if (bulletParent == null || string.IsNullOrEmpty(LinkChildName)) return null;

        for (int i = 0; i < bulletParent.childCount; i++)
        {
            Transform child = bulletParent.GetChild(i);
            if (child != null && child.name.IndexOf(LinkChildName, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return child;
            }
        }
        return null;
    }

    private void RestoreDisplayBulletSetting()
    {
        if (_magazine != null)
        {
            _magazine.HidesAllDisplayBulletsWhenGrabbed = _originalHidesDisplayBullets;
        }
    }

    /// <summary>
    /// OnDisable and OnDestroy both restore; running it twice leaves the same state.
    /// </summary>
    private void OnDisable()
    {
        RestoreNativeStates();
    }

    private void OnDestroy()
    {
        RestoreNativeStates();
    }

    /// <summary>
    /// Puts back the magazine's display-bullet flag and every reload trigger and collider state
    /// saved in Awake.
    /// </summary>
    private void RestoreNativeStates()
    {
        RestoreDisplayBulletSetting();
        if (_nativeTriggers == null) return;

        for (int i = 0; i < _nativeTriggers.Length; i++)
        {
            if (_nativeTriggers[i] == null)
            {
                continue;
            }
            _nativeTriggers[i].enabled = _originalTriggerStates[i];
            Collider triggerCollider = _nativeTriggers[i].GetComponent<Collider>();
            if (triggerCollider != null)
            {
                triggerCollider.enabled = _originalColliderStates[i];
            }
        }
    }

    /// <summary>
    /// Lays the existing chain back along the unloaded exit direction with zero velocity, keeping
    /// its length; before the chain exists it does nothing.
    /// </summary>
    [ContextMenu("Reset Chain")]
    public void ResetChain()
    {
        Transform anchor = BeltExitPoint != null ? BeltExitPoint : transform;
        if (_positions == null || _positions.Length == 0) return;

        Vector3 worldExitDir = anchor.TransformDirection(UnloadedExitDirection.normalized);
        for (int i = 0; i < _positions.Length; i++)
        {
            _positions[i] = anchor.position + worldExitDir * (NodeDistance * i);
            _prevPositions[i] = _positions[i];
        }
    }

    /// <summary>
    /// Draws the detection sphere and the chain in the editor: green for the anchor and pinned
    /// nodes, yellow lines and cyan points for free nodes, red for the last node. Outside play mode
    /// it previews the straight unloaded layout.
    /// </summary>
    private void OnDrawGizmos()
    {
        Transform anchor = BeltExitPoint != null ? BeltExitPoint : transform;
        Vector3 origin = anchor.position;
        Vector3 worldExitDir = anchor.TransformDirection(UnloadedExitDirection.normalized);

        bool playing = _chainInitialized && Application.isPlaying;
        int count = (_positions != null && _positions.Length > 0) ? _positions.Length : ChainNodeCount;
        int pinned = Mathf.Clamp(PinnedNodes, 1, count);

        Gizmos.color = Color.green;
        Gizmos.DrawSphere(origin, 0.01f);
        Gizmos.color = new Color(0f, 1f, 0f, 0.15f);
        // The sphere sits at the exit point, though while the belt end is held the scan uses the
        // belt grab trigger's position.
        Gizmos.DrawSphere(origin, LoadDetectionRadius);

        Vector3 prev = origin;
        for (int i = 1; i < count; i++)
        {
            // Live node positions are drawn only while playing with a built chain; otherwise each
            // point is placed on the straight exit line.
            Vector3 pos = playing && i < _positions.Length
                ? _positions[i]
                : origin + worldExitDir * (NodeDistance * i);

            Gizmos.color = i >= pinned ? Color.yellow : Color.green;
            Gizmos.DrawLine(prev, pos);

            Gizmos.color = i >= pinned ? Color.cyan : Color.green;
            Gizmos.DrawSphere(pos, 0.005f);

            prev = pos;
        }

        Gizmos.color = Color.red;
        Gizmos.DrawSphere(prev, 0.008f);
    }
}
