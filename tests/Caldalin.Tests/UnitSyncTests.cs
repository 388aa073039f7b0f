/*
 * Exercises how units stay in step between a host and its clients: unit identity and spawn tokens,
 * who may remove a placed unit, how remote entities resolve blueprints and riders, who may spawn
 * or transform units, and how health and idle state are broadcast. Each test first picks a role
 * with Plugin.Client or Plugin.Host, usually opens or joins a room and enters battle, then builds
 * units or fake remote entities. It advances time with EngineLoop.Frame or Frames. Incoming events
 * are fed in through BoltStandIn.Deliver with a sender connection id, and outgoing events are
 * checked in BoltStandIn.Outbox.
 */
using System.Linq;
using System.Reflection;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using Photon.Bolt;
using TFBGames;
using UdpKit;
using UnityEngine;
using Xunit;

namespace Caldalin.Tests
{
    /// <summary>
    /// Tests share static helpers, several of them internal so other test classes can reuse them,
    /// and each test sets its own network role before it builds anything.
    /// </summary>
    public class UnitSyncTests
    {
        /// <summary>
        /// Returns the blueprint registered under mod id 0 and the given id, creating and
        /// registering one named "U" plus the id when none exists. Repeated calls with one id
        /// therefore return the same instance, which Assert.Same checks rely on later.
        /// </summary>
        internal static UnitBlueprint Blueprint(int id)
        {
            var db = DM.ContentDatabase.Instance();
            var bp = db.GetUnitBlueprint(new DatabaseID(0, id));
            // Registering the new blueprint in the database is what lets later lookups, including
            // those made when a remote entity arrives, find it by the same DatabaseID.
            if (bp == null) { bp = new UnitBlueprint(); bp.Entity.GUID = new DatabaseID(0, id); bp.Entity.Name = "U" + id; db.UnitBlueprints.Add(bp); }
            return bp;
        }

        /// <summary>The current Bolt session joins (client) or opens (host) a room, as the mod's room checks expect.</summary>
        internal static void Room()
        {
            // The host creates the session while a client joins one with the same name, so either
            // role ends up in the same room.
            if (BoltNetwork.IsServer) Photon.Bolt.Matchmaking.BoltMatchmaking.CreateSession("t11-room");
            else Photon.Bolt.Matchmaking.BoltMatchmaking.JoinSession(new UdpSessionImpl("t11-room", null, 16));
            // One frame lets the session change take effect before the caller goes on.
            EngineLoop.Frame();
        }

        /// <summary>
        /// Loads a bare map, makes sure a game mode exists and switches the game state to battle,
        /// which remote unit handling and the client-side health and idle checks below run under.
        /// </summary>
        internal static void InBattle()
        {
            TABSSceneManager.LoadMap(new MapAsset { MapName = "Map" });
            var modes = ServiceLocator.GetService<GameModeService>();
            // An existing game mode is kept, so a test that set a mode earlier does not have it
            // replaced.
            if (modes.CurrentGameMode == null) modes.SetGameMode<OnlineMultiplayerGameMode>();
            ServiceLocator.GetService<GameStateManager>().EnterBattleState();
        }

        /// <summary>A remote unit's entity on this peer, carrying the host's spawn token.</summary>
        internal static NetworkUnit RemoteEntity(UnitSpawnToken token, bool owner = false)
        {
            var go = new GameObject("entity");
            var entity = go.AddComponent<BoltEntity>();
            entity.IsOwner = owner;
            // The network id is offset from the token's small id, so token 71 gets entity id 5071
            // and ids from different tokens never collide.
            entity.NetworkId = new NetworkId(5000u + token.SmallNetworkId);
            entity.State = new UnitState();
            var nu = go.AddComponent<NetworkUnit>();
            nu.m_spawnToken = token;
            // The entity is marked attached only after its state and the NetworkUnit's spawn token
            // are in place.
            entity.IsAttached = true;
            return nu;
        }

        /// <summary>A host unit with its networked entity, as the host spawns it.</summary>
        internal static Unit HostUnit(int blueprintId, Team team = Team.Red)
        {
            // Spawns the unit locally, then registers it with the units manager the way the host
            // does for its own spawns.
            Unit unit = Blueprint(blueprintId).Spawn(Vector3.zero, Quaternion.identity, team);
            ServiceLocator.GetService<NetworkUnitsManager>().OnSpawnedUnit(unit);
            return unit;
        }

        [Fact]
        public void UnitIdentity_SlotRange_TokenTeam_LostCopyRespawned()
        {
            // The first part runs as a client, so the units manager uses the client numbering
            // path.
            Plugin.Client();
            // client slot: connection 1 numbers its units from -32768 + 1 * 2048
            var manager = new GameObject("units").AddComponent<NetworkUnitsManager>();
            Unit own = Blueprint(9001).Spawn(Vector3.zero, Quaternion.identity, Team.Blue);
            manager.OnSpawnedUnitOnClient(own);
            // With connection 1 the slot starts at -32768 + 1 * 2048 = -30720, and the first unit
            // takes that value.
            Assert.Equal(-30720, own.InstanceId);
            Object.Destroy(manager.gameObject);

            // the team is written in the mod's layout, 16 bits wide, and read back
            var packet = new UdpPacket();
            // Team 300 is larger than 255, so it only comes back intact if the team field is wider
            // than 8 bits.
            new UnitSpawnToken { UnitId = 9001, Team = 300, InstanceId = -5, SmallNetworkId = 70 }.Write(packet);
            Assert.False(packet.ReadBool()); Assert.False(packet.ReadBool());
            // Reads the fields back in written order: two false flags, the unit id, a zero int,
            // then the team from exactly 16 bits.
            Assert.Equal(9001, packet.ReadInt()); Assert.Equal(0, packet.ReadInt()); Assert.Equal(300, packet.ReadInt(16));
            var back = new UnitSpawnToken();
            packet = new UdpPacket();
            new UnitSpawnToken { UnitId = 9001, Team = 300, MountSitId = 9, SpawnSource = 1, InstanceId = -5, SmallNetworkId = 70, MountUnitSmallNetworkId = 3 }.Write(packet);
            back.Read(packet);
            // A full round trip must keep every field, including the negative short instance id -5
            // and the unsigned small ids.
            Assert.Equal((300, 9, 1, (short)-5, (ushort)70, (ushort)3), (back.Team, back.MountSitId, back.SpawnSource, back.InstanceId, back.SmallNetworkId, back.MountUnitSmallNetworkId));

            // a lost copy of a host unit is spawned again; one the player removed is not
            InBattle();
            NetworkUnit lost = RemoteEntity(new UnitSpawnToken { UnitId = 9001, Team = 1, InstanceId = 11, SmallNetworkId = 71 });
            NetworkUnit removed = RemoteEntity(new UnitSpawnToken { UnitId = 9001, Team = 1, InstanceId = 12, SmallNetworkId = 72 });
            // One frame lets both remote entities build their local unit copies.
            EngineLoop.Frame();
            Unit first = lost.Unit;
            Assert.NotNull(first);
            // the copy's ids go to the host, which maps them
            Assert.Contains(BoltStandIn.Outbox.OfType<UnitIdsEvent>(), e => e.UnitRemoteInstanceId == first.InstanceId && e.Targets == GlobalTargets.OnlyServer);
            // Removing through the placement brush marks this unit as removed by the player,
            // unlike the lost copy, which is only destroyed.
            new GameObject("brush").AddComponent<Landfall.TABS.UnitPlacement.UnitPlacementBrush>().RemoveUnitInternal(removed.Unit, Team.Blue);
            Object.Destroy(removed.Unit.gameObject);
            Object.Destroy(first.gameObject);
            // After these frames the lost copy must have a fresh Unit while the removed one stays
            // gone.
            EngineLoop.Frames(65);
            Assert.NotNull(lost.Unit);
            Assert.NotSame(first, lost.Unit);
            // The reference is still held but refers to a destroyed Unity object, which compares
            // equal to null under Unity's overloaded equality, so no replacement was spawned.
            Assert.True(ReferenceEquals(removed.Unit, null) == false && removed.Unit == null);
        }

        /// <summary>
        /// Reads the private entity channel of the connection with the given id by reflection.
        /// First throws when no such connection exists.
        /// </summary>
        static Channel.EntityChannel ChannelOf(uint connectionId) =>
            (Channel.EntityChannel)typeof(BoltConnection).GetField("_entityChannel", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(BoltNetwork.Connections.First(c => c.ConnectionId == connectionId));

        [Fact]
        public void Ownership_AClientRemovesItsOwnPlacedUnitButNotAnotherPlayers()
        {
            // Opens a sandbox room with connections 1 and 2 before a real map is loaded.
            SessionTests.Room(GameRoomMode.Sandbox, 1, 2);
            TABSSceneManager.LoadMap(DM.ContentDatabase.Instance().GetMapAssetByTypeAndMapIndex(MapAsset.MapType.Main, 0));
            EngineLoop.Frame();
            Unit Placed(uint from)
            {
                var place = PlaceUnitEvent.Create(GlobalTargets.OnlyServer);
                (place.UnitId, place.UnitInstanceId, place.Position) = (1, 40 + (int)from, new Vector3(from, 0, 0));
                BoltStandIn.Deliver(place, from);
                // The placed unit is taken to be the last one in the brush's list, so calls must
                // not overlap.
                return ServiceLocator.GetService<GameModeService>().CurrentGameMode.Brush.PlacedUnits.Last();
            }
            void Remove(Unit unit, uint from)
            {
                var remove = RemoveUnitEvent.Create(GlobalTargets.OnlyServer);
                remove.UnitSmallNetworkId = unit.SmallNetworkId;
                BoltStandIn.Deliver(remove, from);
                EngineLoop.Frame();
            }
            var (first, second) = (Placed(1), Placed(2));
            // Client 2 asks to remove client 1's unit. The unit must survive, which Unity's bool
            // conversion checks as "not destroyed".
            Remove(first, 2);
            Assert.True(first);
            Remove(first, 1);
            // Only the placing client's own request removes the unit.
            Assert.False(first);
            Assert.True(second);
            // a unit the host places afterwards is the host's, not the last placing client's
            var own = ServiceLocator.GetService<GameModeService>().CurrentGameMode.Brush.PlaceUnitInternal(
                new UnitBlueprint(), Team.Blue, new Vector3(9, 0, 0), Quaternion.identity, true, null, true, false, false, 0);
            // A host-placed unit made after client placements must not count as client 2's, so its
            // request is refused.
            Remove(own, 2);
            Assert.True(own);
        }

        [Fact]
        public void EntitySync_BlueprintResolved_RiderLinked_CacheLookup_SceneAlignedAndUnitsRepushed()
        {
            Plugin.Client();
            SceneSyncManager.ResetBoltSceneAlign();
            InBattle();
            // Entering battle on a client, after the align flag was reset, must leave the scene
            // marked aligned and the server not loading a map.
            Assert.True(SceneSyncManager.BoltSceneAligned);
            Assert.False(BoltNetwork.Server.IsLoadingMap);

            // the host's blueprint id under another mod id resolves to the local one
            UnitBlueprint bp = Blueprint(9002);
            // The token names mod id 7, while the local blueprint was registered under mod id 0.
            // Resolution must still land on the local one.
            NetworkUnit mount = RemoteEntity(new UnitSpawnToken { UnitModId = 7, UnitId = 9002, Team = 1, InstanceId = 21, SmallNetworkId = 81 });
            EngineLoop.Frame();
            Assert.NotNull(mount.Unit);
            Assert.Same(bp, mount.Unit.unitBlueprint);

            // the host's rider is linked to the rider sitting on the local mount copy
            var manager = ServiceLocator.GetService<NetworkUnitsManager>();
            Unit rider = bp.Spawn(Vector3.zero, Quaternion.identity, Team.Blue);
            manager.OnSpawnedUnit(rider);
            // The rider's Mount seat 1 and its place in the mount's spawned objects are what the
            // rider token below is matched against.
            rider.gameObject.AddComponent<Mount>().SitId = 1;
            mount.Unit.spawnedObjects = new[] { rider.gameObject };
            // The token points at mount small id 81 and seat 1, so the host's rider entity should
            // adopt the existing local rider instead of spawning another.
            NetworkUnit riderEntity = RemoteEntity(new UnitSpawnToken { UnitId = 9002, Team = 1, InstanceId = 22, SmallNetworkId = 82,
                IsMounted = true, IsRiderWithLinkedMount = true, MountUnitSmallNetworkId = 81, MountSitId = 1 });
            EngineLoop.Frames(2);
            Assert.Same(rider, riderEntity.Unit);

            // lookups by id answer from the cache, not only from the manager's own list
            var other = new GameObject("units").AddComponent<NetworkUnitsManager>();
            Assert.Same(mount.Unit, other.GetUnitBySmallNetworkId(81));
            mount.Unit.SmallNetworkId = 90;
            // Once the unit's small id changes to 90, the old id 81 must no longer resolve, so the
            // cache never answers with a stale entry.
            Assert.Null(other.GetUnitBySmallNetworkId(81));
            Object.Destroy(other.gameObject);

            // the host pushes its units to every client after the game scene has loaded
            Plugin.Host(1);
            InBattle();
            Unit unit = bp.Spawn(Vector3.zero, Quaternion.identity, Team.Red);
            manager.OnSpawnedUnit(unit);
            // Right after the host spawns the unit, nothing is forced to client 1 yet.
            Assert.Empty(ChannelOf(1).ForceSyncs);
            EngineLoop.Frames(80);
            // After the scene has had frames to load, exactly one forced sync goes to connection
            // 1.
            Assert.Single(ChannelOf(1).ForceSyncs);
        }

        [Fact]
        public void Spawner_OnlyHostCreates_ClientRebuildsProjectileFromHostToken()
        {
            Plugin.Client();
            Room();
            InBattle();
            var spawner = new GameObject("spawner").AddComponent<UnitSpawner>();
            spawner.unitBlueprint = Blueprint(9003);
            // A client spawner must not create units itself, so Spawn returns null.
            Assert.Null(spawner.Spawn());
            var summon = new GameObject("summon");
            summon.AddComponent<Unit>();
            var spawnObject = new GameObject("spawnObject").AddComponent<SpawnObject>();
            spawnObject.objectToSpawn = summon;
            spawnObject.SpawnUpwards();
            EngineLoop.Frame();
            // The summon spawn is likewise skipped on a client, leaving the spawned list empty.
            Assert.Empty(spawnObject.spawned);

            // a projectile the host announces is rebuilt from the shooter's weapon prefab
            NetworkUnit shooter = RemoteEntity(new UnitSpawnToken { UnitId = 9003, Team = 0, InstanceId = 31, SmallNetworkId = 91 });
            EngineLoop.Frame();
            var arrow = new GameObject("arrow");
            arrow.AddComponent<Projectile>();
            arrow.AddComponent<TeamHolder>();
            var bow = new GameObject("bow").AddComponent<RangeWeapon>();
            bow.ObjectToSpawn = arrow;
            shooter.Unit.gameObject.AddComponent<WeaponHandler>().rightWeapon = bow;
            ServiceLocator.GetService<NetworkProjectilesManager>();
            var ev = SpawnProjectileEvent.Create(GlobalTargets.Others);
            // Weapon index 1 selects the shooter's right weapon, whose ObjectToSpawn is the arrow
            // prefab.
            ev.SpawnToken = new ProjectileSpawnToken { PrefabIndex = 99, UnitSmallNetworkId = 91, WeaponIndex = 1, SpawnPosition = new Vector3(1, 2, 3) };
            BoltStandIn.Deliver(ev, 1);
            Projectile copy = Object.FindObjectsOfType<Projectile>().Single(p => p.IsRemoteCopy);
            Assert.Same(shooter.Unit, copy.ownUnit);
            // The shooter's token has Team 0, and the copy's TeamHolder comes out as Team.Red.
            Assert.Equal(Team.Red, copy.GetComponent<TeamHolder>().team);
            Assert.Equal(new Vector3(1, 2, 3), copy.transform.position);

            Plugin.Host(1);
            Room();
            // After switching to host in the same scene, the same spawner now creates a unit.
            Assert.NotNull(spawner.Spawn());
            // a possessed unit's summons are no transform: it can summon again
            Unit summoner = HostUnit(9003);
            summoner.api.SetIsRemotelyControlled(true);
            spawner.transform.SetParent(summoner.transform, false);
            // Two spawns in a row both succeed under a remotely controlled unit, so a summon there
            // is not treated as a transform.
            Assert.NotNull(spawner.Spawn());
            Assert.NotNull(spawner.Spawn());
            spawnObject.SpawnUpwards();
            EngineLoop.Frame();
            // On the host the summon object is created once.
            Assert.Single(spawnObject.spawned);
        }

        [Fact]
        public void Transform_HostPerformsIt_PossessionPassesToNewForm_OldFormDestroyed()
        {
            Plugin.Host(2);
            Room();
            Unit oldForm = HostUnit(9004);
            oldForm.api.SetIsRemotelyControlled(true);
            var transfer = new GameObject("transfer").AddComponent<TransferPossession>();
            transfer.transform.SetParent(oldForm.transform, false);
            Unit newForm = Blueprint(9005).Spawn(Vector3.zero, Quaternion.identity, Team.Red);
            // The host only starts the transfer here. Nothing is handed over until the new form is
            // registered.
            transfer.Transfer(newForm.gameObject);
            // TransferredTo stays null at this point.
            Assert.Null(transfer.TransferredTo);
            EngineLoop.Frames(3);
            Assert.True(oldForm != null);
            // Registering the new form with the units manager is what lets the transfer complete.
            ServiceLocator.GetService<NetworkUnitsManager>().OnSpawnedUnit(newForm);
            EngineLoop.Frames(3);
            // Possession moves to connection 2, the one controlling the old form.
            Assert.Equal(2u, PossessionSync.GetPossessorConnectionId(newForm));
            Assert.Contains(BoltStandIn.Outbox.OfType<UnitEnterPossessionEvent>(), e => e.TargetConnection?.ConnectionId == 2 && e.UnitInstanceId == newForm.InstanceId);
            // The old form is destroyed only after the new form took over, which the earlier
            // non-null check shows.
            Assert.True(oldForm == null);

            // two units transforming at once each keep their new form
            Unit[] olds = { HostUnit(9004), HostUnit(9004) }, news = new Unit[2];
            for (int i = 0; i < 2; i++)
            {
                olds[i].api.SetIsRemotelyControlled(true);
                transfer = new GameObject("transfer").AddComponent<TransferPossession>();
                transfer.transform.SetParent(olds[i].transform, false);
                news[i] = Blueprint(9005).Spawn(Vector3.zero, Quaternion.identity, Team.Red);
                transfer.Transfer(news[i].gameObject);
            }
            // Both new forms are registered in one pass, so the two pending transfers must not
            // overwrite each other.
            foreach (Unit form in news) ServiceLocator.GetService<NetworkUnitsManager>().OnSpawnedUnit(form);
            EngineLoop.Frames(3);
            Assert.All(news, form => Assert.True(form != null));
            // Each old form is gone once its own new form took over.
            Assert.All(olds, form => Assert.True(form == null));

            // a client never transforms on its own
            Plugin.Client();
            Unit clientOld = Blueprint(9004).Spawn(Vector3.zero, Quaternion.identity, Team.Red);
            transfer = new GameObject("transfer").AddComponent<TransferPossession>();
            transfer.transform.SetParent(clientOld.transform, false);
            transfer.Transfer(Blueprint(9005).Spawn(Vector3.zero, Quaternion.identity, Team.Red).gameObject);
            // On a client the transfer never completes, so TransferredTo stays null.
            Assert.Null(transfer.TransferredTo);
        }

        [Fact]
        public void CustomUnit_CallsWithoutNetworkDataAreDroppedInsteadOfThrowing()
        {
            Plugin.Host();
            var go = new GameObject("entity");
            go.AddComponent<BoltEntity>().State = new UnitState();
            NetworkUnit bare = go.AddComponent<NetworkUnit>();
            // The entity has no spawn token and no unit, and the call must return without
            // throwing.
            bare.UpdateLookDirection();

            // a unit takes a look direction only once its data and input are there, and its forward object is found
            Unit normal = Blueprint(9006).Spawn(Vector3.zero, Quaternion.identity, Team.Red);
            normal.api.SetLookDirection(Vector3.right, false);
            // Without input the look direction is not taken.
            Assert.Equal(Vector3.zero, normal.api.LookDirection);
            normal.api.m_input = normal.gameObject.AddComponent<GeneralInput>();
            normal.api.SetLookDirection(Vector3.right, false);
            // Input alone is still not enough while no forward object is found.
            Assert.Equal(Vector3.zero, normal.api.LookDirection);
            var forward = new GameObject("forward").AddComponent<DirectionObject>();
            forward.transform.SetParent(normal.transform, false);
            normal.api.SetLookDirection(Vector3.right, false);
            Assert.Equal(Vector3.right, normal.api.LookDirection);
            // The DirectionObject child is picked up as the character's forward object, and the
            // look direction is then applied.
            Assert.Same(forward.transform, normal.data.characterForwardObject);
        }

        /// <summary>
        /// Builds the health message the host sends: 8 bytes holding 65535 in bytes 0 to 1, the
        /// small id in bytes 2 to 3 and the health float in bytes 4 to 7. BitConverter writes them
        /// in the machine's byte order.
        /// </summary>
        static UnitDiedEvent HealthEvent(ushort smallId, float health)
        {
            var ev = UnitDiedEvent.Create(GlobalTargets.AllClients);
            // The event's own small id field carries 65534, which the host test filters on to tell
            // these messages from other UnitDiedEvents.
            ev.UnitSmallNetworkId = 65534;
            ev.BinaryData = new byte[8];
            System.BitConverter.GetBytes((ushort)65535).CopyTo(ev.BinaryData, 0);
            System.BitConverter.GetBytes(smallId).CopyTo(ev.BinaryData, 2);
            System.BitConverter.GetBytes(health).CopyTo(ev.BinaryData, 4);
            return ev;
        }

        [Fact]
        public void Health_HostSendsChangesOfATenthOrMore_ClientAppliesThemAndBlocksLocalDamage()
        {
            Plugin.Host(1, 2);
            Room();
            Unit unit = HostUnit(9007);
            var health = unit.GetComponent<HealthHandler>();
            health.TakeDamage(10f, Vector3.zero);
            UnitDiedEvent[] sent = BoltStandIn.Outbox.OfType<UnitDiedEvent>().Where(e => e.UnitSmallNetworkId == 65534).ToArray();
            // With clients 1 and 2 each connection gets its own copy of the message.
            Assert.Equal(new uint[] { 1, 2 }, sent.Select(e => e.TargetConnection.ConnectionId).OrderBy(c => c));
            // A hit of 10 leaves 90, and the payload must match the helper's bytes for that value.
            Assert.Equal(HealthEvent(unit.SmallNetworkId, 90f).BinaryData, sent[0].BinaryData);
            BoltStandIn.Outbox.Clear();
            health.TakeDamage(0.05f, Vector3.zero);
            health.TakeDamage(0.04f, Vector3.zero);
            // Hits of 0.05 and 0.04 add up to 0.09, below a tenth, so nothing is sent.
            Assert.Empty(BoltStandIn.Outbox.OfType<UnitDiedEvent>());
            health.TakeDamage(0.02f, Vector3.zero);
            // A further 0.02 brings the change to 0.11, so one message goes to each of the two
            // clients.
            Assert.Equal(2, BoltStandIn.Outbox.OfType<UnitDiedEvent>().Count());

            Plugin.Client();
            Room();
            InBattle();
            NetworkUnit copy = RemoteEntity(new UnitSpawnToken { UnitId = 9007, Team = 0, InstanceId = 41, SmallNetworkId = 101 });
            EngineLoop.Frame();
            // Damage dealt locally to a client's copy is ignored, so its health stays at 100.
            copy.Unit.GetComponent<HealthHandler>().TakeDamage(30f, Vector3.zero);
            Assert.Equal(100f, copy.Unit.data.health);
            BoltStandIn.Deliver(HealthEvent(101, 42f), 1);
            // The host's value is applied as sent, and 42 leaves the unit alive.
            Assert.Equal(42f, copy.Unit.data.health);
            Assert.False(copy.Unit.data.Dead);
            BoltStandIn.Deliver(HealthEvent(101, 500f), 1);
            // A value above the maximum is held at 100.
            Assert.Equal(100f, copy.Unit.data.health);
        }

        [Fact]
        public void StationaryState_HostBroadcastsPossessedUnits_ClientSetsIdleRemoteUnitsIdle()
        {
            Plugin.Host(2);
            Room();
            InBattle();
            EngineLoop.Frame();
            Unit unit = HostUnit(9008);
            unit.data.mainRig = unit.gameObject.AddComponent<Rigidbody>();
            var enter = UnitEnterPossessionEvent.Create(GlobalTargets.OnlyServer);
            enter.UnitInstanceId = unit.InstanceId;
            BoltStandIn.Deliver(enter, 2);
            BoltStandIn.Outbox.Clear();
            EngineLoop.Frames(10);
            byte[] packet = BoltStandIn.Outbox.OfType<UnitDiedEvent>().Last(e => e.UnitSmallNetworkId == 0xFFFD).BinaryData;
            // The host packet holds the two marker bytes, a count of 1, then the unit's small id
            // in low and high byte order and a final 1.
            Assert.Equal(new byte[] { 0xFD, 0xFF, 1, (byte)unit.SmallNetworkId, (byte)(unit.SmallNetworkId >> 8), 1 }, packet);

            Plugin.Client();
            Room();
            InBattle();
            NetworkUnit copy = RemoteEntity(new UnitSpawnToken { UnitId = 9008, Team = 0, InstanceId = 51, SmallNetworkId = 111 });
            NetworkUnit local = RemoteEntity(new UnitSpawnToken { UnitId = 9008, Team = 0, InstanceId = 52, SmallNetworkId = 112 });
            EngineLoop.Frame();
            foreach (Unit u in new[] { copy.Unit, local.Unit })
            {
                u.data.mainRig = u.gameObject.AddComponent<Rigidbody>();
                u.data.mainRig.velocity = new Vector3(3, -2, 1);
                u.api.SetMovementSpeed(5f, true);
                u.gameObject.AddComponent<GeneralInput>().inputDirection = Vector3.forward;
            }
            // Only this copy is remotely controlled, so only it should be forced idle.
            copy.Unit.GetComponent<GeneralInput>().SetIsRemotelyControlled(true);
            copy.Unit.gameObject.AddComponent<SetAnimationByInput>().anim = copy.Unit.gameObject.AddComponent<AnimationHandler>();
            var ev = UnitDiedEvent.Create(GlobalTargets.AllClients);
            ev.UnitSmallNetworkId = 0xFFFD;
            // Count 2 followed by three bytes per unit: small ids 111 and 112 in low and high
            // order, each followed by 1.
            ev.BinaryData = new byte[] { 0xFD, 0xFF, 2, 111, 0, 1, 112, 0, 1 };
            BoltStandIn.Deliver(ev, 1);
            Assert.Equal(Vector3.zero, copy.Unit.GetComponent<GeneralInput>().inputDirection);
            // Horizontal velocity is cleared and the vertical -2 is kept, so the idle unit still
            // falls.
            Assert.Equal(new Vector3(0, -2, 0), copy.Unit.data.mainRig.velocity);
            Assert.Equal(0f, copy.Unit.api.MovementSpeed);
            Assert.False(copy.Unit.data.Dead);
            // a unit this client controls itself is left alone
            Assert.Equal(Vector3.forward, local.Unit.GetComponent<GeneralInput>().inputDirection);
            // The unit not marked as remotely controlled keeps its input direction and its speed
            // of 5.
            Assert.Equal(5f, local.Unit.api.MovementSpeed);
        }

        [Fact]
        public void CoreFixes_ExtraTeamBudgetsReset_WinCheckSurvivesNullUnits_HostDeclaresLastTeamStanding()
        {
            GameRoomMode before = GameRoomModeState.Current;
            // The room mode is set to Classic only for the budget check and restored in the
            // finally block, so later tests see the earlier mode.
            GameRoomModeState.Current = GameRoomMode.Classic;
            try
            {
                var budget = new Landfall.TABS.Budget.BattleBudget();
                budget.SetBudget(Team.Green, 500);
                budget.SpendAmount(Team.Green, 200);
                // Resetting must give Green back its full 500 after 200 were spent.
                budget.ResetBudgetAll();
                Assert.Equal(500, budget.GetBudget(Team.Green));
            }
            finally { GameRoomModeState.Current = before; }

            var teams = new GameObject("teams").AddComponent<Landfall.TABS.AI.Systems.TeamSystem>();
            var mode = new Landfall.TABS.GameMode.OnlineMultiplayerGameMode();
            var win = new LastTeamStandingWinCondition { GameMode = mode, TeamSystem = teams };
            Assert.Empty(teams.GetWinConditionTeamUnits(Team.Red));
            Plugin.Client();
            // On a client a death report, even with a null unit, must not decide a winner.
            win.OnUnitDied(null);
            Assert.Null(mode.DecidedWinner);

            Plugin.Host(1);
            Unit dead = Blueprint(9014).Spawn(Vector3.zero, Quaternion.identity, Team.Red), alive = Blueprint(9014).Spawn(Vector3.zero, Quaternion.identity, Team.Green);
            dead.data.Dead = true;
            // A null entry in Red's list must be skipped rather than throw, and Red counts as
            // beaten because its only unit is dead.
            teams.m_winConditionUnits[Team.Red] = new System.Collections.Generic.List<Unit> { null, dead };
            teams.m_winConditionUnits[Team.Green] = new System.Collections.Generic.List<Unit> { alive };
            teams.m_winConditionUnits[Team.Yellow] = new System.Collections.Generic.List<Unit> { Blueprint(9014).Spawn(Vector3.zero, Quaternion.identity, Team.Yellow) };
            win.OnUnitDied(dead);
            // Green and Yellow both still stand, so no winner yet.
            Assert.Null(mode.DecidedWinner);
            teams.m_winConditionUnits[Team.Yellow][0].data.Dead = true;
            win.OnUnitDied(dead);
            // Once Yellow's unit is dead, Green is the last team standing and the host declares
            // it.
            Assert.Equal(Team.Green, mode.DecidedWinner);
            Object.Destroy(teams.gameObject);
        }
    }
}
