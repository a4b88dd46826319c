// The start: does the host's part on the stand-ins and prints what each step changed. It loads
// MultipleGroupIDPlugin as the loader does, gives ModularWorkshop a parts group and a prefab with a
// MultipleGroupIDAttachment, seats and ejects a magazine under a MagazineLoadToggle, steps past the
// plugin's 21-second window and then loads a scene.
using System;
using System.Collections.Generic;
using FistVR;
using ModularWorkshop;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Program
{
    /// <summary>
    /// Ninety steps per simulated second, so Frames(3) advances about 0.033 s of game time.
    /// </summary>
    private const float FrameTime = 1f / 90f;

    public static void Main()
    {
        GameObject grip = new GameObject("GripPrefab");
        // Left inactive so that, as in Unity, the components added to it neither wake nor run; it
        // stays a template rather than a live part.
        grip.SetActive(false);
        grip.AddComponent<ModularWeaponPart>().Name = "Grip";
        grip.AddComponent<MultipleGroupIDAttachment>().AdditionalGroupIDs = new[] { "Stocks", "Handguards" };

        ModularWorkshopPartsDefinition stocks = ScriptableObject.CreateInstance<ModularWorkshopPartsDefinition>();
        stocks.ModularPartsGroupID = "Stocks";
        stocks.DisplayName = "Stocks";
        stocks.ModularPrefabs = new List<GameObject>();
        // Only the Stocks group gets a definition here; Handguards, which the grip also names, has
        // none in the manager.
        new GameObject("ModularWorkshopManager").AddComponent<ModularWorkshopManager>().PartsDefinitions = new[] { stocks };

        new GameObject("BepInEx_Manager").AddComponent<MultipleGroupIDPlugin>();
        Console.WriteLine("Plugin loaded:");
        PrintGroups();

        GameObject gunObject = new GameObject("Rifle");
        // The rifle stays inactive until every reference below is wired, so in Unity the
        // MagazineLoadToggle and the other components wake with TargetObject, ReloadTriggerWell
        // and well.FireArm already set.
        gunObject.SetActive(false);
        FVRFireArm gun = gunObject.AddComponent<ClosedBoltWeapon>();
        GameObject wellObject = new GameObject("MagazineWell");
        wellObject.transform.SetParent(gunObject.transform);
        FVRFireArmReloadTriggerWell well = wellObject.AddComponent<FVRFireArmReloadTriggerWell>();
        well.FireArm = gun;
        GameObject dustCover = new GameObject("DustCover");
        dustCover.transform.SetParent(gunObject.transform);
        MagazineLoadToggle toggle = gunObject.AddComponent<MagazineLoadToggle>();
        toggle.TargetObject = dustCover;
        toggle.ReloadTriggerWell = well;
        gunObject.SetActive(true);
        FVRFireArmMagazine mag = new GameObject("Magazine").AddComponent<FVRFireArmMagazine>();

        // Three frames let the just-activated objects run their first updates before the magazine
        // is seated; the later Frames calls give per-frame code time to react to each change
        // before the dust cover is read.
        Frames(3);
        mag.Load(gun);
        Frames(3);
        Console.WriteLine("Magazine seated: DustCover " + Shown(dustCover));
        // EjectMag clears gun.Magazine, records the magazine as LastEjectedMag and sets a 0.4 s
        // EjectDelay, which the three following frames (about 0.033 s) do not use up.
        gun.EjectMag();
        Frames(3);
        Console.WriteLine("Magazine ejected: DustCover " + Shown(dustCover));

        // 22 s is one second beyond the 21-second window.
        Seconds(22f);
        Console.WriteLine("After 22 s:");
        PrintGroups();

        // Made after the long run, so neither earlier listing can include it or its Slings group.
        GameObject sling = new GameObject("SlingPrefab");
        sling.SetActive(false);
        sling.AddComponent<ModularWeaponPart>().Name = "Sling";
        sling.AddComponent<MultipleGroupIDAttachment>().AdditionalGroupIDs = new[] { "Slings" };
        SceneManager.LoadScene("Range");
        Console.WriteLine("Scene loaded with a new prefab:");
        PrintGroups();
    }

    /// <summary>
    /// Reads the object's own active flag; its parent Rifle is active, so this also matches whether
    /// it is active in the hierarchy.
    /// </summary>
    private static string Shown(GameObject go) { return go.activeSelf ? "shown" : "hidden"; }

    private static void Frames(int count)
    {
        for (int i = 0; i < count; i++) Engine.Step(FrameTime);
    }

    private static void Seconds(float seconds) { Engine.Run(seconds, 0.1f); }

    private static void PrintGroups()
    {
        // The dictionary is reached through the type name, so it is static state, keyed by parts
        // group ID.
        foreach (KeyValuePair<string, ModularWorkshopPartsDefinition> group in ModularWorkshopManager.ModularWorkshopPartsGroupsDictionary)
        {
            List<string> names = new List<string>();
            // Lists GameObject names such as GripPrefab, not the ModularWeaponPart.Name value
            // Grip.
            foreach (GameObject prefab in group.Value.ModularPrefabs) names.Add(prefab.name);
            Console.WriteLine("  group " + group.Key + " (" + group.Value.DisplayName + "): " + string.Join(", ", names));
        }
    }
}
