/*
 * Lets a modular weapon part carry a built-in underbarrel firearm and hand it to the main firearm
 * it is fitted to. Awake finds the underbarrel firearm, its physical object and its interface
 * among the children and links them to one another. It also fills in missing pose, muzzle and
 * recoil transforms from child names. The FireArm setter does the fitting work: a firearm value
 * registers the underbarrel and schedules a one-time layer change for Update, while null unlinks
 * everything and destroys the physical object.
 */
using UnityEngine;
using FistVR;
using ModularWorkshop;

/// <summary>
/// The negative execution order makes Unity run this script's event functions, such as Awake and
/// Update, ahead of scripts left at the default order of 0.
/// </summary>
[RequireComponent(typeof(ModularWeaponPart))]
[DefaultExecutionOrder(-200)]
public class IntegratedAttachableFirearmAddon : MonoBehaviour, IPartFireArmRequirement
{
    [Header("Debug Settings")]
    [Tooltip("Enable detailed console logs to track component auto-detection and linking.")]
    public bool EnableDebugLogging = true;

    private FVRFireArm _mainFireArm;
    private AttachableFirearm _underbarrelFirearm;
    private AttachableFirearmPhysicalObject _underbarrelPhysical;
    private AttachableFirearmInterface _underbarrelInterface;

    /// <summary>
    /// Set by each non-null FireArm assignment and cleared by the first Update that sees a main
    /// firearm, so the layer change happens once per fitting.
    /// </summary>
    private bool _needsLayerForce = false;

    private void Awake()
    {
        // Automatically detect the underbarrel components among the children
        _underbarrelFirearm = GetComponentInChildren<AttachableFirearm>(true);
        // These lookups pass true so inactive children are searched too, and the first match in
        // the hierarchy is used.
        _underbarrelPhysical = GetComponentInChildren<AttachableFirearmPhysicalObject>(true);
        _underbarrelInterface = GetComponentInChildren<AttachableFirearmInterface>(true);

        if (EnableDebugLogging)
        {
            Debug.Log($"[IntegratedAttachableFirearmAddon] Awake - Underbarrel Firearm: {_underbarrelFirearm != null}, Physical: {_underbarrelPhysical != null}, Interface: {_underbarrelInterface != null}");
        }

        // Immediately establish absolute cross-references between the auto-detected components
        if (_underbarrelFirearm != null)
        {
            // These assignments run even when a lookup failed, so a missing component is linked as
            // null rather than keeping an earlier value.
            _underbarrelFirearm.Attachment = _underbarrelPhysical;
            _underbarrelFirearm.Interface = _underbarrelInterface;
        }

        if (_underbarrelPhysical != null)
        {
            _underbarrelPhysical.AttachmentInterface = _underbarrelInterface;
        }

        if (_underbarrelInterface != null)
        {
            _underbarrelInterface.FA = _underbarrelFirearm;
            _underbarrelInterface.Attachment = _underbarrelPhysical;
        }

        if (EnableDebugLogging)
        {
            Debug.Log($"[IntegratedAttachableFirearmAddon] Awake - Unconditionally forced all component cross-references in memory.");
        }

        // Auto-fix for missing PoseOverride
        if (_underbarrelPhysical != null)
        {
            if (_underbarrelPhysical.PoseOverride == null)
            {
                // Transform.Find with a plain name checks direct children only. The fallback loop
                // also covers only direct children and takes the first one whose lower-cased name
                // contains pose.
                Transform foundPose = _underbarrelPhysical.transform.Find("_Pose");
                if (foundPose == null)
                {
                    foreach (Transform child in _underbarrelPhysical.transform)
                    {
                        if (child.name.ToLower().Contains("pose"))
                        {
                            foundPose = child;
                            break;
                        }
                    }
                }
                if (foundPose != null)
                {
                    _underbarrelPhysical.PoseOverride = foundPose;
                    if (EnableDebugLogging)
                    {
                        Debug.Log($"[IntegratedAttachableFirearmAddon] Awake - PoseOverride was NULL. Auto-repaired by linking to child: {foundPose.name}");
                    }
                }
            }
        }

        // AUTO-FIX for missing Firearm properties
        if (_underbarrelFirearm != null)
        {
            // MuzzlePos and RecoilingPoseHolder get the same two-step search over the underbarrel
            // firearm's direct children. This happens only when the field is null, so values set
            // in the inspector are kept.
            if (_underbarrelFirearm.MuzzlePos == null)
            {
                Transform foundMuzzle = _underbarrelFirearm.transform.Find("_Muzzle");
                if (foundMuzzle == null)
                {
                    foreach (Transform child in _underbarrelFirearm.transform)
                    {
                        if (child.name.ToLower().Contains("muzzle"))
                        {
                            foundMuzzle = child;
                            break;
                        }
                    }
                }
                if (foundMuzzle != null)
                {
                    _underbarrelFirearm.MuzzlePos = foundMuzzle;
                    if (EnableDebugLogging)
                    {
                        Debug.Log($"[IntegratedAttachableFirearmAddon] Awake - MuzzlePos was NULL. Auto-repaired by linking to child: {foundMuzzle.name}");
                    }
                }
            }

            if (_underbarrelFirearm.RecoilingPoseHolder == null)
            {
                Transform foundRecoil = _underbarrelFirearm.transform.Find("_RecoilHolder");
                if (foundRecoil == null)
                {
                    foreach (Transform child in _underbarrelFirearm.transform)
                    {
                        if (child.name.ToLower().Contains("recoil"))
                        {
                            foundRecoil = child;
                            break;
                        }
                    }
                }
                if (foundRecoil != null)
                {
                    _underbarrelFirearm.RecoilingPoseHolder = foundRecoil;
                    if (EnableDebugLogging)
                    {
                        Debug.Log($"[IntegratedAttachableFirearmAddon] Awake - RecoilingPoseHolder was NULL. Auto-repaired by linking to child: {foundRecoil.name}");
                    }
                }
            }
        }
    }

    /// <summary>
    /// The setter treats a non-null firearm as fitting the part and null as removing it.
    /// </summary>
    public FVRFireArm FireArm 
    {
        get { return _mainFireArm; }
        set 
        {
            if (value != null)
            {
                _mainFireArm = value;
                if (EnableDebugLogging)
                {
                    Debug.Log($"[IntegratedAttachableFirearmAddon] Equipping - Main Firearm assigned: {value.name}");
                }

                if (_underbarrelFirearm != null)
                {
                    // OverrideFA points the underbarrel at the main firearm, and
                    // SetIntegratedAttachableFirearm registers the underbarrel on the main
                    // firearm. Both are skipped when no underbarrel was found.
                    _underbarrelFirearm.OverrideFA = value;
                    value.SetIntegratedAttachableFirearm(_underbarrelFirearm);
                }

                // Enabling the component lets Update run and apply the pending layer change on a
                // following frame.
                enabled = true;
                _needsLayerForce = true;
            }
            else
            {
                if (EnableDebugLogging)
                {
                    Debug.Log("[IntegratedAttachableFirearmAddon] Swapping away - Part unequipped. Starting cleanup.");
                }

                // Cancels a layer change that was scheduled but not yet applied.
                _needsLayerForce = false;

                // Clear override bindings first
                if (_underbarrelFirearm != null)
                {
                    _underbarrelFirearm.OverrideFA = null;
                }
                if (_underbarrelInterface != null)
                {
                    _underbarrelInterface.OverrideFirearm = null;
                }
                
                // Clear the integrated firearm link from main firearm
                if (_mainFireArm != null)
                {
                    // Only the firearm stored when the part was fitted is unregistered. The rest
                    // of the cleanup runs even if no firearm was ever assigned.
                    _mainFireArm.SetIntegratedAttachableFirearm(null);
                }

                if (_underbarrelPhysical != null)
                {
                    if (EnableDebugLogging)
                    {
                        Debug.Log($"[IntegratedAttachableFirearmAddon] Swapping away - Destroying unparented physical launcher GameObject: {_underbarrelPhysical.gameObject.name}");
                    }
                    // Unity destroys the object at the end of the frame, but the field is cleared
                    // at once so that Update and later calls skip it.
                    Destroy(_underbarrelPhysical.gameObject);
                    _underbarrelPhysical = null;
                }

                _mainFireArm = null;
            }
        }
    }

    private void Update()
    {
        if (_needsLayerForce && _mainFireArm != null)
        {
            _needsLayerForce = false;
            // NameToLayer returns -1 when no layer has that name. Nothing is changed in that case,
            // and an error is logged only when logging is on.
            int interactableLayer = LayerMask.NameToLayer("Interactable");
            if (interactableLayer != -1)
            {
                if (_underbarrelPhysical != null)
                {
                    // The whole hierarchy under each object is moved to the layer, not just the
                    // root object.
                    SetLayerRecursive(_underbarrelPhysical.gameObject, interactableLayer);
                }
                if (_underbarrelInterface != null)
                {
                    SetLayerRecursive(_underbarrelInterface.gameObject, interactableLayer);
                }
                if (EnableDebugLogging)
                {
                    Debug.Log($"[IntegratedAttachableFirearmAddon] Update - Unconditionally forced 'Interactable' layer recursively down the hierarchies.");
                }
            }
            else if (EnableDebugLogging)
            {
                Debug.LogError("[IntegratedAttachableFirearmAddon] Update - Could not find 'Interactable' layer in Unity.");
            }
        }
    }

    /// <summary>
    /// Sets the layer depth-first: the object first, then each direct child in turn.
    /// </summary>
    private void SetLayerRecursive(GameObject obj, int layer)
    {
        if (obj == null) return;
        obj.layer = layer;
        foreach (Transform child in obj.transform)
        {
            if (child != null)
            {
                SetLayerRecursive(child.gameObject, layer);
            }
        }
    }
}
