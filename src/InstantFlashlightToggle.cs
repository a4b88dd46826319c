/*
 * Drives a light or laser attachment from a two-state switch. Each click flips the state, writes
 * DefaultOnIndex or 0 into the attachment's settings and plays the matching sound. Start and every
 * Update keep the attachment's own UI disabled and hidden, so only this switch changes the
 * setting. Update also eases the switch mesh between its on and off poses.
 */
using FistVR;
using UnityEngine;

public class InstantFlashlightToggle : FVRInteractiveObject
{
    [Header("Physical Switch Model")]
    public Transform SwitchMesh;
    public Vector3 PositionOn;
    public Vector3 PositionOff;
    public Vector3 RotationOn;
    public Vector3 RotationOff;

    [Header("Audio Events")]
    public AudioEvent OnSound;
    public AudioEvent OffSound;
    public LaserLightAttachment LaserAttachment;

    private bool _isOn = false;
    public int DefaultOnIndex = 1;
    public bool DebugMode = false;
    public float SwitchSpeed = 10f;

    public override void Awake()
    {
        base.Awake();
        if (LaserAttachment == null)
        {
            // Falls back to an attachment on this object or a parent. Without one, a click only
            // logs, and only when DebugMode is on.
            LaserAttachment = GetComponentInParent<LaserLightAttachment>();
        }
    }

    private void Start()
    {
        if (LaserAttachment != null)
        {
            LaserAttachment.isUIActive = false; // Game's integrated laser UI click toggle is completely locked out
            if (LaserAttachment.UI != null)
            {
                LaserAttachment.UI.gameObject.SetActive(false);
            }
        }

        if (SwitchMesh != null)
        {
            // The switch mesh starts at the off pose, which matches _isOn starting as false.
            SwitchMesh.localPosition = PositionOff;
            SwitchMesh.localEulerAngles = RotationOff;
        }
    }

    public override void SimpleInteraction(FVRViveHand hand)
    {
        base.SimpleInteraction(hand);
        if (LaserAttachment == null) 
        {
            if (DebugMode) Debug.LogError("InstantFlashlightToggle: Cannot toggle because LaserAttachment is unassigned!");
            return;
        }
        ToggleState();
    }

    private void Update()
    {
        if (LaserAttachment == null) return;
        
        // Enforce interactive UI lockdown every frame to block any inherited clicking behaviors
        LaserAttachment.isUIActive = false;
        // activeSelf is checked so that SetActive is only called after something has turned the UI
        // back on.
        if (LaserAttachment.UI != null && LaserAttachment.UI.gameObject.activeSelf)
        {
            LaserAttachment.UI.gameObject.SetActive(false);
        }

        UpdateSwitchMeshMovement();
    }

    private void UpdateSwitchMeshMovement()
    {
        if (SwitchMesh == null) return;

        Vector3 targetPos = _isOn ? PositionOn : PositionOff;
        Vector3 targetRot = _isOn ? RotationOn : RotationOff;

        // At the default SwitchSpeed of 10, the mesh moves 10 units per second and turns 1000
        // degrees per second.
        SwitchMesh.localPosition = Vector3.MoveTowards(SwitchMesh.localPosition, targetPos, Time.deltaTime * SwitchSpeed);
        // The rotation is stepped toward the target rotation, so a target like -10 is reached the
        // short way. The rotation speed is 100 times the position speed.
        SwitchMesh.localRotation = Quaternion.RotateTowards(SwitchMesh.localRotation, Quaternion.Euler(targetRot), Time.deltaTime * SwitchSpeed * 100f);
    }

    private void ToggleState()
    {
        // The state flips before the branch, so the first click turns the light on.
        _isOn = !_isOn;

        if (_isOn)
        {
            if (DebugMode) Debug.Log("InstantFlashlightToggle: Switch Toggled ON");
            LaserAttachment.SettingsIndex = DefaultOnIndex;
            if (OnSound != null) SM.PlayCoreSound(FVRPooledAudioType.GenericClose, OnSound, transform.position);
        }
        else
        {
            if (DebugMode) Debug.Log("InstantFlashlightToggle: Switch Toggled OFF");
            // Off always means settings index 0, whatever DefaultOnIndex is.
            LaserAttachment.SettingsIndex = 0;
            if (OffSound != null) SM.PlayCoreSound(FVRPooledAudioType.GenericClose, OffSound, transform.position);
        }

        // Called after the index is written so the attachment applies the new setting.
        LaserAttachment.UpdateParams();
    }
}
