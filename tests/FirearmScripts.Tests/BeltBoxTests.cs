/*
 * Engine-driven tests for BeltMagazinePhysics, which hangs a box magazine's belt as a chain of
 * nodes below an exit point and feeds that belt into a belt-fed gun. The constructor builds an
 * open-bolt receiver with its top cover up and eight proxy rounds. It also builds a 50-round box
 * with ten display bullets, an exit point, a floor under the chain and a registered hand. Tests
 * call Start to activate both objects and BringToGun to offer the box to the gun. They then read
 * the chain through Nodes and the gun's magazine, belt and proxy state.
 */
using System.Linq;
using System.Reflection;
using FistVR;
using UnityEngine;
using Xunit;

/// <summary>J6 BeltMagazinePhysics: a belt box and a belt-fed gun.</summary>
public class BeltBoxTests : EngineTest
{
    private readonly GameObject _gunObject;
    private readonly FVRFireArm _gun;
    private readonly FVRFireArmReloadTriggerWell _well;
    private readonly GameObject _boxObject;
    private readonly FVRFireArmMagazine _box;
    private readonly BeltMagazinePhysics _physics;
    private readonly Transform _exit;
    private readonly BoxCollider _boxCollider;
    private readonly FVRViveHand _hand;
    private readonly float _floorTop;

    public BeltBoxTests()
    {
        _gunObject = Root("Gun");
        _gun = _gunObject.AddComponent<OpenBoltReceiver>();
        // Belts and an open top cover are preconditions for loading; other tests close the cover
        // to block it.
        _gun.UsesBelts = true;
        _gun.UsesTopCover = true;
        _gun.IsTopCoverUp = true;
        _gun.MagazineType = FireArmMagazineType.TypeA;
        _gunObject.AddComponent<BoxCollider>().size = new Vector3(0.1f, 0.1f, 1f);
        _well = Child(_gunObject, "Well").AddComponent<FVRFireArmReloadTriggerWell>();
        _well.IsBeltBox = true;
        FVRFirearmBeltDisplayData belt = Child(_gunObject, "BeltDD").AddComponent<FVRFirearmBeltDisplayData>();
        // Eight proxies are laid 2 cm apart along x, each with a renderer so that visibility can
        // be checked.
        belt.BeltCapacity = 8;
        for (int i = 0; i < 8; i++)
        {
            GameObject proxy = Child(belt.gameObject, "Proxy" + i);
            proxy.transform.localPosition = new Vector3(0.02f * i, 0.06f, 0.1f);
            proxy.AddComponent<MeshRenderer>();
            belt.ProxyRounds.Add(proxy.transform);
        }
        _gun.BeltDD = belt;

        _boxObject = Root("Box");
        _boxObject.transform.position = new Vector3(2f, 1f, 0f);
        _box = _boxObject.AddComponent<FVRFireArmMagazine>();
        _box.MagazineType = FireArmMagazineType.TypeA;
        _box.m_numRounds = 50;
        _box.m_capacity = 50;
        _boxCollider = _boxObject.AddComponent<BoxCollider>();
        _boxCollider.size = new Vector3(0.1f, 0.1f, 0.1f);
        GameObject container = Child(_boxObject, "VisualBelt");
        // Each of the ten display bullets has a "Link" child, which the tray-link test reads.
        _box.DisplayBullets = new GameObject[10];
        for (int i = 0; i < 10; i++)
        {
            _box.DisplayBullets[i] = Child(container, "Bullet" + i);
            Child(_box.DisplayBullets[i], "Link");
        }
        _exit = Child(_boxObject, "Exit").transform;
        // The exit sits 5 cm below the box, at world y = 0.95.
        _exit.localPosition = new Vector3(0f, -0.05f, 0f);
        _physics = _boxObject.AddComponent<BeltMagazinePhysics>();
        _physics.BeltExitPoint = _exit;
        _physics.VisualBeltContainer = container.transform;

        // The floor top is 0.3 m below the exit (y = 0.65). The 1 m tall floor box is centred 0.5
        // m lower, so its upper face lies exactly at _floorTop.
        _floorTop = _exit.position.y - 0.3f;
        GameObject floor = new GameObject("Floor");
        floor.transform.position = new Vector3(2f, _floorTop - 0.5f, 0f);
        floor.AddComponent<BoxCollider>().size = new Vector3(4f, 1f, 4f);

        _hand = new GameObject("Hand").AddComponent<FVRViveHand>();
        _hand.PalmTransform = _hand.transform;
        // The palm test expects this hand to push nodes, and the hand is reachable through
        // GM.CurrentMovementManager.
        GM.CurrentMovementManager = new FVRMovementManager { Hands = new[] { _hand } };
    }

    private void Start()
    {
        _gunObject.SetActive(true);
        _boxObject.SetActive(true);
        Step();
    }

    private Vector3[] Nodes()
    {
        // Reads the private _positions array by reflection, so renaming that field breaks these
        // tests.
        return (Vector3[])typeof(BeltMagazinePhysics).GetField("_positions", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_physics);
    }

    /// <summary>The box held and brought with its exit point next to the first proxy round.</summary>
    private void BringToGun()
    {
        _box.BeginInteraction(_hand);
        // The box has no rotation, so its exit ends up at the first proxy's position plus 2 cm
        // along z.
        _boxObject.transform.position = _gun.BeltDD.ProxyRounds[0].position - _exit.localPosition + new Vector3(0f, 0f, 0.02f);
    }

    private bool LoadsWithinFiveSteps()
    {
        // Steps until the gun has some magazine or five frames pass, and returns true only if that
        // magazine is this box.
        for (int i = 0; i < 5 && _gun.Magazine == null; i++) Step();
        return _gun.Magazine == _box;
    }

    private bool ProxiesShown { get { return _gun.BeltDD.ProxyRounds.All(p => p.GetComponent<Renderer>().enabled); } }

    [Fact]
    public void J6_BoxLoadsOntoTheGunAndComesBackOff()
    {
        Start();
        BringToGun();

        Assert.True(LoadsWithinFiveSteps());
        Assert.False(_box.IsHeld);
        Assert.True(_box.IsBeltBox);
        Assert.True(_gun.HasBelt && _gun.ConnectedToBox);
        Assert.Equal(8, _gun.BeltDD.BeltRounds.Count);
        // Loading moves eight rounds onto the belt, leaving 50 − 8 = 42 in the box. It also hides
        // every proxy and moves the box collider to the NoCol layer.
        Assert.Equal(42, _box.m_numRounds);
        Assert.True(_gun.BeltDD.ProxyRounds.All(p => !p.GetComponent<Renderer>().enabled));
        Assert.Equal(LayerMask.NameToLayer("NoCol"), _boxCollider.gameObject.layer);
        // Each display bullet snapped to the feed tray coincides with its proxy round.
        for (int i = 0; i < _physics.SnappedFeedTrayRounds; i++)
        {
            Assert.True(Vector3.Distance(_gun.BeltDD.ProxyRounds[i].position, _box.DisplayBullets[i].transform.position) < 1e-4f);
        }

        // Grabbing the mounted box pulls it off in one frame: 50 rounds are back, the proxies are
        // shown and the layer is 0. IsBeltBox clears one frame later.
        _box.BeginInteraction(_hand);
        Step();
        Assert.Null(_gun.Magazine);
        Assert.Same(_hand, _box.m_hand);
        Assert.Equal(50, _box.m_numRounds);
        Assert.True(ProxiesShown);
        Assert.Equal(0, _boxCollider.gameObject.layer);
        Step();
        Assert.False(_box.IsBeltBox);
    }

    [Fact]
    public void TrayLinksPointAtTheNextRoundInTheBulletsFrame()
    {
        // Even with a 40 degree tray offset, each link's up axis must point at the next proxy
        // round.
        _physics.FeedTrayRotationOffset = new Vector3(0f, 0f, 40f);
        Start();
        BringToGun();
        Assert.True(LoadsWithinFiveSteps());
        Step();

        for (int i = 0; i + 1 < _physics.SnappedFeedTrayRounds; i++)
        {
            Transform link = _box.DisplayBullets[i].transform.Find("Link");
            Vector3 toNext = _gun.BeltDD.ProxyRounds[i + 1].position - _gun.BeltDD.ProxyRounds[i].position;
            Assert.True(Vector3.Angle(link.up, toNext) < 0.1f);
        }
    }

    [Fact]
    public void HangingChainRestsBelowExitAboveFloor()
    {
        // With five rounds the chain is left to settle for 3 s.
        _box.m_numRounds = 5;
        Start();
        Engine.Run(3f, Frame);

        Vector3[] nodes = Nodes();
        // Node 0 is pinned to the exit, and the first six nodes are NodeDistance apart.
        Assert.True(Vector3.Distance(nodes[0], _exit.position) < 1e-4f);
        for (int i = 1; i < 6; i++) Assert.Equal(_physics.NodeDistance, Vector3.Distance(nodes[i - 1], nodes[i]), 3);
        // Every later node hangs below the exit and stays above the floor plus FloorOffset. The
        // lowest node is within 5 cm of the floor, so the chain sags down to it.
        Assert.True(nodes.Skip(1).All(n => n.y < _exit.position.y));
        Assert.True(nodes.All(n => n.y >= _floorTop + _physics.FloorOffset - 1e-4f));
        Assert.True(nodes.Min(n => n.y) < _floorTop + 0.05f);
        // Bullets 0–4 follow the first five nodes, and the unused five are hidden.
        for (int i = 0; i < 5; i++) Assert.True(Vector3.Distance(nodes[i], _box.DisplayBullets[i].transform.position) < 1e-4f);
        Assert.True(_box.DisplayBullets.Skip(5).All(b => !b.activeSelf));

        // Once the box is in a quick-belt slot, the chain is laid straight down from the exit at
        // NodeDistance spacing.
        _box.SetQuickBeltSlot(new GameObject("Slot").AddComponent<FVRQuickBeltSlot>());
        Step();
        nodes = Nodes();
        for (int i = 0; i < nodes.Length; i++)
        {
            Assert.True(Vector3.Distance(_exit.position + Vector3.down * (_physics.NodeDistance * i), nodes[i]) < 1e-4f);
        }
    }

    [Fact]
    public void LoadingNeedsMatchingTypeOpenCoverNearbyProxyAndFreeGun()
    {
        // The gun's TypeB does not match the box's TypeA, so loading fails until
        // CompatibleMagazineTypes lists TypeB.
        _gun.MagazineType = FireArmMagazineType.TypeB;
        Start();
        BringToGun();
        Assert.False(LoadsWithinFiveSteps());

        _physics.CompatibleMagazineTypes = new[] { FireArmMagazineType.TypeB };
        Assert.True(LoadsWithinFiveSteps());
        _gun.EjectMag();
        _physics.CompatibleMagazineTypes = null;
        Step();
        // After the eject, the test waits 1.5 s before offering the box again.
        Engine.Run(1.5f, Frame);

        BringToGun();
        // A well type override equal to the box's type also lets it load.
        _well.UsesTypeOverride = true;
        _well.TypeOverride = FireArmMagazineType.TypeA;
        Assert.True(LoadsWithinFiveSteps());
    }

    [Fact]
    public void NoLoadWithCoverClosedFarAwayOrAnotherMagazine()
    {
        Start();
        _gun.IsTopCoverUp = false;
        BringToGun();
        Assert.False(LoadsWithinFiveSteps());

        _gun.IsTopCoverUp = true;
        // Moving the box 15 cm further along z takes it out of reach of the first proxy.
        _boxObject.transform.position += new Vector3(0f, 0f, 0.15f);
        Assert.False(LoadsWithinFiveSteps());

        BringToGun();
        FVRFireArmMagazine other = new GameObject("Other").AddComponent<FVRFireArmMagazine>();
        // A gun that already holds another magazine does not take the box.
        other.Load(_gun);
        Assert.False(LoadsWithinFiveSteps());
    }

    [Fact]
    public void NoReloadWithinCooldownAfterEject()
    {
        // Type matching is bypassed so that only the cooldown decides.
        _physics.BypassTypeMatching = true;
        Start();
        BringToGun();
        Assert.True(LoadsWithinFiveSteps());
        _box.BeginInteraction(_hand);
        Step(2);
        BringToGun();

        // Until 0.2 s before ReinsertCooldown ends, the box does not reload; 0.4 s later it does.
        Engine.Run(_physics.ReinsertCooldown - 0.2f, Frame);
        Assert.Null(_gun.Magazine);
        Engine.Run(0.4f, Frame);
        Assert.Same(_box, _gun.Magazine);
    }

    [Fact]
    public void ClosedCoverLocksTheMountedBoxIn()
    {
        Start();
        BringToGun();
        LoadsWithinFiveSteps();
        // Closing the cover over a mounted box makes it impossible to tear out and disables its
        // collider, so a grab neither takes the box nor ejects it.
        _gun.IsTopCoverUp = false;
        Step();
        Assert.False(_box.CanBeTornOut);
        Assert.False(_boxCollider.enabled);

        _box.BeginInteraction(_hand);
        Step();
        Assert.False(_box.IsHeld);
        Assert.Same(_box, _gun.Magazine);
    }

    [Fact]
    public void SpentBeltEjectsAndDestroysTheBox()
    {
        Start();
        BringToGun();
        LoadsWithinFiveSteps();
        // With no rounds in the box and none on the belt, the gun ejects it and the box is
        // destroyed; Unity's equality operator then compares it equal to null.
        _box.m_numRounds = 0;
        _gun.BeltDD.BeltRounds.Clear();
        Step();

        Assert.False(_gun.HasBelt || _gun.ConnectedToBox);
        Assert.True(ProxiesShown);
        Assert.Null(_gun.Magazine);
        Assert.True(_box == null);
    }

    [Fact]
    public void PalmPushesNodesAndBuzzesButNotTheHoldingHand()
    {
        Start();
        Engine.Run(1f, Frame);
        // The palm starts 1 cm from node 5. One frame pushes the node out to HandInteractionRadius
        // and gives one buzz, and five more frames add none.
        Vector3 palm = Nodes()[5] + new Vector3(0.01f, 0f, 0f);
        _hand.Input.PalmPos = palm;
        Step();
        Assert.True(Vector3.Distance(Nodes()[5], palm) >= _physics.HandInteractionRadius - 1e-4f);
        Assert.Single(_hand.Buzzes);
        Step(5);
        Assert.Single(_hand.Buzzes);

        Engine.Run(1f, Frame);
        // While this hand holds the box, its palm neither pushes the node away nor buzzes.
        _box.BeginInteraction(_hand);
        _hand.Input.PalmPos = Nodes()[5] + new Vector3(0.01f, 0f, 0f);
        int buzzes = _hand.Buzzes.Count;
        Step();
        Assert.True(Vector3.Distance(Nodes()[5], _hand.Input.PalmPos) < _physics.HandInteractionRadius);
        Assert.Equal(buzzes, _hand.Buzzes.Count);
    }

    [Fact]
    public void ColliderAcrossChainPushesNodesOut()
    {
        Start();
        Engine.Run(1f, Frame);
        Vector3 node = Nodes()[5];
        GameObject wall = new GameObject("Wall");
        // The wall is 10 cm wide and centred 5.5 cm to the +x side, so its near face lies 5 mm
        // from the node. The node is pushed to at least NodeCollisionRadius from it, on the −x
        // side.
        wall.transform.position = node + new Vector3(0.055f, 0f, 0f);
        wall.AddComponent<BoxCollider>().size = new Vector3(0.1f, 0.02f, 0.1f);
        Step();

        Assert.True(Vector3.Distance(Nodes()[5], wall.GetComponent<BoxCollider>().ClosestPoint(Nodes()[5])) >= _physics.NodeCollisionRadius - 1e-4f);
        Assert.True(Nodes()[5].x < node.x);
    }

    [Fact]
    public void EditorCommandsGenerateClearAndResetTheBelt()
    {
        Transform container = _physics.VisualBeltContainer;
        Start();
        // Without BulletTemplate, generation logs an error and leaves the ten bullets as they
        // were.
        _physics.GenerateBeltRounds();
        Assert.Contains("BulletTemplate is not assigned", Log.ToString());
        Assert.Equal(10, _box.DisplayBullets.Length);

        _physics.BulletTemplate = _box.DisplayBullets[0];
        _physics.GeneratorRoundCount = 5;
        // Five rounds are laid straight down from the exit at NodeDistance spacing.
        _physics.GenerateBeltRounds();
        for (int i = 0; i < 5; i++)
        {
            Assert.True(Vector3.Distance(_exit.position + Vector3.down * (_physics.NodeDistance * i), _box.DisplayBullets[i].transform.position) < 1e-4f);
        }
        Step();
        // After a frame the bullets are renamed Bullet_00 to Bullet_04, and the count and capacity
        // are both 5. The last round uses the FMJ mesh. Five rounds give seven chain nodes.
        Assert.Equal(new[] { "Bullet_00", "Bullet_01", "Bullet_02", "Bullet_03", "Bullet_04" }, _box.DisplayBullets.Select(b => b.name));
        Assert.Equal(5, container.childCount);
        Assert.Equal(5, _box.m_numRounds);
        Assert.Equal(5, _box.m_capacity);
        Assert.Equal(AM.GetRoundMesh(_box.RoundType, FireArmRoundClass.FMJ), _box.LoadedRounds[4].LR_Mesh);
        Assert.Equal(7, _physics.ChainNodeCount);

        // Clearing leaves one child in the container and one round in the box.
        _physics.ClearBeltRounds();
        Step();
        Assert.Equal(1, container.childCount);
        Assert.Equal(1, _box.m_numRounds);

        // ResetChain lays the nodes straight down again; node 3 sits 3 × NodeDistance below the
        // exit.
        _physics.ResetChain();
        Vector3[] nodes = Nodes();
        Assert.True(Vector3.Distance(_exit.position + Vector3.down * (_physics.NodeDistance * 3), nodes[3]) < 1e-4f);

        _physics.ChainNodeCount = 0;
        _physics.PinnedNodes = 5;
        // OnValidate raises ChainNodeCount 0 to 2 and lowers PinnedNodes 5 to 2.
        _boxObject.SendMessage("OnValidate");
        Assert.Equal(2, _physics.ChainNodeCount);
        Assert.Equal(2, _physics.PinnedNodes);

        Gizmos.Lines.Clear();
        // The gizmo draws one line per pair of neighbouring nodes.
        _boxObject.SendMessage("OnDrawGizmos");
        Assert.Equal(nodes.Length - 1, Gizmos.Lines.Count);
    }

    [Fact]
    public void DisabledOrDestroyedComponentRestoresReloadTriggers()
    {
        FVRFireArmReloadTriggerMag trigger = Child(_boxObject, "ReloadTrigger").AddComponent<FVRFireArmReloadTriggerMag>();
        BoxCollider triggerCollider = trigger.gameObject.AddComponent<BoxCollider>();
        // On start, the box's own reload trigger and its collider are disabled, and
        // HidesAllDisplayBulletsWhenGrabbed is cleared.
        _physics.DisableNativeReloadTriggers = true;
        _box.HidesAllDisplayBulletsWhenGrabbed = true;
        Start();
        Assert.False(trigger.enabled || triggerCollider.enabled);
        Assert.False(_box.HidesAllDisplayBulletsWhenGrabbed);

        // Disabling the component restores both. Destroying it restores the trigger after a frame,
        // even though the trigger was disabled again in between.
        _physics.enabled = false;
        Assert.True(trigger.enabled && triggerCollider.enabled);
        Assert.True(_box.HidesAllDisplayBulletsWhenGrabbed);

        _physics.enabled = true;
        trigger.enabled = false;
        Object.Destroy(_physics);
        Step();
        Assert.True(trigger.enabled);
    }
}
