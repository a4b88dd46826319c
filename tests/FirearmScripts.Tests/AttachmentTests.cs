/*
 * Engine-driven tests for attachment scripts: a melee stock, two dial controllers, a flashlight
 * toggle and a machine-gun barrel. Each test builds a small object tree with the EngineTest
 * helpers Root and Child, activates it, advances frames with Step or Engine.Run, and asserts on
 * component fields, played sound events, hand buzzes and transforms. The constructor gives every
 * test a closed-bolt gun with one mount. The helpers Mount, Attachment, Laser and Barrel build the
 * parts. TurnHand, TwistUp and Shoot move a simulated hand and advance one frame per change.
 * Objects are activated before the first Step, so the per-frame behaviour under test actually
 * runs.
 */
using System.Linq;
using FistVR;
using UnityEngine;
using Xunit;

/// <summary>J3 AttachableMeleeStock, J11/J12 dial controllers, J13 InstantFlashlightToggle, J16 MGBarrel.</summary>
public class AttachmentTests : EngineTest
{
    /// <summary>
    /// xUnit builds a new instance for each fact, so these fields and the gun they hold are fresh
    /// in every test and no state carries between tests.
    /// </summary>
    private readonly GameObject _gunObject;
    private readonly ClosedBoltWeapon _gun;
    private readonly FVRFireArmAttachmentMount _mount;

    public AttachmentTests()
    {
        _gunObject = Root("Gun");
        _gun = _gunObject.AddComponent<ClosedBoltWeapon>();
        // The mount sits half a metre forward on the gun, at local z = 0.5.
        _mount = Mount(_gunObject, _gun, new Vector3(0f, 0f, 0.5f));
    }

    /// <summary>
    /// Creates a "Mount" child at localPosition, with Front and Rear points 5 cm apart along z
    /// (rear at -0.05). The owner becomes both Parent and MyObject, so a mount can belong to the
    /// gun or to another attachment, which gives the nested-mount case.
    /// </summary>
    private static FVRFireArmAttachmentMount Mount(GameObject on, FVRPhysicalObject owner, Vector3 localPosition)
    {
        FVRFireArmAttachmentMount mount = Child(on, "Mount").AddComponent<FVRFireArmAttachmentMount>();
        mount.transform.localPosition = localPosition;
        mount.Parent = owner;
        mount.MyObject = owner;
        mount.Point_Front = Child(mount.gameObject, "Front").transform;
        mount.Point_Rear = Child(mount.gameObject, "Rear").transform;
        mount.Point_Rear.localPosition = new Vector3(0f, 0f, -0.05f);
        return mount;
    }

    /// <summary>
    /// Builds a separate root object holding an attachment of type T. It is linked both ways to an
    /// AttachableMeleeStock on an "Interface" child, whose Point_Stock is a "StockPoint" child.
    /// Only this object is activated here; the gun's state is left to the caller.
    /// </summary>
    private static T Attachment<T>(string name, out AttachableMeleeStock stock) where T : FVRFireArmAttachment
    {
        GameObject go = Root(name);
        T attachment = go.AddComponent<T>();
        stock = Child(go, "Interface").AddComponent<AttachableMeleeStock>();
        stock.Attachment = attachment;
        attachment.AttachmentInterface = stock;
        stock.Point_Stock = Child(go, "StockPoint").transform;
        go.SetActive(true);
        return attachment;
    }

    [Fact]
    public void J3_MeleeStockRegistersWithTheFirearmWhileAttached()
    {
        // The gun is active before anything is attached, so attaching runs against a live object.
        _gunObject.SetActive(true);
        AttachableMeleeStock stock;
        AttachableMeleeWeapon weapon = Attachment<AttachableMeleeWeapon>("Stock", out stock);

        // Attaching sets three values on the gun: the melee weapon, the stock position and the
        // shoulder-stock flag. Detaching below must clear all three.
        weapon.AttachToMount(_mount, false);
        Assert.Same(weapon, _gun.AttachedMeleeWeapon);
        Assert.Same(stock.Point_Stock, _gun.StockPos);
        Assert.True(_gun.HasActiveShoulderStock);

        weapon.DetachFromMount();
        Assert.Null(_gun.AttachedMeleeWeapon);
        Assert.Null(_gun.StockPos);
        Assert.False(_gun.HasActiveShoulderStock);
    }

    [Fact]
    public void StockOnNestedMountReachesTheFirearmAndPlainAttachmentOnlySetsStock()
    {
        _gunObject.SetActive(true);
        AttachableMeleeStock unused;
        FVRFireArmAttachment adapter = Attachment<FVRFireArmAttachment>("Adapter", out unused);
        // The adapter's interface is removed so that it acts as a bare attachment. Its own mount,
        // built next, then becomes a second-level mount under the gun's mount.
        adapter.AttachmentInterface = null;
        adapter.AttachToMount(_mount, false);
        FVRFireArmAttachmentMount nested = Mount(adapter.gameObject, adapter, Vector3.zero);

        AttachableMeleeStock stock;
        FVRFireArmAttachment plain = Attachment<FVRFireArmAttachment>("PlainStock", out stock);
        // The plain attachment still carries a melee stock interface. Through the nested mount the
        // gun therefore gets its stock point, but no melee weapon, because the attachment is not
        // an AttachableMeleeWeapon.
        plain.AttachToMount(nested, false);
        Assert.Null(_gun.AttachedMeleeWeapon);
        Assert.Same(stock.Point_Stock, _gun.StockPos);
        plain.DetachFromMount();

        AttachableMeleeWeapon weapon = Attachment<AttachableMeleeWeapon>("Blade", out stock);
        // With no stock point and the flag preset to true, the test expects detaching to leave
        // HasActiveShoulderStock untouched. The weapon itself is still registered through the
        // nested mount.
        stock.Point_Stock = null;
        _gun.HasActiveShoulderStock = true;
        weapon.AttachToMount(nested, false);
        Assert.Same(weapon, _gun.AttachedMeleeWeapon);
        weapon.DetachFromMount();
        Assert.True(_gun.HasActiveShoulderStock);
    }

    /// <summary>
    /// The scope's curMount is assigned directly rather than through AttachToMount, so the scope
    /// counts as mounted without any attach logic running.
    /// </summary>
    private LaserLightAttachment Laser(out FVRFireArmAttachment scopeAttachment)
    {
        LaserLightAttachment laser = Child(_gunObject, "Laser").AddComponent<LaserLightAttachment>();
        scopeAttachment = Child(_gunObject, "Scope").AddComponent<FVRFireArmAttachment>();
        scopeAttachment.curMount = _mount;
        return laser;
    }

    /// <summary>
    /// Rotates the hand's filtered right vector by degrees about axis, then advances one frame so
    /// the held dial reads the turn.
    /// </summary>
    private static void TurnHand(FVRViveHand hand, float degrees, Vector3 axis)
    {
        hand.Input.FilteredRight = Quaternion.AngleAxis(degrees, axis) * hand.Input.FilteredRight;
        Step();
    }

    [Fact]
    public void J11_DialSetsLaserModeAndScopeReticle()
    {
        FVRFireArmAttachment scopeAttachment;
        LaserLightAttachment laser = Laser(out scopeAttachment);
        PIPScopeController scope = scopeAttachment.gameObject.AddComponent<PIPScopeController>();
        scope.Attachment = scopeAttachment;
        // The preset 6 shows that activation resets the reticle: after the first Step it is 0
        // (asserted below).
        scope.ReticleColorIndex = 6;
        InsightAMODialController dial = Child(laser.gameObject, "Dial").AddComponent<InsightAMODialController>();
        dial.ScopeController = scope;
        _gunObject.SetActive(true);
        Step();
        Assert.Equal(0, laser.SettingsIndex);
        Assert.Equal(0, scope.ReticleColorIndex);

        // Two presses take the laser from setting 0 to 2, which puts the scope at the start of its
        // visible range. Each press plays exactly one minor click.
        dial.SimpleInteraction(null);
        dial.SimpleInteraction(null);
        Assert.Equal(2, laser.AppliedSettingsIndex);
        Assert.Equal(dial.VisMinIndex, scope.ReticleColorIndex);
        Assert.Equal(2, SM.Played.Count(e => e == SM.Instance.AudioEvent_AttachmentClick_Minor));
        // A value of 20 lies outside the visible range, so the next frame pulls the applied index
        // back to VisMaxIndex.
        scope.ReticleColorIndex = 20;
        Step();
        Assert.Equal(dial.VisMaxIndex, scope.AppliedReticleColorIndex);

        // Presses three and four move into the IR range. An out-of-range 9 there is pulled back to
        // IRMaxIndex on the next frame.
        dial.SimpleInteraction(null);
        dial.SimpleInteraction(null);
        Assert.Equal(dial.IRMinIndex, scope.ReticleColorIndex);
        scope.ReticleColorIndex = 9;
        Step();
        Assert.Equal(dial.IRMaxIndex, scope.ReticleColorIndex);
    }

    [Fact]
    public void DialClampsOrLoopsAndTwistsWithARemainder()
    {
        FVRFireArmAttachment scopeAttachment;
        LaserLightAttachment laser = Laser(out scopeAttachment);
        PIPScopeController scope = scopeAttachment.gameObject.AddComponent<PIPScopeController>();
        InsightAMODialController dial = Child(laser.gameObject, "Dial").AddComponent<InsightAMODialController>();
        dial.ScopeController = scope;
        FVRViveHand hand = new GameObject("Hand").AddComponent<FVRViveHand>();
        _gunObject.SetActive(true);
        Step();

        // After one press (setting 1) the reticle is left free, so 7 survives a frame unchanged.
        dial.SimpleInteraction(null);
        scope.ReticleColorIndex = 7;
        Step();
        Assert.Equal(7, scope.ReticleColorIndex);
        // Nine more presses would reach 1 + 9 = 10, but under the default behaviour the setting
        // stops at 7.
        for (int i = 0; i < 9; i++) dial.SimpleInteraction(null);
        Assert.Equal(7, laser.SettingsIndex);

        // The test sets m_curRot directly after the grab to see how a stored rotation is handled.
        dial.BeginInteraction(hand);
        dial.m_curRot = 25f;
        // At the top setting, a -10 degree turn changes nothing and the test expects m_curRot at 0
        // rather than the preset 25.
        TurnHand(hand, -10f, Vector3.up);
        Assert.Equal(7, laser.SettingsIndex);
        Assert.Equal(0f, dial.m_curRot);
        // A 35 degree turn the other way drops one setting to 6, keeps -5 as the remainder and
        // gives one haptic buzz.
        TurnHand(hand, 35f, Vector3.up);
        Assert.Equal(6, laser.SettingsIndex);
        Assert.Equal(-5f, dial.m_curRot, 3);
        Assert.Single(hand.Buzzes);
        // A negative magnitude per option reverses the dial's direction, so a 40 degree turn now
        // raises the setting back to 7.
        dial.RotationMagnitudePerOption = -30f;
        TurnHand(hand, 40f, Vector3.up);
        Assert.Equal(7, laser.SettingsIndex);
        dial.EndInteraction(hand);

        // In Loop mode the setting wraps both ways: a press at 7 goes to 0, and a -35 degree turn
        // from 0 goes back to 7.
        dial.Behavior = InsightAMODialController.DialBehavior.Loop;
        dial.SimpleInteraction(null);
        Assert.Equal(0, laser.SettingsIndex);
        dial.BeginInteraction(hand);
        dial.m_curRot = 0f;
        TurnHand(hand, -35f, Vector3.up);
        Assert.Equal(7, laser.SettingsIndex);
    }

    [Fact]
    public void DialKnobTurnsTheShortWayAndInteractsOnlyWhenMountedOrHeld()
    {
        FVRFireArmAttachment scopeAttachment;
        LaserLightAttachment laser = Laser(out scopeAttachment);
        PIPScopeController scope = scopeAttachment.gameObject.AddComponent<PIPScopeController>();
        scope.Attachment = scopeAttachment;
        scope.OverrideFireArm = _gun;
        InsightAMODialController dial = Child(laser.gameObject, "Dial").AddComponent<InsightAMODialController>();
        dial.ScopeController = scope;
        dial.Behavior = InsightAMODialController.DialBehavior.Loop;
        dial.ModeKnobMesh = Child(dial.gameObject, "Knob").transform;
        _gunObject.SetActive(true);
        Step();

        dial.BeginInteraction(new GameObject("Hand").AddComponent<FVRViveHand>());
        // A stored rotation of -31 is set, then the hand lets go.
        dial.m_curRot = -31f;
        Step();
        dial.EndInteraction(dial.m_hand);
        // The knob eases toward its target rather than jumping. Nine frames after release it is at
        // -10 degrees about up, and half a second later it has settled at -45, having gone through
        // negative angles.
        Step(9);
        Assert.True(Quaternion.Angle(Quaternion.AngleAxis(-10f, Vector3.up), dial.ModeKnobMesh.localRotation) < 0.1f);
        Engine.Run(0.5f, Frame);
        Assert.True(Quaternion.Angle(Quaternion.AngleAxis(-45f, Vector3.up), dial.ModeKnobMesh.localRotation) < 0.1f);

        // The dial is interactable while the scope attachment is mounted. Once unmounted, it is
        // interactable only while the gun is held or when ForceAlwaysInteractable is set.
        Assert.True(dial.IsInteractable());
        scopeAttachment.curMount = null;
        Assert.False(dial.IsInteractable());
        _gun.BeginInteraction(new GameObject("GunHand").AddComponent<FVRViveHand>());
        Assert.True(dial.IsInteractable());
        _gun.EndInteraction(_gun.m_hand);
        dial.ForceAlwaysInteractable = true;
        Assert.True(dial.IsInteractable());
    }

    [Fact]
    public void DialWithoutLaserDoesNothing()
    {
        // With no LaserLightAttachment in the tree, a press plays no sound at all.
        PIPScopeController scope = _gunObject.AddComponent<PIPScopeController>();
        InsightAMODialController dial = Child(_gunObject, "Dial").AddComponent<InsightAMODialController>();
        dial.ScopeController = scope;
        _gunObject.SetActive(true);
        Step();
        dial.SimpleInteraction(null);
        Assert.Empty(SM.Played);
    }

    [Fact]
    public void J12_ReflexDialSetsColourAndIlluminationPerMode()
    {
        LaserLightAttachment laser = Child(_gunObject, "Laser").AddComponent<LaserLightAttachment>();
        ReflexSightController sight = _gunObject.AddComponent<ReflexSightController>();
        sight.ReticleColorIndex = 5;
        sight.ReticleIlluminationIndex = 7;
        InsightReflexDialController dial = Child(laser.gameObject, "Dial").AddComponent<InsightReflexDialController>();
        dial.ReflexController = sight;
        // On activation the sight takes VisColorIndex 2 and OffIlluminationIndex 0, replacing the
        // presets 5 and 7.
        dial.VisColorIndex = 2;
        dial.IRColorIndex = 3;
        dial.OffIlluminationIndex = 0;
        _gunObject.SetActive(true);
        Step();
        Assert.Equal(2, sight.ReticleColorIndex);
        Assert.Equal(0, sight.ReticleIlluminationIndex);

        // In the first setting, illumination 20 is left alone and no zeroing happens on the next
        // frame, since ZeroCount does not change.
        dial.SimpleInteraction(null);
        sight.ReticleIlluminationIndex = 20;
        int zeroes = sight.ZeroCount;
        Step();
        Assert.Equal(20, sight.ReticleIlluminationIndex);
        Assert.Equal(zeroes, sight.ZeroCount);

        // The second press clamps illumination to the visible range: a 20 drops to
        // VisMaxIllumination, and a later frame still adds no zeroing.
        dial.SimpleInteraction(null);
        Assert.Equal(dial.VisMinIllumination, sight.ReticleIlluminationIndex);
        sight.ReticleIlluminationIndex = 20;
        Step();
        Assert.Equal(dial.VisMaxIllumination, sight.ReticleIlluminationIndex);
        zeroes = sight.ZeroCount;
        Step();
        Assert.Equal(zeroes, sight.ZeroCount);

        // Presses three and four switch the colour to IRColorIndex 3 and clamp illumination to the
        // IR range, so 9 becomes IRMaxIllumination.
        dial.SimpleInteraction(null);
        dial.SimpleInteraction(null);
        Assert.Equal(3, sight.ReticleColorIndex);
        Assert.Equal(dial.IRMinIllumination, sight.ReticleIlluminationIndex);
        sight.ReticleIlluminationIndex = 9;
        Step();
        Assert.Equal(dial.IRMaxIllumination, sight.ReticleIlluminationIndex);
    }

    [Fact]
    public void J13_FlashlightToggleSwitchesLightAndKeepsLaserMenuOff()
    {
        LaserLightAttachment laser = Child(_gunObject, "Laser").AddComponent<LaserLightAttachment>();
        laser.UI = Child(laser.gameObject, "UI").transform;
        InstantFlashlightToggle toggle = Child(laser.gameObject, "Toggle").AddComponent<InstantFlashlightToggle>();
        toggle.SwitchMesh = Child(toggle.gameObject, "Switch").transform;
        toggle.PositionOn = new Vector3(0f, 0f, 1f);
        toggle.RotationOn = new Vector3(0f, 0f, 20f);
        // DefaultOnIndex 2 is the laser setting that a switch-on press applies.
        toggle.DefaultOnIndex = 2;
        toggle.OnSound = new AudioEvent();
        toggle.OffSound = new AudioEvent();
        // The switch mesh starts at x = 1, z = 0, so its z after one frame shows how far it moved
        // toward PositionOn.
        toggle.SwitchMesh.localPosition = new Vector3(1f, 0f, 0f);
        _gunObject.SetActive(true);
        Step();
        Assert.False(laser.isUIActive);
        Assert.False(laser.UI.gameObject.activeSelf);

        // The press applies setting 2 and plays OnSound.
        toggle.SimpleInteraction(null);
        Assert.Equal(2, laser.AppliedSettingsIndex);
        Assert.Contains(toggle.OnSound, SM.Played);
        // If the laser menu is reopened, the next frame closes it again, both the flag and the UI
        // object.
        laser.isUIActive = true;
        laser.UI.gameObject.SetActive(true);
        Step();
        Assert.False(laser.isUIActive || laser.UI.gameObject.activeSelf);
        // After one frame the switch has moved SwitchSpeed × Frame toward z = 1, and its z angle
        // has moved 100 times that toward 20 degrees.
        Assert.Equal(toggle.SwitchSpeed * Frame, toggle.SwitchMesh.localPosition.z, 4);
        Assert.Equal(toggle.SwitchSpeed * Frame * 100f, toggle.SwitchMesh.localEulerAngles.z, 2);

        // A second press applies setting 0 and plays OffSound.
        toggle.SimpleInteraction(null);
        Assert.Equal(0, laser.AppliedSettingsIndex);
        Assert.Contains(toggle.OffSound, SM.Played);
    }

    [Fact]
    public void FlashlightSwitchReachesANegativeAngleTheShortWay()
    {
        LaserLightAttachment laser = Child(_gunObject, "Laser").AddComponent<LaserLightAttachment>();
        InstantFlashlightToggle toggle = Child(laser.gameObject, "Toggle").AddComponent<InstantFlashlightToggle>();
        toggle.SwitchMesh = Child(toggle.gameObject, "Switch").transform;
        // A target of -20 degrees is reached exactly after half a second, not by going round
        // through 340 degrees the long way.
        toggle.RotationOn = new Vector3(0f, 0f, -20f);
        _gunObject.SetActive(true);
        toggle.SimpleInteraction(null);

        Engine.Run(0.5f, Frame);

        Assert.Equal(0f, Quaternion.Angle(Quaternion.Euler(0f, 0f, -20f), toggle.SwitchMesh.localRotation));
    }

    [Fact]
    public void FlashlightWithoutLaserDoesNotToggle()
    {
        // With no laser present, a press plays no sound, not even OnSound.
        InstantFlashlightToggle toggle = Child(_gunObject, "Toggle").AddComponent<InstantFlashlightToggle>();
        toggle.OnSound = new AudioEvent();
        _gunObject.SetActive(true);
        Step();
        toggle.SimpleInteraction(null);
        Assert.Empty(SM.Played);
    }

    private MGBarrel Barrel(out MGBarrelInterface handle)
    {
        // The muzzle is placed at z = 0.9 on the gun.
        _gun.MuzzlePos = Child(_gunObject, "Muzzle").transform;
        _gun.MuzzlePos.localPosition = new Vector3(0f, 0f, 0.9f);
        GameObject barrelObject = Root("Barrel");
        MGBarrel barrel = barrelObject.AddComponent<MGBarrel>();
        // The type is set to Rail so that J16 can show the barrel reports Muzzle regardless.
        barrel.Type = FVRFireArmAttachementMountType.Rail;
        barrel.AudSourceLock = barrelObject.AddComponent<AudioSource>();
        barrel.AudClipLock = new AudioClip();
        barrel.LockedLocalPosition = new Vector3(0f, 0f, -0.02f);
        handle = Child(barrelObject, "Interface").AddComponent<MGBarrelInterface>();
        handle.Attachment = barrel;
        // Lock and unlock sounds share one AudioSource, so PlayedClips records both in the order
        // they played.
        handle.AudSourceUnlock = barrel.AudSourceLock;
        handle.AudClipUnlock = new AudioClip();
        barrel.AttachmentInterface = handle;
        _gunObject.SetActive(true);
        barrelObject.SetActive(true);
        return barrel;
    }

    /// <summary>
    /// Rolls the hand's up vector by degrees about forward, once per frame, for the given number of
    /// steps.
    /// </summary>
    private static void TwistUp(FVRViveHand hand, float degrees, int steps)
    {
        for (int i = 0; i < steps; i++)
        {
            hand.Input.Up = Quaternion.AngleAxis(degrees, Vector3.forward) * hand.Input.Up;
            Step();
        }
    }

    [Fact]
    public void J16_BarrelTwistLocksAndUnlocks()
    {
        MGBarrelInterface handle;
        MGBarrel barrel = Barrel(out handle);
        Assert.Equal(FVRFireArmAttachementMountType.Muzzle, barrel.Type);
        // A CatchRot of 30 at attach time shows up as a 30 degree local z rotation. It is then
        // zeroed so twisting starts from 0.
        barrel.CatchRot = 30f;
        barrel.AttachToMount(_mount, false);
        Assert.Equal(30f, barrel.transform.localEulerAngles.z, 3);
        barrel.CatchRot = 0f;

        FVRViveHand hand = new GameObject("Hand").AddComponent<FVRViveHand>();
        // The hand starts on the barrel, so the grab is not read as pulling the barrel away
        // (contrast the pull test).
        hand.Input.Pos = barrel.transform.position;
        handle.BeginInteraction(hand);
        Step();
        // Three 10 degree twists give a CatchRot of 30.
        TwistUp(hand, 10f, 3);
        Assert.Equal(30f, barrel.CatchRot, 2);
        // The gun and the hand both roll 20 degrees, and CatchRot stays 30: the twist is measured
        // against the gun, so equal rolls cancel. The following -40 brings it down to 0.
        _gunObject.transform.rotation = Quaternion.AngleAxis(20f, Vector3.forward);
        TwistUp(hand, 20f, 1);
        Assert.Equal(30f, barrel.CatchRot, 2);
        TwistUp(hand, -40f, 1);
        Assert.Equal(0f, barrel.CatchRot, 2);
        _gunObject.transform.rotation = Quaternion.identity;
        hand.Input.Up = Vector3.up;
        Step();

        // Nine 10 degree twists reach 90 exactly. The barrel locks and slides to
        // LockedLocalPosition, and two further twists play no second lock sound.
        TwistUp(hand, 10f, 9);
        Assert.True(barrel.IsLocked);
        Assert.Equal(90f, barrel.CatchRot);
        Assert.Equal(new Vector3(0f, 0f, -0.02f), barrel.transform.localPosition);
        TwistUp(hand, 10f, 2);
        Assert.Single(barrel.AudSourceLock.PlayedClips);
        // Releasing while locked still leaves the handle held, as asserted.
        handle.EndInteraction(hand);
        Assert.True(handle.IsHeld);

        // After 0.4 s, ten -10 degree twists unlock the barrel. It returns to the origin and the
        // unlock clip is the last one played, after which release drops the handle.
        Engine.Run(0.4f, Frame);
        TwistUp(hand, -10f, 10);
        Assert.False(barrel.IsLocked);
        Assert.Equal(Vector3.zero, barrel.transform.localPosition);
        Assert.Same(handle.AudClipUnlock, barrel.AudSourceLock.PlayedClips.Last());
        handle.EndInteraction(hand);
        Assert.False(handle.IsHeld);
    }

    [Fact]
    public void PullingAnUnlockedBarrelAwayHandsTheGrabToIt()
    {
        MGBarrelInterface handle;
        MGBarrel barrel = Barrel(out handle);
        barrel.AttachToMount(_mount, false);
        FVRViveHand hand = new GameObject("Hand").AddComponent<FVRViveHand>();
        hand.Input.Pos = barrel.transform.position;
        handle.BeginInteraction(hand);
        Engine.Run(0.2f, Frame);
        Assert.True(handle.IsHeld);

        // Moving the hand 20 cm sideways from an unlocked barrel hands the grab from the handle to
        // the barrel itself.
        hand.Input.Pos = barrel.transform.position + new Vector3(0.2f, 0f, 0f);
        Step();

        Assert.False(handle.IsHeld);
        Assert.Same(hand, barrel.m_hand);
        Assert.Same(barrel, hand.CurrentInteractable);
    }

    /// <summary>
    /// One full trigger pull and release, one frame each.
    /// </summary>
    private static void Shoot(FVRViveHand hand)
    {
        hand.Input.TriggerFloat = 1f;
        Step();
        hand.Input.TriggerFloat = 0f;
        Step();
    }

    [Fact]
    public void LooseBarrelFallsOffOnTheThirdShot()
    {
        MGBarrelInterface handle;
        MGBarrel barrel = Barrel(out handle);
        barrel.AttachToMount(_mount, false);
        FVRViveHand gunHand = new GameObject("GunHand").AddComponent<FVRViveHand>();
        _gun.BeginInteraction(gunHand);

        Shoot(gunHand);
        Shoot(gunHand);
        // A shot while locked resets the loose-shot count: it is 0 even though two loose shots
        // came before.
        barrel.IsLocked = true;
        Shoot(gunHand);
        Assert.Equal(0, barrel.ShotsFiredWhileLoose);
        barrel.IsLocked = false;
        // Counting from the reset, the barrel stays on for two loose shots and falls off on the
        // third.
        Shoot(gunHand);
        Shoot(gunHand);
        Assert.NotNull(barrel.curMount);
        Shoot(gunHand);
        Assert.Null(barrel.curMount);

        // Reattaching starts the count again, so one shot afterwards leaves the barrel mounted.
        barrel.AttachToMount(_mount, false);
        Shoot(gunHand);
        Assert.NotNull(barrel.curMount);
    }
}
