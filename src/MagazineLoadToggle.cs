/*
 * Hides TargetObject while the trigger well's firearm holds a magazine and shows it when none is
 * loaded. SetActive is called only when that loaded state changes.
 */
using UnityEngine;
using FistVR;

public class MagazineLoadToggle : MonoBehaviour
{
    [Header("Target")]
    public GameObject TargetObject;

    [Header("Specific Trigger Well")]
    public FVRFireArmReloadTriggerWell ReloadTriggerWell;

    private bool _lastMagLoaded;

    private void Update()
    {
        if (ReloadTriggerWell == null || TargetObject == null) return;

        bool isMagLoaded = ReloadTriggerWell.FireArm != null && ReloadTriggerWell.FireArm.Magazine != null;

        if (isMagLoaded != _lastMagLoaded)
        {
            TargetObject.SetActive(!isMagLoaded);
            _lastMagLoaded = isMagLoaded;
        }
    }
}
