using UnityEngine;
using FistVR;

/// <summary>
/// A mod script that handles a separate, independent magazine release button 
/// (touchpad down on classic controls, or dedicated A/X button on streamlined controls) 
/// for FVR lever action firearms. This script is separate from the standard configuration.
/// </summary>
public class LeverActionMagRelease : MonoBehaviour
{
    [Tooltip("Reference to the LeverActionFirearm component. If unassigned, automatically resolves from this GameObject or parent.")]
    public LeverActionFirearm firearm;

    [Tooltip("Optional transform for the physical magazine release button on the firearm.")]
    public Transform magazineReleaseButton;

    [Tooltip("Optional AudioEvent played when the magazine release button is clicked.")]
    public AudioEvent releaseSound;

    [Tooltip("Determines whether magazine release functionality and input polling are enabled.")]
    public bool hasMagReleaseButton = true;

    [Tooltip("If true, suppresses rifle spinning when the touchpad is clicked downward for magazine release on classic controls.")]
    public bool preventSpinOnMagRelease = true;

    [Tooltip("If true, the magazine can only be released when the lever action is cycled or open.")]
    public bool requireLeverOpen = false;

    [Tooltip("Interpolation method used for the release button visual (Translate or Rotation).")]
    public FVRPhysicalObject.InterpStyle magReleaseInterp = FVRPhysicalObject.InterpStyle.Translate;

    [Tooltip("Local position or Euler rotation of the button in its unpressed resting state.")]
    public Vector3 magReleaseUnpressed = Vector3.zero;

    [Tooltip("Local position or Euler rotation of the button in its depressed active state.")]
    public Vector3 magReleasePressed = Vector3.zero;

    private bool _isMagReleaseButtonHeld = false;
    private bool _wasMagReleaseHeldDown = false;
    /// <summary>
    /// The CanSpin value seen at Awake, which is restored whenever suppression ends.
    /// </summary>
    private bool _initialCanSpin = false;

    /// <summary>Returns true if the mag release button is currently being held down.</summary>
    public bool IsMagReleaseButtonHeld => _isMagReleaseButtonHeld;

    private void Awake()
    {
        if (firearm == null)
        {
            firearm = GetComponent<LeverActionFirearm>();
        }
        if (firearm == null)
        {
            firearm = GetComponentInParent<LeverActionFirearm>();
        }
        if (firearm != null)
        {
            _initialCanSpin = firearm.CanSpin;
        }
    }

    private void Update()
    {
        if (firearm == null) return;

        // Reset on every frame; it is set again only if the button is still down this frame.
        _isMagReleaseButtonHeld = false;

        // Ensure weapon is held by the player and not using alt-grip mode
        if (!firearm.IsHeld || firearm.IsAltHeld || firearm.m_hand == null)
        {
            // After the gun leaves the hand or moves to an alt grip, restore the button visual and
            // the spin setting once, so they are not stuck in the pressed state.
            if (_wasMagReleaseHeldDown)
            {
                _wasMagReleaseHeldDown = false;
                UpdateButtonVisual(false);

                if (preventSpinOnMagRelease)
                {
                    firearm.CanSpin = _initialCanSpin;
                }
            }
            return;
        }

        if (!hasMagReleaseButton)
        {
            return;
        }

        FVRViveHand hand = firearm.m_hand;

        if (hand.IsInStreamlinedMode)
        {
            // Streamlined controllers (Oculus/Valve Index):
            // A button (right hand) / X button (left hand) is the dedicated mag release.
            if (hand.Input.AXButtonDown)
            {
                ReleaseMag();
            }

            // Track continuous held states of A or X button
            if (hand.Input.AXButtonPressed)
            {
                _isMagReleaseButtonHeld = true;
            }
        }
        else
        {
            // Classic controllers (Vive Wand):
            // Touchpad pointing downward is the magazine release button.
            Vector2 touchpad = hand.Input.TouchpadAxes;

            // Check if thumb is touching the pad and pointing downwards (within 45 deg angle bounds)
            if (touchpad.magnitude > 0.2f && Vector2.Angle(touchpad, Vector2.down) <= 45f)
            {
                if (hand.Input.TouchpadDown)
                {
                    ReleaseMag();
                }

                if (hand.Input.TouchpadPressed)
                {
                    _isMagReleaseButtonHeld = true;
                }
            }
        }

        // Suppress spinning and update button visuals based on continuous held state
        if (preventSpinOnMagRelease)
        {
            if (_isMagReleaseButtonHeld)
            {
                firearm.CanSpin = false;
                // Spin state is cleared both here and in LateUpdate, so spin input handled after
                // this Update in the same frame is undone before rendering.
                SuppressSpin();
            }
            else if (_wasMagReleaseHeldDown)
            {
                firearm.CanSpin = _initialCanSpin;
            }
        }

        // The animated component is only driven on a change of state, not on every frame.
        if (_wasMagReleaseHeldDown != _isMagReleaseButtonHeld)
        {
            _wasMagReleaseHeldDown = _isMagReleaseButtonHeld;
            UpdateButtonVisual(_isMagReleaseButtonHeld);
        }
    }

    private void LateUpdate()
    {
        if (preventSpinOnMagRelease && _isMagReleaseButtonHeld && firearm != null)
        {
            SuppressSpin();
        }
    }

    private void SuppressSpin()
    {
        firearm.m_isSpinning = false;
        firearm.xSpinRot = 0f;
        firearm.xSpinVel = 0f;

        if (firearm.PoseSpinHolder != null)
        {
            firearm.PoseSpinHolder.localEulerAngles = Vector3.zero;
        }
    }

    /// <summary>
    /// Releases the current magazine if permitted by settings and firearm state.
    /// </summary>
    public void ReleaseMag()
    {
        // Only the Rear lever position blocks the release; every other position allows it.
        if (requireLeverOpen && firearm.m_curLeverPos == LeverActionFirearm.ZPos.Rear)
        {
            return;
        }

        if (firearm.Magazine != null)
        {
            // The release sound plays only when a magazine was actually ejected.
            firearm.EjectMag(false);

            if (releaseSound != null)
            {
                SM.PlayCoreSound(FVRPooledAudioType.UIChirp, releaseSound, firearm.transform.position);
            }
        }
    }

    private void UpdateButtonVisual(bool isHeld)
    {
        if (magazineReleaseButton != null && firearm != null)
        {
            Vector3 targetVector = isHeld ? magReleasePressed : magReleaseUnpressed;
            firearm.SetAnimatedComponent(magazineReleaseButton, targetVector, magReleaseInterp);
        }
    }

    /// <summary>
    /// Restores CanSpin whenever suppression is enabled, even if the button was not held, so a
    /// disabled component leaves the firearm as it was at Awake.
    /// </summary>
    private void OnDisable()
    {
        if (firearm != null && preventSpinOnMagRelease)
        {
            firearm.CanSpin = _initialCanSpin;
        }
        if (_wasMagReleaseHeldDown)
        {
            _wasMagReleaseHeldDown = false;
            UpdateButtonVisual(false);
        }
    }
}
