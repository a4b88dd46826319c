/*
 * Exercises three components by stepping engine frames: a toggle that hides an object while a
 * magazine is seated in a firearm's reload well, a plugin that adds part prefabs to extra modular
 * parts groups in the manager's static dictionary, and an enabler that switches an object and a
 * collider when a watched transform reaches a rotation or position. Each test builds inactive
 * roots, wires fields, activates the roots so their components wake, then steps frames or runs
 * timed spans before asserting. The helpers' prefabs and group definitions feed the manager, whose
 * dictionary the plugin then edits.
 */
using System.Collections.Generic;
using FistVR;
using ModularWorkshop;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>J17 MagazineLoadToggle, J19 MultipleGroupIDPlugin, J20 ObservedObjectEnabler.</summary>
public class CoreJobTests : EngineTest
{
    [Fact]
    public void J17_TargetHiddenWhileMagazineSeated()
    {
        GameObject gunObject = Root("Gun");
        FVRFireArm gun = gunObject.AddComponent<ClosedBoltWeapon>();
        // The well must point back at the firearm, and the toggle must be given this well; the
        // second test shows that without the well the toggle reacts to nothing.
        FVRFireArmReloadTriggerWell well = Child(gunObject, "Well").AddComponent<FVRFireArmReloadTriggerWell>();
        well.FireArm = gun;
        GameObject target = Child(gunObject, "Target");
        MagazineLoadToggle toggle = gunObject.AddComponent<MagazineLoadToggle>();
        toggle.TargetObject = target;
        toggle.ReloadTriggerWell = well;
        FVRFireArmMagazine mag = new GameObject("Mag").AddComponent<FVRFireArmMagazine>();
        gunObject.SetActive(true);
        // One frame lets the toggle wake with no magazine, so the target starts shown.
        Step();

        mag.Load(gun);
        Step();
        Assert.False(target.activeSelf);

        gun.EjectMag();
        Step();
        Assert.True(target.activeSelf);
    }

    [Fact]
    public void J17_WithoutWellNothingChanges()
    {
        GameObject gunObject = Root("Gun");
        FVRFireArm gun = gunObject.AddComponent<ClosedBoltWeapon>();
        GameObject target = Child(gunObject, "Target");
        // ReloadTriggerWell is left unset, so seating a magazine two frames earlier must leave the
        // target visible.
        gunObject.AddComponent<MagazineLoadToggle>().TargetObject = target;
        gunObject.SetActive(true);
        new GameObject("Mag").AddComponent<FVRFireArmMagazine>().Load(gun);
        Step(2);
        Assert.True(target.activeSelf);
    }

    /// <summary>
    /// Builds an inactive root carrying a part named after the argument; only when extra group IDs
    /// are given does it also carry the attachment the plugin looks for.
    /// </summary>
    private static GameObject PartPrefab(string name, params string[] additionalGroups)
    {
        GameObject prefab = Root(name + "Prefab");
        prefab.AddComponent<ModularWeaponPart>().Name = name;
        if (additionalGroups.Length > 0) prefab.AddComponent<MultipleGroupIDAttachment>().AdditionalGroupIDs = additionalGroups;
        return prefab;
    }

    private static ModularWorkshopPartsDefinition Group(string id, params GameObject[] prefabs)
    {
        ModularWorkshopPartsDefinition definition = ScriptableObject.CreateInstance<ModularWorkshopPartsDefinition>();
        definition.ModularPartsGroupID = id;
        definition.DisplayName = id;
        definition.ModularPrefabs = new List<GameObject>(prefabs);
        return definition;
    }

    /// <summary>
    /// Activating the manager fills the static groups dictionary from the definitions; the tests
    /// read that dictionary through the Groups property.
    /// </summary>
    private static void StartManager(params ModularWorkshopPartsDefinition[] definitions)
    {
        GameObject managerObject = Root("Manager");
        managerObject.AddComponent<ModularWorkshopManager>().PartsDefinitions = definitions;
        managerObject.SetActive(true);
    }

    private static MultipleGroupIDPlugin LoadPlugin()
    {
        return new GameObject("BepInEx_Manager").AddComponent<MultipleGroupIDPlugin>();
    }

    private static Dictionary<string, ModularWorkshopPartsDefinition> Groups
    {
        get { return ModularWorkshopManager.ModularWorkshopPartsGroupsDictionary; }
    }

    [Fact]
    public void J19_PluginAddsPrefabToEachAdditionalGroupAtOnce()
    {
        GameObject stock = PartPrefab("Stock");
        // The grip lists three extra IDs; the final count of two groups shows that no group is
        // made for the last one.
        GameObject grip = PartPrefab("Grip", "A", "B", "");
        GameObject sling = Root("SlingPrefab");
        // The sling has the attachment but no part component, and it is still expected in group B.
        sling.AddComponent<MultipleGroupIDAttachment>().AdditionalGroupIDs = new[] { "B" };
        Object.Instantiate(sling);
        StartManager(Group("A", stock));

        LoadPlugin();

        // Stock was already in A, and the grip is appended after it.
        Assert.Equal(new[] { stock, grip }, Groups["A"].ModularPrefabs);
        // Group B did not exist before, so the plugin creates it and uses the ID as its display
        // name.
        Assert.Equal("B", Groups["B"].DisplayName);
        // The copy spawned in the scene is not a prefab and is not registered.
        Assert.Equal(new[] { grip, sling }, Groups["B"].ModularPrefabs);
        Assert.Equal(2, Groups.Count);
    }

    [Fact]
    public void J19_WaitsForDictionaryAndRetriesLater()
    {
        GameObject grip = PartPrefab("Grip", "A");
        LoadPlugin();
        // The plugin is loaded before the manager exists, so its first pass finds no dictionary
        // and A stays empty.
        StartManager(Group("A"));
        Assert.Empty(Groups["A"].ModularPrefabs);

        // Running 1.5 s at 0.1 s steps gives the plugin time for a later pass that finds the
        // dictionary.
        Engine.Run(1.5f, 0.1f);

        Assert.Equal(new[] { grip }, Groups["A"].ModularPrefabs);
    }

    [Fact]
    public void J19_SameNameIgnoringCaseIsNotAdded()
    {
        GameObject stock = PartPrefab("Stock");
        // The only candidate for A differs from the existing "Stock" part just by letter case, so
        // it is rejected as a duplicate.
        PartPrefab("STOCK", "A");
        StartManager(Group("A", stock));

        LoadPlugin();

        Assert.Equal(new[] { stock }, Groups["A"].ModularPrefabs);
    }

    [Fact]
    public void J19_HandledPairIsNotAddedTwice()
    {
        GameObject grip = PartPrefab("Grip", "A");
        StartManager(Group("A"));
        LoadPlugin();
        // Removing the grip after it was added checks that the plugin remembers the grip-to-A pair
        // and does not add it again on later passes during the next 3 s.
        Groups["A"].ModularPrefabs.Remove(grip);

        Engine.Run(3f, 0.1f);

        Assert.Empty(Groups["A"].ModularPrefabs);
    }

    [Fact]
    public void J19_SceneLoadAfterWindowScansAgain()
    {
        StartManager(Group("A"));
        LoadPlugin();
        // After 22 s the periodic scanning has stopped, so a prefab created later is not found by
        // time alone.
        Engine.Run(22f, 0.1f);
        GameObject late = PartPrefab("Late", "C");
        Engine.Run(1.5f, 0.1f);
        Assert.False(Groups.ContainsKey("C"));

        // A scene load starts a fresh scan, which creates group C holding the late prefab.
        SceneManager.LoadScene("NextScene");

        Assert.Equal(new[] { late }, Groups["C"].ModularPrefabs);
    }

    /// <summary>
    /// Wires the enabler to three children of one inactive root, then activates it and steps once
    /// so it wakes before the test moves the observed transform.
    /// </summary>
    private ObservedObjectEnabler Enabler(out Transform observed, out GameObject target, out BoxCollider collider)
    {
        GameObject root = Root("Root");
        observed = Child(root, "Observed").transform;
        target = Child(root, "Target");
        collider = Child(root, "Collider").AddComponent<BoxCollider>();
        ObservedObjectEnabler enabler = root.AddComponent<ObservedObjectEnabler>();
        enabler.ObservedObject = observed;
        enabler.TargetObject = target;
        enabler.TargetCollider = collider;
        root.SetActive(true);
        Step();
        return enabler;
    }

    [Fact]
    public void J20_RotationReachedTogglesTargetsAndBack()
    {
        Transform observed;
        GameObject target;
        BoxCollider collider;
        Enabler(out observed, out target, out collider);
        target.SetActive(false);
        collider.enabled = false;

        // The test expects a rotation of 89.5 degrees on x to count as reached, turning both the
        // target and the collider on.
        observed.localRotation = Quaternion.Euler(89.5f, 0f, 0f);
        Step();
        Assert.True(target.activeSelf);
        Assert.True(collider.enabled);

        // Returning to identity leaves the target, and with the default reset both are turned back
        // off.
        observed.localRotation = Quaternion.identity;
        Step();
        Assert.False(target.activeSelf);
        Assert.False(collider.enabled);
    }

    [Fact]
    public void J20_WithoutResetActsOnceAndNeverReverts()
    {
        Transform observed;
        GameObject target;
        BoxCollider collider;
        ObservedObjectEnabler enabler = Enabler(out observed, out target, out collider);
        // With reset disabled, the enabler acts on the first reach only.
        enabler.ResetWhenLeavingTarget = false;
        target.SetActive(false);

        observed.localRotation = Quaternion.Euler(90f, 0f, 0f);
        Step();
        observed.localRotation = Quaternion.identity;
        Step();
        Assert.True(target.activeSelf);

        // Hiding the target by hand and reaching the rotation again must leave it hidden, proving
        // the action is not repeated.
        target.SetActive(false);
        observed.localRotation = Quaternion.Euler(90f, 0f, 0f);
        Step();
        Assert.False(target.activeSelf);
    }

    [Fact]
    public void J20_PositionModeWithInvertedAction()
    {
        Transform observed;
        GameObject target;
        BoxCollider collider;
        ObservedObjectEnabler enabler = Enabler(out observed, out target, out collider);
        enabler.ObserveRotation = false;
        enabler.ObservePosition = true;
        // Position mode compares the local position; the test expects 0.06 on z to count as
        // reaching the 0.1 target.
        enabler.TargetPosition = new Vector3(0f, 0f, 0.1f);
        // The inverted action hides the target on reach and shows it again when the position is
        // left.
        enabler.SetObjectActiveOnReach = false;

        observed.localPosition = new Vector3(0f, 0f, 0.06f);
        Step();
        Assert.False(target.activeSelf);

        observed.localPosition = Vector3.zero;
        Step();
        Assert.True(target.activeSelf);
    }
}
