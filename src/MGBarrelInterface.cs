/*
 * Handles the twist-lock interface for an MGBarrel. While the interface is held and snapping,
 * FVRFixedUpdate turns the hand's roll, relative to the mount's roll, into CatchRot clamped
 * between 0 and LockAngle. Each frame, UpdateInteraction counts down the timers, locks near
 * LockAngle, unlocks when the barrel is turned back within 2 degrees of zero, and, while unlocked,
 * hands the grab over to the attachment itself once the hand strays beyond
 * DetachDistanceThreshold. Locking offsets the barrel by LockedLocalPosition from the position
 * recorded at attach. Release is refused unless the barrel is unlocked and near zero rotation.
 */
using FistVR;
using UnityEngine;

public class MGBarrelInterface : MuzzleDeviceInterface
{
    /// <summary>
    /// Null when the attachment is not an MGBarrel; most of the logic then returns early.
    /// </summary>
    private MGBarrel barrel;
    public AudioClip AudClipUnlock;
    public AudioSource AudSourceUnlock;

    private const float lockThreshold = 2f;
    private const float unlockThreshold = 2f;

    private Vector3 lastHandUp = Vector3.zero;
    private Vector3 lastMountUp = Vector3.zero;

    private float lockCooldownTime = 0f;
    private float lockCooldownTimer = 0f;

    /// <summary>
    /// Widens the lock window. With the default of 3 plus the threshold of 2 the window is 5
    /// degrees, so a LockAngle of 90 locks once CatchRot reaches 85.
    /// </summary>
    public float LockSnapBuffer = 3f;

    /// <summary>
    /// After locking, rotation tracking, unlocking and release are all blocked for this many
    /// seconds.
    /// </summary>
    public float LockedPreventDetachTime = 0.35f;
    private float lockedGraceTimer = 0f;

    /// <summary>
    /// After an unlock, pulling the hand away within this many seconds detaches without waiting for
    /// the grab delay.
    /// </summary>
    public float UnlockAllowDetachTime = 0.5f;

    private float canBePulledTimer = 0f;
    private Vector3 mountedLocalPosition = Vector3.zero;
    private bool mountedLocalPositionRecorded = false;

    public float DetachDistanceThreshold = 0.08f;

    private bool m_isInSnappingMode = false;
    private bool hasPlayedUnlockSoundThisUnlock = false;

    /// <summary>
    /// Seconds after a grab during which distance cannot trigger a detach, so the grab itself does
    /// not pull the barrel off.
    /// </summary>
    public float IgnoreDetachOnGrabTime = 0.12f;
    private float ignoreDetachTimer = 0f;

    public override void Awake()
    {
        base.Awake();
        barrel = Attachment as MGBarrel;
    }

    // Called when the attachment is attached
    public override void OnAttach()
    {
        base.OnAttach();

        barrel = Attachment as MGBarrel;

        if (Attachment != null)
        {
            // The recorded base lets lock offsets and later restores start from the same point
            // instead of piling up.
            mountedLocalPosition = Attachment.transform.localPosition;
            mountedLocalPositionRecorded = true;
            Attachment.transform.localEulerAngles = new Vector3(0, 0, barrel != null ? barrel.CatchRot : 0);
        }

        // Runs only when the barrel is attached while still held. It resets the rotation baselines
        // and timers so tracking starts from this moment, then tries to lock at once.
        if (m_hand != null && IsHeld && Attachment != null && Attachment.curMount != null)
        {
            SetSnapping(true);

            lastHandUp = m_hand.Input.Up;
            lastMountUp = Attachment.curMount.transform.up;

            lockCooldownTimer = 0f;
            lockedGraceTimer = 0f;
            canBePulledTimer = 0f;
            hasPlayedUnlockSoundThisUnlock = false;

            TryLockImmediateOnAttach();
        }
    }

    // Attempts to lock attachment onto mount
    private void TryLockImmediateOnAttach()
    {
        if (barrel == null || Attachment == null || Attachment.curMount == null)
            return;

        float target = barrel.LockAngle;
        float totalThreshold = lockThreshold + LockSnapBuffer;

        if (!barrel.IsLocked)
        {
            if (target >= 0f)
            {
                // For a negative target the check is mirrored. For example, with a target of -90
                // and a 5-degree window, the barrel locks at CatchRot of -85 or lower.
                if (barrel.CatchRot >= target - totalThreshold)
                {
                    DoLock(target);
                }
            }
            else
            {
                if (barrel.CatchRot <= target + totalThreshold)
                {
                    DoLock(target);
                }
            }
        }
    }
    // Locks barrel onto mount, sets locked position and sounds
    private void DoLock(float target)
    {
        // Snaps CatchRot exactly to the target so the visible roll lands on the lock angle.
        barrel.CatchRot = target;
        barrel.IsLocked = true;

        // The grace timer blocks rotation and unlocking right after the lock.
        lockedGraceTimer = LockedPreventDetachTime;
        lockCooldownTimer = lockCooldownTime;

        if (mountedLocalPositionRecorded)
        {
            Attachment.transform.localPosition = mountedLocalPosition + barrel.LockedLocalPosition;
        }
        else
        {
            // Without a recorded base, the offset is added to wherever the barrel currently sits.
            Attachment.transform.localPosition = Attachment.transform.localPosition + barrel.LockedLocalPosition;
        }

        Attachment.transform.localEulerAngles = new Vector3(0, 0, target);

        // HasPlayedLockSound keeps the sound from repeating until an unlock or detach clears it.
        if (!barrel.HasPlayedLockSound && barrel.AudSourceLock != null && barrel.AudClipLock != null)
        {
            barrel.AudSourceLock.PlayOneShot(barrel.AudClipLock);
            barrel.HasPlayedLockSound = true;
        }

        canBePulledTimer = 0f;
        hasPlayedUnlockSoundThisUnlock = false;
    }

    // Unlocks barrel from mount
    private void DoUnlock()
    {
        barrel.IsLocked = false;
        barrel.HasPlayedLockSound = false;

        barrel.CatchRot = 0f;
        Attachment.transform.localEulerAngles = new Vector3(0, 0, 0);

        if (mountedLocalPositionRecorded)
        {
            Attachment.transform.localPosition = mountedLocalPosition;
        }

        // Opens the window in which pulling the hand away detaches without the grab delay.
        canBePulledTimer = UnlockAllowDetachTime;

        if (!hasPlayedUnlockSoundThisUnlock && AudSourceUnlock != null && AudClipUnlock != null)
        {
            AudSourceUnlock.PlayOneShot(AudClipUnlock);
            hasPlayedUnlockSoundThisUnlock = true;
        }
    }

    public override void OnDetach()
    {
        if (barrel != null && mountedLocalPositionRecorded && Attachment != null)
        {
            // The position is restored before base OnDetach runs.
            Attachment.transform.localPosition = mountedLocalPosition;
        }

        if (barrel != null)
        {
            barrel.IsLocked = false;
            barrel.HasPlayedLockSound = false;
            barrel.CatchRot = 0;
            // The loose-shot count is cleared so a reattached barrel starts fresh.
            barrel.ShotsFiredWhileLoose = 0;
        }

        base.OnDetach();

        mountedLocalPositionRecorded = false;
        canBePulledTimer = 0f;
        hasPlayedUnlockSoundThisUnlock = false;
    }

    public override void BeginInteraction(FVRViveHand hand)
    {
        base.BeginInteraction(hand);

        // m_hand is set by base.BeginInteraction; these baselines make the first rotation delta
        // relative to the grab pose.
        lastHandUp = m_hand.Input.Up;
        lastMountUp = Attachment != null && Attachment.curMount != null ? Attachment.curMount.transform.up : Vector3.up;

        lockCooldownTimer = 0f;
        lockedGraceTimer = 0f;
        canBePulledTimer = 0f;
        hasPlayedUnlockSoundThisUnlock = false;
        ignoreDetachTimer = IgnoreDetachOnGrabTime;
    }

    public override void UpdateInteraction(FVRViveHand hand)
    {
        base.UpdateInteraction(hand);

        // All four timers count down by frame time and stop at zero.
        if (lockedGraceTimer > 0f)
        {
            lockedGraceTimer -= Time.deltaTime;
            if (lockedGraceTimer < 0f) lockedGraceTimer = 0f;
        }

        if (lockCooldownTimer > 0f)
        {
            lockCooldownTimer -= Time.deltaTime;
            if (lockCooldownTimer < 0f) lockCooldownTimer = 0f;
        }

        if (canBePulledTimer > 0f)
        {
            canBePulledTimer -= Time.deltaTime;
            if (canBePulledTimer <= 0f) canBePulledTimer = 0f;
        }

        if (ignoreDetachTimer > 0f)
        {
            ignoreDetachTimer -= Time.deltaTime;
            if (ignoreDetachTimer < 0f) ignoreDetachTimer = 0f;
        }

        UpdateSnappingBasedOnDistance();

        if (IsHeld && barrel != null)
        {
            // While held, the barrel's visible roll follows CatchRot every frame.
            Attachment.transform.localEulerAngles = new Vector3(0, 0, barrel.CatchRot);
        }

        if (barrel == null) return;

        float target = barrel.LockAngle;
        float totalThreshold = lockThreshold + LockSnapBuffer;

        if (!barrel.IsLocked)
        {
            if (target >= 0f)
            {
                if (barrel.CatchRot >= target - totalThreshold)
                {
                    DoLock(target);
                }
            }
            else
            {
                if (barrel.CatchRot <= target + totalThreshold)
                {
                    DoLock(target);
                }
            }
        }
        else
        {
            // Unlocks only when the barrel is turned back within 2 degrees of zero and the grace
            // time is over. For example, a CatchRot of 1.5 with no grace left unlocks.
            if (Mathf.Abs(barrel.CatchRot) <= unlockThreshold && lockedGraceTimer <= 0f)
            {
                DoUnlock();
            }
        }

        if (!barrel.IsLocked)
        {
            if (Attachment != null && Attachment.curMount != null)
            {
                FVRFireArmAttachmentMount root = Attachment.curMount.GetRootMount();
                // The muzzle comes from the root mount's firearm; without one, no pull-off detach
                // happens.
                Transform muzzle = (root != null && root.MyObject is FVRFireArm rootFirearm) ? rootFirearm.MuzzlePos : null;

                if (muzzle != null)
                {
                    // Distance from the hand to the point GetClosestValidPoint returns for the
                    // mount front, the muzzle and this interface's position.
                    Vector3 closest = GetClosestValidPoint(Attachment.curMount.Point_Front.position, muzzle.position, transform.position);
                    float dist = Vector3.Distance(m_hand.Input.Pos, closest);

                    if (canBePulledTimer > 0f)
                    {
                        if (dist > DetachDistanceThreshold)
                        {
                            canBePulledTimer = 0f;
                            // Ending this interaction and forcing the hand onto the attachment
                            // makes the hand hold the barrel itself instead of the interface.
                            base.EndInteraction(hand);
                            hand.ForceSetInteractable(Attachment);
                            Attachment.BeginInteraction(hand);
                        }
                    }
                    else
                    {
                        // Outside the unlock window, the same hand-off also waits for the grab
                        // delay to expire.
                        if (ignoreDetachTimer <= 0f && dist > DetachDistanceThreshold)
                        {
                            base.EndInteraction(hand);
                            hand.ForceSetInteractable(Attachment);
                            Attachment.BeginInteraction(hand);
                        }
                    }
                }
            }
        }
    }

    // Handles rotation of barrel for locking
    public override void FVRFixedUpdate()
    {
        if (barrel == null)
        {
            base.FVRFixedUpdate();
            return;
        }

        // Rotation is tracked only while held, snapping, and with both the cooldown and grace
        // timers expired.
        if (IsHeld && m_isInSnappingMode && lockCooldownTimer <= 0f && lockedGraceTimer <= 0f)
        {
            Vector3 newHandUp = Vector3.ProjectOnPlane(m_hand.Input.Up, transform.forward);
            Vector3 oldHandUp = Vector3.ProjectOnPlane(lastHandUp, transform.forward);
            // Signed angle between the old and new up vectors about the barrel's forward axis,
            // computed as atan2 of forward·(new×old) and new·old. A 10-degree hand roll gives ±10.
            float deltaHandAngle = Mathf.Atan2(Vector3.Dot(transform.forward, Vector3.Cross(newHandUp, oldHandUp)), Vector3.Dot(newHandUp, oldHandUp)) * Mathf.Rad2Deg;

            Vector3 newMountUp = Vector3.ProjectOnPlane(Attachment != null && Attachment.curMount != null ? Attachment.curMount.transform.up : Vector3.up, transform.forward);
            Vector3 oldMountUp = Vector3.ProjectOnPlane(lastMountUp, transform.forward);
            float deltaMountAngle = Mathf.Atan2(Vector3.Dot(transform.forward, Vector3.Cross(newMountUp, oldMountUp)), Vector3.Dot(newMountUp, oldMountUp)) * Mathf.Rad2Deg;

            barrel.CatchRot -= deltaHandAngle;
            // Adding the mount's own roll means turning the whole firearm together with the hand
            // does not count as twisting the barrel.
            barrel.CatchRot += deltaMountAngle;

            float target = barrel.LockAngle;
            float minClamp = Mathf.Min(0f, target);
            float maxClamp = Mathf.Max(0f, target);
            // The range runs from 0 to LockAngle whatever its sign; a LockAngle of -90 gives the
            // range -90 to 0.
            barrel.CatchRot = Mathf.Clamp(barrel.CatchRot, minClamp, maxClamp);

            // The baselines refresh after every tracked step, so each delta covers one physics
            // step.
            lastHandUp = m_hand.Input.Up;
            lastMountUp = Attachment != null && Attachment.curMount != null ? Attachment.curMount.transform.up : lastMountUp;
        }

        base.FVRFixedUpdate();
    }

    public override void EndInteraction(FVRViveHand hand)
    {
        // Release is ignored while the barrel is locked, twisted more than 2 degrees, or still in
        // grace time; the hand keeps holding the interface.
        if (!barrel.IsLocked && Mathf.Abs(barrel.CatchRot) <= unlockThreshold && lockedGraceTimer <= 0f)
        {
            base.EndInteraction(hand);
        }
    }

    // Sets whether collision is toggled
    private void UpdateSnappingBasedOnDistance()
    {
        // With no mount, snapping is turned off.
        if (Attachment == null || Attachment.curMount == null)
        {
            SetSnapping(false);
            return;
        }

        if (IsHeld)
        {
            SetSnapping(true);
            return;
        }

        Vector3 closestPoint = GetClosestValidPoint(Attachment.curMount.Point_Front.position, Attachment.curMount.Point_Rear.position, transform.position);
        // When not held, snapping stays on while the barrel is within DetachDistanceThreshold of
        // the mount's front-to-rear line or turned more than 1 degree.
        if (Vector3.Distance(closestPoint, transform.position) < DetachDistanceThreshold || (barrel != null && Mathf.Abs(barrel.CatchRot) > 1f))
        {
            SetSnapping(true);
        }
        else
        {
            SetSnapping(false);
        }
    }

    private void SetSnapping(bool b)
    {
        // Acts only on a change, so collider layers and baselines are touched once per transition.
        if (m_isInSnappingMode == b) return;

        m_isInSnappingMode = b;

        if (m_isInSnappingMode)
        {
            // Entering snapping moves the colliders to the NoCol layer and refreshes the
            // baselines, so the first rotation delta after entry is zero.
            SetAllCollidersToLayer(false, "NoCol");

            if (m_hand != null)
            {
                lastHandUp = m_hand.Input.Up;
            }

            if (Attachment != null && Attachment.curMount != null)
            {
                lastMountUp = Attachment.curMount.transform.up;
            }
        }
        else
        {
            SetAllCollidersToLayer(false, "Default");
        }
    }
}
