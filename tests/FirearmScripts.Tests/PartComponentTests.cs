/*
 * Checks components that sit on a part child of a ClosedBoltWeapon and change the gun while the
 * part is fitted. These cover melee settings, an underbarrel launcher, hidden objects and meshes,
 * a grab collider on the root, the secondary magazine slot, and a second handle that carries the
 * gun and scales its recoil. Each test adds its component with OnPart and activates the gun with
 * Start. It then toggles the shared _part with Fit and Remove, or calls EnablePart and DisablePart
 * on the component directly. Throughout, removal, and destruction where tested, must hand back the
 * exact values and objects the gun had before.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FistVR;
using ModularWorkshop;
using UnityEngine;
using Xunit;

/// <summary>J5, J14, J18, J22, J23, J24: components on a part fitted to a firearm.</summary>
public class PartComponentTests : EngineTest
{
    private readonly GameObject _gunObject;
    private readonly ClosedBoltWeapon _gun;
    private readonly GameObject _part;

    public PartComponentTests()
    {
        _gunObject = Root("Gun");
        _gun = _gunObject.AddComponent<ClosedBoltWeapon>();
        _part = Child(_gunObject, "Part");
    }

    /// <summary>
    /// Adds T to the part, first giving the part a ModularWeaponPart unless it already has one or T
    /// is that type, so Fit and Remove always find it.
    /// </summary>
    private T OnPart<T>(GameObject part = null) where T : Component
    {
        part = part ?? _part;
        if (part.GetComponent<ModularWeaponPart>() == null && !typeof(ModularWeaponPart).IsAssignableFrom(typeof(T))) part.AddComponent<ModularWeaponPart>();
        return part.AddComponent<T>();
    }

    private void Start()
    {
        _gunObject.SetActive(true);
        Step();
    }

    private void Fit() { _part.GetComponent<ModularWeaponPart>().EnablePart(); }
    private void Remove() { _part.GetComponent<ModularWeaponPart>().DisablePart(); }

    /// <summary>
    /// Bayonet values are written into the gun's existing MeleeParams object, which stays the same
    /// instance. The stab-point list is copied rather than shared, the gun's own hand point is
    /// kept, and Owner becomes the gun.
    /// </summary>
    [Fact]
    public void J5_BayonetSwapsMeleeParamsAndRestoresThem()
    {
        BayonetAddon bayonet = OnPart<BayonetAddon>();
        Transform gunPoint = Child(_gunObject, "GunStab").transform;
        Transform bladePoint = Child(_part, "BladeStab").transform;
        Transform gunHand = Child(_gunObject, "GunHand").transform;
        _gun.MP.HandPoint = gunHand;
        _gun.MP.StabPoints = new List<Transform> { gunPoint };
        bayonet.MeleeParams = new FVRPhysicalObject.MeleeParams { IsMeleeWeapon = true, DamageMultiplier = 3f, StabPoints = new List<Transform> { bladePoint }, HandPoint = bladePoint };
        Start();
        FVRPhysicalObject.MeleeParams mp = _gun.MP;

        Fit();
        Assert.Same(mp, _gun.MP);
        Assert.True(mp.IsMeleeWeapon);
        Assert.Equal(3f, mp.DamageMultiplier);
        Assert.Equal(new[] { bladePoint }, mp.StabPoints);
        Assert.NotSame(bayonet.MeleeParams.StabPoints, mp.StabPoints);
        Assert.Same(gunHand, mp.HandPoint);
        Assert.Same(_gun, mp.Owner);

        // Removal resets what the bayonet changed: no melee, a multiplier of 1 and the gun's own
        // stab point.
        Remove();
        Assert.False(mp.IsMeleeWeapon);
        Assert.Equal(1f, mp.DamageMultiplier);
        Assert.Equal(new[] { gunPoint }, mp.StabPoints);
    }

    /// <summary>
    /// A null in the bayonet's settings keeps the gun's value, and a Remove before any Fit changes
    /// nothing.
    /// </summary>
    [Fact]
    public void BayonetKeepsGunValuesForNullsAndIgnoresRemovalBeforeFitting()
    {
        BayonetAddon bayonet = OnPart<BayonetAddon>();
        Transform gunPoint = Child(_gunObject, "GunStab").transform;
        _gun.MP.StabPoints = new List<Transform> { gunPoint };
        bayonet.MeleeParams = new FVRPhysicalObject.MeleeParams { DamageMultiplier = 2f, StabPoints = null, Owner = null };
        Start();

        Remove();
        Assert.Equal(1f, _gun.MP.DamageMultiplier);

        Fit();
        Assert.Equal(2f, _gun.MP.DamageMultiplier);
        Assert.Equal(new[] { gunPoint }, _gun.MP.StabPoints);
        Assert.Same(_gun, _gun.MP.Owner);

        // A member the gun had unset is unset again after removal.
        Remove();
        _gun.MP.StabPoints = null;
        bayonet.MeleeParams.StabPoints = new List<Transform> { gunPoint };
        Fit();
        Assert.Equal(new[] { gunPoint }, _gun.MP.StabPoints);
        Remove();
        Assert.Null(_gun.MP.StabPoints);
    }

    /// <summary>
    /// Start finds the launcher's pieces by child name and links them; the MuzzleBrake child,
    /// created before _Muzzle, must not be taken as the muzzle.
    /// </summary>
    [Fact]
    public void J14_UnderbarrelLauncherIsRepairedLinkedAndRemoved()
    {
        AttachableFirearm launcher = Child(_part, "Launcher").AddComponent<AttachableFirearm>();
        Child(launcher.gameObject, "MuzzleBrake");
        Transform muzzle = Child(launcher.gameObject, "_Muzzle").transform;
        Transform recoil = Child(launcher.gameObject, "RecoilHolder").transform;
        AttachableFirearmPhysicalObject physical = Child(_part, "Physical").AddComponent<AttachableFirearmPhysicalObject>();
        Transform pose = Child(physical.gameObject, "GripPose").transform;
        AttachableFirearmInterface handle = Child(_part, "Interface").AddComponent<AttachableFirearmInterface>();
        OnPart<IntegratedAttachableFirearmAddon>().EnableDebugLogging = false;
        Start();

        Assert.Same(physical, launcher.Attachment);
        Assert.Same(handle, launcher.Interface);
        Assert.Same(handle, physical.AttachmentInterface);
        Assert.Same(launcher, handle.FA);
        Assert.Same(physical, handle.Attachment);
        Assert.Same(pose, physical.PoseOverride);
        Assert.Same(muzzle, launcher.MuzzlePos);
        Assert.Same(recoil, launcher.RecoilingPoseHolder);

        // Fitting points the launcher at the gun and the gun at the launcher; the move to the
        // Interactable layer is checked only after a Step.
        Fit();
        Assert.Same(_gun, launcher.OverrideFA);
        Assert.Same(launcher, _gun.IntegratedAttachableFirearm);
        Step();
        int interactable = LayerMask.NameToLayer("Interactable");
        Assert.True(physical.gameObject.layer == interactable && pose.gameObject.layer == interactable && handle.gameObject.layer == interactable);

        // OverrideFirearm is set by hand to show that removal clears it along with the other
        // links, and that the physical object is destroyed.
        handle.OverrideFirearm = _gun;
        Remove();
        Step();
        Assert.Null(launcher.OverrideFA);
        Assert.Null(handle.OverrideFirearm);
        Assert.Null(_gun.IntegratedAttachableFirearm);
        Assert.True(physical == null);
    }

    /// <summary>
    /// A MuzzlePos that is already assigned is kept even though a _Muzzle child exists.
    /// </summary>
    [Fact]
    public void LauncherKeepsAssignedPoints()
    {
        AttachableFirearm launcher = Child(_part, "Launcher").AddComponent<AttachableFirearm>();
        Child(launcher.gameObject, "_Muzzle");
        Transform assigned = Child(_part, "Assigned").transform;
        launcher.MuzzlePos = assigned;
        OnPart<IntegratedAttachableFirearmAddon>().EnableDebugLogging = false;
        Start();
        Assert.Same(assigned, launcher.MuzzlePos);
    }

    /// <summary>
    /// Named targets are looked up under the gun, and a name that matches nothing only logs.
    /// Restoring returns each object to its own earlier state, so Hidden, which was inactive before
    /// fitting, stays inactive.
    /// </summary>
    [Fact]
    public void J18_NamedObjectsHiddenWhileFittedAndRestored()
    {
        GameObject rail = Child(_gunObject, "Rail");
        GameObject hidden = Child(_gunObject, "Hidden");
        hidden.SetActive(false);
        Renderer sight = Child(_gunObject, "Sight").AddComponent<MeshRenderer>();
        ModularMeshToggleAddon toggle = OnPart<ModularMeshToggleAddon>();
        toggle.GameObjectsToDeactivate = new[] { "Rail", "Hidden", "Missing", "" };
        // Listed here, only the renderer's enabled flag is checked, not the object's active state.
        toggle.MeshesToHideOnly = new[] { "Sight" };
        Start();

        Fit();
        Assert.False(rail.activeSelf);
        Assert.False(hidden.activeSelf);
        Assert.False(sight.enabled);
        Assert.Contains("Could not find GameObject target: Missing", Log.ToString());

        Remove();
        Assert.True(rail.activeSelf);
        Assert.False(hidden.activeSelf);
        Assert.True(sight.enabled);
    }

    /// <summary>
    /// The name search includes the gun's own object, and when two children share a name only the
    /// first found, under Rail, is hidden.
    /// </summary>
    [Fact]
    public void MeshToggleMatchesTheGunItselfAndOnlyTheFirstOfAName()
    {
        Renderer gunRenderer = _gunObject.AddComponent<MeshRenderer>();
        Renderer first = Child(Child(_gunObject, "Rail"), "Dup").AddComponent<MeshRenderer>();
        Renderer second = Child(Child(_gunObject, "Sight"), "Dup").AddComponent<MeshRenderer>();
        OnPart<ModularMeshToggleAddon>().MeshesToHideOnly = new[] { "Gun", "Dup" };
        Start();

        Fit();

        Assert.False(gunRenderer.enabled);
        Assert.False(first.enabled);
        Assert.True(second.enabled);
    }

    /// <summary>
    /// Reads FVRInteractiveObject's private m_colliders array by reflection so tests can see a
    /// collider appended and later dropped.
    /// </summary>
    private Collider[] InteractionColliders()
    {
        return (Collider[])typeof(FVRInteractiveObject).GetField("m_colliders", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_gun);
    }

    /// <summary>
    /// Builds a reference box 0.1 by 0.2 by 0.3, centred 0.05 forward, on a child 0.3 back and
    /// scaled (2, 2, 1), plus a BoxCollider the gun already has.
    /// </summary>
    private RootGrabPointAddon GrabPoint(out BoxCollider reference, out BoxCollider own)
    {
        own = _gunObject.AddComponent<BoxCollider>();
        GameObject referenceObject = Child(_part, "Reference");
        referenceObject.transform.localPosition = new Vector3(0f, 0f, -0.3f);
        referenceObject.transform.localScale = new Vector3(2f, 2f, 1f);
        reference = referenceObject.AddComponent<BoxCollider>();
        reference.size = new Vector3(0.1f, 0.2f, 0.3f);
        reference.center = new Vector3(0f, 0f, 0.05f);
        RootGrabPointAddon addon = OnPart<RootGrabPointAddon>();
        addon.ColliderReference = referenceObject;
        return addon;
    }

    /// <summary>
    /// The added trigger box is the reference size times its scale, (0.2, 0.4, 0.3). Its center,
    /// set after a Step, is the child's offset plus the scaled center: -0.3 + 0.05 × 1 = -0.25 on
    /// z.
    /// </summary>
    [Fact]
    public void J22_RootGetsAGrabColliderSizedFromTheReference()
    {
        BoxCollider reference, own;
        GrabPoint(out reference, out own).ReplaceExistingCollider = true;
        Start();
        Assert.False(reference.enabled);
        int before = InteractionColliders().Length;

        Fit();
        BoxCollider added = _gunObject.GetComponents<BoxCollider>().Single(c => c != own);
        Assert.True(added.isTrigger);
        Assert.Equal(new Vector3(0.2f, 0.4f, 0.3f), added.size);
        Assert.Equal(before + 1, InteractionColliders().Length);
        Assert.Same(added, InteractionColliders().Last());
        Assert.False(own.enabled);
        Step();
        Assert.Equal(new Vector3(0f, 0f, -0.25f), added.center);

        // While held, the gun must not be dropped for distance; releasing it turns
        // EndInteractionIfDistant back on.
        FVRViveHand hand = new GameObject("Hand").AddComponent<FVRViveHand>();
        _gun.BeginInteraction(hand);
        Step();
        Assert.False(_gun.EndInteractionIfDistant);
        _gun.EndInteraction(hand);
        Step();
        Assert.True(_gun.EndInteractionIfDistant);

        _gun.BeginInteraction(hand);
        Step();
        // Removing while still held destroys the added collider, drops it from the list,
        // re-enables both the gun's and the reference collider, and turns distance drop back on.
        Remove();
        Assert.True(added == null);
        Assert.Equal(before, InteractionColliders().Length);
        Assert.True(own.enabled && reference.enabled);
        Assert.True(_gun.EndInteractionIfDistant);
    }

    /// <summary>
    /// Fitting onto a gun already in hand must also switch off distance drop, not only for grabs
    /// that begin afterwards.
    /// </summary>
    [Fact]
    public void GrabPointFittedOnAHeldGunStopsTheDistanceDrop()
    {
        BoxCollider reference, own;
        GrabPoint(out reference, out own);
        Start();
        _gun.BeginInteraction(new GameObject("Hand").AddComponent<FVRViveHand>());
        Step();

        Fit();
        Step();

        Assert.False(_gun.EndInteractionIfDistant);
    }

    /// <summary>
    /// A sphere's radius scales by the largest axis: 0.05 × 3 = 0.15. A capsule along z (direction
    /// 2) scales its height by z, 0.3 × 3 = 0.9, and its radius by the larger of the other axes,
    /// 0.04 × 2 = 0.08.
    /// </summary>
    [Fact]
    public void GrabColliderFollowsSphereAndCapsuleShapes()
    {
        GameObject sphereObject = Child(_part, "Sphere");
        sphereObject.transform.localScale = new Vector3(1f, 3f, 2f);
        sphereObject.AddComponent<SphereCollider>().radius = 0.05f;
        RootGrabPointAddon addon = OnPart<RootGrabPointAddon>();
        addon.ColliderReference = sphereObject;
        Start();
        Fit();
        Assert.Equal(0.15f, _gunObject.GetComponent<SphereCollider>().radius, 4);
        Remove();

        GameObject capsuleObject = Child(_part, "Capsule");
        capsuleObject.transform.localScale = new Vector3(2f, 2f, 3f);
        CapsuleCollider capsule = capsuleObject.AddComponent<CapsuleCollider>();
        capsule.radius = 0.04f;
        capsule.height = 0.3f;
        capsule.direction = 2;
        addon.ColliderReference = capsuleObject;
        Fit();
        CapsuleCollider added = _gunObject.GetComponent<CapsuleCollider>();
        Assert.Equal(0.08f, added.radius, 4);
        Assert.Equal(0.9f, added.height, 4);
        Assert.Equal(2, added.direction);
    }

    /// <summary>
    /// Without a ColliderReference the addon logs an error and leaves the gun with no collider and
    /// an unchanged list.
    /// </summary>
    [Fact]
    public void GrabPointWithoutReferenceLogsAnErrorAndAddsNothing()
    {
        OnPart<RootGrabPointAddon>();
        Start();
        int before = InteractionColliders().Length;

        Fit();

        Assert.Contains("[ModularWorkshop] ColliderReference is null!", Log.ToString());
        Assert.Equal(before, InteractionColliders().Length);
        Assert.Null(_gunObject.GetComponent<Collider>());
    }

    /// <summary>
    /// Gives the gun one secondary slot with a mount, an eject point and a TypeA magazine, plus an
    /// extension that moves the slot to the part's points and retypes its magazine to TypeC.
    /// </summary>
    private SecondaryMagSupport Extension(out Transform mount, out Transform eject, out FVRFireArmMagazine mag)
    {
        mount = Child(_gunObject, "SecondaryMount").transform;
        eject = Child(_gunObject, "SecondaryEject").transform;
        mag = new GameObject("Secondary").AddComponent<FVRFireArmMagazine>();
        mag.MagazineType = FireArmMagazineType.TypeA;
        _gun.SecondaryMagazineSlots = new[] { new SecondaryMagazineSlot { MagazineMountPos = mount, MagazineEjectPos = eject, Magazine = mag } };
        SecondaryMagSupport extension = OnPart<SecondaryMagSupport>();
        extension.ChangesSecondaryMagazine = true;
        extension.SecondaryMagazineType = FireArmMagazineType.TypeC;
        extension.CustomSecondaryMagMountPoint = Child(_part, "CustomMount").transform;
        extension.CustomSecondaryMagEjectPoint = Child(_part, "CustomEject").transform;
        return extension;
    }

    [Fact]
    public void J23_ExtensionMovesTheSecondarySlotWhileEnabled()
    {
        Transform mount, eject;
        FVRFireArmMagazine mag;
        SecondaryMagSupport extension = Extension(out mount, out eject, out mag);
        Start();
        SecondaryMagazineSlot slot = _gun.SecondaryMagazineSlots[0];

        // Enabling twice must not overwrite the saved originals, so the single disable still
        // returns the mount, the eject point and TypeA.
        extension.EnablePart();
        extension.EnablePart();
        Assert.Same(extension.CustomSecondaryMagMountPoint, slot.MagazineMountPos);
        Assert.Same(extension.CustomSecondaryMagEjectPoint, slot.MagazineEjectPos);
        Assert.Equal(FireArmMagazineType.TypeC, mag.MagazineType);

        extension.DisablePart();
        Assert.Same(mount, slot.MagazineMountPos);
        Assert.Same(eject, slot.MagazineEjectPos);
        Assert.Equal(FireArmMagazineType.TypeA, mag.MagazineType);
    }

    /// <summary>
    /// Only a magazine the extension actually retyped is restored. Other goes to TypeC and back to
    /// TypeB, but when the slot was empty at enable, inserting Other before disable leaves it at
    /// TypeB, and the first magazine stays TypeA.
    /// </summary>
    [Fact]
    public void ExtensionRestoresOnlyTheMagazineItRetyped()
    {
        FVRFireArmMagazine mag;
        SecondaryMagSupport extension = Extension(out _, out _, out mag);
        Start();
        extension.EnablePart();
        extension.DisablePart();

        FVRFireArmMagazine other = new GameObject("Other").AddComponent<FVRFireArmMagazine>();
        other.MagazineType = FireArmMagazineType.TypeB;
        SecondaryMagazineSlot slot = _gun.SecondaryMagazineSlots[0];
        slot.Magazine = other;
        extension.EnablePart();
        Assert.Equal(FireArmMagazineType.TypeC, other.MagazineType);
        extension.DisablePart();
        Assert.Equal(FireArmMagazineType.TypeB, other.MagazineType);

        slot.Magazine = null;
        extension.EnablePart();
        slot.Magazine = other;
        extension.DisablePart();
        Assert.Equal(FireArmMagazineType.TypeB, other.MagazineType);
        Assert.Equal(FireArmMagazineType.TypeA, mag.MagazineType);
    }

    /// <summary>
    /// The warning is logged once for ChangesSecondaryMagazine false and once after the part is
    /// detached from the gun; neither call changes the slot or the magazine.
    /// </summary>
    [Fact]
    public void ExtensionWarnsAndChangesNothingWhenOffOrWithoutFirearm()
    {
        Transform mount, eject;
        FVRFireArmMagazine mag;
        SecondaryMagSupport extension = Extension(out mount, out eject, out mag);
        extension.ChangesSecondaryMagazine = false;
        Start();
        extension.EnablePart();
        Assert.Same(mount, _gun.SecondaryMagazineSlots[0].MagazineMountPos);

        extension.ChangesSecondaryMagazine = true;
        extension.transform.SetParent(null);
        extension.EnablePart();
        Assert.Same(mount, _gun.SecondaryMagazineSlots[0].MagazineMountPos);
        Assert.Equal(FireArmMagazineType.TypeA, mag.MagazineType);
        Assert.Equal(2, Log.ToString().Split("Firearm not found or ChangesSecondaryMagazine is false").Length - 1);
    }

    /// <summary>
    /// Sets recoil of 2, 1 and 0.1 per shot, a Rigidbody and a gun position of (0.5, 1, 0) as known
    /// starting values, and places the handle hand's rig elsewhere so reparenting can be seen.
    /// </summary>
    private SpadeGripSecondaryHandle SpadeGrip(out FVRViveHand gunHand, out FVRViveHand handleHand)
    {
        _gun.RecoilProfile = ScriptableObject.CreateInstance<FVRFireArmRecoilProfile>();
        _gun.RecoilProfile.VerticalRotPerShot = 2f;
        _gun.RecoilProfile.HorizontalRotPerShot = 1f;
        _gun.RecoilProfile.ZLinearPerShot = 0.1f;
        _gunObject.AddComponent<Rigidbody>();
        _gunObject.transform.position = new Vector3(0.5f, 1f, 0f);
        SpadeGripSecondaryHandle handle = OnPart<SpadeGripSecondaryHandle>();
        gunHand = new GameObject("GunHand").AddComponent<FVRViveHand>();
        handleHand = new GameObject("HandleHand").AddComponent<FVRViveHand>();
        handleHand.WholeRig = new GameObject("Rig").transform;
        handleHand.WholeRig.position = new Vector3(0f, 1.2f, 0f);
        return handle;
    }

    [Fact]
    public void J24_SpadeGripCarriesTheGunCombinesTriggersAndDampsRecoil()
    {
        FVRViveHand gunHand, handleHand;
        SpadeGripSecondaryHandle handle = SpadeGrip(out gunHand, out handleHand);
        Start();
        Fit();
        int shots = 0;
        // Counts ShotFiredEvent calls so a trigger pulled through the handle can be shown to fire
        // the gun.
        GM.CurrentSceneSettings.ShotFiredEvent += f => shots++;

        // Holding only the handle parents the gun to the hand's rig, keeps its world position,
        // makes it kinematic and stops the handle being dropped for distance.
        handle.BeginInteraction(handleHand);
        Step();
        Assert.Same(handleHand.WholeRig, _gunObject.transform.parent);
        Assert.Equal(new Vector3(0.5f, 1f, 0f), _gunObject.transform.position);
        Assert.True(_gun.RootRigidbody.isKinematic);
        Assert.False(handle.EndInteractionIfDistant);

        // Once the gun itself is also held, it is unparented and physical again, and each recoil
        // value is scaled by 0.45: 2 to 0.9, 1 to 0.45, 0.1 to 0.045.
        _gun.BeginInteraction(gunHand);
        Step();
        Assert.Null(_gunObject.transform.parent);
        Assert.False(_gun.RootRigidbody.isKinematic);
        Assert.Equal(0.9f, _gun.RecoilProfile.VerticalRotPerShot, 4);
        Assert.Equal(0.45f, _gun.RecoilProfile.HorizontalRotPerShot, 4);
        Assert.Equal(0.045f, _gun.RecoilProfile.ZLinearPerShot, 4);

        // The handle hand's trigger is fed into the gun's private m_triggerFloat, read here by
        // reflection, and fires at least one shot.
        handleHand.Input.TriggerFloat = 1f;
        Step();
        Assert.Equal(1f, (float)typeof(FVRFireArm).GetField("m_triggerFloat", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_gun));
        Assert.True(shots > 0);

        // Letting go of the handle puts the original recoil values back exactly.
        handle.EndInteraction(handleHand);
        Step();
        Assert.Equal(2f, _gun.RecoilProfile.VerticalRotPerShot);
        Assert.Equal(1f, _gun.RecoilProfile.HorizontalRotPerShot);
        Assert.Equal(0.1f, _gun.RecoilProfile.ZLinearPerShot);
    }

    /// <summary>
    /// Removing the part while the handle alone holds the gun unparents it and restores recoil.
    /// Destroying just the handle component while both hands hold restores recoil as well.
    /// </summary>
    [Fact]
    public void SpadeGripRemovalAndDestroyRestoreRecoilAndRelease()
    {
        FVRViveHand gunHand, handleHand;
        SpadeGripSecondaryHandle handle = SpadeGrip(out gunHand, out handleHand);
        Start();
        Fit();
        _gun.BeginInteraction(gunHand);
        handle.BeginInteraction(handleHand);
        Step();
        _gun.EndInteraction(gunHand);
        Step();
        Assert.Same(handleHand.WholeRig, _gunObject.transform.parent);

        Remove();
        Assert.Null(_gunObject.transform.parent);
        Assert.Equal(2f, _gun.RecoilProfile.VerticalRotPerShot);

        _gun.BeginInteraction(gunHand);
        Step();
        Assert.Equal(0.9f, _gun.RecoilProfile.VerticalRotPerShot, 4);
        Object.Destroy(handle);
        Step();
        Assert.Equal(2f, _gun.RecoilProfile.VerticalRotPerShot);
    }

    /// <summary>
    /// Releasing the handle when the gun itself was never grabbed leaves it unparented,
    /// non-kinematic and at its original position.
    /// </summary>
    [Fact]
    public void ReleasingTheHandleAloneLeavesTheGunFree()
    {
        FVRViveHand gunHand, handleHand;
        SpadeGripSecondaryHandle handle = SpadeGrip(out gunHand, out handleHand);
        Start();
        Fit();
        handle.BeginInteraction(handleHand);
        Step();

        handle.EndInteraction(handleHand);
        Step();

        Assert.Null(_gunObject.transform.parent);
        Assert.False(_gun.RootRigidbody.isKinematic);
        Assert.Equal(new Vector3(0.5f, 1f, 0f), _gunObject.transform.position);
    }
}
