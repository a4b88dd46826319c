/*
 * Drives six firearm handling components through frames, simulated hand input and reflection, then
 * asserts on transforms, colliders, played sounds and spawned objects. Helpers build audio sets
 * whose fields each hold a distinct event, so reference equality shows which set a sound came
 * from; helpers also build coupled magazines with anchor triggers and a lever-action gun with a
 * seated magazine. Many tests walk one object through several states in order, such as couple,
 * seat and uncouple, or press and release, so each assertion relies on the steps before it. A shot
 * is simulated by pulling the trigger for one frame and releasing it the next.
 */
using System.Linq;
using System.Reflection;
using FistVR;
using UnityEngine;
using Xunit;

/// <summary>J4 AudioConsistencyEnforcer, J8 ForwardAssist, J9 G36CoupledMagazine, J10 HeatEffectToggleObject,
/// J15 LeverActionMagRelease, J21 PartRecoilImpulse.</summary>
public class HandlingTests : EngineTest
{
    private static FieldInfo[] HandlingFields()
    {
        // Handling sounds are the public AudioEvent fields whose names do not start with
        // "Magazine"; the magazine sounds are checked separately.
        return typeof(FVRFirearmAudioSet).GetFields().Where(f => f.FieldType == typeof(AudioEvent) && !f.Name.StartsWith("Magazine")).ToArray();
    }

    private static FVRFirearmAudioSet AudioSet()
    {
        FVRFirearmAudioSet set = ScriptableObject.CreateInstance<FVRFirearmAudioSet>();
        // Every public field gets its own new event, so no two fields or sets share an instance
        // and Assert.Same can trace where a sound came from.
        foreach (FieldInfo f in typeof(FVRFirearmAudioSet).GetFields()) f.SetValue(set, new AudioEvent());
        return set;
    }

    [Fact]
    public void J4_HandlingSoundsCapturedAtAwakeAreKeptOnANewSet()
    {
        GameObject gunObject = Root("Gun");
        FVRFireArm gun = gunObject.AddComponent<ClosedBoltWeapon>();
        FVRFirearmAudioSet first = AudioSet();
        gun.AudioClipSet = first;
        gunObject.AddComponent<AudioConsistencyEnforcer>();
        gunObject.SetActive(true);
        // Captured after activation, so these are the events the enforcer read at Awake.
        AudioEvent[] captured = HandlingFields().Select(f => (AudioEvent)f.GetValue(first)).ToArray();
        // Replacing a field on the first set after Awake must not change what was captured.
        first.BoltRelease = new AudioEvent();

        FVRFirearmAudioSet second = AudioSet();
        AudioEvent[] shared = HandlingFields().Select(f => (AudioEvent)f.GetValue(second)).ToArray();
        // Handing the firearm a new set is the change the enforcer reacts to on the next frame.
        gun.AudioClipSet = second;
        Step();

        FVRFirearmAudioSet own = gun.AudioClipSet;
        // The firearm now holds a separate set: its handling sounds are the ones captured at
        // Awake, while its magazine sounds come from the set just handed in.
        Assert.Equal(captured, HandlingFields().Select(f => (AudioEvent)f.GetValue(own)));
        Assert.Same(second.MagazineIn, own.MagazineIn);
        Assert.Same(second.MagazineOut, own.MagazineOut);
        // The set handed in may be shared by other firearms and keeps its own sounds.
        Assert.Equal(shared, HandlingFields().Select(f => (AudioEvent)f.GetValue(second)));
        // A further frame must not swap in yet another copy.
        Step();
        Assert.Same(own, gun.AudioClipSet);
    }

    [Fact]
    public void EnforcerWithoutFirearmOrSetDoesNothing()
    {
        GameObject plain = Root("Plain");
        // One enforcer sits on an object with no firearm, and the other on a firearm whose
        // AudioClipSet was never set; neither may create a set or capture a profile.
        plain.AddComponent<AudioConsistencyEnforcer>();
        GameObject gunObject = Root("Gun");
        FVRFireArm gun = gunObject.AddComponent<ClosedBoltWeapon>();
        AudioConsistencyEnforcer enforcer = gunObject.AddComponent<AudioConsistencyEnforcer>();
        plain.SetActive(true);
        gunObject.SetActive(true);
        Step();
        Assert.Null(gun.AudioClipSet);
        Assert.Null(enforcer.BaseHandlingAudioProfile);
    }

    [Fact]
    public void J8_ForwardAssistPressesHoldsAndReturns()
    {
        GameObject root = Root("Gun");
        ForwardAssist button = Child(root, "ForwardAssist").AddComponent<ForwardAssist>();
        // The rest position is 0.01 on x; the button moves between it and EndPosition.
        button.transform.localPosition = new Vector3(0.01f, 0f, 0f);
        button.EndPosition = new Vector3(0f, 0f, -0.01f);
        button.PokeAudioEvent = new AudioEvent();
        root.SetActive(true);
        Step();

        button.Poke(null);
        Assert.Contains(button.PokeAudioEvent, SM.Played);
        // Nine frames of 1/90 s reach the pressed position, eight more frames stay there, and
        // twelve more frames return it to rest, 29 frames in all.
        Step(9);
        Assert.Equal(button.EndPosition, button.transform.localPosition);
        Step(8);
        Assert.Equal(button.EndPosition, button.transform.localPosition);
        Step(12);
        Assert.Equal(new Vector3(0.01f, 0f, 0f), button.transform.localPosition);

        button.Poke(null);
        Step(15);
        // The first cycle would have returned to rest 29 frames after this poke began, so still
        // being pressed at 30 frames shows that the second poke, made while pressed, starts the
        // hold again.
        button.Poke(null);
        Step(15);
        Assert.Equal(button.EndPosition, button.transform.localPosition);
    }

    /// <summary>
    /// Builds an active magazine with a 0.1 body box, trigger spheres of radius 0.01 at x -0.06 and
    /// +0.06 as left and right anchors, a tiny reload trigger and 30 empty round slots.
    /// </summary>
    private G36CoupledMagazine Magazine(string name, Vector3 position)
    {
        GameObject go = Root(name);
        go.transform.position = position;
        go.AddComponent<Rigidbody>();
        go.AddComponent<BoxCollider>().size = new Vector3(0.1f, 0.1f, 0.1f);
        G36CoupledMagazine mag = go.AddComponent<G36CoupledMagazine>();
        mag.LeftAnchor = Anchor(go, "LeftAnchor", -0.06f);
        mag.RightAnchor = Anchor(go, "RightAnchor", 0.06f);
        GameObject reload = Child(go, "ReloadTrigger");
        reload.AddComponent<FVRFireArmReloadTriggerMag>();
        reload.AddComponent<BoxCollider>().isTrigger = true;
        reload.GetComponent<BoxCollider>().size = new Vector3(0.01f, 0.01f, 0.01f);
        mag.CoupleSound = new AudioEvent();
        mag.UncoupleSound = new AudioEvent();
        mag.m_capacity = 30;
        mag.LoadedRounds = new FVRLoadedRound[30];
        go.SetActive(true);
        return mag;
    }

    private static Transform Anchor(GameObject on, string name, float x)
    {
        GameObject anchor = Child(on, name);
        anchor.transform.localPosition = new Vector3(x, 0f, 0f);
        anchor.AddComponent<SphereCollider>().radius = 0.01f;
        anchor.GetComponent<SphereCollider>().isTrigger = true;
        return anchor.transform;
    }

    /// <summary>A held, B loose and far; then B moved against A's right side.</summary>
    private void BringTogether(G36CoupledMagazine a, G36CoupledMagazine b, FVRViveHand hand)
    {
        a.BeginInteraction(hand);
        Step();
        // With B 0.1 to the right, A's right anchor at x 0.06 and B's left anchor at x 0.04 are
        // 0.02 apart, which equals the two 0.01 radii, so the spheres just touch.
        b.transform.position = a.transform.position + new Vector3(0.1f, 0f, 0f);
        Step();
    }

    [Fact]
    public void J9_MagazinesCoupleUncoupleAndShiftRoot()
    {
        FVRViveHand hand = new GameObject("Hand").AddComponent<FVRViveHand>();
        G36CoupledMagazine a = Magazine("A", Vector3.zero);
        G36CoupledMagazine b = Magazine("B", new Vector3(5f, 0f, 0f));
        // A coupled magazine turns off palming, which the test reads through the private
        // base-class field.
        Assert.False((bool)typeof(FVRFireArmMagazine).GetField("m_canPalm", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(b));

        BringTogether(a, b, hand);
        Assert.Same(a, b.CurrentParent);
        // Coupling nests B under A's right anchor at zero local offset, removes B's Rigidbody,
        // disables B's reload trigger, stops its visual interpolation and makes the two bodies
        // ignore each other's collisions.
        Assert.Same(a.RightAnchor, b.transform.parent);
        Assert.Equal(Vector3.zero, b.transform.localPosition);
        Assert.Same(b, a.RightConnected);
        Assert.Null(b.GetComponent<Rigidbody>());
        Assert.False(b.transform.Find("ReloadTrigger").GetComponent<BoxCollider>().enabled);
        Assert.False(b.UsesVizInterp);
        Assert.True(Physics.GetIgnoreCollision(a.GetComponent<BoxCollider>(), b.GetComponent<BoxCollider>()));
        Assert.Contains(b.CoupleSound, SM.Played);

        GameObject gunObject = Root("Gun");
        FVRFireArm gun = gunObject.AddComponent<ClosedBoltWeapon>();
        gunObject.SetActive(true);
        // Seating B makes it the root of the pair: A is reparented under B's left anchor and
        // released from the hand.
        b.Load(gun);
        Step();
        Assert.Same(b, gun.Magazine);
        Assert.Null(b.CurrentParent);
        Assert.Same(b, a.CurrentParent);
        Assert.Same(b.LeftAnchor, a.transform.parent);
        Assert.False(a.IsHeld);

        gun.EjectMag();
        // Grabbing A after the eject uncouples it, giving back its Rigidbody, re-enabling every
        // collider and clearing B's link to it.
        a.BeginInteraction(hand);
        Assert.Null(a.CurrentParent);
        Assert.Null(a.transform.parent);
        Assert.NotNull(a.GetComponent<Rigidbody>());
        Assert.Null(b.LeftConnected);
        Assert.Contains(a.UncoupleSound, SM.Played);
        Assert.True(a.GetComponentsInChildren<Collider>(true).All(c => c.enabled));
    }

    [Fact]
    public void GrabbingACoupledMagazineOffClearsBothSidesOfTheLink()
    {
        FVRViveHand hand = new GameObject("Hand").AddComponent<FVRViveHand>();
        G36CoupledMagazine a = Magazine("A", Vector3.zero);
        G36CoupledMagazine b = Magazine("B", new Vector3(5f, 0f, 0f));
        BringTogether(a, b, hand);

        // Taking B with a different hand must clear the link on both A and B.
        b.BeginInteraction(new GameObject("Other").AddComponent<FVRViveHand>());

        Assert.Null(a.RightConnected);
        Assert.Null(b.LeftConnected);
    }

    [Fact]
    public void CouplingIsRefusedForSlottedSeatedHeldOrTakenMagazines()
    {
        FVRViveHand hand = new GameObject("Hand").AddComponent<FVRViveHand>();
        FVRViveHand other = new GameObject("Other").AddComponent<FVRViveHand>();
        FVRQuickBeltSlot slot = new GameObject("Slot").AddComponent<FVRQuickBeltSlot>();
        G36CoupledMagazine a = Magazine("A", Vector3.zero);
        G36CoupledMagazine b = Magazine("B", new Vector3(5f, 0f, 0f));

        // Coupling is refused in turn when A is in a quick-belt slot, when B is in a slot, when B
        // is held by another hand, and when A's right side already holds C; between cases B is
        // moved far away and the previous condition is undone.
        a.SetQuickBeltSlot(slot);
        BringTogether(a, b, hand);
        Assert.Null(b.CurrentParent);
        a.SetQuickBeltSlot(null);

        b.transform.position = new Vector3(5f, 0f, 0f);
        b.SetQuickBeltSlot(slot);
        BringTogether(a, b, hand);
        Assert.Null(b.CurrentParent);
        b.SetQuickBeltSlot(null);

        b.transform.position = new Vector3(5f, 0f, 0f);
        b.BeginInteraction(other);
        BringTogether(a, b, hand);
        Assert.Null(b.CurrentParent);
        b.EndInteraction(other);

        b.transform.position = new Vector3(5f, 0f, 0f);
        G36CoupledMagazine c = Magazine("C", new Vector3(9f, 0f, 0f));
        a.RightConnected = c;
        BringTogether(a, b, hand);
        Assert.Null(b.CurrentParent);
    }

    [Fact]
    public void SlottedHostHidesCoupledClipsAndDuplicatesCarryThem()
    {
        FVRViveHand hand = new GameObject("Hand").AddComponent<FVRViveHand>();
        G36CoupledMagazine a = Magazine("A", Vector3.zero);
        G36CoupledMagazine b = Magazine("B", new Vector3(5f, 0f, 0f));
        // Twelve rounds with an AP round at index 3 let the test check that the duplicated clip's
        // rounds are copied.
        b.m_numRounds = 12;
        b.LoadedRounds[3] = new FVRLoadedRound { LR_Class = FireArmRoundClass.AP };
        G36CoupledMagazine prefab = Magazine("Prefab", new Vector3(20f, 0f, 0f));
        // The inactive prefab behind the shared object wrapper is what duplication instantiates.
        prefab.gameObject.SetActive(false);
        FVRObject wrapper = ScriptableObject.CreateInstance<FVRObject>();
        wrapper.Prefab = prefab.gameObject;
        a.ObjectWrapper = wrapper;
        b.ObjectWrapper = wrapper;
        BringTogether(a, b, hand);
        a.EndInteraction(hand);

        a.SetQuickBeltSlot(new GameObject("Slot").AddComponent<FVRQuickBeltSlot>());
        // Slotting the host puts its coupled clip on the NoCol layer.
        Assert.Equal(LayerMask.NameToLayer("NoCol"), b.gameObject.layer);

        G36CoupledMagazine copy = a.DuplicateFromSpawnLock(hand).GetComponent<G36CoupledMagazine>();
        G36CoupledMagazine clip = copy.RightConnected;
        Assert.NotNull(clip);
        Assert.NotSame(b, clip);
        Assert.Same(copy, clip.CurrentParent);
        Assert.Equal(12, clip.m_numRounds);
        Assert.Equal(FireArmRoundClass.AP, clip.LoadedRounds[3].LR_Class);
        // The duplicate gets a new clip, parented to the copy, with equal round data held in new
        // round objects.
        Assert.NotSame(b.LoadedRounds[3], clip.LoadedRounds[3]);
    }

    private static void Shoot(FVRViveHand hand)
    {
        hand.Input.TriggerFloat = 1f;
        Step();
        hand.Input.TriggerFloat = 0f;
        Step();
    }

    private static int Count(string name)
    {
        // FindObjectsOfTypeAll also returns inactive objects, so clones are counted by name
        // whether or not they are active.
        return Resources.FindObjectsOfTypeAll<Transform>().Count(t => t.name == name);
    }

    [Fact]
    public void J10_HeatSpawnsThePrefabOnceAtTheSpawnPoint()
    {
        GameObject gunObject = Root("Gun");
        FVRFireArm gun = gunObject.AddComponent<ClosedBoltWeapon>();
        HeatEffectToggleObject heat = Child(gunObject, "Heat").AddComponent<HeatEffectToggleObject>();
        // Two shots at 0.2 heat give 0.4, below the 0.5 threshold, so nothing spawns; the test
        // then expects exactly one clone after five shots, so crossing the threshold spawns the
        // prefab once.
        heat.HeatPerShot = 0.2f;
        heat.ToggleHeatThreshold = 0.5f;
        heat.PrefabToSpawn = Root("Boom");
        heat.SpawnPoint = Child(gunObject, "Spawn").transform;
        heat.SpawnPoint.localPosition = new Vector3(0f, 0.1f, 0.3f);
        heat.SpawnPoint.localRotation = Quaternion.Euler(0f, 90f, 0f);
        gunObject.SetActive(true);
        FVRViveHand hand = new GameObject("Hand").AddComponent<FVRViveHand>();
        gun.BeginInteraction(hand);

        Shoot(hand);
        Shoot(hand);
        Assert.Equal(0, Count("Boom(Clone)"));
        Shoot(hand);
        Shoot(hand);
        Shoot(hand);
        Transform spawned = Resources.FindObjectsOfTypeAll<Transform>().Single(t => t.name == "Boom(Clone)");
        Assert.Equal(heat.SpawnPoint.position, spawned.position);
        // The clone takes the spawn point's world position and rotation, which are offset and
        // turned 90 degrees about y from the gun.
        Assert.True(Quaternion.Angle(heat.SpawnPoint.rotation, spawned.rotation) < 0.01f);
    }

    [Fact]
    public void HeatSpawnsAtItselfWithoutSpawnPointAndNeverRetriesWithoutPrefab()
    {
        GameObject gunObject = Root("Gun");
        FVRFireArm gun = gunObject.AddComponent<ClosedBoltWeapon>();
        HeatEffectToggleObject withPrefab = Child(gunObject, "Heat").AddComponent<HeatEffectToggleObject>();
        withPrefab.transform.localPosition = new Vector3(0f, 0f, 0.5f);
        withPrefab.PrefabToSpawn = Root("Boom");
        HeatEffectToggleObject withoutPrefab = Child(gunObject, "NoPrefab").AddComponent<HeatEffectToggleObject>();
        gunObject.SetActive(true);
        // Both components are pushed past their thresholds by setting Heat directly instead of
        // shooting.
        withPrefab.Heat = 1f;
        withoutPrefab.Heat = 1f;
        Step();
        // A prefab given only after the threshold was crossed without one is never spawned, even
        // when heat rises again.
        withoutPrefab.PrefabToSpawn = Root("Late");
        withoutPrefab.Heat = 1f;
        Step();

        // With no spawn point the clone appears at the component's own position, 0.5 on z.
        Assert.Equal(new Vector3(0f, 0f, 0.5f), Resources.FindObjectsOfTypeAll<Transform>().Single(t => t.name == "Boom(Clone)").position);
        Assert.Equal(0, Count("Late(Clone)"));
    }

    /// <summary>
    /// Builds a held lever-action gun with a mag release button and a seated magazine.
    /// </summary>
    private LeverActionMagRelease LeverGun(out LeverActionFirearm gun, out FVRViveHand hand)
    {
        GameObject gunObject = Root("Lever");
        gun = gunObject.AddComponent<LeverActionFirearm>();
        gun.PoseSpinHolder = Child(gunObject, "Spin").transform;
        LeverActionMagRelease release = Child(gunObject, "Release").AddComponent<LeverActionMagRelease>();
        release.releaseSound = new AudioEvent();
        release.magazineReleaseButton = Child(gunObject, "Button").transform;
        release.magReleasePressed = new Vector3(0f, -0.005f, 0f);
        gunObject.SetActive(true);
        hand = new GameObject("Hand").AddComponent<FVRViveHand>();
        gun.BeginInteraction(hand);
        new GameObject("Mag").AddComponent<FVRFireArmMagazine>().Load(gun);
        Step();
        return release;
    }

    [Fact]
    public void J15_StreamlinedButtonEjectsAndSuppressesSpin()
    {
        LeverActionFirearm gun;
        FVRViveHand hand;
        LeverActionMagRelease release = LeverGun(out gun, out hand);
        hand.IsInStreamlinedMode = true;
        gun.m_isSpinning = true;
        gun.xSpinRot = 30f;
        gun.PoseSpinHolder.localEulerAngles = new Vector3(30f, 0f, 0f);

        // In streamlined mode the AX button ejects the magazine, plays the release sound, stops
        // and forbids spinning, zeroes the spin rotation and moves the button to its pressed
        // offset.
        hand.Input.AXButtonDown = true;
        hand.Input.AXButtonPressed = true;
        Step();
        Assert.Null(gun.Magazine);
        Assert.Contains(release.releaseSound, SM.Played);
        Assert.False(gun.CanSpin || gun.m_isSpinning);
        Assert.Equal(0f, gun.xSpinRot);
        Assert.Equal(Vector3.zero, gun.PoseSpinHolder.localEulerAngles);
        Assert.Equal(release.magReleasePressed, release.magazineReleaseButton.localPosition);

        hand.Input.AXButtonDown = false;
        hand.Input.AXButtonPressed = false;
        // Releasing the button allows spinning again and returns the button to rest.
        Step();
        Assert.True(gun.CanSpin);
        Assert.Equal(Vector3.zero, release.magazineReleaseButton.localPosition);

        hand.Input.AXButtonPressed = true;
        Step();
        // The test expects spinning to stay allowed once the component is disabled while the
        // button is held.
        release.enabled = false;
        Assert.True(gun.CanSpin);
    }

    [Fact]
    public void ClassicTouchpadDownEjectsUnlessBlocked()
    {
        LeverActionFirearm gun;
        FVRViveHand hand;
        LeverActionMagRelease release = LeverGun(out gun, out hand);
        hand.Input.TouchpadDown = true;
        // A touchpad press pointing right does not eject.
        hand.Input.TouchpadAxes = new Vector2(1f, 0f);
        Step();
        Assert.NotNull(gun.Magazine);

        // With requireLeverOpen, a downward press does not eject while the lever is at Rear; at
        // Forward it is then blocked only by IsAltHeld and by hasMagReleaseButton being false, and
        // ejects once both are cleared.
        release.requireLeverOpen = true;
        gun.m_curLeverPos = LeverActionFirearm.ZPos.Rear;
        hand.Input.TouchpadAxes = new Vector2(0.5f, -0.6f);
        Step();
        Assert.NotNull(gun.Magazine);

        gun.m_curLeverPos = LeverActionFirearm.ZPos.Forward;
        gun.IsAltHeld = true;
        Step();
        Assert.NotNull(gun.Magazine);
        gun.IsAltHeld = false;
        release.hasMagReleaseButton = false;
        Step();
        Assert.NotNull(gun.Magazine);
        release.hasMagReleaseButton = true;
        Step();
        Assert.Null(gun.Magazine);
    }

    [Fact]
    public void J21_ShotsOfItsOwnFirearmKickPartsThatEaseBack()
    {
        GameObject gunObject = Root("Gun");
        FVRFireArm gun = gunObject.AddComponent<ClosedBoltWeapon>();
        PartRecoilImpulse recoil = gunObject.AddComponent<PartRecoilImpulse>();
        Transform lever = Child(gunObject, "Lever").transform;
        Transform slide = Child(gunObject, "Slide").transform;
        lever.localEulerAngles = new Vector3(10f, 0f, 0f);
        // The lever rotates with half impulse strength, and the slide moves along z within a range
        // of 0 to -0.02.
        recoil.Parts.Add(new PartRecoilImpulse.RecoilPart { Piece = lever, ImpulseStrength = 0.5f });
        recoil.Parts.Add(new PartRecoilImpulse.RecoilPart { Piece = slide, Mode = PartRecoilImpulse.ImpulseMode.Translation, Axis = PartRecoilImpulse.ImpulseAxis.Z, Range = new Vector2(0f, -0.02f) });
        GameObject otherObject = Root("Other");
        FVRFireArm other = otherObject.AddComponent<ClosedBoltWeapon>();
        gunObject.SetActive(true);
        otherObject.SetActive(true);
        FVRViveHand hand = new GameObject("Hand").AddComponent<FVRViveHand>();
        FVRViveHand otherHand = new GameObject("OtherHand").AddComponent<FVRViveHand>();
        Step();
        // After one frame the lever is at zero even though it started at 10 degrees.
        Assert.Equal(0f, lever.localEulerAngles.x, 3);

        other.BeginInteraction(otherHand);
        // Shots from a different firearm must leave the parts alone.
        Shoot(otherHand);
        Assert.Equal(0f, lever.localEulerAngles.x, 3);

        gun.BeginInteraction(hand);
        hand.Input.TriggerFloat = 1f;
        Step();
        // One shot moves the lever to 22.5 degrees and the slide to the -0.02 end of its range.
        Assert.Equal(22.5f, lever.localEulerAngles.x, 2);
        Assert.Equal(-0.02f, slide.localPosition.z, 4);
        hand.Input.TriggerFloat = 0f;
        Step(9);
        Assert.Equal(0f, lever.localEulerAngles.x, 2);
        // Nine frames later the lever is back at zero while the slide is halfway, at -0.01, and
        // after thirty more frames it is back at 0.
        Assert.Equal(-0.01f, slide.localPosition.z, 4);
        Step(30);
        Assert.Equal(0f, slide.localPosition.z, 4);

        // Once the component is destroyed, further shots no longer move the slide.
        Object.Destroy(recoil);
        Step();
        Shoot(hand);
        Assert.Equal(0f, slide.localPosition.z, 4);
    }
}
