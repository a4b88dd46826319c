/*
 * Turns a mounted part into a second handle for its firearm. The firearm comes either from the
 * FireArm setter or, if that has not run, from the parent hierarchy in FVRUpdate. At that point
 * its recoil values are saved and reflection looks up its m_triggerFloat field and
 * UpdateInputAndAnimate method. ProcessSpadeGripLogic, run from FVRUpdate, LateUpdate and
 * FVRFixedUpdate, parents the firearm to the handle's hand rig while only the handle is held. It
 * also feeds the larger of both hands' trigger values into the firearm, reruns its input step and
 * scales recoil while both are held. Saved recoil is put back on detach and on destroy.
 */
using System;
using System.Reflection;
using UnityEngine;
using FistVR;
using ModularWorkshop;

/// <summary>
/// A custom part that acts as a secondary handle on the attached firearm.
/// 
/// While the handle is held and the firearm is not, the firearm is parented to the off-hand.
/// Trigger input from both hands is combined and fed into the firearm's input loop,
/// and recoil is reduced to 45% while both the firearm and this handle are held.
/// </summary>
public class SpadeGripSecondaryHandle : FVRInteractiveObject, IPartFireArmRequirement
{
    [Header("Debugging")]
    [Tooltip("Enable this to print comprehensive logs to the BepInEx / Unity console.")]
    public bool EnableDebug = false;

    private FVRFireArm _firearm;
    /// <summary>
    /// Looked up on the firearm's runtime type; while null, trigger injection is skipped.
    /// </summary>
    private FieldInfo _triggerField;
    private MethodInfo _inputMethod;
    private FVRFireArmRecoilProfile _recoilProfile;

    /// <summary>
    /// Recoil values as found at attach; each scaling works from these, so repeated scaling never
    /// compounds.
    /// </summary>
    private float _origVerticalRot;
    private float _origHorizontalRot;
    private float _origZLinear;

    /// <summary>
    /// Used only to limit debug logging to trigger changes larger than 0.05.
    /// </summary>
    private float _lastTriggerVal = 0f;
    private float _fireDelayTimer = 0f;
    private bool _wasHeldLastFrame = false;
    /// <summary>
    /// True from backup until restore, so each backup is restored at most once.
    /// </summary>
    private bool _recoilBackedUp = false;

    public override void Awake()
    {
        base.Awake();
        
        // Prevent FistVR's native auto-drop logic from releasing the handle when far from the hand.
        EndInteractionIfDistant = false;

        if (EnableDebug) Debug.Log("[SpadeGripDebug] Secondary handle Awake completed. Distance-drop disabled.");
    }

    public override void TestHandDistance()
    {
        // Disables the base distance check.
    }

    public FVRFireArm FireArm
    {
        get
        {
            return _firearm;
        }
        set
        {
            if (value != null)
            {
                _firearm = value;
                // Seeding with the current held state means a hand already on the handle at attach
                // produces no grab event.
                _wasHeldLastFrame = IsHeld;

                // Without a recoil profile nothing is saved and recoil scaling is skipped.
                if (_firearm.RecoilProfile != null)
                {
                    _recoilProfile = _firearm.RecoilProfile;
                    _origVerticalRot = _recoilProfile.VerticalRotPerShot;
                    _origHorizontalRot = _recoilProfile.HorizontalRotPerShot;
                    _origZLinear = _recoilProfile.ZLinearPerShot;
                    _recoilBackedUp = true;
                }

                // Scan firearm for reflection references
                Type type = _firearm.GetType();
                // Both lookups search public and non-public instance members of the concrete
                // firearm type.
                _triggerField = type.GetField("m_triggerFloat", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                _inputMethod = type.GetMethod("UpdateInputAndAnimate", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);

                if (EnableDebug)
                {
                    Debug.Log("[SpadeGripDebug] OnAttach called. FireArm set to: " + _firearm.gameObject.name);
                    Debug.Log("[SpadeGripDebug] Reflection: m_triggerFloat field found = " + (_triggerField != null));
                    Debug.Log("[SpadeGripDebug] Reflection: UpdateInputAndAnimate method found = " + (_inputMethod != null));
                }
            }
            else
            {
                if (EnableDebug) Debug.Log("[SpadeGripDebug] OnDetach called (FireArm set to null).");
                // Recoil is restored before the profile reference is cleared below.
                RestoreOriginalRecoil();

                // Restore any parent changes if detached mid-flight
                if (_firearm != null && m_hand != null && _firearm.transform.parent == m_hand.WholeRig)
                {
                    // Passing true keeps the firearm's world pose; turning kinematic off lets its
                    // rigidbody move under physics again.
                    _firearm.transform.SetParent(null, true);
                    _firearm.RootRigidbody.isKinematic = false;
                }

                _firearm = null;
                _recoilProfile = null;
                _wasHeldLastFrame = false;
                _triggerField = null;
                _inputMethod = null;
            }
        }
    }

    public override void BeginInteraction(FVRViveHand hand)
    {
        base.BeginInteraction(hand);
        if (EnableDebug)
        {
            Debug.Log("[SpadeGripDebug] Secondary handle GRABBED by hand: " + (hand != null ? hand.gameObject.name : "null"));
        }
    }

    public override void EndInteraction(FVRViveHand hand)
    {
        // Letting go of the handle while it alone carries the gun leaves the gun where it is, free.
        if (_firearm != null && hand != null && _firearm.transform.parent == hand.WholeRig)
        {
            // Only undone when the firearm is parented to this very hand's rig.
            _firearm.transform.SetParent(null, true);
            _firearm.RootRigidbody.isKinematic = false;
        }
        base.EndInteraction(hand);
        if (EnableDebug)
        {
            Debug.Log("[SpadeGripDebug] Secondary handle RELEASED.");
        }
    }

    private void ProcessSpadeGripLogic()
    {
        if (_firearm == null) return;

        bool isCurrentlyHeld = IsHeld;
        // Only the logging depends on this transition; the rest of the method runs on every call.
        if (isCurrentlyHeld != _wasHeldLastFrame)
        {
            if (EnableDebug)
            {
                if (isCurrentlyHeld)
                {
                    string handName = m_hand != null ? m_hand.gameObject.name : "Unknown Hand";
                    Debug.Log("[SpadeGripDebug] GRAB EVENT DETECTED: Secondary grip held by " + handName);
                }
                else
                {
                    Debug.Log("[SpadeGripDebug] RELEASE EVENT DETECTED: Secondary grip released.");
                }
            }
            _wasHeldLastFrame = isCurrentlyHeld;
        }

        // --- 1. Perform hand parenting and transform sync ---
        if (isCurrentlyHeld && !_firearm.IsHeld)
        {
            // Parents once per grab; true keeps the firearm's world pose so it then follows the
            // rig, and kinematic keeps its rigidbody from moving it away from the rig.
            if (_firearm.transform.parent != m_hand.WholeRig)
            {
                _firearm.RootRigidbody.isKinematic = true;
                _firearm.transform.SetParent(m_hand.WholeRig, true);
                if (EnableDebug) Debug.Log("[SpadeGripDebug] Gun parented to off-hand. Tracking active.");
            }
        }
        else if (_firearm.IsHeld)
        {
            // Once the firearm's own hand takes it, the off-hand parenting is undone so its holder
            // carries it.
            if (m_hand != null && _firearm.transform.parent == m_hand.WholeRig)
            {
                _firearm.transform.SetParent(null, true);
                _firearm.RootRigidbody.isKinematic = false;
                if (EnableDebug) Debug.Log("[SpadeGripDebug] Gun parentage restored to primary hand.");
            }
        }

        // --- 2. Poll triggers and inject states ---
        float triggerFloat = 0f;
        if (_firearm.m_hand != null)
        {
            triggerFloat = _firearm.m_hand.Input.TriggerFloat;
        }

        float offHandTrigger = 0f;
        if (m_hand != null)
        {
            offHandTrigger = m_hand.Input.TriggerFloat;
        }

        // The firmer pull wins: primary 0.2 with off-hand 0.9 gives 0.9; with neither hand present
        // the value is 0.
        float combined = Mathf.Max(triggerFloat, offHandTrigger);

        if (EnableDebug && Mathf.Abs(combined - _lastTriggerVal) > 0.05f)
        {
            Debug.Log(string.Format("[SpadeGripDebug] Trigger Delta. Primary: {0}, Secondary: {1}, Active (Injected): {2}",
                triggerFloat.ToString("F2"), offHandTrigger.ToString("F2"), combined.ToString("F2")));
            _lastTriggerVal = combined;
        }

        // --- 3. Run the firearm's input animation loop ---
        if (_triggerField != null && _inputMethod != null && _firearm.m_hand != null)
        {
            // Written right before the call so the firearm's input step reads the combined value;
            // the firearm must be held, since its hand is passed as the argument.
            _triggerField.SetValue(_firearm, combined);
            _inputMethod.Invoke(_firearm, new object[] { _firearm.m_hand });
        }

        // --- 4. Recoil dampening (45%) while both hands hold the firearm ---
        if (_recoilBackedUp && _recoilProfile != null)
        {
            // Scaled only while both the firearm's hand and this handle are present: 10 vertical
            // rotation per shot becomes 4.5, and letting go of either returns it to 10.
            if (_firearm.m_hand != null && isCurrentlyHeld)
            {
                _recoilProfile.VerticalRotPerShot = _origVerticalRot * 0.45f;
                _recoilProfile.HorizontalRotPerShot = _origHorizontalRot * 0.45f;
                _recoilProfile.ZLinearPerShot = _origZLinear * 0.45f;
            }
            else
            {
                _recoilProfile.VerticalRotPerShot = _origVerticalRot;
                _recoilProfile.HorizontalRotPerShot = _origHorizontalRot;
                _recoilProfile.ZLinearPerShot = _origZLinear;
            }
        }
    }

    private void RestoreOriginalRecoil()
    {
        if (_recoilBackedUp && _recoilProfile != null)
        {
            _recoilProfile.VerticalRotPerShot = _origVerticalRot;
            _recoilProfile.HorizontalRotPerShot = _origHorizontalRot;
            _recoilProfile.ZLinearPerShot = _origZLinear;
            _recoilBackedUp = false;
        }
    }

    public override void FVRUpdate()
    {
        base.FVRUpdate();

        // Attempt immediate resolution of parent firearm variable if not yet attached via interface callback
        if (_firearm == null)
        {
            // GetComponentInParent checks this object and its ancestors; the setup below mirrors
            // the setter's attach branch, so either path leaves the same state.
            _firearm = GetComponentInParent<FVRFireArm>();
            if (_firearm != null)
            {
                _wasHeldLastFrame = IsHeld;
                if (_firearm.RecoilProfile != null)
                {
                    _recoilProfile = _firearm.RecoilProfile;
                    _origVerticalRot = _recoilProfile.VerticalRotPerShot;
                    _origHorizontalRot = _recoilProfile.HorizontalRotPerShot;
                    _origZLinear = _recoilProfile.ZLinearPerShot;
                    _recoilBackedUp = true;
                }

                Type type = _firearm.GetType();
                _triggerField = type.GetField("m_triggerFloat", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                _inputMethod = type.GetMethod("UpdateInputAndAnimate", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);

                if (EnableDebug)
                {
                    Debug.Log("[SpadeGripDebug] Natively resolved parent firearm: " + _firearm.gameObject.name);
                    Debug.Log("[SpadeGripDebug] Reflection: m_triggerFloat found = " + (_triggerField != null));
                    Debug.Log("[SpadeGripDebug] Reflection: UpdateInputAndAnimate found = " + (_inputMethod != null));
                }
            }
        }

        // Runs every frame even with no firearm found, in which case the method returns at once.
        ProcessSpadeGripLogic();
    }

    private void LateUpdate()
    {
        // Runs again after the frame's Update calls, reapplying parenting and trigger injection
        // late in the frame.
        ProcessSpadeGripLogic();
    }

    public override void FVRFixedUpdate()
    {
        base.FVRFixedUpdate();
        // Also runs each physics step, so the logic can run several times per frame; each pass
        // reads live state and sets recoil from the saved originals, so repeats do not accumulate.
        ProcessSpadeGripLogic();
    }

    public override void OnDestroy()
    {
        // Puts back the firearm's recoil if the handle is destroyed while still attached.
        RestoreOriginalRecoil();
        base.OnDestroy();
    }
}
