/*
 * Compares ObservedObject's local position and/or local rotation with target values every frame,
 * using the set tolerances. On entering the target state, and optionally on leaving it, it sets
 * TargetObject's active flag and TargetCollider's enabled flag. Changes are applied only on
 * transitions, tracked by m_isTargetReached. If ResetWhenLeavingTarget is off, only the first
 * entry applies anything.
 */
using UnityEngine;

public class ObservedObjectEnabler : MonoBehaviour
{
    [Header("Observed Target")]
    [Tooltip("The GameObject mesh or joint to observe.")]
    public Transform ObservedObject;

    [Header("Trigger Actions")]
    [Tooltip("The GameObject to enable or disable when the target is reached.")]
    public GameObject TargetObject;

    [Tooltip("The Collider to enable or disable when the target is reached.")]
    public Collider TargetCollider;

    [Header("Tracking Mode")]
    public bool ObservePosition = false;
    public bool ObserveRotation = true;

    [Header("Target Values")]
    [Tooltip("The local position target to reach.")]
    public Vector3 TargetPosition = Vector3.zero;
    
    [Tooltip("The local rotation target to reach (Euler angles).")]
    public Vector3 TargetRotation = new Vector3(90f, 0f, 0f);

    [Header("Tolerance Settings")]
    [Tooltip("Distance in meters to consider the position reached.")]
    public float DistanceTolerance = 0.05f;
    
    [Tooltip("Angle in degrees to consider the rotation reached.")]
    public float AngleTolerance = 1f;

    [Tooltip("Should the TargetObject be set Active (true) or Inactive (false) when reached?")]
    public bool SetObjectActiveOnReach = true;

    [Tooltip("Should the TargetCollider be set Enabled (true) or Disabled (false) when reached?")]
    public bool SetColliderEnabledOnReach = true;

    [Header("Behavior Settings")]
    [Tooltip("If true, the target object/collider will revert to their opposite state when the observed object moves away from the target values.")]
    public bool ResetWhenLeavingTarget = true;

    /// <summary>
    /// m_isTargetReached holds the state seen last frame for edge detection; m_hasTriggered marks
    /// that the one-shot application has happened when resets are off.
    /// </summary>
    private bool m_isTargetReached = false;
    private bool m_hasTriggered = false;

    void Update()
    {
        if (ObservedObject == null) return;

        // A channel that is not observed counts as reached, so with both modes off the target is
        // met on the first frame and the trigger fires.
        bool positionReached = true;
        bool rotationReached = true;

        // 1. Check Position Tolerance
        if (ObservePosition)
        {
            // Compared in the parent's local space. For example, being 0.03 m away with a
            // tolerance of 0.05 counts as reached.
            float posDist = Vector3.Distance(ObservedObject.localPosition, TargetPosition);
            positionReached = posDist <= DistanceTolerance;
        }

        // 2. Check Rotation Tolerance
        if (ObserveRotation)
        {
            Quaternion currentRot = ObservedObject.localRotation;
            Quaternion targetRot = Quaternion.Euler(TargetRotation);
            
            // Quaternion.Angle compares actual orientations, so different Euler forms of the same
            // rotation, such as 360 and 0 on one axis, match. For example, 0.8 degrees off with a
            // tolerance of 1 counts as reached.
            float angleDiff = Quaternion.Angle(currentRot, targetRot);
            rotationReached = angleDiff <= AngleTolerance;
        }

        // 3. Evaluate Overall Target State
        bool allTargetsMet = true;

        if (ObservePosition && !positionReached) allTargetsMet = false;
        if (ObserveRotation && !rotationReached) allTargetsMet = false;

        if (allTargetsMet)
        {
            if (!m_isTargetReached)
            {
                m_isTargetReached = true;

                // Without reset, m_hasTriggered stays true after the first application, so later
                // entries change nothing. With reset, it is cleared on leaving, so each entry
                // applies again.
                if (!m_hasTriggered || ResetWhenLeavingTarget)
                {
                    ApplyTriggerState(true);
                    m_hasTriggered = true;
                }
            }
        }
        else if (m_isTargetReached)
        {
            m_isTargetReached = false;

            // Leaving the target applies the opposite of the on-reach settings.
            if (ResetWhenLeavingTarget)
            {
                ApplyTriggerState(false);
                m_hasTriggered = false;
            }
        }
    }

    private void ApplyTriggerState(bool targetReached)
    {
        // Interact with TargetObject
        if (TargetObject != null)
        {
            // For example, with SetObjectActiveOnReach true, reaching the target activates the
            // object and leaving it deactivates it.
            bool activeState = targetReached ? SetObjectActiveOnReach : !SetObjectActiveOnReach;
            TargetObject.SetActive(activeState);
        }

        // Interact with TargetCollider
        if (TargetCollider != null)
        {
            bool colliderState = targetReached ? SetColliderEnabledOnReach : !SetColliderEnabledOnReach;
            TargetCollider.enabled = colliderState;
        }
    }
}
