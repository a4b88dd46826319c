/*
 * Drives a feed tray hinge from the hand's position. The tray turns about one local axis between 0
 * and MaxFeedTrayAngle, and it never goes past the top cover's current angle. If no cover is
 * assigned, it finds one through the parent firearm and registers itself as that cover's
 * TargetFeedTray when that slot is empty. It can be grabbed only when the cover is open at least
 * 25 degrees and no belt, magazine or belt rounds are present. While held, the angle triggers open
 * and close sounds and, above 15 degrees, link clearing on the cover. On release the tray snaps
 * shut or fully open.
 */
using FistVR;
using UnityEngine;

public class AdvanceFeedTrayControl : FVRInteractiveObject
{
    [Tooltip("Optional static reference transform on the receiver. If empty or self, uses firearm root.")]
    public Transform BaseVector;

    [Header("Connections")]
    [Tooltip("Reference to the Top Cover script.")]
    public AdvanceTopCoverControl TopCover;

    [Header("Audio")]
    public AudioEvent TrayOpenSound;
    public AudioEvent TrayCloseSound;

    private float m_currentAngle;
    private bool m_wasUp;
    private bool m_wasOpenInGrab = false;
    private bool m_wasClosedInGrab = false;
    private Vector3 m_initialLocalEuler;

    public enum HingeAxis
    {
        X,
        Y,
        Z
    }

    [Header("Axis and Angle Configuration")]
    [Tooltip("Local axis around which the feed tray rotates.")]
    public HingeAxis RotationHingeAxis = HingeAxis.X;

    [Tooltip("Maximum angle in degrees the feed tray can be lifted.")]
    public float MaxFeedTrayAngle = 45f;

    public override void Awake()
    {
        base.Awake();

        // Captured once so that SetAngle replaces only the hinge component and keeps the other two
        // axes as they were authored.
        m_initialLocalEuler = transform.localEulerAngles;
    }

    public override void Start()
    {
        base.Start();

        // Ensure TopCover reference is valid
        if (TopCover == null)
        {
            FVRFireArm firearm = GetComponentInParent<FVRFireArm>();
            if (firearm != null)
            {
                TopCover = firearm.GetComponentInChildren<AdvanceTopCoverControl>();
            }
        }

        if (TopCover != null && TopCover.TargetFeedTray == null)
        {
            // Fills only an empty slot, so a tray already assigned on the cover is kept.
            TopCover.TargetFeedTray = this;
        }

        // Set initial angle to 0
        SetAngle(0f);
    }

    public override bool IsInteractable()
    {
        if (TopCover == null)
        {
            // Same lookup as in Start, repeated here so a cover that becomes findable later still
            // gates interaction.
            FVRFireArm firearm = GetComponentInParent<FVRFireArm>();
            if (firearm != null)
            {
                TopCover = firearm.GetComponentInChildren<AdvanceTopCoverControl>();
            }
        }

        // The feed tray cannot be interacted with until the cover is opened at least 25 degrees
        if (TopCover == null || TopCover.GetAngle() < 25f)
        {
            return false;
        }

        // TopCover cannot be null at this point because of the earlier return, so the firearm
        // always comes from the cover's FireArm.
        FVRFireArm fa = TopCover != null ? TopCover.FireArm : GetComponentInParent<FVRFireArm>();
        if (fa != null)
        {
            // Any loaded belt or magazine, or rounds still on the belt drop-down, keeps the tray
            // from being grabbed.
            if (fa.HasBelt || fa.Magazine != null)
            {
                return false;
            }
            if (fa.BeltDD != null && fa.BeltDD.BeltRounds.Count > 0)
            {
                return false;
            }
        }

        return base.IsInteractable();
    }

    public override void Poke(FVRViveHand hand)
    {
        base.Poke(hand);

        // A poke only acts on a tray that is not held and has a cover; a held tray clears links
        // through UpdateInteraction instead.
        if (hand == null || IsHeld || TopCover == null)
            return;

        // Manual spent link clearance on a fast swipe
        if (TopCover.HasRetainedSpentLink() && TopCover.GetAngle() > 15f && TopCover.CanClearLink())
        {
            // The swipe speed is compared with the cover's threshold. For example, with a required
            // 2 m/s, a hand moving at 2.5 m/s clears the link and one at 1.9 m/s does nothing.
            float handVel = hand.Input.VelLinearWorld.magnitude;
            float requiredVel = TopCover.GetRequiredLinkClearSpeed();

            if (handVel >= requiredVel)
            {
                // The push follows the swipe direction at 1.5 times the cover's LinkEjectForce,
                // plus a fixed upward component of 0.6.
                Vector3 manualEjectForce = hand.Input.VelLinearWorld.normalized * (TopCover.LinkEjectForce * 1.5f) + (Vector3.up * 0.6f);
                TopCover.ClearSpentLink(manualEjectForce);

                if (hand.Buzzer != null)
                {
                    hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
                }
            }
        }
    }

    public override void BeginInteraction(FVRViveHand hand)
    {
        base.BeginInteraction(hand);

        // Records the starting state so each sound plays once per transition: above 15 degrees
        // counts as open, below 5 as closed, and the band in between as neither.
        m_wasOpenInGrab = m_currentAngle > 15f;
        m_wasClosedInGrab = m_currentAngle < 5f;

        // If we grab it while it's closed, play open sound
        if (m_currentAngle < 5f && TrayOpenSound != null)
        {
            // Grabbing a closed tray plays the open sound at once and marks it open, so the open
            // branch in UpdateInteraction does not play it again.
            SM.PlayCoreSound(FVRPooledAudioType.Generic, TrayOpenSound, transform.position);
            m_wasOpenInGrab = true;
            m_wasClosedInGrab = false;
        }
    }

    public override void UpdateInteraction(FVRViveHand hand)
    {
        if (hand == null)
            return;

        Transform refTransform = GetStableReferenceTransform();

        // Offset from the tray's pivot to the hand in world space.
        Vector3 handInput = hand.Input.Pos - transform.position;
        Vector3 hingeAxis = GetWorldHingeAxis(refTransform);
        // Projecting onto the plane perpendicular to the hinge keeps only the part of the offset
        // that can turn the tray.
        Vector3 projectedHandInput = Vector3.ProjectOnPlane(handInput, hingeAxis).normalized;
        
        Vector3 baseVectorCross = Vector3.Cross(hingeAxis, -refTransform.forward);
        // The sign tells which side of the reference backward direction the hand is on. A hand 30
        // degrees from -forward on the positive side gives 30; on the other side it gives -30,
        // which the clamp turns into 0.
        float sign = Mathf.Sign(Vector3.Dot(projectedHandInput, baseVectorCross));
        
        float newAngle = Vector3.Angle(projectedHandInput, -refTransform.forward) * sign;
        float clampedAngle = Mathf.Clamp(newAngle, 0f, MaxFeedTrayAngle);

        if (TopCover != null)
        {
            // Caps the tray at the cover's angle. For example, with the cover at 30, a max of 45
            // and the hand at 40, the result is 30.
            clampedAngle = Mathf.Min(clampedAngle, TopCover.GetAngle());
        }

        // The close branch needs an earlier open, so a tray grabbed between 5 and 15 degrees and
        // lowered without first passing 15 plays no close sound.
        if (clampedAngle > 15f && !m_wasOpenInGrab)
        {
            if (TrayOpenSound != null)
            {
                SM.PlayCoreSound(FVRPooledAudioType.Generic, TrayOpenSound, transform.position);
            }
            m_wasOpenInGrab = true;
            m_wasClosedInGrab = false;
        }
        else if (clampedAngle < 5f && !m_wasClosedInGrab && m_wasOpenInGrab)
        {
            if (TrayCloseSound != null)
            {
                SM.PlayCoreSound(FVRPooledAudioType.Generic, TrayCloseSound, transform.position);
            }
            m_wasClosedInGrab = true;
            m_wasOpenInGrab = false;
        }

        SetAngle(clampedAngle);

        if (clampedAngle > 15f && TopCover != null)
        {
            // While the tray is above 15 degrees, this runs every frame, pushing up at 1.2 times
            // LinkEjectForce and right at 1 times LinkEjectForce.
            Vector3 manualEjectForce = transform.up * (TopCover.LinkEjectForce * 1.2f) + transform.right * TopCover.LinkEjectForce;
            TopCover.ClearSpentLink(manualEjectForce);
        }
    }

    public override void EndInteraction(FVRViveHand hand)
    {
        base.EndInteraction(hand);

        // Released below 15 degrees, the tray drops to 0. The close sound plays only if the tray
        // was resting up before this grab and no close sound already played during it.
        if (m_currentAngle < 15f)
        {
            SetAngle(0f);
            if (m_wasUp && !m_wasClosedInGrab && TrayCloseSound != null)
            {
                SM.PlayCoreSound(FVRPooledAudioType.Generic, TrayCloseSound, transform.position);
            }
            m_wasUp = false;
        }
        else if (m_currentAngle > MaxFeedTrayAngle - 10f)
        {
            float targetAngle = TopCover != null ? Mathf.Min(MaxFeedTrayAngle, TopCover.GetAngle()) : MaxFeedTrayAngle;
            SetAngle(targetAngle);
            m_wasUp = true;
        }
        else
        {
            // Between the two zones the tray stays where it was released; it counts as up if above
            // 5 degrees.
            m_wasUp = m_currentAngle > 5f;
        }

        // Clears the per-grab flags so the next BeginInteraction starts from the tray's actual
        // angle.
        m_wasOpenInGrab = false;
        m_wasClosedInGrab = false;
    }

    public float GetAngle()
    {
        return m_currentAngle;
    }

    public void SetAngle(float angle)
    {
        // Clamping here keeps every caller in range. The value is written directly into one Euler
        // component, replacing the initial value on that axis only.
        m_currentAngle = Mathf.Clamp(angle, 0f, MaxFeedTrayAngle);
        Vector3 euler = m_initialLocalEuler;

        switch (RotationHingeAxis)
        {
            case HingeAxis.X:
                euler.x = m_currentAngle;
                break;
            case HingeAxis.Y:
                euler.y = m_currentAngle;
                break;
            case HingeAxis.Z:
                euler.z = m_currentAngle;
                break;
        }

        transform.localEulerAngles = euler;
    }

    private Transform GetStableReferenceTransform()
    {
        // A BaseVector that is the tray or one of its children is skipped, because SetAngle
        // rotates it along with the tray and the measured angle would feed back into itself.
        if (BaseVector != null && BaseVector != transform && !BaseVector.IsChildOf(transform))
        {
            return BaseVector;
        }

        // Fallback order is the cover's firearm, then any parent firearm, then the tray's parent,
        // then the tray itself.
        if (TopCover != null && TopCover.FireArm != null)
        {
            return TopCover.FireArm.transform;
        }

        FVRFireArm firearm = GetComponentInParent<FVRFireArm>();
        if (firearm != null)
        {
            return firearm.transform;
        }

        return transform.parent != null ? transform.parent : transform;
    }

    private Vector3 GetWorldHingeAxis(Transform refTransform)
    {
        // The axis is read from the reference transform rather than the tray, so it stays fixed
        // while the tray rotates.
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
}
