/*
 * Hides named parts of the firearm that a modular part is fitted to, and undoes exactly what it
 * changed when the part is removed. Assigning a firearm searches its hierarchy by exact name.
 * Names in one list have their whole GameObject deactivated, and names in the other have only
 * their Renderer disabled. Each object actually switched off is recorded, and assigning null turns
 * the recorded items back on and clears the records.
 */
using System.Collections.Generic;
using UnityEngine;
using FistVR;
using ModularWorkshop;

[RequireComponent(typeof(ModularWeaponPart))]
public class ModularMeshToggleAddon : MonoBehaviour, IPartFireArmRequirement
{
    [Header("Mesh/GameObject Hiding Settings")]
    [Tooltip("List of exact GameObject names in the parent firearm hierarchy to completely deactivate (hides visuals and disables physics).")]
    public string[] GameObjectsToDeactivate;

    [Tooltip("List of exact GameObject names in the parent firearm hierarchy to only hide (disables visual mesh but keeps physics grip colliders active).")]
    public string[] MeshesToHideOnly;

    [Header("Debug Settings")]
    [Tooltip("Enable detailed console logs to track component auto-detection and linking.")]
    public bool EnableDebugLogging = true;

    private FVRFireArm _mainFireArm;

    // Cache to track what we have deactivated/hidden so we can restore them perfectly on detach
    private List<GameObject> _deactivatedObjects = new List<GameObject>();
    /// <summary>
    /// Only items this part switched off are stored, so anything already inactive or hidden before
    /// fitting stays that way after removal.
    /// </summary>
    private List<Renderer> _hiddenRenderers = new List<Renderer>();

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
                    Debug.Log($"[ModularMeshToggleAddon] Equipping - Target Firearm: {value.name}");
                }

                // 1. Handle Deactivation Targets (Full Hide / Physics disabled)
                if (GameObjectsToDeactivate != null)
                {
                    foreach (string targetName in GameObjectsToDeactivate)
                    {
                        // Null or empty names are skipped. A name listed twice finds the same
                        // object, which is by then inactive, so it is not recorded twice.
                        if (string.IsNullOrEmpty(targetName)) continue;

                        // The search starts at the firearm root, so the root itself can match.
                        // When several objects share a name, the first in depth-first order wins.
                        Transform child = FindChildRecursive(value.transform, targetName);
                        if (child != null)
                        {
                            if (child.gameObject.activeSelf)
                            {
                                child.gameObject.SetActive(false);
                                _deactivatedObjects.Add(child.gameObject);
                                if (EnableDebugLogging)
                                {
                                    Debug.Log($"[ModularMeshToggleAddon] Equipping - Deactivated GameObject: {targetName}");
                                }
                            }
                        }
                        else if (EnableDebugLogging)
                        {
                            Debug.LogWarning($"[ModularMeshToggleAddon] Equipping - Could not find GameObject target: {targetName}");
                        }
                    }
                }

                // 2. Handle Mesh-Only Targets (Hide Visuals / Keep Grip Colliders active)
                if (MeshesToHideOnly != null)
                {
                    foreach (string targetName in MeshesToHideOnly)
                    {
                        if (string.IsNullOrEmpty(targetName)) continue;

                        Transform child = FindChildRecursive(value.transform, targetName);
                        if (child != null)
                        {
                            // Only a Renderer on the matched object itself is disabled, and
                            // renderers on its children stay visible.
                            Renderer targetRenderer = child.GetComponent<Renderer>();
                            if (targetRenderer != null)
                            {
                                if (targetRenderer.enabled)
                                {
                                    targetRenderer.enabled = false;
                                    _hiddenRenderers.Add(targetRenderer);
                                    if (EnableDebugLogging)
                                    {
                                        Debug.Log($"[ModularMeshToggleAddon] Equipping - Hidden Renderer: {targetName}");
                                    }
                                }
                            }
                            else if (EnableDebugLogging)
                            {
                                Debug.LogWarning($"[ModularMeshToggleAddon] Equipping - Target '{targetName}' does not have a Renderer component.");
                            }
                        }
                        else if (EnableDebugLogging)
                        {
                            Debug.LogWarning($"[ModularMeshToggleAddon] Equipping - Could not find Mesh target: {targetName}");
                        }
                    }
                }
            }
            else
            {
                if (EnableDebugLogging)
                {
                    Debug.Log($"[ModularMeshToggleAddon] Swapping away - Restoring cached meshes/GameObjects.");
                }

                // Restoring happens only when a firearm was stored; otherwise the lists are left
                // untouched before being emptied.
                if (_mainFireArm != null)
                {
                    // Restore deactivated objects
                    for (int i = 0; i < _deactivatedObjects.Count; i++)
                    {
                        // Unity's null check skips entries that were destroyed while the part was
                        // fitted.
                        if (_deactivatedObjects[i] != null)
                        {
                            _deactivatedObjects[i].SetActive(true);
                        }
                    }
                    _deactivatedObjects.Clear();

                    // Restore hidden renderers
                    for (int i = 0; i < _hiddenRenderers.Count; i++)
                    {
                        if (_hiddenRenderers[i] != null)
                        {
                            _hiddenRenderers[i].enabled = true;
                        }
                    }
                    _hiddenRenderers.Clear();
                }

                _mainFireArm = null;
            }
        }
    }

    private Transform FindChildRecursive(Transform parent, string name)
    {
        // Checks a node before its children. The search walks transforms, so it also reaches
        // inactive objects, including ones this part deactivated.
        if (parent.name == name) return parent;

        for (int i = 0; i < parent.childCount; i++)
        {
            Transform found = FindChildRecursive(parent.GetChild(i), name);
            if (found != null) return found;
        }
        return null;
    }
}
