/*
 * Swaps a gun's melee stats for the bayonet's own while the part is attached, and puts the gun's
 * stats back when it is removed. Assigning a firearm to FireArm first snapshots that gun's MP into
 * a fresh object, then writes the configured MeleeParams over it. Assigning null copies the
 * snapshot back into the same MP object and forgets the gun. Both steps go through
 * CopyMeleeParams, which copies each public member by reflection, skips members that point back at
 * the owning objects, and clones Transform lists.
 */
using UnityEngine;
using FistVR;
using ModularWorkshop;
using System.Collections.Generic;
using System.Reflection;

[RequireComponent(typeof(ModularWeaponPart))]
public class BayonetAddon : MonoBehaviour, IPartFireArmRequirement
{
    [Header("Bayonet Config")]
    public FVRPhysicalObject.MeleeParams MeleeParams;
    /// <summary>
    /// Snapshot of the gun's melee stats taken on attach, read back only on detach into the gun's
    /// existing MP object.
    /// </summary>
    private FVRPhysicalObject.MeleeParams _origMeleeParams;
    private FVRFireArm _firearm;

    public FVRFireArm FireArm
    {
        get { return _firearm; }
        set
        {
            if (value != null)
            {
                _firearm = value;
                // A fresh object, so the snapshot is not the gun's MP itself and survives the
                // overwrite two lines below.
                _origMeleeParams = new FVRPhysicalObject.MeleeParams();
                // The snapshot must come before the overwrite; in the other order the saved
                // "original" would already hold the bayonet's values.
                CopyMeleeParams(_firearm.MP, _origMeleeParams, true);
                // With copyNulls false, unset reference members of the bayonet config leave the
                // gun's values alone. Value-typed members such as numbers and flags are boxed and
                // never null, so they are always applied.
                CopyMeleeParams(MeleeParams, _firearm.MP, false);
            }
            else if (value == null && _firearm != null)
            {
                // Restores only when a snapshot was actually taken.
                if (_origMeleeParams != null)
                {
                    CopyMeleeParams(_origMeleeParams, _firearm.MP, true);
                }
                _firearm = null;
            }
        }
    }

    /// <summary>
    /// Copies fields and properties one by one by reflection, so the destination object keeps its
    /// identity and only its values change. The saved stats are copied with their nulls, so a
    /// member the gun had unset is unset again after the bayonet is removed.
    /// </summary>
    private void CopyMeleeParams(FVRPhysicalObject.MeleeParams source, FVRPhysicalObject.MeleeParams destination, bool copyNulls)
    {
        // A null on either side makes the call a no-op.
        if (source == null || destination == null) return;

        var type = typeof(FVRPhysicalObject.MeleeParams);

        // 1. Copy public fields
        var fields = type.GetFields(BindingFlags.Public | BindingFlags.Instance);
        foreach (var field in fields)
        {
            // Members typed as the owning objects, and HandPoint, are left alone, so the gun keeps
            // references to its own objects.
            if (field.FieldType == typeof(FVRPhysicalObject) || field.FieldType == typeof(FVRInteractiveObject) || field.Name == "HandPoint")
            {
                continue;
            }

            if (field.FieldType == typeof(List<Transform>))
            {
                // Each member has its own try, so a member that fails to copy is logged and the
                // remaining members are still copied.
                try
                {
                    var sourceList = (List<Transform>)field.GetValue(source);
                    if (sourceList != null || copyNulls)
                    {
                        // A new list holding the same Transforms, so later adding or removing
                        // entries in one object's list does not change the other's.
                        var clonedList = sourceList != null ? new List<Transform>(sourceList) : null;
                        field.SetValue(destination, clonedList);
                    }
                }
                catch (System.Exception ex)
                {
                    Debug.LogError($"[BayonetAddon] Failed to clone list field {field.Name}: {ex.Message}");
                }
            }
            else
            {
                // Default field copy
                try
                {
                    var val = field.GetValue(source);
                    // Null bayonet values are skipped, so the gun keeps whatever it held for that
                    // member.
                    if (val != null || copyNulls)
                    {
                        field.SetValue(destination, val);
                    }
                }
                catch (System.Exception ex)
                {
                    Debug.LogError($"[BayonetAddon] Failed to copy field {field.Name}: {ex.Message}");
                }
            }
        }

        // 2. Copy public properties
        var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
        foreach (var prop in properties)
        {
            // Properties lacking either a getter or a setter are skipped, since a copy needs both.
            if (prop.CanRead && prop.CanWrite)
            {
                if (prop.PropertyType == typeof(FVRPhysicalObject) || prop.PropertyType == typeof(FVRInteractiveObject) || prop.Name == "HandPoint")
                {
                    continue;
                }

                if (prop.PropertyType == typeof(List<Transform>))
                {
                    try
                    {
                        var sourceList = (List<Transform>)prop.GetValue(source, null);
                        if (sourceList != null || copyNulls)
                        {
                            var clonedList = sourceList != null ? new List<Transform>(sourceList) : null;
                            prop.SetValue(destination, clonedList, null);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        Debug.LogError($"[BayonetAddon] Failed to clone list property {prop.Name}: {ex.Message}");
                    }
                }
                else
                {
                    // Default property copy
                    try
                    {
                        var val = prop.GetValue(source, null);
                        if (val != null || copyNulls)
                        {
                            prop.SetValue(destination, val, null);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        Debug.LogError($"[BayonetAddon] Failed to copy property {prop.Name}: {ex.Message}");
                    }
                }
            }
        }
    }
}
