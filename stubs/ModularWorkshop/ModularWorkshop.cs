// Small working replacement for the ModularWorkshop mod, written from how the project's code uses
// it: parts that hand their firearm to IPartFireArmRequirement components when fitted and null when
// removed, parts groups, and the manager's dictionary of groups.
using System.Collections.Generic;
using FistVR;
using UnityEngine;

namespace ModularWorkshop
{
    /// <summary>A component of a part that is told the firearm the part is fitted to.</summary>
    public interface IPartFireArmRequirement
    {
        FVRFireArm FireArm { get; set; }
    }

    public class ModularWeaponPart : MonoBehaviour
    {
        public string Name;

        /// <summary>Fitting: hands the firearm above the part to every requirement on its object.</summary>
        public virtual void EnablePart()
        {
            FVRFireArm firearm = GetComponentInParent<FVRFireArm>();
            foreach (IPartFireArmRequirement requirement in GetComponents<IPartFireArmRequirement>()) requirement.FireArm = firearm;
        }

        /// <summary>Removal: hands them null.</summary>
        public virtual void DisablePart()
        {
            foreach (IPartFireArmRequirement requirement in GetComponents<IPartFireArmRequirement>()) requirement.FireArm = null;
        }
    }

    public class ModularBarrelExtension : ModularWeaponPart
    {
    }

    public class ModularWorkshopPartsDefinition : ScriptableObject
    {
        public string ModularPartsGroupID;
        public string DisplayName;
        public List<GameObject> ModularPrefabs = new List<GameObject>();
    }

    public class ModularWorkshopManager : MonoBehaviour
    {
        static ModularWorkshopManager() { Engine.Resetting += () => ModularWorkshopPartsGroupsDictionary = null; }

        /// <summary>Null until a manager builds it from its definitions.</summary>
        public static Dictionary<string, ModularWorkshopPartsDefinition> ModularWorkshopPartsGroupsDictionary;

        public ModularWorkshopPartsDefinition[] PartsDefinitions = new ModularWorkshopPartsDefinition[0];

        private void Awake()
        {
            ModularWorkshopPartsGroupsDictionary = new Dictionary<string, ModularWorkshopPartsDefinition>();
            foreach (ModularWorkshopPartsDefinition definition in PartsDefinitions)
            {
                ModularWorkshopPartsGroupsDictionary[definition.ModularPartsGroupID] = definition;
            }
        }

        public static void LogWarning(Object context, string message) { Debug.LogWarning("[ModularWorkshop] " + message, context); }
        public static void LogError(Object context, string message) { Debug.LogError("[ModularWorkshop] " + message, context); }
    }

    public static class ComponentExtensions
    {
        public static bool TryGetComponentInParent<T>(this Component component, out T result)
        {
            result = component.GetComponentInParent<T>();
            return result != null;
        }
    }
}
