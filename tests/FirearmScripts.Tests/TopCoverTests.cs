/*
 * Tests for a top cover control and a feed tray control on an open-bolt receiver that uses a top
 * cover and a belt. The constructor builds the gun, bolt, cover, spent-link object and link
 * prefab. Each test changes cover or tray fields before calling Start, which activates the gun
 * object and runs one Step. The helpers then drive a single hand through the cover and tray
 * interaction calls. Pokes and drags carry chosen velocities, and RetainLink empties a belt while
 * the cover is open so a spent link is left on the tray.
 */
using System.Linq;
using FistVR;
using UnityEngine;
using Xunit;

/// <summary>J1 AdvanceTopCoverControl and J2 AdvanceFeedTrayControl on an open-bolt belt gun.</summary>
public class TopCoverTests : EngineTest
{
    private readonly GameObject _gunObject;
    private readonly OpenBoltReceiver _gun;
    private readonly AdvanceTopCoverControl _cover;
    private readonly FVRViveHand _hand;
    private GameObject _spentLink;
    private GameObject _linkPrefab;

    public TopCoverTests()
    {
        _gunObject = Root("Gun");
        _gun = _gunObject.AddComponent<OpenBoltReceiver>();
        _gun.UsesTopCover = true;
        _gun.Bolt = Child(_gunObject, "Bolt").AddComponent<OpenBoltReceiverBolt>();
        // The bolt starts at the rear so the cover can open freely. The interlock test moves it
        // forward before Start.
        _gun.Bolt.CurPos = OpenBoltReceiverBolt.BoltPos.Rear;
        GameObject coverObject = Child(_gunObject, "Cover");
        // HandAt and DragTray measure the hand from this position, so the cover's hinge sits at
        // (0, 0.1, 0.2) in the gun's space.
        coverObject.transform.localPosition = new Vector3(0f, 0.1f, 0.2f);
        _cover = coverObject.AddComponent<AdvanceTopCoverControl>();
        _cover.FireArm = _gun;
        // Chance fields are set to 0 here and to 1 in specific tests, so every random outcome is
        // fixed and the assertions can be exact.
        _cover.MislatchChance = 0f;
        _cover.StubbornLinkChance = 0f;
        // Each sound is a fresh AudioEvent instance, so tests can find that exact object in
        // SM.Played.
        _cover.LinkFlickSound = new AudioEvent();
        _spentLink = Child(coverObject, "SpentLink");
        _cover.SpentLinkObject = _spentLink;
        _linkPrefab = Root("LinkPrefab");
        // The prefab has a Rigidbody so the fast-swipe test can single out the spawned link as the
        // only other Rigidbody.
        _linkPrefab.AddComponent<Rigidbody>();
        _cover.PhysicalLinkPrefab = _linkPrefab;
        _hand = new GameObject("Hand").AddComponent<FVRViveHand>();
    }

    private void Start()
    {
        _gunObject.SetActive(true);
        Step();
    }

    /// <summary>The hand placed at <paramref name="degrees"/> from the rear, about the hinge.</summary>
    private void HandAt(float degrees)
    {
        // Places the hand on a unit circle in the YZ plane around the hinge. At 0 degrees the
        // offset is (0, 0, -1), directly behind; at 90 it is (0, 1, 0), directly above; at 45 it
        // is about (0, 0.707, -0.707).
        float r = degrees * Mathf.Deg2Rad;
        _hand.Input.Pos = _cover.transform.position + new Vector3(0f, (float)System.Math.Sin(r), -(float)System.Math.Cos(r));
    }

    private void Drag(float degrees, Vector3 releaseVelocity = default(Vector3))
    {
        // Order matters: grab, move, Step so the cover follows, set the release velocity, then
        // release so EndInteraction reads that velocity. Afterwards the velocity is zeroed so
        // later calls start from rest.
        _cover.BeginInteraction(_hand);
        HandAt(degrees);
        Step();
        _hand.Input.VelLinearWorld = releaseVelocity;
        _cover.EndInteraction(_hand);
        _hand.Input.VelLinearWorld = Vector3.zero;
    }

    private FVRFirearmBeltDisplayData Belt(int rounds)
    {
        // Each call adds a new child named "Belt" holding the given number of empty loaded rounds,
        // and makes it the gun's belt.
        FVRFirearmBeltDisplayData belt = Child(_gunObject, "Belt").AddComponent<FVRFirearmBeltDisplayData>();
        for (int i = 0; i < rounds; i++) belt.BeltRounds.Add(new FVRLoadedRound());
        _gun.BeltDD = belt;
        _gun.HasBelt = true;
        return belt;
    }

    private void Poke(Vector3 velocity)
    {
        // The velocity is left set after the poke. Later Drag calls overwrite it before they
        // release.
        _hand.Input.VelLinearWorld = velocity;
        _cover.Poke(_hand);
    }

    /// <summary>A belt emptied with the cover open: the link stays on the tray.</summary>
    private FVRFirearmBeltDisplayData RetainLink()
    {
        // Callers open the cover first. One Step with two rounds, then one with none, lets the
        // cover see the belt run dry while it is open.
        FVRFirearmBeltDisplayData belt = Belt(2);
        Step();
        belt.BeltRounds.Clear();
        Step();
        return belt;
    }

    [Fact]
    public void J1_DragOpensAndReleaseSnaps()
    {
        Start();
        _cover.BeginInteraction(_hand);
        HandAt(45f);
        Step();
        Assert.Equal(45f, _cover.GetAngle(), 2);
        // The cover turns about its local x axis, so the reported angle and the Euler x match.
        Assert.Equal(45f, _cover.transform.localEulerAngles.x, 2);
        Assert.Equal(1, _gun.PlayedAudioEvents.Count(e => e == FirearmAudioEventType.TopCoverUp));
        _cover.EndInteraction(_hand);
        Step();
        // Releasing with zero velocity at 45 degrees leaves the cover where it was let go.
        Assert.Equal(45f, _cover.GetAngle(), 2);

        Drag(90f);
        Assert.True(_gun.IsTopCoverUp);

        Drag(5f);
        // A release at 5 degrees snaps fully shut.
        Assert.Equal(0f, _cover.GetAngle());
        Assert.False(_gun.IsTopCoverUp);
        Assert.Contains(FirearmAudioEventType.TopCoverDown, _gun.PlayedAudioEvents);
        // Reaching 90 degrees after already being up does not replay the cover-up event.
        Assert.Equal(1, _gun.PlayedAudioEvents.Count(e => e == FirearmAudioEventType.TopCoverUp));
    }

    [Fact]
    public void BoltForwardLimitsCoverToJiggleAndRattlesOncePerGrab()
    {
        _gun.Bolt.CurPos = OpenBoltReceiverBolt.BoltPos.Forward;
        _cover.InterlockRattleSound = new AudioEvent();
        Start();

        _cover.BeginInteraction(_hand);
        HandAt(45f);
        Step(3);
        // With the bolt forward the cover only jiggles, up to InterlockJiggleMaxAngle, even though
        // the hand is at 45 degrees for three Steps.
        Assert.True(_cover.GetAngle() <= _cover.InterlockJiggleMaxAngle);
        Assert.Equal(1, SM.Played.Count(e => e == _cover.InterlockRattleSound));
        _cover.EndInteraction(_hand);
        Assert.Equal(0f, _cover.GetAngle());

        Drag(45f);
        // The rattle plays once per grab, not once per Step: the three-Step grab gave one, and a
        // second grab makes two.
        Assert.Equal(2, SM.Played.Count(e => e == _cover.InterlockRattleSound));
    }

    [Fact]
    public void LatchButtonGatesOpening()
    {
        _cover.RequireLatchButtonToOpen = true;
        Start();

        Drag(45f);
        // Without the latch button, a drag to 45 degrees leaves the cover shut, and a grab only
        // moves it within LatchJiggleMaxAngle.
        Assert.Equal(0f, _cover.GetAngle());
        _cover.BeginInteraction(_hand);
        Step();
        Assert.True(_cover.GetAngle() <= _cover.LatchJiggleMaxAngle);
        _cover.EndInteraction(_hand);

        // A pressed touchpad acts as the latch button.
        _hand.Input.TouchpadPressed = true;
        _cover.BeginInteraction(_hand);
        HandAt(45f);
        Step();
        Assert.Equal(45f, _cover.GetAngle(), 2);
    }

    [Fact]
    public void FastSwipeClearsSpentLinkIntoAPhysicalLink()
    {
        Start();
        Drag(45f);
        RetainLink();
        Assert.True(_cover.HasRetainedSpentLink());
        Assert.True(_spentLink.activeSelf);

        Poke(new Vector3(0.7f, 0f, 0f));
        // A fast poke right after the link is retained does not clear it. Only after 23 more Steps
        // does a poke at 0.6 succeed, while 0.5 still fails.
        Assert.True(_cover.HasRetainedSpentLink());

        Step(23);
        Poke(new Vector3(0.5f, 0f, 0f));
        Assert.True(_cover.HasRetainedSpentLink());
        Poke(new Vector3(0.6f, 0f, 0f));
        Assert.False(_cover.HasRetainedSpentLink());
        Assert.False(_spentLink.activeSelf);
        Assert.Contains(_cover.LinkFlickSound, SM.Played);
        Rigidbody flung = Resources.FindObjectsOfTypeAll<Rigidbody>().Single(rb => rb.gameObject != _linkPrefab);
        // For a 0.6 poke along +x, the link gets the poke direction scaled by LinkEjectForce times
        // 1.5, plus 0.6 upward.
        Vector3 expected = new Vector3(1f, 0f, 0f) * (_cover.LinkEjectForce * 1.5f) + Vector3.up * 0.6f;
        Assert.True(Vector3.Distance(expected, flung.velocity) < 1e-4f);

        Engine.Run(_cover.LinkDebrisLifetime + 0.1f, 0.1f);
        // Unity's overloaded equality reports the destroyed debris as null once LinkDebrisLifetime
        // has passed.
        Assert.True(flung == null);
    }

    [Fact]
    public void StubbornLinkNeedsDoubleSpeed()
    {
        _cover.StubbornLinkChance = 1f;
        Start();
        Drag(45f);
        RetainLink();
        Step(30);

        // A stubborn link raises the threshold: 1.0 fails where 0.6 was enough before, and 1.2
        // clears it.
        Poke(new Vector3(0f, 0f, 1f));
        Assert.True(_cover.HasRetainedSpentLink());
        Poke(new Vector3(0f, 0f, 1.2f));
        Assert.False(_cover.HasRetainedSpentLink());
    }

    [Fact]
    public void TippingTheGunSpillsTheLink()
    {
        Start();
        Drag(45f);
        RetainLink();
        // Rolling the gun 60 degrees about z drops the retained link within one Step.
        _gunObject.transform.localEulerAngles = new Vector3(0f, 0f, 60f);
        Step();
        Assert.False(_cover.HasRetainedSpentLink());
    }

    [Fact]
    public void RetainedLinkUnderLatchGateLeavesCoverAjar()
    {
        Start();
        Drag(45f);
        RetainLink();

        Drag(5f);

        // A retained link stops a closing cover at MislatchRestAngle, and the gun still counts the
        // cover as up.
        Assert.Equal(_cover.MislatchRestAngle, _cover.GetAngle(), 3);
        Assert.True(_gun.IsTopCoverUp);
    }

    [Fact]
    public void HardBeltLockoutEjectsABeltLoadedOverTheLink()
    {
        // In HardBeltLockout mode, a belt box loaded over a retained link is ejected, leaving the
        // gun without a magazine.
        _cover.LinkReloadEnforcement = AdvanceTopCoverControl.LinkReloadEnforcementMode.HardBeltLockout;
        Start();
        Drag(45f);
        FVRFireArmMagazine box = new GameObject("Box").AddComponent<FVRFireArmMagazine>();
        box.IsBeltBox = true;
        box.m_numRounds = 2;
        box.Load(_gun);
        Step();
        // Emptying the loaded box while the cover is open leaves the spent link, as RetainLink
        // does for a display belt.
        box.m_numRounds = 0;
        Step();
        Assert.True(_cover.HasRetainedSpentLink());

        box.m_numRounds = 5;
        Step();

        Assert.Null(_gun.Magazine);
    }

    [Fact]
    public void SlammingShutMisfeedsOneBeltRound()
    {
        _cover.MisfeedSound = new AudioEvent();
        Start();
        FVRFirearmBeltDisplayData belt = Belt(3);

        // Downward speed while opening, and -2 while closing, remove no rounds. Only -2.5 on
        // closing misfeeds one, so the threshold lies between 2 and 2.5.
        Drag(45f, new Vector3(0f, -3f, 0f));
        Assert.Equal(3, belt.BeltRounds.Count);
        Drag(5f, new Vector3(0f, -2f, 0f));
        Assert.Equal(3, belt.BeltRounds.Count);

        Drag(45f);
        Drag(5f, new Vector3(0f, -2.5f, 0f));
        Assert.Equal(2, belt.BeltRounds.Count);
        Assert.Contains(_cover.MisfeedSound, SM.Played);

        // With jams and misfeeds turned off, even a -3 slam keeps every round.
        _cover.EnableAllJamsAndMisfeeds = false;
        Drag(45f);
        Drag(5f, new Vector3(0f, -3f, 0f));
        Assert.Equal(2, belt.BeltRounds.Count);
    }

    [Fact]
    public void MislatchLeavesCoverAjar()
    {
        _cover.MislatchChance = 1f;
        Start();
        Drag(45f);
        Assert.Equal(45f, _cover.GetAngle(), 2);

        Drag(5f);

        Assert.Equal(_cover.MislatchRestAngle, _cover.GetAngle(), 3);
        Assert.True(_gun.IsTopCoverUp);
    }

    [Fact]
    public void DownwardBumpSlamsOpenCoverShut()
    {
        _cover.BumpSlamSound = new AudioEvent();
        Start();
        Drag(45f);

        // An upward poke leaves the open cover alone. A downward poke of 0.3 slams it shut.
        Poke(new Vector3(0f, 1f, 0f));
        Assert.Equal(45f, _cover.GetAngle(), 2);

        Poke(new Vector3(0f, -0.3f, 0f));
        Assert.Equal(0f, _cover.GetAngle());
        Assert.False(_gun.IsTopCoverUp);

        Poke(new Vector3(0f, -0.3f, 0f));
        Assert.Equal(0f, _cover.GetAngle());
        // Poking a closed cover downward still plays the slam sound, so it counts twice while the
        // angle stays 0.
        Assert.Equal(2, SM.Played.Count(e => e == _cover.BumpSlamSound));
    }

    [Fact]
    public void BoltSlingshotsTheRearwardHandleAndDestroyRestoresIt()
    {
        OpenBoltChargingHandle handle = Child(_gunObject, "Handle").AddComponent<OpenBoltChargingHandle>();
        handle.ForwardSpeed = 1f;
        _cover.SlingshotPopCoverChance = 1f;
        _cover.SlingshotWasteAmmoChance = 0f;
        Start();
        // With the manual charging handle in use, Start sets the handle's forward speed to 0.
        Assert.Equal(0f, handle.ForwardSpeed);

        handle.CurPos = OpenBoltChargingHandle.BoltHandlePos.Rear;
        Step();
        // Bolt forward with the handle held rear flings the handle at SlingshotSpeed. Because
        // SlingshotPopCoverChance is 1, the cover also pops to MislatchRestAngle.
        _gun.Bolt.CurPos = OpenBoltReceiverBolt.BoltPos.Forward;
        Step();
        Assert.Equal(_cover.SlingshotSpeed, handle.ForwardSpeed);
        Assert.Equal(_cover.MislatchRestAngle, _cover.GetAngle(), 3);
        Assert.True(_gun.IsTopCoverUp);

        handle.CurPos = OpenBoltChargingHandle.BoltHandlePos.Forward;
        Step();
        // Once the handle is forward its speed is back to 0. Destroying the cover then restores
        // the 1 it had at setup.
        Assert.Equal(0f, handle.ForwardSpeed);

        Object.Destroy(_cover);
        Step();
        Assert.Equal(1f, handle.ForwardSpeed);
    }

    [Fact]
    public void SlamEndGivesAnAutoReturningHandleItsSpeedBack()
    {
        OpenBoltChargingHandle handle = Child(_gunObject, "Handle").AddComponent<OpenBoltChargingHandle>();
        handle.ForwardSpeed = 2.5f;
        // With the manual handle disabled, a slingshot still sets SlingshotSpeed, but reaching
        // forward restores the handle's own speed of 2.5.
        _cover.EnableManualChargingHandle = false;
        _cover.SlingshotPopCoverChance = 0f;
        _cover.SlingshotWasteAmmoChance = 0f;
        Start();

        handle.CurPos = OpenBoltChargingHandle.BoltHandlePos.Rear;
        _gun.Bolt.CurPos = OpenBoltReceiverBolt.BoltPos.Forward;
        Step();
        Assert.Equal(_cover.SlingshotSpeed, handle.ForwardSpeed);
        handle.CurPos = OpenBoltChargingHandle.BoltHandlePos.Forward;
        Step();
        Assert.Equal(2.5f, handle.ForwardSpeed);
    }

    [Fact]
    public void GravitySwingsReleasedCoverToItsHeavierEnd()
    {
        _cover.UseGravityPhysics = true;
        Start();
        Drag(45f);
        Step();
        // Under gravity, one Step after release moves the cover by GravitySettleSpeed times Frame.
        // Within one second it reaches 90 degrees and counts as up.
        Assert.Equal(45f + _cover.GravitySettleSpeed * Frame, _cover.GetAngle(), 2);

        Engine.Run(1f, Frame);
        Assert.Equal(90f, _cover.GetAngle());
        Assert.True(_gun.IsTopCoverUp);
        Assert.Contains(FirearmAudioEventType.TopCoverUp, _gun.PlayedAudioEvents);

        // Moving the closed-state mass offset downward makes the same release at 45 degrees swing
        // shut instead.
        _cover.LocalMassOffsetAtClosed = Vector3.down;
        Drag(45f);
        Engine.Run(1f, Frame);
        Assert.Equal(0f, _cover.GetAngle());
        Assert.False(_gun.IsTopCoverUp);
    }

    private AdvanceFeedTrayControl Tray()
    {
        GameObject trayObject = Child(_gunObject, "Tray");
        // The tray sits 0.02 below the cover's hinge at the same depth.
        trayObject.transform.localPosition = new Vector3(0f, 0.08f, 0.2f);
        AdvanceFeedTrayControl tray = trayObject.AddComponent<AdvanceFeedTrayControl>();
        tray.TrayCloseSound = new AudioEvent();
        return tray;
    }

    /// <summary>
    /// The tray stays grabbed after this call; callers release it with EndInteraction.
    /// </summary>
    private void DragTray(AdvanceFeedTrayControl tray, float degrees)
    {
        tray.BeginInteraction(_hand);
        float r = degrees * Mathf.Deg2Rad;
        _hand.Input.Pos = tray.transform.position + new Vector3(0f, (float)System.Math.Sin(r), -(float)System.Math.Cos(r));
        Step();
    }

    [Fact]
    public void CoverPressesTrayDownAndLiftedTrayEjectsMagazine()
    {
        AdvanceFeedTrayControl tray = Tray();
        Start();
        Drag(45f);
        DragTray(tray, 30f);
        tray.EndInteraction(_hand);
        Assert.Equal(30f, tray.GetAngle(), 2);

        FVRFireArmMagazine mag = new GameObject("Mag").AddComponent<FVRFireArmMagazine>();
        mag.Load(_gun);
        Step();
        // A magazine loaded while the tray is lifted is ejected on the next Step.
        Assert.Null(_gun.Magazine);

        // Lowering the cover to 20 degrees presses the tray from 30 degrees down to 20.
        Drag(20f);
        Step();
        Assert.Equal(20f, tray.GetAngle(), 2);
    }

    [Fact]
    public void J2_TrayLiftsOnlyWithCoverOpenAndNothingLoaded()
    {
        AdvanceFeedTrayControl tray = Tray();
        Start();
        // Start links the cover and the tray to each other.
        Assert.Same(_cover, tray.TopCover);
        Assert.Same(tray, _cover.TargetFeedTray);
        Assert.False(tray.IsInteractable());

        Drag(45f);
        Assert.True(tray.IsInteractable());
        DragTray(tray, 60f);
        // A drag to 60 degrees is clamped to MaxFeedTrayAngle, and the tray holds that angle after
        // release.
        Assert.Equal(tray.MaxFeedTrayAngle, tray.GetAngle(), 2);
        tray.EndInteraction(_hand);
        Assert.Equal(tray.MaxFeedTrayAngle, tray.GetAngle(), 2);

        DragTray(tray, 10f);
        tray.EndInteraction(_hand);
        // Released at 10 degrees, the tray falls shut and plays its close sound.
        Assert.Equal(0f, tray.GetAngle());
        Assert.Contains(tray.TrayCloseSound, SM.Played);
    }

    [Fact]
    public void TrayIsBlockedByLoadsAndBoundedByCover()
    {
        AdvanceFeedTrayControl tray = Tray();
        Start();
        Drag(30f);
        Assert.True(tray.IsInteractable());
        DragTray(tray, 40f);
        // The cover's 30-degree angle caps the tray even though the hand is at 40.
        Assert.Equal(30f, tray.GetAngle(), 2);
        tray.EndInteraction(_hand);
        Assert.Equal(30f, tray.GetAngle(), 2);

        DragTray(tray, 20f);
        tray.EndInteraction(_hand);
        Assert.Equal(20f, tray.GetAngle(), 2);

        Drag(24f);
        // With the cover at 24 degrees the tray cannot be lifted, though it could at 30.
        Assert.False(tray.IsInteractable());
        Drag(45f);
        FVRFirearmBeltDisplayData belt = Belt(1);
        Assert.False(tray.IsInteractable());
        _gun.HasBelt = false;
        // Rounds on the belt display block the tray whatever HasBelt says; once the rounds are
        // cleared, the tray unlocks.
        Assert.False(tray.IsInteractable());
        belt.BeltRounds.Clear();
        Assert.True(tray.IsInteractable());
    }

    [Fact]
    public void TrayClearsSpentLinkWhenHeldUpOrPokedFast()
    {
        AdvanceFeedTrayControl tray = Tray();
        Start();
        Drag(45f);
        RetainLink();
        _gun.HasBelt = false;
        // Lifting the tray while a link is retained clears the link.
        DragTray(tray, 20f);
        Assert.False(_cover.HasRetainedSpentLink());
        tray.EndInteraction(_hand);

        _gun.HasBelt = true;
        RetainLink();
        Step(30);
        _hand.Input.VelLinearWorld = new Vector3(0.6f, 0f, 0f);
        // After the waiting Steps, a 0.6 poke on the tray clears the link, like the same poke on
        // the cover.
        tray.Poke(_hand);
        Assert.False(_cover.HasRetainedSpentLink());
    }
}
