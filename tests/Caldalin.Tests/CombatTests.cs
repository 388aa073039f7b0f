/*
 * Exercises the multiplayer combat layer in host and client roles: attacks, weapon state, hand
 * poses and dodges all travel as UnitAttackEvent, and each test checks its effect through swing
 * counters, fields and the outgoing Outbox. Each test switches role with Plugin.Host or
 * Plugin.Client, then calls Room (and InBattle on the client) before creating units. Helpers from
 * UnitSyncTests create entities. The helpers here arm units and build events for
 * BoltStandIn.Deliver. Some ForceWeapon values mark non-attack messages, named by the asserts
 * below.
 */
using System.Linq;
using Landfall.TABS;
using Photon.Bolt;
using TFBGames;
using UnityEngine;
using Xunit;
using static Caldalin.Tests.UnitSyncTests;

namespace Caldalin.Tests
{
    public class CombatTests
    {
        /// <summary>
        /// Adds a MeleeWeapon child and a WeaponHandler pointing back at the unit, so
        /// WeaponHandler.Attack and delivered events reach a sword whose swings can be counted.
        /// </summary>
        static MeleeWeapon Armed(Unit unit)
        {
            var sword = new GameObject("sword").AddComponent<MeleeWeapon>();
            sword.transform.SetParent(unit.transform, false);
            var handler = unit.gameObject.AddComponent<WeaponHandler>();
            handler.unit = unit;
            handler.rightWeapon = sword;
            return sword;
        }

        /// <summary>
        /// Builds an attack event on the unit's entity with a fixed position and forward direction;
        /// forceWeapon is either a WeaponHandler.ForceWeapon value or a marker number, and data
        /// fills BinaryData.
        /// </summary>
        static UnitAttackEvent Attack(NetworkUnit on, int forceWeapon, byte[] data = null)
        {
            var ev = UnitAttackEvent.Create(on.entity);
            ev.Position = new Vector3(1, 0, 2);
            ev.ForceDirection = Vector3.forward;
            ev.ForceWeapon = forceWeapon;
            ev.BinaryData = data;
            return ev;
        }

        /// <summary>
        /// First throws if no NetworkUnit wraps the unit, so the unit must already have a networked
        /// entity.
        /// </summary>
        static NetworkUnit EntityOf(Unit unit) => Object.FindObjectsOfType<NetworkUnit>().First(n => n.Unit == unit);

        [Fact]
        public void HostCombat_ClientAttackGoesToHost_HostExecutesAndRebroadcasts_LocalCombatBlocked()
        {
            Plugin.Client();
            Room();
            InBattle();
            Blueprint(9010);
            NetworkUnit mine = RemoteEntity(new UnitSpawnToken { UnitId = 9010, Team = 1, InstanceId = 61, SmallNetworkId = 121 });
            NetworkUnit other = RemoteEntity(new UnitSpawnToken { UnitId = 9010, Team = 0, InstanceId = 62, SmallNetworkId = 122 });
            EngineLoop.Frame();
            MeleeWeapon mySword = Armed(mine.Unit), otherSword = Armed(other.Unit);
            mine.Unit.api.IsPossessed = true;
            // Clearing here means the single-event assert below only sees attacks made after
            // setup.
            BoltStandIn.Outbox.Clear();

            mine.Unit.WeaponHandler.Attack(new Vector3(1, 0, 2), null, Vector3.forward, WeaponHandler.ForceWeapon.None);
            other.Unit.WeaponHandler.Attack(new Vector3(1, 0, 2), null, Vector3.forward, WeaponHandler.ForceWeapon.None);
            // Neither the possessed unit nor the other one swings locally on a client.
            Assert.Equal(0, mySword.swings + otherSword.swings);
            UnitAttackEvent sent = Assert.Single(BoltStandIn.Outbox.OfType<UnitAttackEvent>());
            Assert.Same(mine.entity, sent.TargetEntity);
            // Only the possessed unit's attack is forwarded, and ForceWeapon.None goes out as
            // RightWeapon.
            Assert.Equal((int)WeaponHandler.ForceWeapon.RightWeapon, sent.ForceWeapon);

            // possession is refused for an enemy unit, allowed for one of the player's team
            var camera = Object.FindObjectOfType<CameraAbilityPossess>();
            Team own = PlayerTeamMapping.GetLocalPlayerTeam();
            // The enemy team is the opposite of the local one, Red to Blue or Blue to Red.
            camera.EnterUnit(Blueprint(9010).Spawn(Vector3.zero, Quaternion.identity, own == Team.Red ? Team.Blue : Team.Red));
            Assert.Null(camera.currentUnit);
            Unit friend = Blueprint(9010).Spawn(Vector3.zero, Quaternion.identity, own);
            camera.EnterUnit(friend);
            Assert.Same(friend, camera.currentUnit);

            // the host's broadcast plays the attack, and its cooldown snapshot (124) is applied
            BoltStandIn.Deliver(Attack(other, 0), 1);
            Assert.Equal(1, otherSword.swings);
            byte[] snapshot = new byte[9];
            // The 2.5f is written into bytes 4 to 7 of the 9-byte payload, and the assert expects
            // exactly that value in internalCounter.
            System.BitConverter.GetBytes(2.5f).CopyTo(snapshot, 4);
            BoltStandIn.Deliver(Attack(other, HostCombatAuthorityPatches.CooldownSyncForceWeapon, snapshot), 1);
            Assert.Equal(2.5f, otherSword.internalCounter);
            // The cooldown marker event sets the counter without adding a swing, so the total
            // stays at the 1 from the plain event.
            Assert.Equal(1, otherSword.swings);

            // the host executes a possessing client's attack and sends it on
            Plugin.Host(2);
            Room();
            Unit unit = HostUnit(9010);
            MeleeWeapon hostSword = Armed(unit);
            unit.api.SetIsRemotelyControlled(true);
            BoltStandIn.Deliver(Attack(EntityOf(unit), (int)WeaponHandler.ForceWeapon.RightWeapon), 2);
            Assert.Equal(1, hostSword.swings);
            // The host rebroadcasts the attack marked FromSelf with a payload of at least 9 bytes,
            // plus a separate cooldown-sync event.
            Assert.Contains(BoltStandIn.Outbox.OfType<UnitAttackEvent>(), e => e.ForceWeapon == (int)WeaponHandler.ForceWeapon.RightWeapon && e.FromSelf && e.BinaryData?.Length >= 9);
            Assert.Contains(BoltStandIn.Outbox.OfType<UnitAttackEvent>(), e => e.ForceWeapon == HostCombatAuthorityPatches.CooldownSyncForceWeapon);
        }

        [Theory]
        [InlineData(123)]
        [InlineData(124)]
        [InlineData(125)]
        [InlineData(126)]
        [InlineData(127)]
        [InlineData(128)]
        [InlineData(129)]
        [InlineData(130)]
        [InlineData(131)]
        public void HostCombat_MarkerEventsTakeTheirBranchAndAreNeverPlayedAsAttacks(int marker)
        {
            Plugin.Host(2);
            Room();
            Unit unit = HostUnit(9011);
            MeleeWeapon sword = Armed(unit);
            unit.api.SetIsRemotelyControlled(true);
            BoltStandIn.Deliver(Attack(EntityOf(unit), marker, new byte[16]), 2);
            Assert.Equal(0, sword.swings);

            Plugin.Client();
            Room();
            InBattle();
            NetworkUnit copy = RemoteEntity(new UnitSpawnToken { UnitId = 9011, Team = 0, InstanceId = 71, SmallNetworkId = 131 });
            EngineLoop.Frame();
            sword = Armed(copy.Unit);
            BoltStandIn.Deliver(Attack(copy, marker, new byte[16]), 1);
            Assert.Equal(0, sword.swings);
        }

        /// <summary>
        /// Gives the unit a bow with 5 ammo and a WeaponHandler, and a held spear at (0.5, 1, 0)
        /// registered as the right-hand object of a new HoldingHandler, wired both ways.
        /// </summary>
        static (RangeWeapon bow, Holdable held) Equipped(Unit unit)
        {
            var bow = new GameObject("bow").AddComponent<RangeWeapon>();
            bow.transform.SetParent(unit.transform, false);
            bow.ammo = 5;
            bow.connectedData = unit.data;
            unit.gameObject.AddComponent<WeaponHandler>().rightWeapon = bow;
            unit.data.mainRig = unit.gameObject.AddComponent<Rigidbody>();
            var held = new GameObject("spear").AddComponent<Holdable>();
            held.transform.SetParent(unit.transform, false);
            held.held = true;
            held.rig = held.gameObject.AddComponent<Rigidbody>();
            held.rig.position = new Vector3(0.5f, 1f, 0f);
            unit.holdingHandler = unit.gameObject.AddComponent<HoldingHandler>();
            unit.holdingHandler.rightObject = held;
            held.holdingHandler = unit.holdingHandler;
            return (bow, held);
        }

        [Fact]
        public void WeaponSync_TargetAndAmmoBatched_HandPoseStreamed_DeadUnitsDropWeapons()
        {
            Plugin.Host(2);
            Room();
            Unit unit = HostUnit(9012), target = HostUnit(9012, Team.Blue);
            var (bow, held) = Equipped(unit);
            unit.data.targetData = target.data;
            unit.api.IsPossessed = true;
            bow.Attack(Vector3.forward, null, Vector3.forward);
            // internalCounter is reset between the two attacks; it is the field the cooldown
            // snapshot writes.
            bow.internalCounter = 0f;
            bow.Attack(Vector3.forward, null, Vector3.forward);
            // After two frames the two attacks yield exactly one event with ForceWeapon 127.
            EngineLoop.Frames(2);
            UnitAttackEvent batch = Assert.Single(BoltStandIn.Outbox.OfType<UnitAttackEvent>(), e => e.ForceWeapon == 127);
            // It carries the target's SmallNetworkId and direction (0, 4, 1), and is sent to
            // Everyone.
            Assert.Equal((target.SmallNetworkId, new Vector3(0, 4, 1)), ((ushort)batch.TargetUnitSmallNetworkId, batch.ForceDirection));
            Assert.Equal(EntityTargets.Everyone, batch.EntityTargets);
            UnitAttackEvent pose = BoltStandIn.Outbox.OfType<UnitAttackEvent>().First(e => e.ForceWeapon == 126);
            Assert.Equal(new Vector3(0.5f, 1f, 0f), pose.Position);
            // The 126 event carries the spear's rig position and a 49-byte payload, reused
            // unchanged on the client below.
            Assert.Equal(49, pose.BinaryData.Length);

            unit.GetComponent<HealthHandler>().Die();
            // Dying empties the right hand and clears the spear's held flag.
            Assert.Null(unit.holdingHandler.rightObject);
            Assert.False(held.held);

            Plugin.Client();
            Room();
            InBattle();
            NetworkUnit copy = RemoteEntity(new UnitSpawnToken { UnitId = 9012, Team = 0, InstanceId = 81, SmallNetworkId = 141 });
            NetworkUnit enemy = RemoteEntity(new UnitSpawnToken { UnitId = 9012, Team = 1, InstanceId = 82, SmallNetworkId = 142 });
            EngineLoop.Frame();
            (bow, _) = Equipped(copy.Unit);
            var ammo = Attack(copy, 127);
            ammo.TargetUnitSmallNetworkId = 142;
            ammo.ForceDirection = new Vector3(0, 9, 1);
            BoltStandIn.Deliver(ammo, 1);
            // Delivering 127 with direction y of 9 to the client copy leaves the bow at 8 ammo,
            // replacing its starting 5.
            Assert.Equal(8, bow.ammo);
            // The target id 142 resolves to the enemy entity created with SmallNetworkId 142.
            Assert.Same(enemy.Unit.data, copy.Unit.data.targetData);

            // once the host's pose arrives, the remote copy's own hand steering stops
            copy.Unit.holdingHandler.DoPID(null, null, 0.1f);
            Assert.Equal(1, copy.Unit.holdingHandler.pidSteps);
            BoltStandIn.Deliver(Attack(copy, 126, pose.BinaryData), 1);
            copy.Unit.holdingHandler.DoPID(null, null, 0.1f);
            // pidSteps counts DoPID runs; it stays at 1 after the pose arrives, so the copy no
            // longer steps its own hand steering.
            Assert.Equal(1, copy.Unit.holdingHandler.pidSteps);
        }

        /// <summary>
        /// Gives the unit a main rigidbody and a ProjectileDodgeMove child holding a DodgeMove,
        /// whose timesDone counts dodges.
        /// </summary>
        static ProjectileDodgeMove Dodger(Unit unit)
        {
            unit.data.mainRig = unit.gameObject.AddComponent<Rigidbody>();
            var effect = new GameObject("dodge").AddComponent<ProjectileDodgeMove>();
            effect.transform.SetParent(unit.transform, false);
            effect.dodge = effect.gameObject.AddComponent<DodgeMove>();
            return effect;
        }

        /// <summary>
        /// A bare projectile whose only parts are a team and a position, as DoEffect reads them.
        /// </summary>
        static GameObject Arrow(Team team, Vector3 at)
        {
            var arrow = new GameObject("arrow");
            arrow.AddComponent<TeamHolder>().team = team;
            arrow.transform.position = at;
            return arrow;
        }

        [Fact]
        public void Dodge_HostJudgesAndBroadcasts_ClientReplays_RemoteCopiesNotPushedUphill()
        {
            Plugin.Host(2);
            Room();
            Unit unit = HostUnit(9013);
            unit.api.SetIsRemotelyControlled(true);
            ProjectileDodgeMove effect = Dodger(unit);
            // Both arrows return true, but only the Blue one performs a dodge; the host then
            // broadcasts 129 at that arrow's position.
            Assert.True(effect.DoEffect(null, Arrow(Team.Red, Vector3.one)));
            Assert.Equal(0, effect.dodge.timesDone);
            Assert.True(effect.DoEffect(null, Arrow(Team.Blue, new Vector3(3, 1, 2))));
            Assert.Equal(1, effect.dodge.timesDone);
            UnitAttackEvent sent = Assert.Single(BoltStandIn.Outbox.OfType<UnitAttackEvent>(), e => e.ForceWeapon == 129);
            Assert.Equal(new Vector3(3, 1, 2), sent.Position);

            Plugin.Client();
            Room();
            InBattle();
            NetworkUnit mine = RemoteEntity(new UnitSpawnToken { UnitId = 9013, Team = 1, InstanceId = 91, SmallNetworkId = 151 });
            NetworkUnit other = RemoteEntity(new UnitSpawnToken { UnitId = 9013, Team = 0, InstanceId = 92, SmallNetworkId = 152 });
            EngineLoop.Frame();
            mine.Unit.api.IsPossessed = true;
            effect = Dodger(mine.Unit);
            // On the client the possessed unit does not dodge by itself; timesDone rises only once
            // the host's 129 event is delivered.
            Assert.True(effect.DoEffect(null, Arrow(Team.Red, Vector3.one)));
            Assert.Equal(0, effect.dodge.timesDone);
            BoltStandIn.Deliver(Attack(mine, 129, new byte[9]), 1);
            Assert.Equal(1, effect.dodge.timesDone);

            // a remote copy moving uphill keeps its horizontal speed only; the player's own unit is left alone
            foreach (Unit u in new[] { mine.Unit, other.Unit })
            {
                var move = u.gameObject.AddComponent<MovementHandler>();
                move.data = u.data;
                u.data.groundedMovementDirectionObject = new GameObject("ground").transform;
                // The ground direction points up at 45 degrees, (0, 1, 1), with an upward
                // velocity, so the uphill case applies.
                u.data.groundedMovementDirectionObject.rotation = Quaternion.LookRotation(new Vector3(0, 1, 1));
                // Dodger already gave the player's unit a rigidbody; only the other copy needs one
                // here.
                if (u.data.mainRig == null) u.data.mainRig = u.gameObject.AddComponent<Rigidbody>();
                u.data.mainRig.velocity = new Vector3(1, 3, 1);
                move.BatchedFixedUpdate();
            }
            // The remote copy's (1, 3, 1) loses its vertical part to become (1, 0, 1), and its
            // ground direction is flattened to near-zero y.
            Assert.Equal(new Vector3(1, 0, 1), other.Unit.data.mainRig.velocity);
            Assert.True(other.Unit.data.groundedMovementDirectionObject.forward.y < 1e-3f);
            Assert.Equal(new Vector3(1, 3, 1), mine.Unit.data.mainRig.velocity);
        }
    }
}
