/*
 * Drives FirearmMagazineAddons on a ClosedBoltWeapon that the constructor builds, and checks that
 * fitting a part rewrites the gun's settings and that removing or destroying the part puts back
 * exactly what the gun had. The settings covered are magazine, clip, top cover, calibre, release
 * button, belt and audio. Each test builds a part with Part, ExternalPart or BeltPart, activates
 * the gun with Start, then toggles the part through its ModularWeaponPart with Fit and Remove. The
 * FirearmMagazineAddonStateTracker on the gun, read through Tracker, holds the saved originals and
 * a count of fitted parts. Tests expect it gone once the last part leaves and a Step has run.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FistVR;
using ModularWorkshop;
using OpenScripts2;
using UnityEngine;
using Xunit;

/// <summary>J7 FirearmMagazineAddons and FirearmMagazineAddonStateTracker.</summary>
public class MagazineAddonTests : EngineTest
{
    private readonly GameObject _gunObject;
    private readonly ClosedBoltWeapon _gun;
    private readonly Transform _mount;
    private readonly Transform _eject;
    private readonly FVRFireArmChamber[] _chambers;
    /// <summary>
    /// _magIn and _magOut are the gun's own sounds, compared by reference so removal is shown to
    /// put back these exact instances rather than any equal replacement.
    /// </summary>
    private readonly AudioEvent _magIn = new AudioEvent();
    private readonly AudioEvent _magOut = new AudioEvent();
    private readonly GameObject _grabTrigger;
    /// <summary>
    /// Set only when Start seats a magazine; fitting an external-magazine part is expected to
    /// unload it from the gun.
    /// </summary>
    private FVRFireArmMagazine _mag;

    /// <summary>
    /// Builds the baseline that every restore assertion compares against: a TypeA magazine fed at
    /// _mount and ejected at _eject, RoundA on the gun, its ObjectWrapper and two full chambers,
    /// and an audio set holding _magIn and _magOut.
    /// </summary>
    public MagazineAddonTests()
    {
        _gunObject = Root("Gun");
        _gun = _gunObject.AddComponent<ClosedBoltWeapon>();
        _gun.UsesMagazines = true;
        _gun.MagazineType = FireArmMagazineType.TypeA;
        _mount = Child(_gunObject, "MagMount").transform;
        _eject = Child(_gunObject, "MagEject").transform;
        _eject.localPosition = new Vector3(0f, -0.3f, 0f);
        _gun.MagazineMountPos = _mount;
        _gun.MagazineEjectPos = _eject;
        _gun.RoundType = FireArmRoundType.RoundA;
        // Two full chambers let the calibre test see that a round-type change empties every
        // chamber, not just the first one.
        _chambers = new FVRFireArmChamber[2];
        for (int i = 0; i < 2; i++)
        {
            _chambers[i] = Child(_gunObject, "Chamber" + i).AddComponent<FVRFireArmChamber>();
            _chambers[i].RoundType = FireArmRoundType.RoundA;
            _chambers[i].IsFull = true;
        }
        _gun.ObjectWrapper = ScriptableObject.CreateInstance<FVRObject>();
        _gun.ObjectWrapper.RoundType = FireArmRoundType.RoundA;
        _gun.AudioClipSet = ScriptableObject.CreateInstance<FVRFirearmAudioSet>();
        _gun.AudioClipSet.MagazineIn = _magIn;
        _gun.AudioClipSet.MagazineOut = _magOut;
        // A UniversalMagGrabTrigger on a child, which the internal-magazine test expects to be
        // switched off while a part supplies the magazine and back on after removal.
        _grabTrigger = Child(_gunObject, "GrabTrigger");
        _grabTrigger.AddComponent<UniversalMagGrabTrigger>();
    }

    /// <summary>
    /// Each addon sits on its own child of the gun with a ModularWeaponPart named after it, since
    /// Fit and Remove reach the addon through that component's EnablePart and DisablePart rather
    /// than calling it directly.
    /// </summary>
    private FirearmMagazineAddons Part(string name)
    {
        GameObject part = Child(_gunObject, name);
        part.AddComponent<ModularWeaponPart>().Name = name;
        FirearmMagazineAddons addon = part.AddComponent<FirearmMagazineAddons>();
        addon.EnableDebugLogging = false;
        return addon;
    }

    /// <summary>
    /// Activates the gun before any part is fitted; seatMagazine false leaves _gun.Magazine empty
    /// for tests that load their own integrated magazine or belt box.
    /// </summary>
    private void Start(bool seatMagazine = true)
    {
        _gunObject.SetActive(true);
        if (seatMagazine)
        {
            _mag = new GameObject("Mag").AddComponent<FVRFireArmMagazine>();
            _mag.Load(_gun);
        }
        Step();
    }

    private static void Fit(FirearmMagazineAddons addon) { addon.GetComponent<ModularWeaponPart>().EnablePart(); }
    private static void Remove(FirearmMagazineAddons addon) { addon.GetComponent<ModularWeaponPart>().DisablePart(); }

    /// <summary>
    /// Looked up again on every read, so after the last part is removed and a Step passes the
    /// property itself returns null.
    /// </summary>
    private FirearmMagazineAddonStateTracker Tracker { get { return _gun.GetComponent<FirearmMagazineAddonStateTracker>(); } }

    /// <summary>
    /// An external-magazine part that switches the gun to TypeB, fed and ejected through the part's
    /// own PartMount and PartEject children.
    /// </summary>
    private FirearmMagazineAddons ExternalPart(string name)
    {
        FirearmMagazineAddons addon = Part(name);
        addon.OverridesExternalMagazines = true;
        addon.MagazineTypeOverride = FireArmMagazineType.TypeB;
        addon.MagazineMountPos = Child(addon.gameObject, "PartMount").transform;
        addon.MagazineEjectPos = Child(addon.gameObject, "PartEject").transform;
        return addon;
    }

    [Fact]
    public void J7_FittedPartChangesFeedingAndRemovalRestoresIt()
    {
        FirearmMagazineAddons addon = ExternalPart("Well");
        // The well trigger starts inactive; fitting must activate it, bind it to the gun and give
        // it the FVRFireArmReloadTriggerWell tag.
        FVRFireArmReloadTriggerWell well = Child(addon.gameObject, "WellTrigger").AddComponent<FVRFireArmReloadTriggerWell>();
        well.gameObject.SetActive(false);
        addon.MagazineWellTrigger = well;
        addon.CustomMagazineInAudio = new AudioEvent();
        Start();

        // Fit takes effect immediately with no Step, and must eject the seated TypeA magazine
        // since the gun now takes TypeB.
        Fit(addon);

        Assert.Null(_gun.Magazine);
        Assert.Equal(FireArmMagazineType.TypeB, _gun.MagazineType);
        Assert.Same(addon.MagazineMountPos, _gun.MagazineMountPos);
        Assert.Same(addon.MagazineEjectPos, _gun.MagazineEjectPos);
        Assert.Same(_gun, well.FireArm);
        Assert.True(well.gameObject.activeSelf);
        Assert.Equal("FVRFireArmReloadTriggerWell", well.gameObject.tag);
        Assert.Same(addon.CustomMagazineInAudio, _gun.AudioClipSet.MagazineIn);
        // The tracker stores what the gun had before the first part (TypeA at _mount), not the
        // values written by fitting.
        Assert.Equal(1, Tracker.ActiveAddonCount);
        Assert.Equal(FireArmMagazineType.TypeA, Tracker.OriginalMagazineType);
        Assert.Same(_mount, Tracker.OriginalMagazineMountPos);

        Remove(addon);
        // The Step lets the tracker disappear before Tracker is read as null below.
        Step();

        Assert.Equal(FireArmMagazineType.TypeA, _gun.MagazineType);
        Assert.Same(_mount, _gun.MagazineMountPos);
        Assert.Same(_eject, _gun.MagazineEjectPos);
        Assert.Null(well.FireArm);
        Assert.Same(_magIn, _gun.AudioClipSet.MagazineIn);
        Assert.Null(Tracker);
    }

    [Fact]
    public void InternalMagazineStandsInForTheBuiltInOneUntilRemoval()
    {
        FirearmMagazineAddons addon = Part("Tube");
        addon.EnablesInternalMagazine = true;
        GameObject holder = Child(addon.gameObject, "Holder");
        addon.InternalMagazine = Child(holder, "Internal").AddComponent<FVRFireArmMagazine>();
        addon.InternalMagazine.transform.localPosition = new Vector3(0f, 0.01f, 0.2f);
        FVRFireArmMagazineReloadTrigger reload = Child(addon.gameObject, "Reload").AddComponent<FVRFireArmMagazineReloadTrigger>();
        // No magazine is seated here; the integrated one is loaded by hand below so it becomes
        // both the gun's magazine and gunReload's target.
        Start(false);
        FVRFireArmMagazine integrated = new GameObject("Integrated").AddComponent<FVRFireArmMagazine>();
        integrated.IsIntegrated = true;
        integrated.Load(_gun);
        FVRFireArmMagazineReloadTrigger gunReload = Child(_gunObject, "GunReload").AddComponent<FVRFireArmMagazineReloadTrigger>();
        gunReload.Magazine = integrated;

        Fit(addon);
        // Fitting swaps in the part's internal magazine and retargets the part's reload trigger at
        // once; the old integrated magazine is only deactivated after a Step.
        Assert.Same(addon.InternalMagazine, _gun.Magazine);
        Assert.Same(addon.InternalMagazine, reload.Magazine);
        Assert.False(_grabTrigger.activeSelf);
        Step();
        Assert.False(integrated.gameObject.activeSelf);
        // Serving as the gun's magazine must not pull the internal magazine out of its holder:
        // parent and local position stay as set.
        Assert.Same(holder.transform, addon.InternalMagazine.transform.parent);
        Assert.Equal(new Vector3(0f, 0.01f, 0.2f), addon.InternalMagazine.transform.localPosition);

        FVRFireArmMagazine internalMag = addon.InternalMagazine;
        Remove(addon);
        Step();
        // Compared with == because Unity's overloaded equality reports a destroyed object as null
        // while the C# reference is still set, so Assert.Null would fail here.
        Assert.True(internalMag == null);
        Assert.Same(integrated, _gun.Magazine);
        Assert.True(integrated.gameObject.activeSelf);
        Assert.Same(integrated, gunReload.Magazine);
        Assert.True(_grabTrigger.activeSelf);
    }

    [Fact]
    public void ClipsCoverCalibreButtonAndSoundsAreOverriddenAndRestored()
    {
        FirearmMagazineAddons addon = Part("Conversion");
        addon.OverridesStripperClips = true;
        addon.ClipTypeOverride = FireArmClipType.ClipB;
        addon.ClipMountPos = Child(addon.gameObject, "ClipMount").transform;
        addon.ClipTrigger = Child(addon.gameObject, "ClipTrigger");
        addon.OverridesTopCover = true;
        addon.StartTopCoverUp = true;
        addon.TopCoverScript = Child(addon.gameObject, "Cover").AddComponent<FVRFireArmTopCover>();
        addon.OverridesRoundType = true;
        addon.RoundTypeOverride = FireArmRoundType.RoundB;
        addon.OverridesMagReleaseButton = true;
        addon.NewMagReleaseButtonState = false;
        addon.CustomMagazineOutAudio = new AudioEvent();
        FVRFireArmClip clip = new GameObject("Clip").AddComponent<FVRFireArmClip>();
        // A clip already in the gun must be dropped when the clip override is fitted.
        _gun.Clip = clip;
        Start();

        Fit(addon);
        Assert.Null(_gun.Clip);
        Assert.True(_gun.UsesClips);
        Assert.Equal(FireArmClipType.ClipB, _gun.ClipType);
        Assert.Same(addon.ClipMountPos, _gun.ClipMountPos);
        Assert.Same(addon.ClipTrigger, _gun.ClipTrigger);
        Assert.True(_gun.UsesTopCover && _gun.IsTopCoverUp);
        Assert.Same(_gun, addon.TopCoverScript.FireArm);
        // A calibre change empties and retypes every chamber, and also retypes the gun and its
        // ObjectWrapper.
        Assert.True(_chambers.All(c => !c.IsFull && c.RoundType == FireArmRoundType.RoundB));
        Assert.Equal(FireArmRoundType.RoundB, _gun.RoundType);
        Assert.Equal(FireArmRoundType.RoundB, _gun.ObjectWrapper.RoundType);
        Assert.False(_gun.HasMagReleaseButton);
        Assert.Same(addon.CustomMagazineOutAudio, _gun.AudioClipSet.MagazineOut);

        // Refilling one chamber before removal checks that restoring RoundA empties the chambers
        // again instead of keeping a round of the part's calibre.
        _chambers[0].IsFull = true;
        Remove(addon);
        Assert.False(_gun.UsesClips);
        // Null because the gun had no clip mount before the part was fitted.
        Assert.Null(_gun.ClipMountPos);
        Assert.False(_gun.UsesTopCover || _gun.IsTopCoverUp);
        Assert.Null(addon.TopCoverScript.FireArm);
        Assert.True(_chambers.All(c => !c.IsFull && c.RoundType == FireArmRoundType.RoundA));
        Assert.Equal(FireArmRoundType.RoundA, _gun.ObjectWrapper.RoundType);
        Assert.True(_gun.HasMagReleaseButton);
        Assert.Same(_magOut, _gun.AudioClipSet.MagazineOut);
    }

    /// <summary>
    /// On a BoltActionRifle the release-button override lands on HasMagEjectionButton instead of
    /// HasMagReleaseButton.
    /// </summary>
    [Fact]
    public void BoltActionReleaseButtonUsesItsEjectionFlag()
    {
        GameObject rifleObject = Root("Rifle");
        BoltActionRifle rifle = rifleObject.AddComponent<BoltActionRifle>();
        GameObject part = Child(rifleObject, "Part");
        part.AddComponent<ModularWeaponPart>();
        FirearmMagazineAddons addon = part.AddComponent<FirearmMagazineAddons>();
        addon.OverridesMagReleaseButton = true;
        addon.NewMagReleaseButtonState = false;
        rifleObject.SetActive(true);

        Fit(addon);
        Assert.False(rifle.HasMagEjectionButton);
        Remove(addon);
        Assert.True(rifle.HasMagEjectionButton);
    }

    /// <summary>
    /// Approximates the length of the quadratic Bezier from p0 to p2 whose control point is the
    /// chord's midpoint lowered by sag, by summing ten straight segments at t = 0.1 to 1.0. With
    /// both ends at the same height the curve's lowest point is sag/2 below the chord. So a 0.3
    /// chord with sag 0.15 gives a length above 0.3, which at 0.03 per round means more than ten
    /// proxies.
    /// </summary>
    private static float ArcLength(Vector3 p0, Vector3 p2, float sag)
    {
        Vector3 p1 = Vector3.Lerp(p0, p2, 0.5f) + Vector3.down * sag;
        float length = 0f;
        Vector3 last = p0;
        for (int i = 1; i <= 10; i++)
        {
            float t = i / 10f;
            Vector3 point = (1 - t) * (1 - t) * p0 + 2 * (1 - t) * t * p1 + t * t * p2;
            length += Vector3.Distance(last, point);
            last = point;
        }
        return length;
    }

    /// <summary>
    /// Builds a belt conversion whose rounds sit 0.03 apart, hanging from Exit to FeedTray 0.3
    /// along x with 0.15 of sag; withPrefab false leaves CustomProxyPrefab unset.
    /// </summary>
    private FirearmMagazineAddons BeltPart(bool withPrefab = true)
    {
        FirearmMagazineAddons addon = Part("BeltConversion");
        addon.OverridesBeltFed = true;
        addon.RequiresBoltBackToSeatBelt = true;
        addon.BeltDisplayData = Child(addon.gameObject, "BeltDD").AddComponent<FVRFirearmBeltDisplayData>();
        addon.BeltDisplayData.DistanceBetweenRounds = 0.03f;
        addon.BeltExitPointOverride = Child(addon.gameObject, "Exit").transform;
        addon.FeedTrayEntPos = Child(addon.gameObject, "FeedTray").transform;
        addon.FeedTrayEntPos.localPosition = new Vector3(0.3f, 0f, 0f);
        addon.BeltGravitySag = 0.15f;
        addon.DelinkerSystemOverride = Child(addon.gameObject, "Delinker").AddComponent<ParticleSystem>();
        if (withPrefab)
        {
            addon.CustomProxyPrefab = new GameObject("ProxyPrefab");
            addon.CustomProxyPrefab.AddComponent<MeshRenderer>();
            addon.CustomProxyPrefab.AddComponent<MeshFilter>();
        }
        return addon;
    }

    [Fact]
    public void BeltFeedGeneratesProxiesAlongTheSagAndLaysTheChainEachFrame()
    {
        FirearmMagazineAddons addon = BeltPart();
        Start(false);

        // Fitting alone, before any Step, already generates the proxies and sets the gun's belt
        // and delinker fields.
        Fit(addon);
        FVRFirearmBeltDisplayData belt = addon.BeltDisplayData;
        // The expected proxy count is the sagging arc's length divided by the round spacing and
        // rounded up, so the belt capacity follows the part's geometry.
        int count = Mathf.CeilToInt(ArcLength(addon.BeltExitPointOverride.position, addon.FeedTrayEntPos.position, 0.15f) / 0.03f);
        Assert.True(_gun.UsesBelts && _gun.RequiresBoltBackToSeatBelt && _gun.UsesDelinker);
        Assert.Same(belt, _gun.BeltDD);
        Assert.Same(_gun, belt.Firearm);
        Assert.Same(addon.DelinkerSystemOverride, _gun.DelinkerSystem);
        Assert.Equal(count, belt.ProxyRounds.Count);
        Assert.Equal(count, belt.BeltCapacity);
        Assert.Equal(Enumerable.Range(0, count).Select(i => "ProxyRound_Procedural_" + i), belt.ProxyRounds.Select(p => p.name));
        Assert.True(belt.ProxyRounds.All(p => p.parent == belt.transform));
        // Reads the private renderer and mesh-filter lists by reflection to check that every proxy
        // was registered with a non-null renderer and mesh filter.
        List<Renderer> rends = (List<Renderer>)typeof(FVRFirearmBeltDisplayData).GetField("m_proxyRends", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(belt);
        List<MeshFilter> meshes = (List<MeshFilter>)typeof(FVRFirearmBeltDisplayData).GetField("m_proxyMeshes", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(belt);
        Assert.Equal(count, rends.Count(r => r != null));
        Assert.Equal(count, meshes.Count(m => m != null));

        Step();
        // After a Step the chain is laid with count + 1 points, one more than the proxies, from
        // the exit point to the feed tray in belt-local space.
        Assert.Equal(count + 1, belt.Chain_In.localPosList.Count);
        Assert.Equal(count + 1, belt.Chain_Out.localRotList.Count);
        Assert.True(Vector3.Distance(belt.transform.InverseTransformPoint(addon.BeltExitPointOverride.position), belt.Chain_In.localPosList[0]) < 1e-4f);
        Assert.True(Vector3.Distance(belt.transform.InverseTransformPoint(addon.FeedTrayEntPos.position), belt.Chain_Out.localPosList[count]) < 1e-4f);
        Vector3 middle = belt.transform.TransformPoint(belt.Chain_In.localPosList[count / 2]);
        // The middle point must hang more than 0.05 below the exit, which the curve's 0.075 dip at
        // its lowest point satisfies.
        Assert.True(middle.y < addon.BeltExitPointOverride.position.y - 0.05f);

        // Loading a box magazine makes the belt pick up the box's GrabPoint_Box and
        // HiddenInBoxSpot children by name, take the magazine-in sound from the box's Profile and
        // start the chain at the grab point.
        FVRFireArmMagazine box = new GameObject("Box").AddComponent<FVRFireArmMagazine>();
        Transform grabPoint = Child(box.gameObject, "GrabPoint_Box").transform;
        grabPoint.localPosition = new Vector3(0f, -0.1f, 0f);
        Transform hidden = Child(box.gameObject, "HiddenInBoxSpot").transform;
        box.Profile = ScriptableObject.CreateInstance<FVRFirearmAudioSet>();
        box.Profile.MagazineIn = new AudioEvent();
        box.Load(_gun);
        Step();
        Assert.Same(grabPoint, belt.GrabPoint_Box);
        Assert.Same(hidden, belt.HiddenInBoxSpot);
        Assert.Same(box.Profile.MagazineIn, _gun.AudioClipSet.MagazineIn);
        Assert.True(Vector3.Distance(belt.transform.InverseTransformPoint(grabPoint.position), belt.Chain_In.localPosList[0]) < 1e-4f);

        // A round left on the belt checks that removal clears BeltRounds.
        belt.BeltRounds.Add(new FVRLoadedRound());
        Remove(addon);
        Assert.Empty(belt.BeltRounds);
        Assert.False(_gun.UsesBelts || _gun.RequiresBoltBackToSeatBelt || _gun.UsesDelinker);
        Assert.Null(_gun.BeltDD);
        Assert.Null(_gun.DelinkerSystem);
        Assert.Same(_magIn, _gun.AudioClipSet.MagazineIn);
    }

    /// <summary>
    /// When the part brings no delinker of its own, fitting and removing must leave the gun's own
    /// UsesDelinker flag and particle system in place.
    /// </summary>
    [Fact]
    public void BeltPartWithoutItsOwnDelinkerLeavesTheGunsAlone()
    {
        ParticleSystem own = Child(_gunObject, "Delinker").AddComponent<ParticleSystem>();
        _gun.UsesDelinker = true;
        _gun.DelinkerSystem = own;
        FirearmMagazineAddons addon = BeltPart(false);
        addon.DelinkerSystemOverride = null;
        Start(false);

        Fit(addon);
        Remove(addon);

        Assert.True(_gun.UsesDelinker);
        Assert.Same(own, _gun.DelinkerSystem);
    }

    /// <summary>
    /// Two fitted parts share one tracker, which counts both and keeps the gun's values from before
    /// the first (TypeA, no top cover). Removing the first restores its magazine type at once while
    /// the second stays fitted. Only after the last removal does the tracker go and the top cover
    /// and release button return.
    /// </summary>
    [Fact]
    public void TrackerCountsPartsAndKeepsTheFirstOriginals()
    {
        FirearmMagazineAddons first = ExternalPart("First");
        FirearmMagazineAddons second = Part("Second");
        second.OverridesTopCover = true;
        second.StartTopCoverUp = true;
        first.OverridesMagReleaseButton = second.OverridesMagReleaseButton = true;
        first.NewMagReleaseButtonState = second.NewMagReleaseButtonState = false;
        Start();

        Fit(first);
        Fit(second);
        FirearmMagazineAddonStateTracker tracker = Tracker;
        Assert.Equal(2, tracker.ActiveAddonCount);
        Assert.Equal(FireArmMagazineType.TypeA, tracker.OriginalMagazineType);
        Assert.False(tracker.OriginalUsesTopCover);

        Remove(first);
        Step();
        Assert.Same(tracker, Tracker);
        Assert.Equal(1, tracker.ActiveAddonCount);
        Assert.Equal(FireArmMagazineType.TypeA, _gun.MagazineType);

        Remove(second);
        Step();
        Assert.Null(Tracker);
        Assert.False(_gun.UsesTopCover);
        Assert.True(_gun.HasMagReleaseButton);
    }

    /// <summary>
    /// Removing and then destroying a part must count down only once: two fitted, one removed and
    /// destroyed leaves a count of 1, not 0. Destroying the still-fitted second then ends the
    /// tracker.
    /// </summary>
    [Fact]
    public void DestroyRestoresOnceAfterRemoval()
    {
        FirearmMagazineAddons first = ExternalPart("First");
        FirearmMagazineAddons second = Part("Second");
        Start();
        Fit(first);
        Fit(second);

        Remove(first);
        Object.Destroy(first.gameObject);
        Step();
        Assert.Equal(1, Tracker.ActiveAddonCount);

        Object.Destroy(second.gameObject);
        Step();
        Assert.Null(Tracker);
    }

    /// <summary>
    /// Destroying a fitted part without Remove must still undo its override and remove the tracker.
    /// </summary>
    [Fact]
    public void DestroyingAFittedPartRestoresTheGun()
    {
        FirearmMagazineAddons addon = ExternalPart("Well");
        Start();
        Fit(addon);

        Object.Destroy(addon.gameObject);
        Step();

        Assert.Equal(FireArmMagazineType.TypeA, _gun.MagazineType);
        Assert.Null(Tracker);
    }

    /// <summary>
    /// The launcher, its physical object and the interface are wired to one another by start-up
    /// alone, without the part ever being fitted.
    /// </summary>
    [Fact]
    public void AwakeLinksAnUnderbarrelLauncher()
    {
        FirearmMagazineAddons addon = Part("Launcher");
        AttachableFirearm launcher = Child(addon.gameObject, "Launcher").AddComponent<AttachableFirearm>();
        AttachableFirearmPhysicalObject physical = Child(addon.gameObject, "Physical").AddComponent<AttachableFirearmPhysicalObject>();
        AttachableFirearmInterface handle = Child(physical.gameObject, "Interface").AddComponent<AttachableFirearmInterface>();
        Start(false);

        Assert.Same(physical, launcher.Attachment);
        Assert.Same(handle, launcher.Interface);
        Assert.Same(handle, physical.AttachmentInterface);
        Assert.Same(launcher, handle.FA);
        Assert.Same(physical, handle.Attachment);
    }

    /// <summary>
    /// Gizmos.Spheres collects what the preview draws; its count must equal the proxy count derived
    /// from the same arc and spacing, here with no prefab set.
    /// </summary>
    [Fact]
    public void GizmoPreviewDrawsOneSpherePerProxy()
    {
        FirearmMagazineAddons addon = BeltPart(false);
        Start(false);
        int count = Mathf.CeilToInt(ArcLength(addon.BeltExitPointOverride.position, addon.FeedTrayEntPos.position, 0.15f) / 0.03f);

        addon.gameObject.SendMessage("OnDrawGizmos");

        Assert.Equal(count, Gizmos.Spheres.Count);
    }
}
