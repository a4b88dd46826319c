/*
 * Simulates a hinged feed cover on a firearm. While the cover is held, its angle follows the
 * grabbing hand. A forward bolt or an unpressed latch button limits that angle, and on release the
 * cover snaps open or shut. Update runs every frame. It keeps a linked feed tray from sitting
 * above the cover and rejects magazines while the tray is raised. It also watches the belt round
 * count so that an emptied belt leaves a spent link, which a Poke swipe or a tipped firearm
 * clears. It slams a non-returning charging handle forward once the bolt runs home, and it can
 * swing a free cover under gravity. Every change to the angle goes through SetAngle. Each close
 * calls TryTriggerSlamMisfeed and RollForMislatch, which may waste a round or leave the cover
 * ajar.
 */
using FistVR;
using UnityEngine;

public class AdvanceTopCoverControl : FVRFireArmTopCoverAdvanced
{
    /// <summary>
    /// Picks the local Euler component that SetAngle writes, the reference-transform axis that
    /// UpdateInteraction measures around, and the local axis that TransformMassOffsetAtAngle
    /// rotates about; all three must match the model's real hinge.
    /// </summary>
    public enum HingeAxis
    {
        X,
        Y,
        Z
    }

    /// <summary>
    /// Read by IsLatchButtonPressed; each choice accepts either the press edge or the held state of
    /// its input.
    /// </summary>
    public enum LatchButtonInput
    {
        TouchpadOrJoystick,
        BYButton,
        AXButton,
        TriggerPress
    }

    public enum LinkReloadEnforcementMode
    {
        /// <summary>
        /// The retained link is purely visual here and blocks nothing.
        /// </summary>
        Disabled,
        /// <summary>
        /// While a link is retained, every RollForMislatch call leaves the cover ajar instead of
        /// rolling the random chance.
        /// </summary>
        LatchGate,
        /// <summary>
        /// While a link is retained, Update ejects any belt or belt box whose round count rises
        /// from zero; like LatchGate, this only acts while EnableAllJamsAndMisfeeds is true.
        /// </summary>
        HardBeltLockout
    }

    /// <summary>
    /// The toggle gates the slingshot pop and round waste, slam misfeeds, every mislatch roll
    /// including the LatchGate block, and the HardBeltLockout ejection; the bolt interlock, the
    /// latch button and link retention still act when it is false.
    /// </summary>
    [Header("Master Jam Toggle")]
    [Tooltip("If false, disables all jams, misfeeds, handle lockouts, and mislatches.")]
    public bool EnableAllJamsAndMisfeeds = true;

    [Header("Axis Configuration")]
    [Tooltip("Local axis around which the top cover rotates.")]
    public HingeAxis RotationHingeAxis = HingeAxis.X;

    [Header("Bolt Interlock")]
    [Tooltip("If true, the top cover cannot be opened fully unless the bolt is locked to the rear on OpenBoltReceiver firearms.")]
    public bool RequireBoltAtRearToMove = true;
    /// <summary>
    /// While the bolt is not rearward, UpdateInteraction caps the angle at MinMaxAngle.x plus this
    /// value, so the default lets the cover lift 0.75 degrees before it stops.
    /// </summary>
    [Tooltip("Maximum angle in degrees the cover can move when pulled while the bolt is forward.")]
    [Range(0f, 5f)]
    public float InterlockJiggleMaxAngle = 0.75f;
    [Tooltip("Optional sound played when pulling against the bolt interlock.")]
    public AudioEvent InterlockRattleSound;

    /// <summary>
    /// With the manual handle, Start sets the handle's ForwardSpeed to zero, and OnDestroy restores
    /// the value saved at Start.
    /// </summary>
    [Header("Non-Reciprocating Charging Handle")]
    [Tooltip("If true, the charging handle will not auto-return forward when released.")]
    public bool EnableManualChargingHandle = true;
    [Tooltip("If true, firing with the handle rearward slingshots the handle forward.")]
    public bool SlingshotHandleOnFire = true;
    [Tooltip("Speed at which the handle slams forward when slingshotted.")]
    public float SlingshotSpeed = 3.5f;
    [Tooltip("Optional sound played when the bolt slams the charging handle forward.")]
    public AudioEvent HandleSlingshotSound;
    /// <summary>
    /// Compared against Random.value on each slingshot, so 0.65 pops the cover on about 65 percent
    /// of slams; a cover that is already ajar is not rolled.
    /// </summary>
    [Range(0f, 1f)]
    [Tooltip("Chance that firing with the handle rearward pops the top cover latch ajar.")]
    public float SlingshotPopCoverChance = 0.65f;
    /// <summary>
    /// A successful roll passes SlamVelocityThreshold itself as the speed, which always meets the
    /// threshold, so a round is lost whenever CanMisfeedOnSlam is true and an attached belt holds
    /// rounds.
    /// </summary>
    [Range(0f, 1f)]
    [Tooltip("Chance that firing with the handle rearward wastes a belt round.")]
    public float SlingshotWasteAmmoChance = 0.35f;

    [Header("Latch Button Release")]
    [Tooltip("If true, opening the top cover requires pressing a controller button on the grabbing hand.")]
    public bool RequireLatchButtonToOpen = false;
    [Tooltip("Which controller input acts as the latch release button.")]
    public LatchButtonInput LatchReleaseButton = LatchButtonInput.TouchpadOrJoystick;
    /// <summary>
    /// Same kind of cap as the interlock, applied while the latch button is required and has not
    /// been pressed during this grab.
    /// </summary>
    [Tooltip("Maximum angle in degrees the cover can move when pulled without pressing the latch release button.")]
    [Range(0f, 5f)]
    public float LatchJiggleMaxAngle = 0.5f;
    [Tooltip("Optional sound played when the latch release button is pressed.")]
    public AudioEvent LatchUnlockSound;
    [Tooltip("Optional sound played when pulling the cover while the latch is locked.")]
    public AudioEvent LatchRattleSound;

    [Header("Bump / Slap to Slam Down")]
    [Tooltip("If true, bumping the top cover with a controller plays feedback or slams it shut.")]
    public bool AllowBumpToSlam = true;
    /// <summary>
    /// The range applies only to a cover that is not closed; a mislatched cover ignores it and can
    /// be slapped shut from any angle.
    /// </summary>
    [Tooltip("Minimum angle in degrees above which a bump slams the cover shut.")]
    public float BumpMinAngle = 0f;
    [Tooltip("Maximum angle in degrees below which a bump slams the cover shut.")]
    public float BumpMaxAngle = 125f;
    /// <summary>
    /// Measured between the hand velocity and the reference transform's down direction, so the
    /// default of 65 accepts a slap up to 65 degrees off vertical.
    /// </summary>
    [Tooltip("Maximum allowed angle in degrees between the hand velocity and straight down.")]
    public float BumpMaxDownwardAngle = 65f;
    [Tooltip("Minimum hand speed in meters per second required to slam the cover shut.")]
    public float BumpSlamVelocityThreshold = 0.25f;
    [Tooltip("Optional sound played when bumping the cover.")]
    public AudioEvent BumpSlamSound;

    /// <summary>
    /// Retention happens only on the frame the belt count drops from above zero to zero, so a belt
    /// that was inserted empty never leaves a link.
    /// </summary>
    [Header("Spent Link Retention and Clearing")]
    [Tooltip("If true, firing the last round of a belt leaves an empty link on the feed tray.")]
    public bool EnableSpentLinkRetention = true;
    [Tooltip("Visual GameObject representing the empty link on the feed tray.")]
    public GameObject SpentLinkObject;
    [Tooltip("Optional physics prefab of the link spawned into the world when cleared.")]
    public GameObject PhysicalLinkPrefab;
    [Tooltip("Minimum hand velocity in meters per second required to swipe the spent link off the tray.")]
    public float LinkSwipeVelocityThreshold = 0.6f;
    /// <summary>
    /// With the defaults, a stubborn link needs 0.6 × 2 = 1.2 m/s of hand speed, as
    /// GetRequiredLinkClearSpeed computes.
    /// </summary>
    [Tooltip("If true, some spent links stick in the feed pawls, requiring a harder swipe or lifting the feed tray.")]
    public bool EnableStubbornLinkChance = true;
    [Range(0f, 1f)]
    [Tooltip("Probability that an emptied belt leaves a stubborn link.")]
    public float StubbornLinkChance = 0.35f;
    [Tooltip("Force multiplier required to swipe away a stubborn link.")]
    public float StubbornLinkSwipeMultiplier = 2f;
    [Tooltip("How an uncleared spent link impacts reloading.")]
    public LinkReloadEnforcementMode LinkReloadEnforcement = LinkReloadEnforcementMode.LatchGate;
    /// <summary>
    /// Swipe and spill directions scale this by 1.5, and ClearSpentLink's fallback flick does the
    /// same.
    /// </summary>
    [Tooltip("Impulse force applied to the physical link when cleared.")]
    public float LinkEjectForce = 1.6f;
    [Tooltip("Time in seconds before the spawned physical link despawns.")]
    public float LinkDebrisLifetime = 10f;
    [Tooltip("Optional sound played when clearing the spent link.")]
    public AudioEvent LinkFlickSound;

    [Header("Slam-Shut Misfeed")]
    [Tooltip("If true, closing the cover violently wastes the next round on the belt.")]
    public bool CanMisfeedOnSlam = true;
    /// <summary>
    /// Compared with the hand speed at release or at a bump; the speed must be at least this value.
    /// </summary>
    [Tooltip("Hand speed in meters per second at closing above which a misfeed is triggered.")]
    public float SlamVelocityThreshold = 2.5f;
    [Tooltip("Optional sound played when a slammed cover causes a misfeed.")]
    public AudioEvent MisfeedSound;

    [Header("Component References")]
    public OpenBoltChargingHandle TargetChargingHandle;
    public OpenBoltReceiverBolt TargetBolt;
    /// <summary>
    /// Start makes this cover the tray's TopCover if the tray has none, and Update keeps the tray's
    /// angle no higher than the cover's.
    /// </summary>
    public AdvanceFeedTrayControl TargetFeedTray;

    [Header("Gravity Physics")]
    [Tooltip("If false, cover uses stock friction hold. If true, dynamic gravity swinging is enabled.")]
    public bool UseGravityPhysics = false;
    /// <summary>
    /// At 60 degrees per second and 90 frames per second, the cover moves about 0.67 degrees each
    /// frame.
    /// </summary>
    [Tooltip("Speed in degrees per second the cover swings under gravity.")]
    public float GravitySettleSpeed = 60f;
    /// <summary>
    /// TransformMassOffsetAtAngle rotates this direction to each end of the range, and the cover
    /// settles toward whichever end points it more along gravity.
    /// </summary>
    [Tooltip("Direction in cover local space at closed angle pointing toward its center of mass.")]
    public Vector3 LocalMassOffsetAtClosed = Vector3.forward;

    [Header("Imperfect Latch")]
    [Range(0f, 1f)]
    [Tooltip("Chance that closing the cover leaves it resting slightly ajar.")]
    public float MislatchChance = 0.15f;
    /// <summary>
    /// With MinMaxAngle.x at 0 and the default of 8, an ajar cover rests at 8 degrees and the
    /// firearm's IsTopCoverUp flag reads true.
    /// </summary>
    [Tooltip("Resting angle offset in degrees above MinMaxAngle.x when imperfectly latched.")]
    public float MislatchRestAngle = 8f;

    [Header("Debugging")]
    public bool debug = false;

    // Internal Variables
    private float m_currentAngle;
    /// <summary>
    /// True for the length of a grab; Update skips gravity and Poke ignores pokes while it is set.
    /// </summary>
    private bool m_isBeingHeld;
    /// <summary>
    /// Set when the cover rests ajar at MislatchRestAngle. It stops gravity settling and lets a
    /// slap close the cover from any angle. A grab or a successful slap clears it.
    /// </summary>
    private bool m_isImperfectlyLatched;
    /// <summary>
    /// Only consulted when RequireLatchButtonToOpen is true. It is set by the button or by passing
    /// SnappingThresholds.x, and cleared whenever the cover seats fully shut.
    /// </summary>
    private bool m_isLatchUnlocked;
    /// <summary>
    /// Limits each rattle to once per grab; BeginInteraction resets both flags.
    /// </summary>
    private bool m_hasPlayedInterlockRattle;
    private bool m_hasPlayedLatchRattle;

    // Spent Link status
    private bool m_hasRetainedSpentLink;
    /// <summary>
    /// Rolled once when a link is retained and cleared together with the link.
    /// </summary>
    private bool m_isLinkStubborn;

    // Handle status
    private float m_origHandleForwardSpeed = 1f;
    /// <summary>
    /// Update re-arms this whenever the bolt is rearward, so the handle slams at most once per bolt
    /// cycle.
    /// </summary>
    private bool m_hasSlingshottedThisCycle;
    /// <summary>
    /// True from the slam until the handle reaches Forward; while it is set, Update does not try
    /// another slam.
    /// </summary>
    private bool m_isSlingshotMoving;
    /// <summary>
    /// True when a grab began within 5 degrees of closed, so the cover-up sound plays once as the
    /// hand lifts past 10 degrees.
    /// </summary>
    private bool m_startedGrabFromClosed;

    // Debounce tracking variables to prevent instant ejection spikes
    private bool m_wasBeltLoadedLastFrame;
    /// <summary>
    /// Seconds left before a freshly retained link may be swiped; Update counts it down by
    /// deltaTime.
    /// </summary>
    private float m_linkClearCooldown;

    // Cached base transform rotations
    private Vector3 m_initialLocalEuler;
    /// <summary>
    /// Saved in Awake so that each retention jitters from the same base pose instead of adding to
    /// the last offset.
    /// </summary>
    private Vector3 m_spentLinkInitialLocalPos;
    private Quaternion m_spentLinkInitialLocalRot;

    public override void Awake()
    {
        base.Awake();
        // SetAngle rebuilds the rotation from these cached angles, so they must be read before
        // anything rotates the cover.
        m_initialLocalEuler = transform.localEulerAngles;

        // A reference that is the cover or moves with it would turn with the hand-driven angle and
        // make the measurement self-referential. It is therefore replaced by the firearm, then the
        // parent, then the cover itself.
        if (BaseVector == null || BaseVector == transform || BaseVector.IsChildOf(transform))
        {
            FVRFireArm parentFirearm = GetComponentInParent<FVRFireArm>();
            BaseVector = parentFirearm != null ? parentFirearm.transform : (transform.parent != null ? transform.parent : transform);
        }

        if (SpentLinkObject != null)
        {
            m_spentLinkInitialLocalPos = SpentLinkObject.transform.localPosition;
            m_spentLinkInitialLocalRot = SpentLinkObject.transform.localRotation;
        }
    }

    public override void Start()
    {
        base.Start();

        if (FireArm != null)
        {
            // Try to locate handle and bolt on parent firearm
            if (TargetChargingHandle == null)
            {
                // The charging handle and feed tray are found anywhere under the firearm; the bolt
                // comes from the receiver only when the firearm is an OpenBoltReceiver.
                TargetChargingHandle = FireArm.GetComponentInChildren<OpenBoltChargingHandle>();
            }

            if (TargetBolt == null && FireArm is OpenBoltReceiver openBoltReceiver)
            {
                TargetBolt = openBoltReceiver.Bolt;
            }

            if (TargetFeedTray == null)
            {
                TargetFeedTray = FireArm.GetComponentInChildren<AdvanceFeedTrayControl>();
            }
        }

        // Link cover with the feed tray so it physically pushes it up to clear extraction path
        if (TargetFeedTray != null && TargetFeedTray.TopCover == null)
        {
            // Only fills an empty slot, so a tray already wired to another cover keeps it.
            TargetFeedTray.TopCover = this;
        }

        // Setup handle settings
        if (TargetChargingHandle != null)
        {
            // Saved before zeroing so OnDestroy and the end of a slingshot can put the original
            // speed back.
            m_origHandleForwardSpeed = TargetChargingHandle.ForwardSpeed;
            if (EnableManualChargingHandle)
            {
                TargetChargingHandle.ForwardSpeed = 0f; // Prevent auto-return
            }
        }

        // Ensure link is hidden on spawn
        if (SpentLinkObject != null)
        {
            SpentLinkObject.SetActive(false);
        }

        // Initialize angle in rest position
        float initialAngle = (FireArm != null && FireArm.IsTopCoverUp) ? MinMaxAngle.y : MinMaxAngle.x;
        // The cover starts at whichever end matches the firearm's IsTopCoverUp flag. The belt flag
        // is then seeded from the current belt, so a belt present at start does not count as just
        // added.
        SetAngle(initialAngle);

        // Initialize belt tracking state
        m_wasBeltLoadedLastFrame = IsBeltFeedActive() && GetBeltRoundCount() > 0;
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        // Restore handle settings
        if (TargetChargingHandle != null)
        {
            // The handle is a separate component whose speed this class changed in Start, so it
            // gets its value back when the cover is destroyed.
            TargetChargingHandle.ForwardSpeed = m_origHandleForwardSpeed;
        }
    }

    private void Update()
    {
        // ============================================================================
        // 1. Feed Tray Interlock & Child MagazineSensor Cross-Link
        // ============================================================================
        if (TargetFeedTray != null)
        {
            // The tray may sit below the cover but never above it. Closing from 40 to 20 degrees
            // with the tray at 30 drags the tray to 20, while a tray at 10 is left alone.
            if (m_currentAngle < TargetFeedTray.GetAngle())
            {
                TargetFeedTray.SetAngle(m_currentAngle); // Sync feed tray angle up as this cover closes
            }

            // Block any magazine from entering if the tray is actively raised up
            if (TargetFeedTray.GetAngle() > 5f && FireArm != null)
            {
                // Forcefully reject magazines that attempt to loaded into a tray being held up by the topcover
                if (FireArm.HasBelt || FireArm.Magazine != null)
                {
                    // This runs every frame while the tray is above 5 degrees, so anything
                    // inserted is pushed out again until the tray comes down.
                    FireArm.EjectMag(false); // Safely remove loaded mag, pushing it out of the catch slot instead of loading
                    if (debug)
                    {
                        Debug.Log("AdvanceTopCoverControl: Magazine rejected - feed tray is currently lifted.");
                    }
                }
            }
        }

        // ============================================================================
        // 2. Sequential Spent Link Retention & Flicking Logic
        // ============================================================================
        if (m_linkClearCooldown > 0f)
        {
            // Can go below zero; CanClearLink only checks for zero or less.
            m_linkClearCooldown -= Time.deltaTime;
        }

        if (FireArm != null && EnableSpentLinkRetention)
        {
            // Counts an attached belt or a belt box magazine, with the same precedence as
            // GetBeltRoundCount.
            bool isBeltActive = IsBeltFeedActive();
            bool heldMagActive = FireArm.Magazine != null && FireArm.Magazine.IsHeld;

            // When no belt feed is active, or the loaded magazine is still in a hand, the else
            // branch clears the flag. The next frame with rounds then counts as freshly added.
            if (isBeltActive && !heldMagActive)
            {
                int currentBeltRounds = GetBeltRoundCount();

                // 2A. Retain the link ONLY when a loaded belt transitions from HAS ROUNDS to EMPTY (trigger held to emptiness)
                if (m_wasBeltLoadedLastFrame && currentBeltRounds == 0 && !m_hasRetainedSpentLink)
                {
                    // The guard on m_hasRetainedSpentLink keeps one link per emptying; a second
                    // link never stacks.
                    m_hasRetainedSpentLink = true;
                    m_linkClearCooldown = 0.25f; // Protect fresh link from instant ejection spikes

                    // Roll for stubborn link chance
                    m_isLinkStubborn = EnableStubbornLinkChance && (Random.value < StubbornLinkChance);

                    // Show link visual on the feed tray
                    if (SpentLinkObject != null)
                    {
                        // Adds up to ±0.0015 sideways and ±0.002 fore-aft in local position, plus
                        // a few degrees of rotation, to the cached pose each time.
                        SpentLinkObject.transform.localPosition = m_spentLinkInitialLocalPos + new Vector3(
                            Random.Range(-0.0015f, 0.0015f),
                            0f,
                            Random.Range(-0.002f, 0.002f)
                        );
                        SpentLinkObject.transform.localRotation = m_spentLinkInitialLocalRot * Quaternion.Euler(
                            Random.Range(-4f, 4f),
                            Random.Range(-8f, 8f),
                            Random.Range(-4f, 4f)
                        );
                        SpentLinkObject.SetActive(true);
                    }

                    if (debug)
                    {
                        Debug.Log("AdvanceTopCoverControl: Belt emptied. Single link retained on feed tray.");
                    }
                }
                // 2B. LINK RELOAD LOCK - Prevent reloading ANYTHING if a spent link is retained and HardBeltLockout is active
                if (EnableAllJamsAndMisfeeds && LinkReloadEnforcement == LinkReloadEnforcementMode.HardBeltLockout && m_hasRetainedSpentLink)
                {
                    // A count that rises from zero since last frame means a belt was just added.
                    // With a link still on the tray, it is ejected on every such frame.
                    bool justAddedRound = !m_wasBeltLoadedLastFrame && currentBeltRounds > 0;
                    if (justAddedRound)
                    {
                        FireArm.EjectMag(false); // Eject new round dropped into or inserted on top of spent link!
                        if (debug)
                        {
                            Debug.Log("AdvanceTopCoverControl: Belt rejected - spent link must be cleared first.");
                        }
                    }
                }

                // Written last, after both checks have read the previous frame's value.
                m_wasBeltLoadedLastFrame = currentBeltRounds > 0;
            }
            else
            {
                m_wasBeltLoadedLastFrame = false;
            }
        }

        // ============================================================================
        // 2C. Link Disappearance: If the top cover is opened wide with a link retained, it pops out
        // ============================================================================
        if (m_hasRetainedSpentLink && m_currentAngle > MinMaxAngle.x + 15f)
        {
            // A link spills only with the cover more than 15 degrees past closed and the firearm
            // rolled well over.
            if (FireArm != null)
            {
                // Check firearm roll orientation to see if it is tipped over
                // When rolled far enough, gravity spills the link out
                float rollAngle = Mathf.Abs(FireArm.transform.localEulerAngles.z);
                // localEulerAngles.z runs from 0 to 360, and folding values above 180 gives the
                // tilt either way. For example, 300 becomes 60, which is past the 55 degree limit,
                // so the link spills.
                if (rollAngle > 180f)
                {
                    rollAngle = Mathf.Abs(rollAngle - 360f);
                }

                if (rollAngle > 55f)
                {
                    Vector3 spillDir = FireArm.transform.right * Mathf.Sign(FireArm.transform.localEulerAngles.z);
                    // Adds a downward push so the spilled link drops away from the tray.
                    ClearSpentLink(spillDir * (LinkEjectForce * 1.5f) + Vector3.down * (0.8f));
                }
            }
        }

        // ============================================================================
        // 3. Slingshot Handle Reset Logic
        // ============================================================================
        if (TargetBolt != null)
        {
            // Once the bolt is back at the rear, re-arm the slingshot for the next cycle
            bool boltRearward = TargetBolt.CurPos == OpenBoltReceiverBolt.BoltPos.Rear || TargetBolt.CurPos == OpenBoltReceiverBolt.BoltPos.Locked;
            // Rear, Locked and LockedToRear all re-arm the slam, matching the states the bolt
            // interlock treats as rearward.
            if (boltRearward || TargetBolt.CurPos == OpenBoltReceiverBolt.BoltPos.LockedToRear)
            {
                m_hasSlingshottedThisCycle = false;
            }
        }

        // Trigger slingshot slam if handle is rearward and bolt has run forward
        if (SlingshotHandleOnFire && TargetChargingHandle != null && TargetBolt != null)
        {
            // The slam is in progress, so Update only waits for it to finish.
            if (m_isSlingshotMoving)
            {
                // Stop slamming animation once handle reaches forward position
                if (TargetChargingHandle.CurPos == OpenBoltChargingHandle.BoltHandlePos.Forward)
                {
                    // Once the slam has carried it home the handle gets back what Start left:
                    // 0 for the manual, non-returning handle, else its own speed.
                    TargetChargingHandle.ForwardSpeed = EnableManualChargingHandle ? 0f : m_origHandleForwardSpeed;
                    // Clearing this lets the next bolt cycle, once re-armed, start another slam.
                    m_isSlingshotMoving = false;
                }
            }
            else if (!m_hasSlingshottedThisCycle && !TargetChargingHandle.IsHeld)
            {
                // A slam needs the handle away from Forward and not in a hand, with the bolt at
                // Forward or moving to it; that is the state after a shot with the handle left
                // back.
                if (TargetChargingHandle.CurPos != OpenBoltChargingHandle.BoltHandlePos.Forward)
                {
                    // If the bolt is forward or travelling forward
                    bool boltMovingForwardDecel = TargetBolt.CurPos == OpenBoltReceiverBolt.BoltPos.Forward || TargetBolt.CurPos == OpenBoltReceiverBolt.BoltPos.ForwardToMid;
                    if (boltMovingForwardDecel)
                    {
                        ExecuteHandleSlingshotSlam();
                    }
                }
            }
        }

        // ============================================================================
        // 4. Gravity Physics Logic
        // ============================================================================
        if (FireArm == null || m_isBeingHeld || !UseGravityPhysics || m_isImperfectlyLatched)
        {
            // The earlier sections run before this return, so gravity can be skipped without
            // stopping tray, link or handle handling.
            return;
        }

        // Check if angle is in intermediate middle state (not at rest, not at closed)
        if (m_currentAngle <= MinMaxAngle.x + 0.01f || m_currentAngle >= MinMaxAngle.y - 0.01f)
        {
            // Only angles strictly between the ends settle, with 0.01 degrees of slack. A cover
            // resting at either end stays there, because gravity never starts a move from a seated
            // position.
            return;
        }

        // Determine which way the mass pulls the cover
        Vector3 gravityUnit = Physics.gravity.normalized;

        // Transform mass offset at the angle boundaries
        Vector3 massOffsetOpen = TransformMassOffsetAtAngle(MinMaxAngle.x);
        // Each dot product is largest when that end's mass direction lines up with gravity.
        Vector3 massOffsetClosed = TransformMassOffsetAtAngle(MinMaxAngle.y);

        float dotOpen = Vector3.Dot(massOffsetOpen, gravityUnit);
        float dotClosed = Vector3.Dot(massOffsetClosed, gravityUnit);

        // The settling direction is whichever orientation aligns more with gravity
        float targetSettleAngle = dotOpen > dotClosed ? MinMaxAngle.x : MinMaxAngle.y;
        // MoveTowards never overshoots the target, so the checks below see the end angle exactly
        // when it is reached.
        float settleAngle = Mathf.MoveTowards(m_currentAngle, targetSettleAngle, GravitySettleSpeed * Time.deltaTime);

        if (settleAngle <= MinMaxAngle.x + 0.01f)
        {
            // Rested in fully closed state
            SetAngle(MinMaxAngle.x);
            // Settling shut plays the close sound, clears IsTopCoverUp and relocks the latch.
            // RollForMislatch may then leave the cover ajar, which halts gravity through
            // m_isImperfectlyLatched.
            FireArm.PlayAudioEvent(FirearmAudioEventType.TopCoverDown);
            FireArm.IsTopCoverUp = false;
            m_isLatchUnlocked = false;
            RollForMislatch();
        }
        else if (settleAngle >= MinMaxAngle.y - 0.01f)
        {
            // Rested in fully open state
            SetAngle(MinMaxAngle.y);
            // Settling open reports the cover up but does not touch the latch state.
            FireArm.PlayAudioEvent(FirearmAudioEventType.TopCoverUp);
            FireArm.IsTopCoverUp = true;
        }
        else
        {
            // Moving slowly under its own weight
            SetAngle(settleAngle);
        }
    }

    private bool IsBeltFeedActive()
    {
        if (FireArm == null)
        {
            return false;
        }

        // An attached belt is checked before a belt box magazine.
        if (FireArm.HasBelt && FireArm.BeltDD != null)
        {
            return true;
        }

        if (FireArm.Magazine != null && FireArm.Magazine.IsBeltBox)
        {
            return true;
        }

        return false;
    }

    private int GetBeltRoundCount()
    {
        if (FireArm == null)
        {
            return 0;
        }

        if (FireArm.HasBelt && FireArm.BeltDD != null)
        {
            // Uses the same source order as IsBeltFeedActive, so both methods always describe the
            // same feed; returns zero when neither feed is present.
            return FireArm.BeltDD.BeltRounds.Count;
        }

        if (FireArm.Magazine != null && FireArm.Magazine.IsBeltBox)
        {
            return FireArm.Magazine.m_numRounds;
        }

        return 0;
    }

    private void ExecuteHandleSlingshotSlam()
    {
        // Setting both flags first blocks Update from starting another slam until the bolt returns
        // rearward.
        m_hasSlingshottedThisCycle = true;
        m_isSlingshotMoving = true;

        // Slam handle forward
        TargetChargingHandle.ForwardSpeed = SlingshotSpeed;

        // Play slingshot event
        if (HandleSlingshotSound != null)
        {
            // The assigned sound is used if present; otherwise the firearm's handle-down audio
            // event plays.
            SM.PlayCoreSound(FVRPooledAudioType.GenericClose, HandleSlingshotSound, TargetChargingHandle.transform.position);
        }
        else if (FireArm != null)
        {
            FireArm.PlayAudioEvent(FirearmAudioEventType.HandleDown);
        }

        // A cover that is already ajar is not popped a second time.
        if (EnableAllJamsAndMisfeeds && !m_isImperfectlyLatched)
        {
            // Risk popping the top cover latch ajar
            if (Random.value < SlingshotPopCoverChance)
            {
                m_isImperfectlyLatched = true;
                // Uses the same ajar pose as RollForMislatch, and the firearm reports the cover as
                // up.
                SetAngle(MinMaxAngle.x + MislatchRestAngle);
                if (FireArm != null)
                {
                    FireArm.IsTopCoverUp = true;
                    FireArm.PlayAudioEvent(FirearmAudioEventType.TopCoverUp);
                }
                if (debug)
                {
                    Debug.Log("AdvanceTopCoverControl: Bolt slammed charging handle forward, popping top cover ajar.");
                }
            }
        }

        // Risk wasting ammo round during the lock-up
        if (EnableAllJamsAndMisfeeds && Random.value < SlingshotWasteAmmoChance)
        {
            // Rolled independently of the pop, so one slam may both pop the cover and waste a
            // round.
            TryTriggerSlamMisfeed(SlamVelocityThreshold);
        }
    }

    public bool HasRetainedSpentLink()
    {
        return m_hasRetainedSpentLink;
    }

    public bool CanClearLink()
    {
        return m_linkClearCooldown <= 0f;
    }

    public float GetRequiredLinkClearSpeed()
    {
        // Returns the base threshold, multiplied by StubbornLinkSwipeMultiplier only while the
        // retained link is stubborn.
        return LinkSwipeVelocityThreshold * (m_isLinkStubborn ? StubbornLinkSwipeMultiplier : 1f);
    }

    public override void Poke(FVRViveHand hand)
    {
        // The base handling runs first, and the checks below never undo it.
        base.Poke(hand);

        // Pokes are ignored while the cover is held, because the hand already controls the angle.
        if (hand == null || m_isBeingHeld)
        {
            return;
        }

        Vector3 handVelocity = hand.Input.VelLinearWorld;
        float speed = handVelocity.magnitude;

        // 1. LINK SWIPE HANDLING
        if (m_hasRetainedSpentLink && m_currentAngle > 15f && CanClearLink())
        {
            // A swipe counts only with the cover above 15 degrees and the cooldown elapsed. A poke
            // that is too slow falls through to bump handling.
            float requiredSwipeSpeed = GetRequiredLinkClearSpeed();
            if (speed >= requiredSwipeSpeed)
            {
                Vector3 ejectDir = handVelocity.normalized * (LinkEjectForce * 1.5f) + Vector3.up * 0.6f;
                ClearSpentLink(ejectDir);
                if (hand.Buzzer != null)
                {
                    hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
                }
                // Returning here stops a swipe from also slamming the cover.
                return;
            }
        }

        // 2. COVER BUMP LOGIC
        if (!AllowBumpToSlam)
        {
            return;
        }

        Transform refTransform = GetStableReferenceTransform();
        // Compared to the reference's down direction, so a downward slap means the same thing
        // whatever the cover's own tilt.
        float downwardAngle = Vector3.Angle(handVelocity.normalized, -refTransform.up);

        // Within 1 degree of closed and properly latched, a bump only gives sound and haptics.
        if (m_currentAngle <= MinMaxAngle.x + 1f && !m_isImperfectlyLatched)
        {
            // Closed cover: feedback only
            if (speed >= BumpSlamVelocityThreshold && downwardAngle <= BumpMaxDownwardAngle)
            {
                if (BumpSlamSound != null)
                {
                    SM.PlayCoreSound(FVRPooledAudioType.GenericClose, BumpSlamSound, transform.position);
                }
                else if (FireArm != null)
                {
                    FireArm.PlayAudioEvent(FirearmAudioEventType.TopCoverDown);
                }

                if (hand.Buzzer != null)
                {
                    hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
                }
            }
        }
        else
        {
            // Slam down open/middle cover
            bool inAngleRange = m_currentAngle >= BumpMinAngle && m_currentAngle <= BumpMaxAngle;
            // A mislatched cover skips the range check, so a slap can seat it from its ajar angle.
            if (!inAngleRange && !m_isImperfectlyLatched)
            {
                return;
            }

            // Both the speed and the downward direction must pass before the cover moves.
            if (speed < BumpSlamVelocityThreshold || downwardAngle > BumpMaxDownwardAngle)
            {
                return;
            }

            m_isImperfectlyLatched = false;
            SetAngle(MinMaxAngle.x);

            if (FireArm != null)
            {
                FireArm.IsTopCoverUp = false;
                FireArm.PlayAudioEvent(FirearmAudioEventType.TopCoverDown);
            }

            if (BumpSlamSound != null)
            {
                SM.PlayCoreSound(FVRPooledAudioType.GenericClose, BumpSlamSound, transform.position);
            }

            if (hand.Buzzer != null)
            {
                hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
            }

            // The hand speed decides the misfeed. With the defaults, a 0.3 m/s slap closes without
            // loss, while a 3 m/s slap wastes a round if an attached belt holds rounds.
            TryTriggerSlamMisfeed(speed);
            // The roll may leave the cover ajar again, so the latch relocks only when the cover is
            // truly seated.
            RollForMislatch();

            // Re-lock the latch once the cover is fully seated
            if (!m_isImperfectlyLatched)
            {
                m_isLatchUnlocked = false;
            }

            if (debug)
            {
                Debug.Log($"AdvanceTopCoverControl: Bump slammed cover shut at speed {speed} m/s.");
            }
        }
    }

    public void ClearSpentLink(Vector3 ejectVelocity = default)
    {
        // Returns early when no link is retained, so repeated calls from Update or Poke clear at
        // most one link.
        if (!m_hasRetainedSpentLink)
        {
            return;
        }

        m_hasRetainedSpentLink = false;
        m_isLinkStubborn = false;

        // The spawn pose is read from the visible link before it is hidden.
        Vector3 spawnPos = SpentLinkObject != null ? SpentLinkObject.transform.position : transform.position;
        Quaternion spawnRot = SpentLinkObject != null ? SpentLinkObject.transform.rotation : transform.rotation;

        if (SpentLinkObject != null)
        {
            SpentLinkObject.SetActive(false);
        }

        // Spawn physical link prefab
        if (PhysicalLinkPrefab != null)
        {
            GameObject linkInstance = Object.Instantiate(PhysicalLinkPrefab, spawnPos, spawnRot);
            // Detaching the instance keeps it from following the firearm after spawning.
            linkInstance.transform.SetParent(null);

            Rigidbody linkRb = linkInstance.GetComponent<Rigidbody>();
            if (linkRb != null)
            {
                Vector3 firearmVelocity = Vector3.zero;
                // Adding the firearm's velocity makes a link cleared from a moving gun start with
                // the gun's motion.
                if (FireArm != null && FireArm.RootRigidbody != null)
                {
                    firearmVelocity = FireArm.RootRigidbody.velocity;
                }

                // The default zero argument falls back to a flick toward the cover's right and
                // upward.
                Vector3 flickAxis = ejectVelocity != Vector3.zero ? ejectVelocity : (transform.right * LinkEjectForce * 1.5f + Vector3.up * 0.8f);
                linkRb.velocity = firearmVelocity + flickAxis;
                // Adds a random spin of up to 16 radians per second around any axis.
                linkRb.angularVelocity = Random.insideUnitSphere * 16f;
            }

            if (LinkDebrisLifetime > 0f)
            {
                // A lifetime of zero or less leaves the debris in the scene.
                Object.Destroy(linkInstance, LinkDebrisLifetime);
            }
        }

        // Play audio
        if (LinkFlickSound != null)
        {
            SM.PlayCoreSound(FVRPooledAudioType.GenericClose, LinkFlickSound, spawnPos);
        }

        if (debug)
        {
            Debug.Log("AdvanceTopCoverControl: Spent link cleared from feed tray.");
        }
    }

    public override void BeginInteraction(FVRViveHand hand)
    {
        // The held flag and the closed-grab test are set before the base call, so they reflect the
        // cover as it was when grabbed.
        m_isBeingHeld = true;
        m_startedGrabFromClosed = m_currentAngle <= MinMaxAngle.x + 5f;

        base.BeginInteraction(hand);

        m_hasPlayedInterlockRattle = false;
        m_hasPlayedLatchRattle = false;
        // Grabbing clears any mislatch, so the hand takes over from an ajar cover.
        m_isImperfectlyLatched = false;

        // If fully closed, evaluate latch button input
        if (m_currentAngle <= MinMaxAngle.x + 1f && RequireLatchButtonToOpen)
        {
            // The button counts here only if it is down at the moment a closed cover is grabbed.
            // Otherwise UpdateInteraction keeps checking for it each frame.
            if (IsLatchButtonPressed(hand))
            {
                m_isLatchUnlocked = true;
                if (LatchUnlockSound != null)
                {
                    SM.PlayCoreSound(FVRPooledAudioType.GenericClose, LatchUnlockSound, transform.position);
                }
                if (hand != null && hand.Buzzer != null)
                {
                    hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
                }
            }
            else
            {
                m_isLatchUnlocked = false;
            }
        }
        else
        {
            // A cover already more than 1 degree open, or one with no button required, starts the
            // grab unlocked.
            m_isLatchUnlocked = true;
        }

        if (debug)
        {
            Debug.Log($"AdvanceTopCoverControl: BeginInteraction at angle {m_currentAngle}");
        }
    }

    /// <summary>
    /// Replaces the base update entirely. The checks run in order (bolt interlock, then latch, then
    /// free movement), and either block returns before the angle follows the hand.
    /// </summary>
    public override void UpdateInteraction(FVRViveHand hand)
    {
        if (hand == null)
        {
            return;
        }

        // Bolt interlock rule check (Only applies to OpenBoltReceiver)
        if (RequireBoltAtRearToMove && FireArm is OpenBoltReceiver openBoltReceiver)
        {
            if (openBoltReceiver.Bolt != null)
            {
                // Any bolt state other than Rear, Locked or LockedToRear counts as active and
                // blocks opening.
                bool boltIsActive = openBoltReceiver.Bolt.CurPos != OpenBoltReceiverBolt.BoltPos.Rear &&
                                    openBoltReceiver.Bolt.CurPos != OpenBoltReceiverBolt.BoltPos.Locked &&
                                    openBoltReceiver.Bolt.CurPos != OpenBoltReceiverBolt.BoltPos.LockedToRear;

                if (boltIsActive)
                {
                    // Min keeps a lower angle, so the cover can still be pushed shut while lifting
                    // stops at the jiggle limit.
                    SetAngle(Mathf.Min(m_currentAngle, MinMaxAngle.x + InterlockJiggleMaxAngle));
                    if (!m_hasPlayedInterlockRattle)
                    {
                        if (InterlockRattleSound != null)
                        {
                            SM.PlayCoreSound(FVRPooledAudioType.GenericClose, InterlockRattleSound, transform.position);
                        }
                        if (hand.Buzzer != null)
                        {
                            hand.Buzz(hand.Buzzer.Buzz_OnHoverInteractive);
                        }
                        m_hasPlayedInterlockRattle = true;
                    }
                    return;
                }
            }
        }

        // Latch Button rule check
        if (RequireLatchButtonToOpen && !m_isLatchUnlocked)
        {
            // The button can be pressed at any point during the grab to free the cover.
            if (IsLatchButtonPressed(hand))
            {
                m_isLatchUnlocked = true;
                if (LatchUnlockSound != null)
                {
                    SM.PlayCoreSound(FVRPooledAudioType.GenericClose, LatchUnlockSound, transform.position);
                }
                if (hand.Buzzer != null)
                {
                    hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
                }
            }
            else
            {
                // Same capped jiggle as the interlock, with its own rattle flag.
                SetAngle(Mathf.Min(m_currentAngle, MinMaxAngle.x + LatchJiggleMaxAngle));
                if (!m_hasPlayedLatchRattle)
                {
                    if (LatchRattleSound != null)
                    {
                        SM.PlayCoreSound(FVRPooledAudioType.GenericClose, LatchRattleSound, transform.position);
                    }
                    if (hand.Buzzer != null)
                    {
                        hand.Buzz(hand.Buzzer.Buzz_OnHoverInteractive);
                    }
                    m_hasPlayedLatchRattle = true;
                }
                return;
            }
        }

        // Calculate angle in reference vector space
        Transform refTransform = GetStableReferenceTransform();
        // The hand position is measured from the cover's pivot.
        Vector3 vectorToHand = hand.Input.Pos - transform.position;
        Vector3 worldHingeAxis = GetWorldHingeAxis(refTransform);

        // Projecting onto the hinge plane drops any hand motion along the hinge axis.
        Vector3 projectedVectorToHand = Vector3.ProjectOnPlane(vectorToHand, worldHingeAxis).normalized;
        Vector3 normalForSign = Vector3.Cross(worldHingeAxis, -refTransform.forward);
        // With an X hinge, the sign normal works out to the reference's up direction, so a hand
        // above the pivot reads positive and a hand below reads negative.
        float sign = Mathf.Sign(Vector3.Dot(projectedVectorToHand, normalForSign));

        // The angle is measured from the reference's backward direction. A hand behind and above
        // the pivot at equal distances gives +45, while the same hand below gives -45, which the
        // clamp then raises to MinMaxAngle.x.
        float rawAngle = Vector3.Angle(projectedVectorToHand, -refTransform.forward) * sign;
        float clampedAngle = Mathf.Clamp(rawAngle, MinMaxAngle.x, MinMaxAngle.y);

        // Check if user broke past carrying threshold while grabbing from closed
        if (m_startedGrabFromClosed && clampedAngle > MinMaxAngle.x + 10f)
        {
            // Plays once per grab, and only for grabs that began closed.
            if (FireArm != null)
            {
                FireArm.PlayAudioEvent(FirearmAudioEventType.TopCoverUp);
            }
            m_startedGrabFromClosed = false;
        }

        SetAngle(clampedAngle);

        // Passing the lower snap threshold unlocks the latch, so a later release is not treated as
        // a locked cover.
        if (clampedAngle > SnappingThresholds.x)
        {
            m_isLatchUnlocked = true;
        }
    }

    public override void EndInteraction(FVRViveHand hand)
    {
        m_isBeingHeld = false;
        m_startedGrabFromClosed = false;

        bool boltLocked = false;
        // The same bolt test as in UpdateInteraction, rechecked at release.
        if (RequireBoltAtRearToMove && FireArm is OpenBoltReceiver openBoltReceiver)
        {
            if (openBoltReceiver.Bolt != null)
            {
                bool boltIsActive = openBoltReceiver.Bolt.CurPos != OpenBoltReceiverBolt.BoltPos.Rear &&
                                    openBoltReceiver.Bolt.CurPos != OpenBoltReceiverBolt.BoltPos.Locked &&
                                    openBoltReceiver.Bolt.CurPos != OpenBoltReceiverBolt.BoltPos.LockedToRear;
                if (boltIsActive)
                {
                    boltLocked = true;
                }
            }
        }

        bool latchButtonLocked = RequireLatchButtonToOpen && !m_isLatchUnlocked;

        if (boltLocked || latchButtonLocked)
        {
            // A locked release forces the cover closed before and after the base call, so it ends
            // closed whatever the base call leaves. No sound, misfeed or mislatch roll follows.
            SetAngle(MinMaxAngle.x);
            if (FireArm != null)
            {
                FireArm.IsTopCoverUp = false;
            }
            base.EndInteraction(hand);
            SetAngle(MinMaxAngle.x);
            if (FireArm != null)
            {
                FireArm.IsTopCoverUp = false;
            }
        }
        else
        {
            // Read before the base call, so the release speed is the hand's own speed.
            float handSpeed = hand != null ? hand.Input.VelLinearWorld.magnitude : 0f;
            // The snap decision uses the angle the hand left, captured before the base call runs.
            float angleBeforeSnap = m_currentAngle;

            base.EndInteraction(hand);

            // At or below the lower threshold the cover closes with sound. At or above the upper
            // threshold it opens. Anything between is left where the base call puts it.
            if (angleBeforeSnap <= SnappingThresholds.x)
            {
                SetAngle(MinMaxAngle.x);
                if (FireArm != null)
                {
                    FireArm.IsTopCoverUp = false;
                    FireArm.PlayAudioEvent(FirearmAudioEventType.TopCoverDown);
                }
            }
            else if (angleBeforeSnap >= SnappingThresholds.y)
            {
                SetAngle(MinMaxAngle.y);
                if (FireArm != null)
                {
                    FireArm.IsTopCoverUp = true;
                }
            }

            // Check slam misfeed and random latch chance on a cover let go shut
            if (FireArm != null && angleBeforeSnap <= SnappingThresholds.x)
            {
                // Only a release that closes the cover rolls for misfeed and mislatch.
                TryTriggerSlamMisfeed(handSpeed);
                RollForMislatch();

                if (!m_isImperfectlyLatched)
                {
                    // The latch relocks only when the roll left the cover seated.
                    m_isLatchUnlocked = false;
                }
            }

            if (debug)
            {
                Debug.Log($"AdvanceTopCoverControl: EndInteraction at angle {m_currentAngle}");
            }
        }
    }

    private void TryTriggerSlamMisfeed(float speed)
    {
        // Both the master toggle and CanMisfeedOnSlam must be on.
        if (!EnableAllJamsAndMisfeeds || !CanMisfeedOnSlam)
        {
            return;
        }

        // Only an attached belt with rounds loses one; a belt box magazine is never touched. A
        // speed exactly equal to the threshold counts.
        if (speed >= SlamVelocityThreshold && FireArm != null && FireArm.HasBelt && FireArm.BeltDD != null && FireArm.BeltDD.BeltRounds.Count > 0)
        {
            FireArm.BeltDD.RemoveRound(false);

            if (MisfeedSound != null)
            {
                SM.PlayCoreSound(FVRPooledAudioType.GenericClose, MisfeedSound, transform.position);
            }

            if (debug)
            {
                Debug.Log($"AdvanceTopCoverControl: Slammed shut at {speed} m/s - misfed a round.");
            }
        }
    }

    private void RollForMislatch()
    {
        // With jams off, the cover always latches and any ajar state is cleared.
        if (!EnableAllJamsAndMisfeeds)
        {
            m_isImperfectlyLatched = false;
            return;
        }

        // 1. DETERMINISTIC CHECK: If a spent link is retained under LatchGate, ALWAYS block the closure!
        if (LinkReloadEnforcement == LinkReloadEnforcementMode.LatchGate && m_hasRetainedSpentLink)
        {
            // The ajar pose matches the slingshot pop, and the firearm reports the cover as up.
            m_isImperfectlyLatched = true;
            SetAngle(MinMaxAngle.x + MislatchRestAngle);
            if (FireArm != null)
            {
                FireArm.IsTopCoverUp = true;
            }

            if (debug)
            {
                Debug.Log("AdvanceTopCoverControl: Cover blocked from latching by un-cleared spent link.");
            }
        }
        else
        {
            // 2. STANDARD CHECK: Random latch chance
            if (MislatchChance > 0f && Random.value < MislatchChance)
            {
                // Compared against Random.value, so the default of 0.15 leaves about 15 percent of
                // closes ajar.
                m_isImperfectlyLatched = true;
                SetAngle(MinMaxAngle.x + MislatchRestAngle);
                if (FireArm != null)
                {
                    FireArm.IsTopCoverUp = true;
                }

                if (debug)
                {
                    Debug.Log("AdvanceTopCoverControl: Cover did not latch fully.");
                }
            }
            else
            {
                // Clearing the flag here means a clean close also cancels an earlier ajar state.
                m_isImperfectlyLatched = false;
            }
        }
    }

    private bool IsLatchButtonPressed(FVRViveHand hand)
    {
        if (hand == null)
        {
            return false;
        }

        // Each case ORs the press-edge and held states, so holding the button from before the grab
        // still counts.
        switch (LatchReleaseButton)
        {
            case LatchButtonInput.TouchpadOrJoystick:
                return hand.Input.TouchpadDown || hand.Input.TouchpadPressed || hand.Input.Secondary2AxisNorthDown || hand.Input.Secondary2AxisCenterDown;
            case LatchButtonInput.BYButton:
                return hand.Input.BYButtonDown || hand.Input.BYButtonPressed;
            case LatchButtonInput.AXButton:
                return hand.Input.AXButtonDown || hand.Input.AXButtonPressed;
            case LatchButtonInput.TriggerPress:
                return hand.Input.TriggerDown || hand.Input.TriggerPressed;
            default:
                return false;
        }
    }

    public float GetAngle()
    {
        return m_currentAngle;
    }

    public void SetAngle(float angle)
    {
        // The angle is clamped first, so callers can pass values outside MinMaxAngle safely and
        // m_currentAngle always stays in range.
        m_currentAngle = Mathf.Clamp(angle, MinMaxAngle.x, MinMaxAngle.y);

        Vector3 localEuler = m_initialLocalEuler;
        // Only the hinge component is overwritten. With an X hinge, initial angles (0, 90, 0) and
        // an input of 30, the result is (30, 90, 0).
        switch (RotationHingeAxis)
        {
            case HingeAxis.X:
                localEuler.x = m_currentAngle;
                break;
            case HingeAxis.Y:
                localEuler.y = m_currentAngle;
                break;
            case HingeAxis.Z:
                localEuler.z = m_currentAngle;
                break;
        }

        transform.localEulerAngles = localEuler;
    }

    private Transform GetStableReferenceTransform()
    {
        // The fallback order is a BaseVector that does not ride on the cover, then the FireArm,
        // then a parent firearm, then the parent, then the cover itself.
        if (BaseVector != null && BaseVector != transform && !BaseVector.IsChildOf(transform))
        {
            return BaseVector;
        }

        if (FireArm != null)
        {
            return FireArm.transform;
        }

        FVRFireArm parentFirearm = GetComponentInParent<FVRFireArm>();
        if (parentFirearm != null)
        {
            return parentFirearm.transform;
        }

        return transform.parent != null ? transform.parent : transform;
    }

    private Vector3 GetWorldHingeAxis(Transform refTransform)
    {
        // The axis comes from the reference transform rather than the cover, so it does not turn
        // as the cover rotates.
        switch (RotationHingeAxis)
        {
            case HingeAxis.X:
                return refTransform.right;
            case HingeAxis.Y:
                return refTransform.up;
            case HingeAxis.Z:
                return refTransform.forward;
            default:
                return refTransform.right;
        }
    }

    private Vector3 TransformMassOffsetAtAngle(float angle)
    {
        // Local axes are used here, matching the Euler component that SetAngle writes.
        Vector3 axis = Vector3.right;
        switch (RotationHingeAxis)
        {
            case HingeAxis.X:
                axis = Vector3.right;
                break;
            case HingeAxis.Y:
                axis = Vector3.up;
                break;
            case HingeAxis.Z:
                axis = Vector3.forward;
                break;
        }

        Quaternion rotation = Quaternion.AngleAxis(angle, axis);
        // Rotates the closed-state mass direction by the given angle about the hinge.
        Vector3 localDir = rotation * LocalMassOffsetAtClosed;

        // Map local cover rotation direction to parent local space
        if (transform.parent != null)
        {
            // Converted as a direction only, so the parent's position and scale do not affect the
            // comparison with gravity.
            return transform.parent.TransformDirection(localDir);
        }

        return localDir;
    }
}
