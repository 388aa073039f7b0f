/*
 * Tests how possession of units is shared between host and clients over Bolt events. The host
 * forwards and checks UnitEnterPossessionEvent and UnitExitPossessionEvent, and hands out
 * connection ids and name rosters as raw packets. It also carries out commands that possessing
 * clients send as UnitAttackEvent, with ForceWeapon values as markers. Battle loads a map to get
 * the possession camera, while Spawn, Cavalry, Tank and Cannon build units in the shapes the code
 * looks for, and Replicate links a client's unit to a server entity. BoltStandIn.Deliver feeds an
 * event as arriving from a given connection, and Outbox collects what was sent.
 */
using System;
using System.Linq;
using Landfall.TABS;
using Photon.Bolt;
using TFBGames;
using UnityEngine;
using Xunit;

namespace Caldalin.Tests
{
    public class PossessionTests
    {
        // A battle: a map loads; its scene holds the possession camera and the controller that sends possession.
        static CameraAbilityPossess Battle()
        {
            TABSSceneManager.LoadMap(new MapAsset { MapName = "Map" });
            EngineLoop.Frame();
            return UnityEngine.Object.FindObjectOfType<CameraAbilityPossess>();
        }

        /// <summary>
        /// The unit gets a Rigidbody as mainRig and a GeneralInput. The build callback runs before
        /// NetworkUnitsManager is told of the spawn, so parts it adds, such as a skill, already
        /// exist when the unit is registered.
        /// </summary>
        static Unit Spawn(Team team, Vector3 at = default, Action<Unit> build = null)
        {
            var unit = new UnitBlueprint().Spawn(at, Quaternion.identity, team);
            unit.data.mainRig = unit.gameObject.AddComponent<Rigidbody>();
            unit.gameObject.AddComponent<GeneralInput>();
            build?.Invoke(unit);
            ServiceLocator.GetService<NetworkUnitsManager>().OnSpawnedUnit(unit);
            return unit;
        }

        /// <summary>
        /// Only events of the given type are taken from the outbox, so other traffic in the same
        /// test does not change the counts.
        /// </summary>
        static T[] SentOf<T>() where T : Photon.Bolt.Event => BoltStandIn.Outbox.OfType<T>().ToArray();

        /// <summary>
        /// The possessor's connection id goes into BinaryData as four bytes, while from is the
        /// connection the event arrives on. The two differ when the host relays another player's
        /// possession to a client.
        /// </summary>
        static void Enter(int unitId, uint from, uint possessor)
        {
            var ev = UnitEnterPossessionEvent.Create(GlobalTargets.OnlyServer);
            ev.UnitInstanceId = unitId;
            ev.BinaryData = BitConverter.GetBytes(possessor);
            BoltStandIn.Deliver(ev, from);
        }

        static void Exit(int unitId, uint from, uint possessor)
        {
            var ev = UnitExitPossessionEvent.Create(GlobalTargets.OnlyServer);
            ev.UnitInstanceId = unitId;
            ev.BinaryData = BitConverter.GetBytes(possessor);
            BoltStandIn.Deliver(ev, from);
        }

        // A remote player's possession entity, whose state carries the pose of the unit it possesses.
        static PossessedUnitState Pnu(uint connection)
        {
            // The entity is marked attached only after its state and the PossessedNetworkUnit are
            // in place. Its Source must be an existing connection, or First throws.
            var go = new GameObject("PNU " + connection);
            var entity = go.AddComponent<BoltEntity>();
            entity.IsOwner = false;
            entity.Source = BoltNetwork.Connections.First(c => c.ConnectionId == connection);
            var state = new PossessedUnitState();
            entity.State = state;
            go.AddComponent<PossessedNetworkUnit>();
            entity.IsAttached = true;
            return state;
        }

        /// <summary>
        /// Writes the type and then each value as four bytes in BitConverter's byte order, so
        /// Packet(0xCAFE0003u, 3) is 8 bytes.
        /// </summary>
        static byte[] Packet(uint type, params uint[] values) =>
            new[] { type }.Concat(values).SelectMany(BitConverter.GetBytes).ToArray();

        /// <summary>
        /// After the type and player count, each entry is the id, a byte 1, the name length and the
        /// UTF-8 name. The length is the character count, which equals the byte count only for
        /// ASCII names like those used here.
        /// </summary>
        static byte[] Roster(params (uint id, string name)[] players) =>
            Packet(0xCAFE0008u, (uint)players.Length).Concat(players.SelectMany(p =>
                BitConverter.GetBytes(p.id).Concat(new byte[] { 1 }).Concat(BitConverter.GetBytes(p.name.Length))
                    .Concat(System.Text.Encoding.UTF8.GetBytes(p.name)))).ToArray();

        // On a client: the server's networked entity of a unit this client placed, linked the way the game links it.
        static NetworkUnit Replicate(Unit unit, ushort smallId)
        {
            // The entity's network id is 1000 plus smallId, and the spawn token's instance id is
            // 700 plus smallId, with LinkToUnitInstanceId pointing at the local unit. The frame
            // after attaching lets the link be made, after which tests read the unit's
            // RemoteInstanceId.
            var go = new GameObject("NetworkUnit " + smallId);
            var entity = go.AddComponent<BoltEntity>();
            entity.IsOwner = false;
            entity.NetworkId = new NetworkId(1000u + smallId);
            entity.State = new UnitState();
            var networkUnit = go.AddComponent<NetworkUnit>();
            networkUnit.m_spawnToken = new UnitSpawnToken { InstanceId = (short)(700 + smallId), LinkToUnitInstanceId = (short)unit.InstanceId, SmallNetworkId = smallId };
            entity.IsAttached = true;
            EngineLoop.Frame();
            return networkUnit;
        }

        // A rider on a mount whose seat hands the rider's steering to the mount.
        static Mount Cavalry(Team team, out Unit rider, out Unit horse)
        {
            // The horse's input and forward object are set, so steering passed through the seat
            // has something to act on; EnterMount then seats the rider at index 0.
            horse = Spawn(team);
            horse.data.input = horse.GetComponent<GeneralInput>();
            horse.data.characterForwardObject = horse.transform;
            rider = Spawn(team);
            rider.IsRider = true;
            var mount = rider.gameObject.AddComponent<Mount>();
            mount.myMountPos = horse.gameObject.AddComponent<MountPos>();
            mount.myMountPos.overrideInputDirection = true;
            mount.EnterMount(null, horse, 0);
            return mount;
        }

        /// <summary>
        /// Vectors are compared by the length of their difference, below 0.001 unless a wider
        /// tolerance is given.
        /// </summary>
        static void Near(Vector3 expected, Vector3 actual, float within = 0.001f) => Assert.True((expected - actual).magnitude < within, expected + " != " + actual);

        // Turns the battle's camera.
        static void MainCamera(Vector3 forward) => MainCam.instance.transform.rotation = Quaternion.LookRotation(forward);

        // A tank: a body that turns toward its movement and a turret rig named "Top".
        static Rigidbody Tank(Team team, out Unit tank)
        {
            // The turret rig is kinematic, so the test sees only the rotation the possession code
            // gives it.
            tank = Spawn(team);
            tank.gameObject.AddComponent<RotationHandler>();
            var top = new GameObject("Top");
            top.transform.SetParent(tank.transform, false);
            var turret = top.AddComponent<Rigidbody>();
            turret.isKinematic = true;
            return turret;
        }

        // A cannon spawned by the possessed unit and jointed to it.
        static Unit Cannon(Unit seed)
        {
            // The cannon stands one unit along x from the seed. It is jointed to the seed's
            // mainRig and listed in seed.spawnedObjects, both of which tie it to the seed.
            var cannon = Spawn(seed.Team, seed.transform.position + new Vector3(1, 0, 0));
            cannon.name = "Cannon";
            cannon.data.allRigs = cannon.gameObject.AddComponent<RigidbodyHolder>();
            cannon.data.allRigs.AllRigs = new[] { cannon.data.mainRig };
            cannon.gameObject.AddComponent<ConfigurableJoint>().connectedBody = seed.data.mainRig;
            seed.spawnedObjects = new[] { cannon.gameObject };
            return cannon;
        }

        // A player skill on a 3 s cooldown that is ready.
        static ConditionalEvent Skill(Unit unit)
        {
            // The single event has one Cooldown condition and one Move, so move.timesDone shows
            // whether the skill was cast.
            var ce = unit.gameObject.AddComponent<ConditionalEvent>();
            ce.data = unit.data;
            ce.controllableByPlayer = true;
            ce.events = new[] { new ConditionalEventInstance {
                conditions = new[] { new EventCondition { conditionType = EventCondition.ConditionType.Cooldown, value = 3f, counter = 5f } },
                moves = new[] { unit.gameObject.AddComponent<Move>() } } };
            return ce;
        }

        /// <summary>
        /// The host relays a client's entry to both connections, with the client's id in
        /// BinaryData. From then on the unit follows the position in that player's
        /// PossessedUnitState, and a second player's entry for the same unit is not relayed.
        /// </summary>
        [Fact]
        public void HostForwardsAClientsPossessionToEveryoneAndRefusesAnotherPlayersUnit()
        {
            Plugin.Host(1, 2);
            Battle();
            var unit = Spawn(Team.Blue);
            Enter(unit.InstanceId, 1, 1);
            var fwd = SentOf<UnitEnterPossessionEvent>();
            Assert.Equal(new uint[] { 1, 2 }, fwd.Select(e => e.TargetConnection.ConnectionId).OrderBy(c => c));
            Assert.All(fwd, e => Assert.Equal(1u, BitConverter.ToUInt32(e.BinaryData, 0)));
            Assert.All(fwd, e => Assert.Equal(unit.InstanceId, e.UnitInstanceId));
            Pnu(1).MainTransform.Position = new Vector3(5, 0, 3);
            EngineLoop.Frames(2);
            Assert.Equal(new Vector3(5, 0, 3), unit.data.mainRig.position);

            BoltStandIn.Outbox.Clear();
            Enter(unit.InstanceId, 2, 2);
            Assert.Empty(SentOf<UnitEnterPossessionEvent>());

            // The exit reaches both connections, just as the entry did.
            Exit(unit.InstanceId, 1, 1);
            var exits = SentOf<UnitExitPossessionEvent>();
            Assert.Equal(2, exits.Length);
        }
    
        /// <summary>
        /// Once the possessing connection is removed, the host lets connection 2 take the unit and
        /// relays its entry with possessor 2.
        /// </summary>
        [Fact]
        public void ADisconnectFreesTheUnitForAnotherPlayer()
        {
            Plugin.Host(1, 2);
            Battle();
            var unit = Spawn(Team.Blue);
            Enter(unit.InstanceId, 1, 1);
            BoltStandIn.RemoveConnection(1);
            BoltStandIn.Outbox.Clear();
            Enter(unit.InstanceId, 2, 2);
            var fwd = SentOf<UnitEnterPossessionEvent>().Single();
            Assert.Equal(2u, BitConverter.ToUInt32(fwd.BinaryData, 0));
        }

        /// <summary>
        /// The client uses the id 3 from the ID_SYNC packet as the possessor, and the unit's
        /// RemoteInstanceId 700 rather than its local instance id, for both entry and exit. An
        /// enemy unit cannot be entered.
        /// </summary>
        [Fact]
        public void ClientSendsItsPossessionOfAnOwnTeamUnitWithTheIdTheHostGaveIt()
        {
            Plugin.Client();
            Plugin.Receive(Packet(0xCAFE0003u, 3), 1, "ID_SYNC");
            var cam = Battle();
            Team mine = PlayerTeamMapping.GetLocalPlayerTeam();
            var enemy = Spawn(mine == Team.Red ? Team.Blue : Team.Red);
            var unit = Spawn(mine);
            unit.RemoteInstanceId = 700;
            BoltStandIn.Outbox.Clear();

            cam.EnterUnit(enemy);
            Assert.Null(cam.currentUnit);
            cam.EnterUnit(unit);
            var enter = SentOf<UnitEnterPossessionEvent>().Single();
            Assert.Equal(700, enter.UnitInstanceId);
            Assert.Equal(3u, BitConverter.ToUInt32(enter.BinaryData, 0));

            cam.ExitUnit();
            var exit = SentOf<UnitExitPossessionEvent>().Single();
            Assert.Equal(700, exit.UnitInstanceId);
            Assert.Equal(3u, BitConverter.ToUInt32(exit.BinaryData, 0));
        }

        [Fact]
        public void HostGivesAJoiningClientItsIdAndEveryoneTheRosterOfNames()
        {
            // Plugin.Host(1) starts with connection 1, so connection 2 on joining gets its own id
            // at offset 4 of the 0xCAFE0003 packet.
            Plugin.Host(1);
            BoltStandIn.AddConnection(2);
            var idSync = Plugin.Sent(0xCAFE0003u).Single();
            Assert.Equal(2u, idSync.TargetConnection.ConnectionId);
            Assert.Equal(2u, BitConverter.ToUInt32(idSync.BinaryData, 4));

            // After the handshake from 2, rosters go to both 1 and 2 within 120 frames, and the
            // last one counts 3 players, the host included.
            Plugin.Receive(Packet(0xCAFE0004u), 2, "Bob");
            EngineLoop.Frames(120);
            var rosters = Plugin.Sent(0xCAFE0008u);
            Assert.Equal(new uint[] { 1, 2 }, rosters.Select(e => e.TargetConnection.ConnectionId).Distinct().OrderBy(c => c));
            var last = rosters.Last().BinaryData;
            Assert.Equal(3, BitConverter.ToInt32(last, 4));
            Assert.Contains("Bob", System.Text.Encoding.UTF8.GetString(last));
        }
    
        [Fact]
        public void APossessedUnitShowsItsPossessorsNameSizedLikeTheHealthBarsUntilPossessionEnds()
        {
            // The plate's scale follows GAMEPLAY_HEALTHBAR_SIZE: at 2 its x scale is 0.024. The
            // finally block sets the slider back to 1 for the other tests.
            var size = ServiceLocator.GetService<GlobalSettingsHandler>().GetSettingsInstance("GAMEPLAY_HEALTHBAR_SIZE");
            try
            {
                size.currentSliderValue = 2f;
                Plugin.Client();
                Plugin.Receive(Packet(0xCAFE0003u, 3), 1, "ID_SYNC");
                Plugin.Receive(Roster((0, "Hal"), (2, "Bob"), (3, "Me")), 1, "PLAYER_ROSTER");
                Battle();
                var unit = Spawn(Team.Blue);
                unit.RemoteInstanceId = 800;
                // The host relays possessor 2 for unit 800 on connection 1. The plate is found by
                // a name built from the local InstanceId and shows the roster name of id 2.
                Enter(800, 1, 2);
                EngineLoop.Frame();
                var plate = UnityEngine.Object.FindObjectsOfType<PossessorNamePlate>().Single(p => p.name == "Caldalin_PossessorName_" + unit.InstanceId);
                Assert.Equal("Bob", plate.GetComponentInChildren<UnityEngine.UI.Text>().text);
                Assert.Equal(0.024f, plate.transform.localScale.x, 4);

                // The exit removes the plate within one frame.
                Exit(800, 1, 2);
                EngineLoop.Frame();
                Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<PossessorNamePlate>(), p => p.name == plate.name);
            }
            finally { size.currentSliderValue = 1f; }
        }
    
        [Fact]
        public void ThePossessorSteersItsMountAndSendsTheMountLookAndTheDismountToTheHost()
        {
            // The game is put into battle for this test and back into placement in the finally
            // block, so other tests start in placement.
            var state = ServiceLocator.GetService<Landfall.TABS.GameState.GameStateManager>();
            try
            {
                Plugin.Client();
                Plugin.Receive(Packet(0xCAFE0003u, 3), 1, "ID_SYNC");
                var cam = Battle();
                state.EnterBattleState();
                MainCamera(Vector3.right);
                Team mine = PlayerTeamMapping.GetLocalPlayerTeam();
                var mount = Cavalry(mine, out var rider, out var horse);
                Replicate(rider, 41);
                Replicate(horse, 42);
                // With the camera turned to +x, two frames later the horse looks along +x, and the
                // client sends a UnitAttackEvent with ForceWeapon 123 carrying that direction.
                cam.EnterUnit(rider);
                BoltStandIn.Outbox.Clear();
                EngineLoop.Frames(2);
                Near(Vector3.right, horse.data.lookDirectionIntent);
                var look = SentOf<UnitAttackEvent>().First(e => e.ForceWeapon == 123);
                Near(Vector3.right, look.ForceDirection);

                // Destroying the only listed joint while a break force is set dismounts the rider.
                // An event with ForceWeapon 131 then goes out naming the rider's small network id,
                // 41.
                mount.myMountPos.breakForce = 500f;
                var joint = rider.gameObject.AddComponent<ConfigurableJoint>();
                mount.joints = new ConfigurableJoint[] { joint };
                EngineLoop.Frame();
                UnityEngine.Object.Destroy(joint);
                EngineLoop.Frames(2);
                Assert.False(mount.IsMounted);
                var dismount = SentOf<UnitAttackEvent>().Where(e => e.ForceWeapon == 131).Select(e => e.TargetUnitSmallNetworkId);
                Assert.Contains(41, dismount);
            }
            finally { state.EnterPlacementState(); }
        }
    
        /// <summary>
        /// Uses the unit's current mainRig position when the caller gives no position.
        /// </summary>
        static void Command(Unit unit, int marker, Vector3 direction, int target, uint from) => Command(unit, marker, direction, target, from, unit.data.mainRig.position);

        static void Command(Unit unit, int marker, Vector3 direction, int target, uint from, Vector3 position)
        {
            // The event targets the server entity found by the unit's NetworkId, and from is the
            // connection it arrives on.
            var ev = UnitAttackEvent.Create(TFBGames.MultiplayerHelper.GetNetworkUnit(unit.NetworkId).entity);
            ev.ForceWeapon = marker;
            ev.ForceDirection = direction;
            ev.Position = position;
            ev.TargetUnitSmallNetworkId = target;
            BoltStandIn.Deliver(ev, from);
        }

        [Fact]
        public void HostSteersAClientsMountByItsMountLookAndDismountsOnItsDismount()
        {
            var state = ServiceLocator.GetService<Landfall.TABS.GameState.GameStateManager>();
            try
            {
                Plugin.Host(1);
                Battle();
                state.EnterBattleState();
                var mount = Cavalry(Team.Blue, out var rider, out var horse);
                Enter(rider.InstanceId, 1, 1);
                // On the host, the 123 command turns the horse's look to the sent direction and
                // sets its input direction to (0, 0, 1). The target packs two bytes: 100 | (150 <<
                // 8) = 38500.
                Command(rider, 123, Vector3.forward, 100 | (150 << 8), 1);
                EngineLoop.Frame();
                Near(Vector3.forward, horse.data.lookDirectionIntent);
                Near(new Vector3(0, 0, 1), horse.data.input.inputDirection);

                // A 131 command naming the rider's own small network id dismounts it at once,
                // without needing a frame.
                Command(rider, 131, Vector3.zero, rider.SmallNetworkId, 1);
                Assert.False(mount.IsMounted);
            }
            finally { state.EnterPlacementState(); }
        }
    
        [Fact]
        public void ThePossessedTankTurretFollowsTheCameraAndStreamsItsLookToTheHost()
        {
            // The turret rig "Top" turns to the camera's -x within 60 frames, checked with a
            // looser 0.05 tolerance, and a 128 event carries that direction to the host.
            Plugin.Client();
            Plugin.Receive(Packet(0xCAFE0003u, 3), 1, "ID_SYNC");
            var cam = Battle();
            MainCamera(new Vector3(-1, 0, 0));
            var turret = Tank(PlayerTeamMapping.GetLocalPlayerTeam(), out var tank);
            Replicate(tank, 43);
            cam.EnterUnit(tank);
            Enter(tank.RemoteInstanceId, 1, 3);
            BoltStandIn.Outbox.Clear();
            EngineLoop.Frames(60);
            Near(new Vector3(-1, 0, 0), turret.transform.forward, 0.05f);
            var look = SentOf<UnitAttackEvent>().First(e => e.ForceWeapon == 128);
            Near(new Vector3(-1, 0, 0), look.ForceDirection);
        }
    
        [Fact]
        public void ALinkedCannonLeavesHostSyncAndAimsWhereThePossessorLooks()
        {
            // Possessing the seed takes the jointed cannon out of transform sync. It also sends
            // one 128 event aimed at the cannon's own entity, with a zero position and the camera
            // direction.
            Plugin.Client();
            Plugin.Receive(Packet(0xCAFE0003u, 3), 1, "ID_SYNC");
            var cam = Battle();
            MainCamera(Vector3.right);
            var seed = Spawn(PlayerTeamMapping.GetLocalPlayerTeam(), new Vector3(2, 0, 2));
            var cannon = Cannon(seed);
            Replicate(seed, 44);
            var cannonEntity = Replicate(cannon, 45).entity;
            cam.EnterUnit(seed);
            Enter(seed.RemoteInstanceId, 1, 3);
            BoltStandIn.Outbox.Clear();
            EngineLoop.Frames(3);
            Assert.False(cannon.SyncTransforms);
            var aim = SentOf<UnitAttackEvent>().Single(e => e.ForceWeapon == 128);
            Assert.Same(cannonEntity, aim.TargetEntity);
            Assert.Equal(Vector3.zero, aim.Position);
            Near(Vector3.right, aim.ForceDirection);
        }

        [Fact]
        public void HostHandsTheLinkedCannonToItsPossessorAndTurnsItByTheStreamedLook()
        {
            // On the host, the possessor's entry does the same to the cannon and marks it remotely
            // controlled. Forty 128 commands with +x turn its look to within 0.01 of +x.
            Plugin.Host(1);
            Battle();
            var seed = Spawn(Team.Blue, new Vector3(2, 0, 2));
            var cannon = Cannon(seed);
            Enter(seed.InstanceId, 1, 1);
            Assert.False(cannon.SyncTransforms);
            Assert.True(cannon.api.IsRemotelyControlled);
            for (int i = 0; i < 40; i++) Command(cannon, 128, Vector3.right, 0, 1, Vector3.zero);
            Near(Vector3.right, cannon.data.lookDirectionIntent, 0.01f);
        }
    
        /// <summary>
        /// The ready skill does not fire on its own while possessed; only the 130 command casts it.
        /// The host then sends a UnitTurnOnConditionalEvent for event 0 and instance 0 whose
        /// BinaryData has 1 at byte 8 and the float 0 at byte 12.
        /// </summary>
        [Fact]
        public void HostCastsAPossessedUnitsSkillOnlyWhenItsPossessorAsksAndSendsItWithItsCooldown()
        {
            Plugin.Host(1);
            Battle();
            ConditionalEvent ce = null;
            var unit = Spawn(Team.Blue, default, u => ce = Skill(u));
            var move = ce.events[0].moves[0];
            Enter(unit.InstanceId, 1, 1);
            EngineLoop.Frames(2);
            Assert.Equal(0, move.timesDone);

            BoltStandIn.Outbox.Clear();
            Command(unit, 130, Vector3.right, 0, 1);
            Assert.NotEqual(0, move.timesDone);
            var turnOn = SentOf<UnitTurnOnConditionalEvent>().First(e => e.BinaryData != null);
            Assert.Equal((0, 0), (turnOn.ConditionalEventId, turnOn.InstanceEventId));
            Assert.Equal(1, turnOn.BinaryData[8]);
            Assert.Equal(0f, BitConverter.ToSingle(turnOn.BinaryData, 12));
        }

        [Fact]
        public void APossessingClientAsksTheHostForItsSkillAndReplaysTheHostsCastWithItsCooldown()
        {
            Plugin.Client();
            Plugin.Receive(Packet(0xCAFE0003u, 3), 1, "ID_SYNC");
            var cam = Battle();
            var unit = Spawn(PlayerTeamMapping.GetLocalPlayerTeam());
            var ce = Skill(unit);
            var move = ce.events[0].moves[0];
            var entity = Replicate(unit, 46).entity;
            cam.EnterUnit(unit);
            Enter(unit.RemoteInstanceId, 1, 3);
            BoltStandIn.Outbox.Clear();

            // On the possessing client, the condition check does not run the move but sends a 130
            // event to the unit's entity with direction +x. The move runs only when the host's
            // cast arrives, which also leaves the cooldown counter at or below 0.
            ce.CheckConditionsUpdate(false);
            Assert.Equal(0, move.timesDone);
            var query = SentOf<UnitAttackEvent>().Single(e => e.ForceWeapon == 130);
            Assert.Same(entity, query.TargetEntity);
            Assert.Equal(Vector3.right, query.ForceDirection);

            var cast = UnitTurnOnConditionalEvent.Create(entity);
            BoltStandIn.Deliver(cast, 1);
            Assert.NotEqual(0, move.timesDone);
            Assert.True(ce.events[0].conditions[0].counter <= 0f);
        }
    
        /// <summary>
        /// The host's own possession is sent to both clients with possessor 0, and its exit
        /// likewise goes to both.
        /// </summary>
        [Fact]
        public void HostsOwnPossessionGoesToEveryClientAsPossessorZero()
        {
            Plugin.Host(1, 2);
            var cam = Battle();
            var unit = Spawn(PlayerTeamMapping.GetLocalPlayerTeam());
            cam.EnterUnit(unit);
            var enter = SentOf<UnitEnterPossessionEvent>();
            Assert.Equal(new uint[] { 1, 2 }, enter.Select(e => e.TargetConnection.ConnectionId).OrderBy(c => c));
            Assert.All(enter, e => Assert.Equal(0u, BitConverter.ToUInt32(e.BinaryData, 0)));
            cam.ExitUnit();
            Assert.Equal(2, SentOf<UnitExitPossessionEvent>().Length);
        }

        /// <summary>
        /// A relayed entry that gives unit 900 to player 2 stops the local player from entering it,
        /// and nothing is sent.
        /// </summary>
        [Fact]
        public void AClientCannotPossessAUnitAnotherPlayerHolds()
        {
            Plugin.Client();
            Plugin.Receive(Packet(0xCAFE0003u, 3), 1, "ID_SYNC");
            var cam = Battle();
            var unit = Spawn(PlayerTeamMapping.GetLocalPlayerTeam());
            unit.RemoteInstanceId = 900;
            Enter(900, 1, 2);
            BoltStandIn.Outbox.Clear();
            cam.EnterUnit(unit);
            Assert.Null(cam.currentUnit);
            Assert.Empty(SentOf<UnitEnterPossessionEvent>());
        }

        /// <summary>
        /// A roster cut two bytes short of its last name is dropped whole, so the earlier name for
        /// id 2 stays. A roster whose name equals the "ID_SYNC" label used on packets is accepted,
        /// but that name is not returned, while the other names are.
        /// </summary>
        [Fact]
        public void ACutShortRosterIsIgnoredAndAMarkerIsNeverTakenForAName()
        {
            Plugin.Client();
            Plugin.Receive(Roster((0, "Hal"), (2, "Bob")), 1, "PLAYER_ROSTER");
            var cut = Roster((0, "Hal"), (2, "Eve"));
            Plugin.Receive(cut.Take(cut.Length - 2).ToArray(), 1, "PLAYER_ROSTER");
            Assert.Equal("Bob", PossessionSync.GetPlayerNameFromEvent(2));
            Plugin.Receive(Roster((0, "Hal"), (2, "ID_SYNC")), 1, "PLAYER_ROSTER");
            Assert.Null(PossessionSync.GetPlayerNameFromEvent(2));
            Assert.Equal("Hal", PossessionSync.GetPlayerNameFromEvent(0));
        }
    }
}
