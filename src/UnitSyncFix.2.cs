/*
 * Patches Bolt's unit networking through Harmony so that host and clients agree on which units
 * exist and which blueprint each one uses. On the host, unit entities are marked always-proxy and
 * force-created on each connection, both on attach and a few seconds after a client connects. On
 * clients, spawning the local copy of a remote unit is wrapped: the spawn token's ids are
 * rewritten to a blueprint found in the content database, and the spawn is delayed while none is
 * found. The prefix and postfix of that spawn share two static flags, which the event-sender and
 * Place hooks read while the original runs. Riders are linked to mounts, and links to units that
 * cannot be linked are dropped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Bolt.CSP;
using Foreign_forces.Locator;
using HarmonyLib;
using InControl;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using Landfall.TABS.UnitPlacement;
using Caldalin;
using MultiplayerEvents;
using Photon.Bolt;
using TFBGames;
using UnityEngine;

namespace Caldalin
{
    internal static class UnitSyncFix
    {
        /// <summary>
        /// Set at the start of SpawnLocalCopyOfRemoteUnitPrefix and cleared by its postfix. While
        /// it is true, ClientSendPlaceUnitEvent and ClientSendSpawnUnitEvent are skipped, so
        /// building a local copy of a remote unit sends no place or spawn event of its own.
        /// </summary>
        private static bool suppressClientPlaceOrSpawnEvent;
        /// <summary>
        /// True only during a local-copy spawn whose token is an unmounted unit with a nonzero link
        /// id. It forces Place to spawn riders and makes the postfix register them.
        /// </summary>
        private static bool spawnLocalCopyWithRiders;
        /// <summary>
        /// Keyed by packed NetworkId: the unscaled time of the first failed blueprint lookup. It
        /// drives the 8-second limit in SpawnLocalCopyOfRemoteUnitPrefix and is cleared when a
        /// lookup succeeds.
        /// </summary>
        private static readonly Dictionary<ulong, float> MissingBlueprintSince = new Dictionary<ulong, float>();
        /// <summary>
        /// Ids already warned about, so the missing-blueprint warning is logged once per unit until
        /// its blueprint resolves.
        /// </summary>
        private static readonly HashSet<ulong> LoggedMissingBlueprint = new HashSet<ulong>();

        /// <summary>
        /// Refers to a static method of this class by name, so every string passed here must match
        /// one of the hook methods below exactly.
        /// </summary>
        private static HarmonyMethod Hook(string name)
        {
            return new HarmonyMethod(typeof(UnitSyncFix), name);
        }

        public static void ApplyPatches()
        {
            var harmony = new Harmony("Caldalin.UnitSyncFix");
            harmony.Patch(AccessTools.Method(typeof(NetworkUnit), "LinkToLocalUnit"),
                prefix: Hook("LinkToLocalUnitPrefix"));
            harmony.Patch(AccessTools.Method(typeof(GlobalEventListener), "Connected"),
                postfix: Hook("UnitSyncFixConnectedPostfix"));
            harmony.Patch(AccessTools.Method(typeof(NetworkUnit), "Attached"),
                postfix: Hook("NetworkUnitAttachedPostfix"));
            harmony.Patch(AccessTools.Method(typeof(NetworkUnitsManager), "ClientSendPlaceUnitEvent"),
                prefix: Hook("SuppressClientPlaceOrSpawnEventPrefix"));
            harmony.Patch(AccessTools.Method(typeof(NetworkUnitsManager), "ClientSendSpawnUnitEvent"),
                prefix: Hook("SuppressClientPlaceOrSpawnEventPrefix"));
            harmony.Patch(AccessTools.Method(typeof(NetworkUnit), "SpawnLocalCopyOfRemoteUnit"),
                prefix: Hook("SpawnLocalCopyOfRemoteUnitPrefix"),
                postfix: Hook("SpawnLocalCopyOfRemoteUnitPostfix"));
            // The parameter list pins the overload of OnSpawnedUnitOnServer that takes a single
            // Unit.
            harmony.Patch(AccessTools.Method(typeof(NetworkUnitsManager), "OnSpawnedUnitOnServer", new[] { typeof(Unit) }),
                prefix: Hook("OnSpawnedUnitOnServerPrefix"));
            harmony.Patch(AccessTools.Method(typeof(BrushBehaviourBase), "Place"),
                prefix: Hook("PlaceSpawnRidersPrefix"));
            harmony.Patch(AccessTools.Method(typeof(NetworkUnit), "UpdateWaitingForMount"),
                prefix: Hook("UpdateWaitingForMountPrefix"));
            harmony.Patch(AccessTools.Method(typeof(NetworkUnit), "IsReadyToSpawnLocalCopyOfRemoteUnit"),
                postfix: Hook("IsReadyToSpawnLocalCopyPostfix"));
            Debug.Log("[Caldalin] UnitSyncFix 补丁应用完成");
        }

        /// <summary>
        /// Sets Bolt's internal always-proxy flag on the entity. A null entity is ignored.
        /// </summary>
        internal static void EnableAlwaysProxy(BoltEntity boltEntity)
        {
            if (boltEntity != null)
                boltEntity._alwaysProxy = true;
        }

        /// <summary>
        /// Returns false when the connection has no entity channel or the wrapper has no inner
        /// Entity. Otherwise it creates the entity on the remote side and then forces a full sync.
        /// Exceptions are not caught here; each caller catches them per entity or per connection.
        /// </summary>
        private static bool ForceSyncEntity(BoltConnection connection, BoltEntity boltEntity)
        {
            Photon.Bolt.Channel.EntityChannel channel = connection?._entityChannel;
            Entity entity = boltEntity?._entity;
            if (channel == null || entity == null)
                return false;

            channel.CreateOnRemote(entity);
            channel.ForceSync(entity);
            return true;
        }

        /// <summary>
        /// Host-only. The always-proxy flag is set before the attach check, so an entity that is
        /// not yet attached still carries it when it attaches later.
        /// </summary>
        internal static void ForceSyncNetworkUnitToAll(BoltEntity boltEntity)
        {
            if (boltEntity == null || !BoltNetwork.IsServer || !BoltNetwork.IsRunning)
                return;

            EnableAlwaysProxy(boltEntity);
            if (!SceneSyncManager.BoltSceneAligned)
                SceneSyncManager.AlignBoltSceneToGameScene("ForceSyncUnit");
            if (!boltEntity.IsAttached)
                return;

            int count = 0;
            // A failure on one connection is logged, and the loop goes on to the rest. The count
            // covers only the connections where both calls ran.
            foreach (BoltConnection conn in BoltNetwork.Connections)
            {
                try
                {
                    if (ForceSyncEntity(conn, boltEntity))
                        count++;
                }
                catch (System.Exception ex)
                {
                    Debug.LogWarning($"[Caldalin] UnitSyncFix.ForceSyncNetworkUnitToAll 连接 {conn?.ConnectionId} 失败: {ex.Message}");
                }
            }

            Debug.Log($"[Caldalin] UnitSyncFix: 已对 {count} 个连接 ForceSync NetworkId={boltEntity.NetworkId.PackedValue}");
        }

        /// <summary>
        /// Hooked after NetworkUnit.Attached. The owning side marks its unit always-proxy. Any
        /// other side only logs, and an exception while building that message is swallowed.
        /// </summary>
        private static void NetworkUnitAttachedPostfix(NetworkUnit __instance)
        {
            if (__instance == null || __instance.entity == null)
                return;
            if (__instance.entity.IsOwner)
            {
                EnableAlwaysProxy(__instance.entity);
            }
            else
            {
                try
                {
                    Debug.Log($"[Caldalin] NetworkUnit.Attached: 客机收到单位实体 NetworkId={__instance.entity.NetworkId.PackedValue} IsOwner=false");
                }
                catch { }
            }
        }

        /// <summary>
        /// Runs after Bolt reports a connection. Only a running server starts the delayed resync
        /// coroutine through MainThreadDispatch.
        /// </summary>
        private static void UnitSyncFixConnectedPostfix(BoltConnection connection)
        {
            if (connection != null && BoltNetwork.IsServer && BoltNetwork.IsRunning)
            {
                MainThreadDispatch.StartCoroutine(SyncExistingUnitsToNewClient(connection));
            }
        }

        /// <summary>
        /// Timing: wait 3 s, then make up to three attempts with 2 s between them, at roughly 3, 5
        /// and 7 s after connecting. Server state is checked again after the first wait, because
        /// the session may have ended by then.
        /// </summary>
        private static IEnumerator SyncExistingUnitsToNewClient(BoltConnection connection)
        {
            yield return new WaitForSeconds(3f);

            if (connection == null || !BoltNetwork.IsServer || !BoltNetwork.IsRunning)
                yield break;

            if (TABSSceneManager.IsInGameScene() && !TABSSceneManager.IsInMainMenuScene())
                SceneSyncManager.AlignBoltSceneToGameScene("ClientConnected");

            for (int retry = 0; retry < 3; retry++)
            {
                if (retry > 0)
                {
                    Debug.Log($"[Caldalin] UnitSyncFix: 第 {retry} 次重试同步单位到客户端 {connection.ConnectionId}");
                    yield return new WaitForSeconds(2f);
                }
                int count = ForceSyncAllUnitsToConnection(connection);
                // Stops at the first attempt that syncs anything, or after the third attempt. For
                // example, counts of 0 then 4 stop at the second attempt. Counts of 0, 0 and 0
                // stop at the third and log the warning.
                if (count > 0 || retry >= 2)
                {
                    if (count == 0 && retry >= 2)
                    {
                        Debug.LogWarning($"[Caldalin] UnitSyncFix: 客户端 {connection.ConnectionId} 加入后，经过 {retry + 1} 次尝试仍无法同步单位，可能单位尚未创建或场景未加载完成");
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Returns how many unit entities were force-synced to this one connection. Only entities
        /// with IUnitState, a NetworkUnit component and an attached state count. It returns 0 when
        /// not hosting, when the channel is missing or when nothing matches, and the coroutine
        /// treats any 0 as a failed attempt.
        /// </summary>
        internal static int ForceSyncAllUnitsToConnection(BoltConnection connection)
        {
            if (connection == null || !BoltNetwork.IsServer || !BoltNetwork.IsRunning)
                return 0;

            if (TABSSceneManager.IsInGameScene() && !TABSSceneManager.IsInMainMenuScene())
                SceneSyncManager.AlignBoltSceneToGameScene("ForceSyncAll");

            // Without an entity channel nothing can be pushed yet. The existing units are only
            // counted for the log.
            if (connection._entityChannel == null)
            {
                LogExistingUnitCount(connection);
                return 0;
            }

            int count = 0;
            foreach (BoltEntity boltEntity in BoltNetwork.Entities)
            {
                if (boltEntity == null || !boltEntity.StateIs<IUnitState>())
                    continue;

                NetworkUnit networkUnit = boltEntity.GetComponent<NetworkUnit>();
                if (networkUnit == null || !boltEntity.IsAttached)
                    continue;

                EnableAlwaysProxy(boltEntity);
                try
                {
                    if (ForceSyncEntity(connection, boltEntity))
                        count++;
                }
                catch (System.Exception ex)
                {
                    Debug.LogWarning($"[Caldalin] UnitSyncFix: ForceSync 单实体失败 NetworkId={boltEntity.NetworkId}: {ex.Message}");
                }
            }

            if (count > 0)
                Debug.Log($"[Caldalin] UnitSyncFix: 已对客机 {connection.ConnectionId} 刷新 {count} 个 NetworkUnit 状态链接");
            return count;
        }

        /// <summary>
        /// Counts entities whose NetworkUnit already holds a Unit. This filter differs from the
        /// attach check used for syncing, so the logged number can differ from what a later sync
        /// reaches.
        /// </summary>
        private static void LogExistingUnitCount(BoltConnection connection)
        {
            int count = 0;
            foreach (BoltEntity boltEntity in BoltNetwork.Entities)
            {
                if (boltEntity != null && boltEntity.StateIs<IUnitState>())
                {
                    NetworkUnit u = boltEntity.GetComponent<NetworkUnit>();
                    if (u != null && u.Unit != null)
                        count++;
                }
            }
            Debug.Log($"[Caldalin] UnitSyncFix: 新客户端 {connection.ConnectionId} 加入，已存在 {count} 个 NetworkUnit 实体（Bolt应自动同步）");
        }

        /// <summary>
        /// Shared prefix for both client event senders. Returning false makes Harmony skip the
        /// original while the suppress flag is set.
        /// </summary>
        private static bool SuppressClientPlaceOrSpawnEventPrefix()
        {
            return !suppressClientPlaceOrSpawnEvent;
        }

        /// <summary>
        /// Only ever turns a false result into true. It does so in BattlePhase, or in
        /// PlacementStage once the enter-placement sequencer is not running. In any other state, or
        /// if an exception is thrown, the original false stands.
        /// </summary>
        private static void IsReadyToSpawnLocalCopyPostfix(ref bool __result)
        {
            if (__result || !BoltNetwork.IsRunning)
                return;

            try
            {
                GameStateManager gameStateManager = ServiceLocator.GetService<GameStateManager>();
                if (gameStateManager == null)
                    return;

                if (gameStateManager.GameState != Landfall.TABS.GameState.GameState.BattlePhase &&
                    gameStateManager.GameState != Landfall.TABS.GameState.GameState.PlacementStage)
                    return;

                BaseGameMode gameMode = ServiceLocator.GetService<GameModeService>()?.CurrentGameMode;
                if (gameStateManager.GameState == Landfall.TABS.GameState.GameState.PlacementStage)
                {
                    if (gameMode?.EnterPlacementStateSequencer != null && gameMode.EnterPlacementStateSequencer.IsRunning)
                        return;
                }

                __result = true;
            }
            catch { }
        }

        /// <summary>
        /// Runs on the server before the original handles a newly spawned unit, so the rest of that
        /// method sees the database's blueprint instance.
        /// </summary>
        private static void OnSpawnedUnitOnServerPrefix(Unit unit)
        {
            RemapUnitBlueprintToDatabase(unit);
        }

        /// <summary>
        /// If the current blueprint has no Entity, the ids read are 0/0 and the name is null. The
        /// search below then finds nothing by scan or by name. The blueprint is replaced only when
        /// a different, non-null one is found.
        /// </summary>
        internal static void RemapUnitBlueprintToDatabase(Unit unit)
        {
            if (unit?.unitBlueprint == null)
                return;

            TryGetBlueprintGuid(unit.unitBlueprint, out int modId, out int unitId, out string name);

            UnitBlueprint blueprint = ResolveUnitBlueprint(modId, unitId, name);
            if (blueprint != null && blueprint != unit.unitBlueprint)
                unit.unitBlueprint = blueprint;
        }

        /// <summary>
        /// Lookup order: the exact pair, the pair with the two ids swapped, then the unit id under
        /// Landfall content, then under local content, then a scan by unit id, then the Landfall
        /// name. For modId 5 and unitId 12, it tries (5,12), (12,5), (Landfall,12), (Local,12), a
        /// scan for 12, then the name. It returns null when there is no database or when every step
        /// fails.
        /// </summary>
        internal static UnitBlueprint ResolveUnitBlueprint(int modId, int unitId, string name = null)
        {
            DM.ContentDatabase db = DM.ContentDatabase.Instance();
            if (db == null)
                return null;

            UnitBlueprint blueprint = GetBlueprint(db, modId, unitId) ?? GetBlueprint(db, unitId, modId);
            if (blueprint == null && modId != DatabaseID._LANDFALL_CONTENT)
                blueprint = GetBlueprint(db, DatabaseID._LANDFALL_CONTENT, unitId);
            if (blueprint == null && modId != DatabaseID._LOCAL_CONTENT)
                blueprint = GetBlueprint(db, DatabaseID._LOCAL_CONTENT, unitId);
            blueprint ??= FindBlueprintByUnitId(db, unitId);

            if (blueprint == null && !string.IsNullOrEmpty(name))
            {
                try
                {
                    blueprint = db.GetLandfallUnitBlueprint(name);
                }
                catch { }
            }

            return blueprint;
        }

        /// <summary>
        /// A database exception becomes null, so the lookup chain in ResolveUnitBlueprint moves on
        /// to its next fallback instead of stopping.
        /// </summary>
        private static UnitBlueprint GetBlueprint(DM.ContentDatabase db, int modId, int unitId)
        {
            try
            {
                return db.GetUnitBlueprint(new DatabaseID(modId, unitId));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Unit id 0 is treated as no id. A Landfall-content match is returned at once. Otherwise
        /// the first match of any other mod, in enumeration order, is kept as the result.
        /// </summary>
        private static UnitBlueprint FindBlueprintByUnitId(DM.ContentDatabase db, int unitId)
        {
            if (unitId == 0)
                return null;

            UnitBlueprint fallback = null;
            foreach (UnitBlueprint candidate in db.GetAllUnitBlueprints())
            {
                if (candidate == null || !TryGetBlueprintGuid(candidate, out int mod, out int id, out string _))
                    continue;
                if (id != unitId)
                    continue;
                if (mod == DatabaseID._LANDFALL_CONTENT)
                    return candidate;
                fallback ??= candidate;
            }

            return fallback;
        }

        /// <summary>
        /// When the blueprint or its Entity is null, the outputs stay 0, 0 and null and the method
        /// returns false. Callers that ignore the return value then work with those defaults.
        /// </summary>
        private static bool TryGetBlueprintGuid(UnitBlueprint blueprint, out int modId, out int unitId, out string name)
        {
            modId = 0;
            unitId = 0;
            name = null;
            if (blueprint?.Entity == null)
                return false;

            name = blueprint.Entity.Name;
            DatabaseID guid = blueprint.Entity.GUID;
            modId = guid.m_modID;
            unitId = guid.m_ID;
            return true;
        }

        /// <summary>
        /// Both flags are set before any early return. Harmony still runs the postfix when this
        /// prefix returns false, and the postfix resets them either way.
        /// </summary>
        private static bool SpawnLocalCopyOfRemoteUnitPrefix(NetworkUnit __instance)
        {
            suppressClientPlaceOrSpawnEvent = true;
            spawnLocalCopyWithRiders = ShouldSpawnLocalCopyWithRiders(__instance);

            // The owner side, or a token that is missing, runs the original unchanged.
            if (__instance == null || __instance.entity == null || __instance.entity.IsOwner)
                return true;

            UnitSpawnToken token = __instance.m_spawnToken;
            if (token == null)
                return true;

            UnitBlueprint blueprint = ResolveUnitBlueprint(token.UnitModId, token.UnitId);
            if (blueprint != null)
            {
                // The token is rewritten to the resolved blueprint's own GUID, so the original
                // spawns from ids that exist in this client's database.
                if (TryGetBlueprintGuid(blueprint, out int modId, out int unitId, out string _))
                {
                    token.UnitModId = modId;
                    token.UnitId = unitId;
                }
                ulong networkId = __instance.entity.NetworkId.PackedValue;
                MissingBlueprintSince.Remove(networkId);
                LoggedMissingBlueprint.Remove(networkId);
                return true;
            }

            ulong id = __instance.entity.NetworkId.PackedValue;
            float now = Time.unscaledTime;
            // The first miss sets the start time, and later misses keep it. The timeout therefore
            // counts from the first failure, not from the latest one.
            if (!MissingBlueprintSince.ContainsKey(id))
                MissingBlueprintSince[id] = now;

            if (LoggedMissingBlueprint.Add(id))
            {
                Debug.LogWarning($"[Caldalin] 客机暂未找到单位蓝图 UnitId={token.UnitId} ModId={token.UnitModId} NetworkId={id}，将重试");
            }

            // Past 8 s the original runs even though no blueprint was found. For example, a first
            // miss at t=100 is skipped at 105 and runs at 108.5. The entry is not removed on this
            // path, so later calls for the same id also run straight away.
            if (now - MissingBlueprintSince[id] > 8f)
                return true;

            // Clears the flag early, because the original is skipped and no event sender will run
            // under it.
            suppressClientPlaceOrSpawnEvent = false;
            return false;
        }

        private static void SpawnLocalCopyOfRemoteUnitPostfix(NetworkUnit __instance)
        {
            try
            {
                if (spawnLocalCopyWithRiders)
                    RegisterSpawnedRiders(__instance);
            }
            finally
            {
                suppressClientPlaceOrSpawnEvent = false;
                spawnLocalCopyWithRiders = false;
            }
        }

        /// <summary>
        /// True only for a token that is not mounted and that names a unit instance to link to.
        /// </summary>
        private static bool ShouldSpawnLocalCopyWithRiders(NetworkUnit networkUnit)
        {
            UnitSpawnToken token = networkUnit?.m_spawnToken;
            if (token == null || token.IsMounted)
                return false;

            return token.LinkToUnitInstanceId != 0;
        }

        /// <summary>
        /// After the mount's local copy exists, reports each of its riders that still has
        /// InstanceId 0 to the game mode as spawned on the rider's own team. Riders that already
        /// have an id are skipped, as is a mount that is itself a rider.
        /// </summary>
        private static void RegisterSpawnedRiders(NetworkUnit networkUnit)
        {
            Unit mount = networkUnit != null ? networkUnit.Unit : null;
            if (mount == null || mount.IsRider)
                return;

            RiderHolder riderHolder = mount.GetComponent<RiderHolder>();
            if (riderHolder == null || riderHolder.riders == null)
                return;

            BaseGameMode gameMode = ServiceLocator.GetService<GameModeService>()?.CurrentGameMode;
            if (gameMode == null)
                return;

            for (int i = 0; i < riderHolder.riders.Count; i++)
            {
                GameObject riderObject = riderHolder.riders[i];
                if (riderObject == null)
                    continue;

                Unit rider = riderObject.GetComponent<Unit>();
                if (rider == null || rider.InstanceId != 0)
                    continue;

                gameMode.OnUnitSpawned(rider, rider.Team);
            }
        }

        /// <summary>
        /// Overrides Place's spawnRiders argument only while a rider-carrying local copy is being
        /// spawned. Otherwise the caller's value is kept.
        /// </summary>
        private static void PlaceSpawnRidersPrefix(ref bool spawnRiders)
        {
            if (spawnLocalCopyWithRiders)
                spawnRiders = true;
        }

        /// <summary>
        /// Handles a client-side rider token that waits for a linked mount and has no link id yet.
        /// If the mount is not present locally, the original runs. Once the mount is present, the
        /// rider at the matching sit id is linked and the unit moves to SpawningLocalUnit. Any
        /// exception falls back to the original.
        /// </summary>
        private static bool UpdateWaitingForMountPrefix(NetworkUnit __instance)
        {
            try
            {
                if (__instance == null || __instance.entity == null || __instance.entity.IsOwner)
                    return true;

                UnitSpawnToken token = __instance.m_spawnToken;
                if (token == null || !token.IsMounted || token.LinkToUnitInstanceId != 0 || !token.IsRiderWithLinkedMount)
                    return true;

                INetworkUnitsManager units = __instance.m_networkUnits ?? ServiceLocator.GetService<INetworkUnitsManager>();
                if (units == null)
                    return true;

                Unit mount = units.GetUnitBySmallNetworkId(token.MountUnitSmallNetworkId);
                if (mount == null)
                    return true;

                Unit rider = FindRiderOnMount(mount, token.MountSitId);
                if (rider != null && rider.InstanceId != 0)
                {
                    __instance.m_linkToUnitInstanceId = rider.InstanceId;
                    __instance.SetState(NetworkUnit.State.SpawningLocalUnit);
                    return false;
                }

                // The mount exists but no rider with an InstanceId sits at that seat yet. The
                // original is still skipped, so this call leaves the unit waiting.
                return false;
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning($"[Caldalin] UnitSyncFix.UpdateWaitingForMountPrefix: {ex.Message}");
                return true;
            }
        }

        /// <summary>
        /// Searches the mount's spawnedObjects first, skipping the mount itself, and then the
        /// RiderHolder's riders. The first unit whose Mount component has the given SitId is
        /// returned, or null if there is none.
        /// </summary>
        private static Unit FindRiderOnMount(Unit mount, int sitId)
        {
            if (mount == null)
                return null;

            if (mount.spawnedObjects != null)
            {
                for (int i = 0; i < mount.spawnedObjects.Length; i++)
                {
                    GameObject spawned = mount.spawnedObjects[i];
                    Unit rider = spawned != null ? spawned.GetComponent<Unit>() : null;
                    if (rider == null || rider == mount)
                        continue;
                    Mount mountComponent = rider.GetComponent<Mount>();
                    if (mountComponent != null && mountComponent.SitId == sitId)
                        return rider;
                }
            }

            RiderHolder riderHolder = mount.GetComponent<RiderHolder>();
            if (riderHolder == null || riderHolder.riders == null)
                return null;

            for (int i = 0; i < riderHolder.riders.Count; i++)
            {
                GameObject riderObject = riderHolder.riders[i];
                Unit rider = riderObject != null ? riderObject.GetComponent<Unit>() : null;
                if (rider == null)
                    continue;
                Mount mountComponent = rider.GetComponent<Mount>();
                if (mountComponent != null && mountComponent.SitId == sitId)
                    return rider;
            }

            return null;
        }

        /// <summary>
        /// For a non-owner with a nonzero link id, the original runs only when IsLinkableLocalUnit
        /// accepts the unit found by that instance id. Otherwise the unit is set to UnitDestroyed,
        /// and both __runOriginal and the false return value skip the original. Errors are logged,
        /// and the original runs.
        /// </summary>
        private static bool LinkToLocalUnitPrefix(NetworkUnit __instance, ref bool __runOriginal)
        {
            try
            {
                if (__instance == null || __instance.entity == null || __instance.entity.IsOwner)
                    return true;

                int instanceId = __instance.m_linkToUnitInstanceId;
                if (instanceId == 0)
                    return true;

                INetworkUnitsManager networkUnits = ServiceLocator.GetService<INetworkUnitsManager>();
                if (networkUnits == null)
                    return true;

                Unit target = networkUnits.GetUnitByInstanceId(instanceId);
                if (UnitIdentityFixes.IsLinkableLocalUnit(target))
                    return true;

                __runOriginal = false;
                __instance.SetState(NetworkUnit.State.UnitDestroyed);
                return false;
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[Caldalin] UnitSyncFix: LinkToLocalUnitPrefix 错误: {ex.Message}");
                return true;
            }
        }
    }
}
