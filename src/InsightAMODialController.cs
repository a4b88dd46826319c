/*
 * A rotary mode dial for a scope-and-laser attachment with eight modes, numbered 0 to 7. A single
 * click advances one mode. Twisting a grabbed hand about the dial axis adds up degrees until a
 * threshold steps the mode up or down. Each step plays a click, buzzes the hand, copies the index
 * into the laser's SettingsIndex, and seeds the scope's reticle color index. Every frame, Update
 * eases the knob mesh toward that mode's angle and pulls the reticle index back into the mode's
 * allowed band, undoing out-of-band changes made elsewhere.
 */
using System;
using UnityEngine;
using FistVR;

public class InsightAMODialController : FVRInteractiveObject
{
    public enum DialBehavior
    {
        Loop,
        Clamp
    }

    public PIPScopeController ScopeController;
    public LaserLightAttachment LaserAttachment;

    public DialBehavior Behavior = DialBehavior.Clamp;
    [Header("Dial Mechanics")]
    public Transform ModeKnobMesh;
    public FVRPhysicalObject.Axis DialRotationAxis = FVRPhysicalObject.Axis.Y;
    
    /// <summary>
    /// One target angle per mode, read by mode index. When fewer than eight entries are given,
    /// Update skips knob animation for the modes beyond the array.
    /// </summary>
    public float[] ModeKnobYRotations = new float[] { -135f, -90f, -45f, 0f, 45f, 90f, 135f, 180f };
    
    [NonSerialized]
    [HideInInspector]
    public float m_curRot;
    public float KnobSwitchSpeed = 10f;
    /// <summary>
    /// This is the degrees of hand twist per mode step. Its sign flips the twist direction, and its
    /// magnitude is the threshold. For example, with 30, a 35° twist steps once and keeps 5° toward
    /// the next step.
    /// </summary>
    public float RotationMagnitudePerOption = 30f;

    public bool ForceAlwaysInteractable = false;

    [Header("Dynamic Reticle Clamping")]
    public int VisMinIndex = 4;
    /// <summary>
    /// These bounds are inclusive and passed to Mathf.Clamp. The minimums also serve as the index
    /// chosen on entering that band.
    /// </summary>
    public int VisMaxIndex = 11;
    public int IRMinIndex = 1;
    public int IRMaxIndex = 3;

    /// <summary>
    /// The mode count of eight is fixed in OffsetMode, independent of ModeKnobYRotations.Length.
    /// </summary>
    private int _currentModeIndex = 0; // 0 to 7
    /// <summary>
    /// The knob is turned by deltas, so this tracks the angle the mesh is assumed to sit at.
    /// </summary>
    private float _currentKnobYRotation = 0f;

    public override void Awake()
    {
        base.Awake();
        if (this.LaserAttachment == null)
        {
            this.LaserAttachment = base.GetComponentInParent<LaserLightAttachment>();
        }
    }

    public override void Start()
    {
        base.Start();

        // Initialize knob position (always start at mode 0)
        if (this.ModeKnobMesh != null && this.ModeKnobYRotations.Length > 0)
        {
            this._currentKnobYRotation = this.ModeKnobYRotations[0];
            // A zero delta leaves the mesh in its authored pose, which is taken to match the first
            // entry's angle.
            this.UpdateKnobRotation(0f); // Enforce initial starting position
        }

        // Sync initial mode with optic/laser systems (Mode 0: Both Off)
        this.UpdateSystemModes();
    }

    public override bool IsInteractable()
    {
        if (this.ForceAlwaysInteractable)
        {
            return true;
        }

        // Interactable if mounted, OR scope/attachment itself is held in hand, OR its firearm is held
        bool isMounted = this.ScopeController != null && this.ScopeController.Attachment != null && this.ScopeController.Attachment.curMount != null;
        bool isHeld = this.ScopeController != null && this.ScopeController.Attachment != null && this.ScopeController.Attachment.IsHeld;
        bool isFireArmHeld = this.ScopeController != null && this.ScopeController.OverrideFireArm != null && this.ScopeController.OverrideFireArm.IsHeld;
        
        return isMounted || isHeld || isFireArmHeld;
    }

    public override void SimpleInteraction(FVRViveHand hand)
    {
        base.SimpleInteraction(hand);
        
        // Only the click path requires a laser; the twist path steps modes without one.
        if (this.LaserAttachment == null) return;

        // Single click cycles through modes forward (direction = 1)
        this.OffsetMode(1);
    }

    private Vector3 GetStaticRotationAxis()
    {
        // Parent axes are used so the measurement does not turn with the dial itself. With no
        // parent, the dial's own up is used whatever DialRotationAxis says.
        if (base.transform.parent != null)
        {
            if (this.DialRotationAxis == FVRPhysicalObject.Axis.X)
                return base.transform.parent.right;
            if (this.DialRotationAxis == FVRPhysicalObject.Axis.Y)
                return base.transform.parent.up;
            if (this.DialRotationAxis == FVRPhysicalObject.Axis.Z)
                return base.transform.parent.forward;
        }
        return base.transform.up;
    }

    public override void BeginInteraction(FVRViveHand hand)
    {
        base.BeginInteraction(hand);
        Vector3 rotationAxis = this.GetStaticRotationAxis();
        // Seeding here makes the first frame measure from the grab pose rather than from a zero
        // vector.
        this.lastHandRight = Vector3.ProjectOnPlane(hand.Input.FilteredRight, rotationAxis);
    }

    [NonSerialized]
    [HideInInspector]
    public Vector3 lastHandRight = Vector3.zero;

    public override void UpdateInteraction(FVRViveHand hand)
    {
        base.UpdateInteraction(hand);

        if (this.IsHeld)
        {
            Vector3 rotationAxis = this.GetStaticRotationAxis();

            Vector3 handRight = Vector3.ProjectOnPlane(this.m_hand.Input.FilteredRight, rotationAxis);
            Vector3 lastRight = Vector3.ProjectOnPlane(this.lastHandRight, rotationAxis);

            // Signed angle in degrees from the previous hand direction to the current one around
            // the axis.
            float delta = Mathf.Atan2(
                Vector3.Dot(rotationAxis, Vector3.Cross(handRight, lastRight)),
                Vector3.Dot(handRight, lastRight)
            ) * Mathf.Rad2Deg;

            // The atan2 result is a signed angle in (-180, 180]. Flipping it here lets a negative
            // setting reverse which twist direction advances the mode.
            if (this.RotationMagnitudePerOption < 0f)
            {
                delta = -delta;
            }

            this.m_curRot += delta;

            float threshold = Mathf.Abs(this.RotationMagnitudePerOption);
            
            // At most one step per frame, with the remainder carried over. A 70° jump at threshold
            // 30 steps once and leaves 40°, so it steps again the next frame.
            if (this.m_curRot > threshold)
            {
                this.m_curRot -= threshold;
                this.OffsetMode(1);
            }
            else if (this.m_curRot < -threshold)
            {
                this.m_curRot += threshold;
                this.OffsetMode(-1);
            }

            this.lastHandRight = handRight;
        }
    }

    /// <summary>
    /// m_curRot is not reset, so a partial twist carries into the next grab.
    /// </summary>
    public override void EndInteraction(FVRViveHand hand)
    {
        base.EndInteraction(hand);
    }

    private void OffsetMode(int direction)
    {
        int nextMode = this._currentModeIndex + direction;

        if (this.Behavior == DialBehavior.Clamp)
        {
            // At either end, the buffer is cleared so overtwisting cannot build up a backlog. No
            // click plays.
            if (nextMode < 0 || nextMode >= 8)
            {
                this.m_curRot = 0f; // Clear drag buffer
                return;
            }
            this._currentModeIndex = nextMode;
        }
        else
        {
            // Loop around
            this._currentModeIndex = nextMode % 8;
            // C# % keeps the dividend's sign. For example, -1 % 8 is -1, and adding 8 gives 7.
            if (this._currentModeIndex < 0)
            {
                this._currentModeIndex += 8;
            }
        }

        // Play audio cue and sync systems
        SM.PlayCoreSound(FVRPooledAudioType.AttachableFirearmPhysical, SM.Instance.AudioEvent_AttachmentClick_Minor, base.transform.position);
        
        // A click can arrive without this hand being stored, so the buzz is skipped then.
        if (this.m_hand != null)
        {
            this.m_hand.Buzz(this.m_hand.Buzzer.Buzz_OnHoverInteractive);
        }

        this.UpdateSystemModes();
    }

    private void Update()
    {
        // Without a mesh or a matching angle, animation is skipped but reticle clamping still
        // runs.
        if (this.ModeKnobMesh == null || this.ModeKnobYRotations.Length <= this._currentModeIndex)
        {
            this.EnforceReticleClamping();
            return;
        }

        // Interpolate knob rotation smoothly
        float targetAngle = this.ModeKnobYRotations[this._currentModeIndex];
        float oldAngle = this._currentKnobYRotation;
        // The step per frame is deltaTime × KnobSwitchSpeed × 10 degrees, so the default gives
        // 100°/s and a 45° step takes 0.45 s. MoveTowardsAngle takes the short way across the
        // wrap, so going from 180 to -135 moves 45°.
        this._currentKnobYRotation = Mathf.MoveTowardsAngle(this._currentKnobYRotation, targetAngle, Time.deltaTime * this.KnobSwitchSpeed * 10f);

        // Apply relative rotation around dial axis
        this.UpdateKnobRotation(this._currentKnobYRotation - oldAngle);

        // Enforce immediate reticle clamping constraints
        this.EnforceReticleClamping();
    }

    private void UpdateKnobRotation(float deltaAngle)
    {
        // These are local axes, unlike the world axes of the parent used for hand tracking. Y is
        // the fallback.
        Vector3 axis = Vector3.up;
        if (this.DialRotationAxis == FVRPhysicalObject.Axis.X)
        {
            axis = Vector3.right;
        }
        else if (this.DialRotationAxis == FVRPhysicalObject.Axis.Z)
        {
            axis = Vector3.forward;
        }

        // Apply delta rotation relative to current local transform to preserve other axes
        this.ModeKnobMesh.localRotation = this.ModeKnobMesh.localRotation * Quaternion.AngleAxis(deltaAngle, axis);
    }

    private void EnforceReticleClamping()
    {
        if (this.ScopeController == null) return;

        int currentReticleIndex = this.ScopeController.ReticleColorIndex;
        int targetIndex = currentReticleIndex;

        // Mode 0 pins the index to 0 every frame, and mode 1 leaves it free.
        if (this._currentModeIndex == 0) // Mode 0: Both Off
        {
            targetIndex = 0;
        }
        else if (this._currentModeIndex == 1) // Mode 1: Cycle both layers
        {
            targetIndex = currentReticleIndex;
        }
        else if (this._currentModeIndex == 2 || this._currentModeIndex == 3) // Modes 2 & 3: ONLY VIS
        {
            targetIndex = Mathf.Clamp(currentReticleIndex, this.VisMinIndex, this.VisMaxIndex);
        }
        else // Modes 4-7: ONLY IR
        {
            targetIndex = Mathf.Clamp(currentReticleIndex, this.IRMinIndex, this.IRMaxIndex);
        }

        // Writing and refreshing only on change avoids a scope update every frame.
        if (currentReticleIndex != targetIndex)
        {
            this.ScopeController.ReticleColorIndex = targetIndex;
            this.ScopeController.UpdateScopeParams();
        }
    }

    private void UpdateSystemModes()
    {
        // Both references are needed. If either is missing, neither the laser nor the reticle is
        // touched.
        if (this.ScopeController == null || this.LaserAttachment == null) return;

        // 1. Update Laser State using the current mode index
        this.LaserAttachment.SettingsIndex = this._currentModeIndex;
        this.LaserAttachment.UpdateParams();

        // 2. Initialize Reticle Color for the selected mode
        if (this._currentModeIndex == 0)
        {
            this.ScopeController.ReticleColorIndex = 0; // Both Off
        }
        else if (this._currentModeIndex == 1)
        {
            // Keep whatever current index is
        }
        else if (this._currentModeIndex == 2 || this._currentModeIndex == 3)
        {
            // Stepping between modes 2 and 3 also resets the index to the band's minimum.
            this.ScopeController.ReticleColorIndex = this.VisMinIndex; // Auto-initialize to VIS low
        }
        else
        {
            this.ScopeController.ReticleColorIndex = this.IRMinIndex; // Auto-initialize to IR low
        }

        this.ScopeController.UpdateScopeParams();
    }
}
