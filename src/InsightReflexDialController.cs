/*
 * Turns a twisted or clicked rotary dial into one of eight mode indices that drive a laser or
 * light attachment and a reflex sight's reticle. While the dial is held, hand twist about an axis
 * taken from the parent is added up, and the mode steps each time the total passes a threshold. A
 * simple click steps forward by one. When both references are set, each mode change writes the
 * index into the laser settings and resets the reticle color and brightness. Every frame, Update
 * eases the knob mesh toward the mode's angle and pulls any reticle change back into the current
 * mode's range.
 */
using FistVR;
using UnityEngine;

public class InsightReflexDialController : FVRInteractiveObject
{
    public ReflexSightController ReflexController;
    public LaserLightAttachment LaserAttachment;

    [Header("Dial Mechanics")]
    public Transform ModeKnobMesh;
    public FVRPhysicalObject.Axis DialRotationAxis = FVRPhysicalObject.Axis.Y;
    /// <summary>
    /// One knob angle per mode, in degrees about DialRotationAxis. OffsetMode always uses eight
    /// modes, and any mode past this array's length still works but leaves the knob mesh unturned.
    /// </summary>
    public float[] ModeKnobYRotations = new float[] { -135f, -90f, -45f, 0f, 45f, 90f, 135f, 180f };
    
    // Configured dial behaviors
    public enum DialBehavior { Loop, Clamp }
    /// <summary>
    /// Clamp stops at the first and last mode, while Loop wraps from the last mode to the first and
    /// back.
    /// </summary>
    public DialBehavior Behavior = DialBehavior.Clamp;
    
    /// <summary>
    /// Update multiplies this by 10 to get degrees per second, so the default of 10 turns the knob
    /// mesh at 100 degrees per second.
    /// </summary>
    public float KnobSwitchSpeed = 10f;
    /// <summary>
    /// Degrees of hand twist per mode step. Its magnitude is the threshold, and a negative value
    /// reverses which twist direction steps forward.
    /// </summary>
    public float RotationMagnitudePerOption = 30f;
    public bool ForceAlwaysInteractable = false;

    [Header("Reflex Reticle Colors")]
    public int VisColorIndex = 0; 
    /// <summary>
    /// The IR color is used in modes 4 to 7, and VisColorIndex above is used in modes 0, 2 and 3.
    /// </summary>
    public int IRColorIndex = 0; 

    [Header("Reflex Brightness Clamping")]
    public int OffIlluminationIndex = 0; 
    /// <summary>
    /// Inclusive brightness range for modes 2 and 3, and entering either mode starts at the
    /// minimum. The IR pair below does the same for modes 4 to 7.
    /// </summary>
    public int VisMinIllumination = 4;
    public int VisMaxIllumination = 11;
    public int IRMinIllumination = 1;
    public int IRMaxIllumination = 3;

    /// <summary>
    /// Twist in degrees gathered since the last step. It is reset to zero when Clamp blocks a step.
    /// </summary>
    [System.NonSerialized] [HideInInspector] public float m_curRot;
    [System.NonSerialized] [HideInInspector] public Vector3 lastHandRight = Vector3.zero;
    private int _currentModeIndex = 0;
    /// <summary>
    /// Only differences from this value are ever applied to the mesh.
    /// </summary>
    private float _currentKnobYRotation = 0f;

    public override void Awake()
    {
        base.Awake();
        
        if (LaserAttachment == null)
        {
            LaserAttachment = GetComponentInParent<LaserLightAttachment>();
        }
    }

    public override void Start()
    {
        base.Start();
        
        if (ModeKnobMesh != null && ModeKnobYRotations.Length > 0)
        {
            // Start sets the first mode's angle without turning the mesh, since a zero delta
            // changes nothing, so the mesh's authored rotation stands for mode 0.
            _currentKnobYRotation = ModeKnobYRotations[0];
            UpdateKnobRotation(0f);
        }

        UpdateSystemModes();
    }

    public override bool IsInteractable()
    {
        // Pass if the sight is mounted or held, if its firearm is held, or if forced
        return (ReflexController != null && ReflexController.Attachment != null && (ReflexController.Attachment.curMount != null || ReflexController.Attachment.IsHeld)) ||
               (ReflexController != null && ReflexController.OverrideFireArm != null && ReflexController.OverrideFireArm.IsHeld) ||
               ForceAlwaysInteractable;
    }

    public override void SimpleInteraction(FVRViveHand hand)
    {
        base.SimpleInteraction(hand);
        if (LaserAttachment == null) return;
        // A click always steps forward by one, under the same Clamp or Loop rule as twisting.
        OffsetMode(1);
    }

    // Polls the correct static reference axis directly in world space
    private Vector3 GetStaticRotationAxis()
    {
        // The axis is read from the parent rather than this transform, so the reference stays put
        // if this object itself turns. With no parent, or an axis value other than X, Y or Z, this
        // object's up is used.
        if (transform.parent != null)
        {
            if (DialRotationAxis == FVRPhysicalObject.Axis.X) return transform.parent.right;
            if (DialRotationAxis == FVRPhysicalObject.Axis.Y) return transform.parent.up;
            if (DialRotationAxis == FVRPhysicalObject.Axis.Z) return transform.parent.forward;
        }
        return transform.up;
    }

    public override void BeginInteraction(FVRViveHand hand)
    {
        base.BeginInteraction(hand);
        Vector3 axis = GetStaticRotationAxis();
        // Seeds the previous-frame vector, so the first UpdateInteraction measures twist from the
        // grab pose rather than from Vector3.zero.
        lastHandRight = Vector3.ProjectOnPlane(hand.Input.FilteredRight, axis);
    }

    public override void UpdateInteraction(FVRViveHand hand)
    {
        base.UpdateInteraction(hand);

        if (IsHeld)
        {
            Vector3 axis = GetStaticRotationAxis();
            Vector3 currentRight = Vector3.ProjectOnPlane(m_hand.Input.FilteredRight, axis);
            // The stored vector is flattened again because the axis follows the parent and may
            // have moved since the last frame.
            Vector3 lastRight = Vector3.ProjectOnPlane(lastHandRight, axis);

            // Signed angle between the two projected vectors about the axis, converted to degrees.
            // Its sign is positive when the hand turns against the cross-product direction.
            float angle = Mathf.Atan2(Vector3.Dot(axis, Vector3.Cross(currentRight, lastRight)), Vector3.Dot(currentRight, lastRight)) * Mathf.Rad2Deg;

            if (RotationMagnitudePerOption < 0f)
            {
                angle = -angle;
            }

            m_curRot += angle;
            float threshold = Mathf.Abs(RotationMagnitudePerOption);

            // At most one step happens per frame. With a threshold of 30, a total of 35 steps once
            // and leaves 5. A 70 degree jump steps once and leaves 40, which steps again on the
            // next frame.
            if (m_curRot > threshold)
            {
                m_curRot -= threshold;
                OffsetMode(1);
            }
            else if (m_curRot < -threshold)
            {
                m_curRot += threshold;
                OffsetMode(-1);
            }

            lastHandRight = currentRight;
        }
    }

    public override void EndInteraction(FVRViveHand hand)
    {
        base.EndInteraction(hand);
    }

    private void OffsetMode(int direction)
    {
        // In Clamp mode, pushing past 0 or 7 discards the gathered twist and returns before the
        // sound, buzz and settings update, so the end stops make no sound.
        int nextIndex = _currentModeIndex + direction;

        if (Behavior == DialBehavior.Clamp)
        {
            if (nextIndex < 0 || nextIndex >= 8)
            {
                m_curRot = 0f;
                return;
            }
            _currentModeIndex = nextIndex;
        }
        else
        {
            // The C# remainder keeps its sign, so -1 % 8 gives -1, which the next line turns into
            // 7, while 8 % 8 wraps to 0.
            _currentModeIndex = nextIndex % 8;
            if (_currentModeIndex < 0) _currentModeIndex += 8;
        }

        SM.PlayCoreSound(FVRPooledAudioType.GenericClose, SM.Instance.AudioEvent_AttachmentClick_Minor, transform.position);
        
        if (m_hand != null)
        {
            m_hand.Buzz(m_hand.Buzzer.Buzz_OnHoverInteractive);
        }

        // Settings are applied at once; Update only animates the knob and clamps the reticle.
        UpdateSystemModes();
    }

    private void Update()
    {
        // With no mesh, or no angle for this mode, the knob stays still but clamping still runs.
        if (ModeKnobMesh == null || ModeKnobYRotations.Length <= _currentModeIndex)
        {
            EnforceReticleClamping();
            return;
        }
        
        float targetYRot = ModeKnobYRotations[_currentModeIndex];
        float prevYRot = _currentKnobYRotation;
        
        // The knob moves the shorter way around. When Loop wraps mode 7 to mode 0, it goes from
        // 180 toward -135 and turns +45 degrees rather than -315.
        _currentKnobYRotation = Mathf.MoveTowardsAngle(_currentKnobYRotation, targetYRot, Time.deltaTime * KnobSwitchSpeed * 10f);
        float deltaAngle = _currentKnobYRotation - prevYRot;
        
        UpdateKnobRotation(deltaAngle);

        // Enforces reticle color and brightness bounds for the current mode
        EnforceReticleClamping();
    }

    private void UpdateKnobRotation(float deltaAngle)
    {
        Vector3 axisVec = Vector3.up;
        if (DialRotationAxis == FVRPhysicalObject.Axis.X) axisVec = Vector3.right;
        else if (DialRotationAxis == FVRPhysicalObject.Axis.Z) axisVec = Vector3.forward;
        
        // Post-multiplying turns the mesh about its own local axis, on top of its current
        // rotation.
        ModeKnobMesh.localRotation = ModeKnobMesh.localRotation * Quaternion.AngleAxis(deltaAngle, axisVec);
    }

    // Restricts the reticle color and brightness index to the bounds of the current mode
    private void EnforceReticleClamping()
    {
        if (ReflexController == null) return;

        int curColor = ReflexController.ReticleColorIndex;
        int targetColor = curColor;
        
        int curBrightness = ReflexController.ReticleIlluminationIndex;
        int targetBrightness = curBrightness;

        if (_currentModeIndex == 0) // OFF
        {
            targetColor = VisColorIndex;
            targetBrightness = OffIlluminationIndex;
        }
        else if (_currentModeIndex == 1) // ON
        {
            // Mode 1 leaves whatever color and brightness the player picks untouched.
            targetColor = curColor;
            targetBrightness = curBrightness;
        }
        else if (_currentModeIndex == 2 || _currentModeIndex == 3) // AUTOMATIC, M1
        {
            targetColor = VisColorIndex;
            // For example, brightness 2 in mode 2 is raised to 4 and brightness 13 is lowered to
            // 11 with the default bounds.
            targetBrightness = Mathf.Clamp(curBrightness, VisMinIllumination, VisMaxIllumination);
        }
        else // M2, M3, M4 (THERMAL)
        {
            targetColor = IRColorIndex;
            targetBrightness = Mathf.Clamp(curBrightness, IRMinIllumination, IRMaxIllumination);
        }

        // Values are written and Zero is called only when something is out of bounds, so a sight
        // already in range is left alone each frame.
        if (curColor != targetColor || curBrightness != targetBrightness)
        {
            ReflexController.ReticleColorIndex = targetColor;
            ReflexController.ReticleIlluminationIndex = targetBrightness;
            ReflexController.Zero();
        }
    }

    private void UpdateSystemModes()
    {
        // If either reference is missing, the mode index still changes but neither the laser nor
        // the reticle is touched here.
        if (ReflexController == null || LaserAttachment == null) return;

        // The dial index is used directly as the laser settings index, so settings 0 to 7 follow
        // the dial positions one to one.
        LaserAttachment.SettingsIndex = _currentModeIndex;
        LaserAttachment.UpdateParams();

        if (_currentModeIndex == 0) // OFF
        {
            ReflexController.ReticleColorIndex = VisColorIndex;
            ReflexController.ReticleIlluminationIndex = OffIlluminationIndex;
        }
        else if (_currentModeIndex == 1) // ON
        {
            // Retains previous indices
        }
        else if (_currentModeIndex == 2 || _currentModeIndex == 3) // AUTOMATIC, M1
        {
            ReflexController.ReticleColorIndex = VisColorIndex;
            // Entering a visible or IR mode always starts at that mode's minimum brightness rather
            // than keeping the previous level.
            ReflexController.ReticleIlluminationIndex = VisMinIllumination;
        }
        else // M2, M3, M4 (THERMAL)
        {
            ReflexController.ReticleColorIndex = IRColorIndex;
            ReflexController.ReticleIlluminationIndex = IRMinIllumination;
        }

        // Zero runs on every applied mode change, even in mode 1 where no index was written.
        ReflexController.Zero();
    }
}
