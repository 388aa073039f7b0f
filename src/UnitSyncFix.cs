/*
 * Uses Harmony to change how the game's Photon Bolt unit networking creates and links units at
 * runtime. On the server, owned unit entities get their private always-proxy flag set. After a
 * client connects, every attached unit entity is pushed to that connection through the entity
 * channel's CreateOnRemote and ForceSync methods, with a few timed attempts. On a receiving
 * client, the local-copy spawn path is steered: the spawn token's blueprint is re-resolved by ID,
 * fallback content IDs or name, readiness is forced on during combat and selection, and client
 * place/spawn sends are skipped while the copy spawns. Riders are spawned with their mount and
 * registered with the game mode. Two static flags are shared between the
 * SpawnLocalCopyOfRemoteUnit prefix and postfix and the Place and send prefixes, so those calls
 * must happen inside one local-copy spawn.
 */
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using Landfall.TABS.UnitPlacement;
using Photon.Bolt;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using TFBGames;
using UnityEngine;

namespace Caldalin
{
    internal static class UnitSyncFix
    {
        /// <summary>
        /// Reflection handles into private NetworkUnit members, resolved once when the type
        /// initialises; each may be null if the member is absent, and the code checks for null
        /// before using them.
        /// </summary>
        private static readonly FieldInfo LinkToUnitInstanceIdField = AccessTools.Field(typeof(NetworkUnit), "m_linkToUnitInstanceId");
        private static readonly FieldInfo SpawnTokenField = AccessTools.Field(typeof(NetworkUnit), "m_spawnToken");
        private static readonly FieldInfo NetworkUnitsField = AccessTools.Field(typeof(NetworkUnit), "m_networkUnits");
        private static readonly MethodInfo NetworkUnitSetStateMethod = AccessTools.Method(typeof(NetworkUnit), "SetState");
        /// <summary>
        /// Boxed values of the private nested NetworkUnit.State enum, passed to SetState through
        /// reflection; null when the enum or member cannot be found, which disables the branches
        /// that need them.
        /// </summary>
        private static readonly object WaitingToSpawnLocalCopyState = GetNetworkUnitState("WaitingToSpawnLocalCopy");
        private static readonly object LinkingToLocalUnitState = GetNetworkUnitState("LinkingToLocalUnit");
        /// <summary>
        /// Keyed by packed NetworkId: the unscaled time a blueprint lookup first failed for that
        /// entity, and whether its warning was already logged. Both are cleared once the blueprint
        /// resolves; an entry that passes the 8-second window stays, so later attempts for that
        /// entity go ahead at once.
        /// </summary>
        private static readonly Dictionary<ulong, float> MissingBlueprintSince = new Dictionary<ulong, float>();
        private static readonly HashSet<ulong> LoggedMissingBlueprint = new HashSet<ulong>();
        /// <summary>
        /// Set by the SpawnLocalCopyOfRemoteUnit prefix and cleared in its postfix. While true, the
        /// prefixes on ClientSendPlaceUnitEvent and ClientSendSpawnUnitEvent skip those methods, so
        /// sends triggered during the spawn do not go out.
        /// </summary>
        private static bool suppressClientPlaceOrSpawnEvent;
        /// <summary>
        /// True during a local-copy spawn whose token is not mounted but carries a link instance
        /// ID; it makes BrushBehaviourBase.Place spawn riders and makes the postfix register them.
        /// </summary>
        private static bool spawnLocalCopyWithRiders;

        public static void ApplyPatches()
        {
            // Each target below is patched only if AccessTools finds it, so a missing method
            // leaves that behaviour unpatched. Handler methods are referenced by name string, so
            // renaming one of them must be mirrored here.
            Harmony harmony = new Harmony("Caldalin.UnitSyncFix");

            MethodInfo linkToLocalUnit = AccessTools.Method(typeof(NetworkUnit), "LinkToLocalUnit");
            if (linkToLocalUnit != null)
            {
                // Prefix only: it may replace the link attempt with a switch to
                // WaitingToSpawnLocalCopy and skip the original.
                harmony.Patch(linkToLocalUnit, new HarmonyMethod(typeof(UnitSyncFix), "LinkToLocalUnitPrefix"));
                Debug.Log("[Caldalin] 已Patch NetworkUnit.LinkToLocalUnit (链接失败处理)");
            }

            MethodInfo connected = AccessTools.Method(typeof(GlobalEventListener), "Connected");
            if (connected != null)
            {
                // Postfix on the server's connect callback, which starts the delayed push of
                // existing units to the new client.
                harmony.Patch(connected, null, new HarmonyMethod(typeof(UnitSyncFix), "UnitSyncFixConnectedPostfix"));
                Debug.Log("[Caldalin] 已Patch GlobalEventListener.Connected (单位同步修复)");
            }

            MethodInfo attached = AccessTools.Method(typeof(NetworkUnit), "Attached");
            if (attached != null)
            {
                harmony.Patch(attached, null, new HarmonyMethod(typeof(UnitSyncFix), "NetworkUnitAttachedPostfix"));
                Debug.Log("[Caldalin] 已Patch NetworkUnit.Attached (客机接收诊断)");
            }

            MethodInfo clientSendPlace = AccessTools.Method(typeof(NetworkUnitsManager), "ClientSendPlaceUnitEvent");
            // Both send methods share one prefix that returns the inverse of
            // suppressClientPlaceOrSpawnEvent.
            if (clientSendPlace != null)
                harmony.Patch(clientSendPlace, new HarmonyMethod(typeof(UnitSyncFix), "SuppressClientPlaceOrSpawnEventPrefix"));

            MethodInfo clientSendSpawn = AccessTools.Method(typeof(NetworkUnitsManager), "ClientSendSpawnUnitEvent");
            if (clientSendSpawn != null)
                harmony.Patch(clientSendSpawn, new HarmonyMethod(typeof(UnitSyncFix), "SuppressClientPlaceOrSpawnEventPrefix"));

            MethodInfo spawnLocalCopy = AccessTools.Method(typeof(NetworkUnit), "SpawnLocalCopyOfRemoteUnit");
            // Prefix and postfix bracket the original: the prefix sets the two static flags and
            // may delay the spawn, and the postfix resets them.
            if (spawnLocalCopy != null)
                harmony.Patch(spawnLocalCopy,
                    new HarmonyMethod(typeof(UnitSyncFix), "SpawnLocalCopyOfRemoteUnitPrefix"),
                    new HarmonyMethod(typeof(UnitSyncFix), "SpawnLocalCopyOfRemoteUnitPostfix"));

            // The overload taking a single Unit is chosen explicitly so it matches the prefix's
            // parameter.
            MethodInfo onSpawnedOnServer = AccessTools.Method(typeof(NetworkUnitsManager), "OnSpawnedUnitOnServer", new Type[] { typeof(Unit) });
            if (onSpawnedOnServer != null)
                harmony.Patch(onSpawnedOnServer, new HarmonyMethod(typeof(UnitSyncFix), "OnSpawnedUnitOnServerPrefix"));

            // Place is patched for its spawnRiders argument, which the prefix can switch on during
            // a local-copy spawn.
            MethodInfo place = AccessTools.Method(typeof(BrushBehaviourBase), "Place");
            if (place != null)
                harmony.Patch(place, new HarmonyMethod(typeof(UnitSyncFix), "PlaceSpawnRidersPrefix"));

            MethodInfo updateWaitingForMount = AccessTools.Method(typeof(NetworkUnit), "UpdateWaitingForMount");
            if (updateWaitingForMount != null)
                harmony.Patch(updateWaitingForMount, new HarmonyMethod(typeof(UnitSyncFix), "UpdateWaitingForMountPrefix"));

            // The postfix can only turn a false readiness result into true, never the reverse.
            MethodInfo isReadyToSpawn = AccessTools.Method(typeof(NetworkUnit), "IsReadyToSpawnLocalCopyOfRemoteUnit");
            if (isReadyToSpawn != null)
                harmony.Patch(isReadyToSpawn, null, new HarmonyMethod(typeof(UnitSyncFix), "IsReadyToSpawnLocalCopyPostfix"));

            Debug.Log("[Caldalin] UnitSyncFix 补丁应用完成");
        }

        /// <summary>
        /// Finds the private nested enum NetworkUnit.State and parses the member by exact name.
        /// Returns null if the enum is missing or the name is not a member, because Enum.Parse
        /// throws in that case.
        /// </summary>
        private static object GetNetworkUnitState(string name)
        {
            Type stateType = typeof(NetworkUnit).GetNestedType("State", BindingFlags.NonPublic);
            if (stateType == null)
                return null;
            try
            {
                return Enum.Parse(stateType, name);
            }
            catch
            {
                return null;
            }
        }


        /// <summary>
        /// Sets the private _alwaysProxy field of the Bolt entity to true. Does nothing for a null
        /// entity or when the field was not found; a failed write is logged as a warning and not
        /// rethrown.
        /// </summary>
        internal static void EnableAlwaysProxy(BoltEntity boltEntity)
        {
            if (boltEntity == null || AlwaysProxyInfo == null)
                return;
            try
            {
                AlwaysProxyInfo.SetValue(boltEntity, true);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Caldalin] UnitSyncFix.EnableAlwaysProxy 失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Looked up once; the _entity value read through BoltEntityInternalField is the argument
        /// later passed to the channel's CreateOnRemote and ForceSync.
        /// </summary>
        private static readonly FieldInfo AlwaysProxyInfo = typeof(BoltEntity).GetField("_alwaysProxy", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo BoltEntityInternalField = typeof(BoltEntity).GetField("_entity", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Server only: pushes one entity to every current connection. It enables always-proxy
        /// first and aligns the Bolt scene if SceneSyncManager reports it out of alignment. It
        /// stops before sending if the entity is not attached or its internal entity cannot be
        /// read.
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

            object entity = BoltEntityInternalField?.GetValue(boltEntity);
            if (entity == null)
                return;

            int sent = 0;
            // Per connection, the entity channel is read from a private field and its
            // one-parameter CreateOnRemote and ForceSync are found by scanning public methods; a
            // connection lacking either is skipped without counting.
            foreach (BoltConnection connection in BoltNetwork.Connections)
            {
                if (connection == null)
                    continue;
                try
                {
                    object channel = GetEntityChannel(connection);
                    if (channel == null)
                        continue;

                    Type channelType = channel.GetType();
                    MethodInfo createMethod = null;
                    MethodInfo forceMethod = null;
                    // If several public one-parameter overloads share a name, the last one
                    // GetMethods returns is used.
                    foreach (MethodInfo m in channelType.GetMethods())
                    {
                        if (m.Name != "CreateOnRemote" && m.Name != "ForceSync")
                            continue;
                        if (m.GetParameters().Length != 1)
                            continue;
                        if (m.Name == "CreateOnRemote")
                            createMethod = m;
                        else
                            forceMethod = m;
                    }

                    if (createMethod == null || forceMethod == null)
                        continue;

                    // CreateOnRemote then ForceSync, in that order; sent counts only connections
                    // where both calls returned. An exception from either is logged for that
                    // connection and the loop continues.
                    createMethod.Invoke(channel, new object[] { entity });
                    forceMethod.Invoke(channel, new object[] { entity });
                    sent++;
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[Caldalin] UnitSyncFix.ForceSyncNetworkUnitToAll 连接 " + connection.ConnectionId + " 失败: " + ex.Message);
                }
            }

            Debug.Log("[Caldalin] UnitSyncFix: 已对 " + sent + " 个连接 ForceSync NetworkId=" + boltEntity.NetworkId.PackedValue);
        }

        /// <summary>
        /// Runs after Bolt attaches a NetworkUnit. On the owning side it enables always-proxy for
        /// the entity; on a receiving side it only logs the arrival, and any logging exception is
        /// swallowed.
        /// </summary>
        private static void NetworkUnitAttachedPostfix(NetworkUnit __instance)
        {
            if (__instance == null || __instance.entity == null)
                return;
            if (__instance.entity.IsOwner)
            {
                EnableAlwaysProxy(__instance.entity);
                return;
            }

            try
            {
                Debug.Log("[Caldalin] NetworkUnit.Attached: 客机收到单位实体 NetworkId=" + __instance.entity.NetworkId.PackedValue + " IsOwner=false");
            }
            catch { }
        }

        /// <summary>
        /// Server-side connect hook; the work runs as a coroutine through MainThreadDispatch so it
        /// can wait before syncing.
        /// </summary>
        private static void UnitSyncFixConnectedPostfix(BoltConnection connection)
        {
            if (connection == null || !BoltNetwork.IsServer || !BoltNetwork.IsRunning)
                return;
            MainThreadDispatch.StartCoroutine(SyncExistingUnitsToNewClient(connection));
        }

        /// <summary>
        /// Waits 3 seconds, rechecks that the server is still running, and aligns the Bolt scene
        /// when a game scene other than the main menu is loaded. Then it makes up to three sync
        /// attempts at about 3 s, 5 s and 7 s after connect, because each retry first waits 2 s.
        /// The loop stops at the first attempt that syncs at least one unit.
        /// </summary>
        private static IEnumerator SyncExistingUnitsToNewClient(BoltConnection connection)
        {
            yield return new WaitForSeconds(3.0f);
            if (connection == null || !BoltNetwork.IsServer || !BoltNetwork.IsRunning)
                yield break;

            if (TABSSceneManager.IsInGameScene() && !TABSSceneManager.IsInMainMenuScene())
            {
                SceneSyncManager.AlignBoltSceneToGameScene("ClientConnected");
            }

            for (int retry = 0; retry < 3; retry++)
            {
                if (retry > 0)
                {
                    Debug.Log("[Caldalin] UnitSyncFix: 第 " + retry + " 次重试同步单位到客户端 " + connection.ConnectionId);
                    yield return new WaitForSeconds(2.0f);
                }

                int synced = ForceSyncAllUnitsToConnection(connection);
                // Ends on success or on the third attempt (retry 2). For example, synced counts 0,
                // 0, 4 break at retry 2 without the warning, while 0, 0, 0 log it.
                if (synced > 0 || retry >= 2)
                {
                    if (synced == 0 && retry >= 2)
                    {
                        Debug.LogWarning("[Caldalin] UnitSyncFix: 客户端 " + connection.ConnectionId + " 加入后，经过 " + (retry + 1) + " 次尝试仍无法同步单位，可能单位尚未创建或场景未加载完成");
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Returns how many unit entities were pushed to this one connection. It returns 0 when not
        /// the server, when the channel or its methods cannot be found, or on an outer exception.
        /// Only entities whose state is IUnitState, that carry a NetworkUnit and are attached are
        /// pushed, each after always-proxy is enabled.
        /// </summary>
        internal static int ForceSyncAllUnitsToConnection(BoltConnection connection)
        {
            if (connection == null || !BoltNetwork.IsServer || !BoltNetwork.IsRunning)
                return 0;

            try
            {
                if (TABSSceneManager.IsInGameScene() && !TABSSceneManager.IsInMainMenuScene())
                    SceneSyncManager.AlignBoltSceneToGameScene("ForceSyncAll");

                // With no channel or methods, the number of existing unit entities is logged and
                // zero is reported.
                object connEntityChannel = GetEntityChannel(connection);
                if (connEntityChannel == null)
                {
                    LogExistingUnitCount(connection);
                    return 0;
                }
                Type channelType = connEntityChannel.GetType();
                MethodInfo createMethod = null;
                MethodInfo forceMethod = null;
                foreach (MethodInfo m in channelType.GetMethods())
                {
                    if (m.Name != "CreateOnRemote" && m.Name != "ForceSync")
                        continue;
                    if (m.GetParameters().Length != 1)
                        continue;
                    if (m.Name == "CreateOnRemote")
                        createMethod = m;
                    else if (m.Name == "ForceSync")
                        forceMethod = m;
                }

                if (createMethod == null || forceMethod == null)
                {
                    LogExistingUnitCount(connection);
                    return 0;
                }

                FieldInfo entityField = typeof(BoltEntity).GetField("_entity", BindingFlags.NonPublic | BindingFlags.Instance);
                if (entityField == null)
                    return 0;

                int synced = 0;
                foreach (BoltEntity e in BoltNetwork.Entities)
                {
                    if (e == null || !e.StateIs<IUnitState>())
                        continue;
                    NetworkUnit nu = e.GetComponent<NetworkUnit>();
                    if (nu == null)
                        continue;
                    if (!e.IsAttached)
                        continue;

                    EnableAlwaysProxy(e);

                    object entity = entityField.GetValue(e);
                    if (entity == null)
                        continue;
                    try
                    {
                        createMethod.Invoke(connEntityChannel, new object[] { entity });
                        forceMethod.Invoke(connEntityChannel, new object[] { entity });
                        // A failure on one entity is logged and skipped; the remaining entities
                        // are still pushed and counted.
                        synced++;
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning("[Caldalin] UnitSyncFix: ForceSync 单实体失败 NetworkId=" + e.NetworkId + ": " + ex.Message);
                    }
                }

                if (synced > 0)
                    Debug.Log("[Caldalin] UnitSyncFix: 已对客机 " + connection.ConnectionId + " 刷新 " + synced + " 个 NetworkUnit 状态链接");
                return synced;
            }
            catch (Exception ex)
            {
                Debug.LogError("[Caldalin] UnitSyncFix: 同步单位时出错: " + ex.Message);
                LogExistingUnitCount(connection);
                return 0;
            }
        }

        /// <summary>
        /// Reads the connection's private _entityChannel field; null if the field does not exist.
        /// </summary>
        private static object GetEntityChannel(BoltConnection connection)
        {
            FieldInfo channelField = typeof(BoltConnection).GetField("_entityChannel", BindingFlags.NonPublic | BindingFlags.Instance);
            return channelField?.GetValue(connection);
        }

        /// <summary>
        /// Counts unit entities whose NetworkUnit already has a Unit and logs that count for the
        /// connection; it changes no state.
        /// </summary>
        private static void LogExistingUnitCount(BoltConnection connection)
        {
            int count = 0;
            foreach (BoltEntity e in BoltNetwork.Entities)
            {
                if (e != null && e.StateIs<IUnitState>())
                {
                    NetworkUnit nu = e.GetComponent<NetworkUnit>();
                    if (nu != null && nu.Unit != null)
                        count++;
                }
            }
            Debug.Log("[Caldalin] UnitSyncFix: 新客户端 " + connection.ConnectionId + " 加入，已存在 " + count + " 个 NetworkUnit 实体（Bolt应自动同步）");
        }

        /// <summary>
        /// Returning false makes Harmony skip the send method, so sends are skipped exactly while
        /// the flag is set.
        /// </summary>
        private static bool SuppressClientPlaceOrSpawnEventPrefix()
        {
            return !suppressClientPlaceOrSpawnEvent;
        }

        /// <summary>
        /// Runs after the game decides whether a remote unit's local copy may spawn. A false result
        /// becomes true while Bolt is running and the game state is Combat, or Selection while the
        /// game mode's placement sequencer is not running. Any exception leaves the original
        /// result.
        /// </summary>
        private static void IsReadyToSpawnLocalCopyPostfix(ref bool __result)
        {
            if (__result || !BoltNetwork.IsRunning)
                return;

            try
            {
                GameStateManager gsm = ServiceLocator.GetService<GameStateManager>();
                if (gsm == null)
                    return;

                if (gsm.GameState != GameState.Combat && gsm.GameState != GameState.Selection)
                    return;

                BaseGameMode mode = ServiceLocator.GetService<GameModeService>()?.CurrentGameMode;
                if (gsm.GameState == GameState.Selection && mode?.EnterPlacementStateSequencer != null && mode.EnterPlacementStateSequencer.IsRunning)
                    return;

                __result = true;
            }
            catch { }
        }

        private static bool GamePhaseEventPrefix(NetworkPhaseCourier __instance, GamePhaseEvent phaseEvent)
        {
            if (phaseEvent == null || !BoltNetwork.IsRunning)
                return true;

            if (BoltNetwork.IsClient)
                return phaseEvent.RaisedBy == null;

            if (!BoltNetwork.IsServer || __instance == null)
                return true;

            NetworkGamePhase eventPhase = (NetworkGamePhase)phaseEvent.Phase;
            NetworkGamePhase serverPhase = __instance.Phase;
            bool serverInBattlePhase = serverPhase == NetworkGamePhase.Battle ||
                                       serverPhase == NetworkGamePhase.BattleEnded ||
                                       serverPhase == NetworkGamePhase.Selection;
            bool eventIsNormalBattleTransition = eventPhase == NetworkGamePhase.Battle ||
                                                 eventPhase == NetworkGamePhase.BattleEnded ||
                                                 eventPhase == NetworkGamePhase.Selection ||
                                                 eventPhase == NetworkGamePhase.BattleStarting;
            if (!serverInBattlePhase || eventIsNormalBattleTransition)
                return true;

            try
            {
                if (phaseEvent.RaisedBy != null)
                {
                    GamePhaseEvent corrected = GamePhaseEvent.Create(phaseEvent.RaisedBy, ReliabilityModes.ReliableOrdered);
                    if (corrected != null)
                    {
                        corrected.Phase = (int)serverPhase;
                        corrected.Send();
                    }
                }
            }
            catch { }
            return false;
        }

        private static bool PhaseCourierDisconnectedPrefix(BoltConnection connection)
        {
            if (!BoltNetwork.IsServer || connection == null || BoltNetwork.Connections == null)
                return true;

            int remaining = 0;
            foreach (BoltConnection c in BoltNetwork.Connections)
            {
                if (c != null && c != connection)
                    remaining++;
            }
            return remaining <= 0;
        }

        /// <summary>
        /// Before the server handles a newly spawned unit, its blueprint is swapped for the one
        /// resolved from the same IDs or name.
        /// </summary>
        private static void OnSpawnedUnitOnServerPrefix(Unit unit)
        {
            RemapUnitBlueprintToDatabase(unit);
        }

        /// <summary>
        /// Reads the private unitBlueprint field and writes back only when a different blueprint
        /// object is resolved. The success flag of TryGetBlueprintGuid is not checked. If the GUID
        /// cannot be read, resolution runs with IDs 0 and whatever name was read, and
        /// FindBlueprintByUnitId returns null for ID 0.
        /// </summary>
        internal static void RemapUnitBlueprintToDatabase(Unit unit)
        {
            if (unit == null)
                return;
            try
            {
                FieldInfo bpField = AccessTools.Field(typeof(Unit), "unitBlueprint");
                object current = bpField != null ? bpField.GetValue(unit) : null;
                if (current == null)
                    return;
                int modId;
                int unitId;
                string name;
                TryGetBlueprintGuid(current, out modId, out unitId, out name);
                object resolved = ResolveUnitBlueprint(modId, unitId, name);
                if (resolved != null && !ReferenceEquals(resolved, current))
                    bpField.SetValue(unit, resolved);
            }
            catch { }
        }

        /// <summary>
        /// Returns the first non-null result, in this order: (modId, unitId); the same pair
        /// swapped; unitId under _LANDFALL_CONTENT and then under _LOCAL_CONTENT, each skipped when
        /// modId already equals it; a scan of all blueprints by unitId; and
        /// GetLandfallUnitBlueprint by name when one is given. For modId 5, unitId 42: (5,42),
        /// (42,5), (LANDFALL,42), (LOCAL,42), then the scan for 42. Null if
        /// DM.ContentDatabase.Instance() gives null, GetUnitBlueprint(DatabaseID) is absent, or
        /// anything throws.
        /// </summary>
        internal static object ResolveUnitBlueprint(int modId, int unitId, string name = null)
        {
            try
            {
                object db = DM.ContentDatabase.Instance();
                if (db == null)
                    return null;
                Type dbType = db.GetType();
                MethodInfo getBp = dbType.GetMethod("GetUnitBlueprint", new Type[] { typeof(DatabaseID) });
                if (getBp == null)
                    return null;

                object result = InvokeGetBlueprint(getBp, db, modId, unitId);
                if (result != null)
                    return result;

                result = InvokeGetBlueprint(getBp, db, unitId, modId);
                if (result != null)
                    return result;

                if (modId != DatabaseID._LANDFALL_CONTENT)
                {
                    result = InvokeGetBlueprint(getBp, db, DatabaseID._LANDFALL_CONTENT, unitId);
                    if (result != null)
                        return result;
                }
                if (modId != DatabaseID._LOCAL_CONTENT)
                {
                    result = InvokeGetBlueprint(getBp, db, DatabaseID._LOCAL_CONTENT, unitId);
                    if (result != null)
                        return result;
                }

                result = FindBlueprintByUnitId(db, unitId);
                if (result != null)
                    return result;

                if (!string.IsNullOrEmpty(name))
                {
                    MethodInfo nameMethod = dbType.GetMethod("GetLandfallUnitBlueprint", new Type[] { typeof(string) });
                    result = nameMethod?.Invoke(db, new object[] { name });
                    if (result != null)
                        return result;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Wraps one GetUnitBlueprint call. An exception from building the DatabaseID or from the
        /// invoke becomes null, so the caller moves on to its next candidate.
        /// </summary>
        private static object InvokeGetBlueprint(MethodInfo getBp, object db, int modId, int unitId)
        {
            try
            {
                return getBp.Invoke(db, new object[] { new DatabaseID(modId, unitId) });
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Scans GetAllUnitBlueprints for entries whose GUID ID equals unitId. It returns the first
        /// one under _LANDFALL_CONTENT at once; otherwise it returns the first match from any mod.
        /// Unit ID 0 is never searched, and an exception mid-scan still returns any fallback found
        /// up to that point.
        /// </summary>
        private static object FindBlueprintByUnitId(object db, int unitId)
        {
            if (db == null || unitId == 0)
                return null;
            object fallback = null;
            try
            {
                MethodInfo getAll = db.GetType().GetMethod("GetAllUnitBlueprints");
                IEnumerable allBps = getAll?.Invoke(db, null) as IEnumerable;
                if (allBps == null)
                    return null;

                foreach (object bp in allBps)
                {
                    if (bp == null)
                        continue;
                    int mod;
                    int id;
                    string name;
                    if (!TryGetBlueprintGuid(bp, out mod, out id, out name))
                        continue;
                    if (id != unitId)
                        continue;
                    if (mod == DatabaseID._LANDFALL_CONTENT)
                        return bp;
                    if (fallback == null)
                        fallback = bp;
                }
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// Reads blueprint.Entity.Name and the m_modID and m_ID fields of blueprint.Entity.GUID by
        /// reflection. The outputs start at 0, 0 and null. They can be partly filled when it
        /// returns false, for example a name with no readable GUID.
        /// </summary>
        private static bool TryGetBlueprintGuid(object blueprint, out int modId, out int unitId, out string name)
        {
            modId = 0;
            unitId = 0;
            name = null;
            if (blueprint == null)
                return false;
            try
            {
                PropertyInfo entityProp = blueprint.GetType().GetProperty("Entity");
                object entity = entityProp?.GetValue(blueprint);
                if (entity == null)
                    return false;
                PropertyInfo nameProp = entity.GetType().GetProperty("Name");
                name = nameProp?.GetValue(entity) as string;
                PropertyInfo guidProp = entity.GetType().GetProperty("GUID");
                object guid = guidProp?.GetValue(entity);
                if (guid == null)
                    return false;
                Type guidType = guid.GetType();
                modId = (int)guidType.GetField("m_modID").GetValue(guid);
                unitId = (int)guidType.GetField("m_ID").GetValue(guid);
                return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// On a receiving client, re-resolves the spawn token's blueprint before the local copy is
        /// created. When found, the token's IDs are rewritten to the resolved GUID and the entity's
        /// missing-blueprint tracking is dropped. When not found, the spawn is skipped until 8
        /// unscaled seconds after the first miss, then allowed anyway. Example: first miss at 10.0
        /// s, skipped at 15.0 s (5 elapsed), allowed at 18.5 s (8.5 elapsed).
        /// </summary>
        private static bool SpawnLocalCopyOfRemoteUnitPrefix(NetworkUnit __instance)
        {
            // Both flags are set before any early return, so every path that runs the original
            // does so with sends suppressed and the rider choice made.
            suppressClientPlaceOrSpawnEvent = true;
            spawnLocalCopyWithRiders = ShouldSpawnLocalCopyWithRiders(__instance);
            if (__instance == null || __instance.entity == null || __instance.entity.IsOwner)
                return true;

            UnitSpawnToken token = SpawnTokenField?.GetValue(__instance) as UnitSpawnToken;
            if (token == null)
                return true;

            object resolved = ResolveUnitBlueprint(token.UnitModId, token.UnitId);
            if (resolved != null)
            {
                int mod;
                int id;
                string name;
                if (TryGetBlueprintGuid(resolved, out mod, out id, out name))
                {
                    token.UnitModId = mod;
                    token.UnitId = id;
                }
                ulong netId = __instance.entity.NetworkId.PackedValue;
                MissingBlueprintSince.Remove(netId);
                LoggedMissingBlueprint.Remove(netId);
                return true;
            }

            ulong missingId = __instance.entity.NetworkId.PackedValue;
            float now = Time.unscaledTime;
            if (!MissingBlueprintSince.ContainsKey(missingId))
                MissingBlueprintSince[missingId] = now;
            if (LoggedMissingBlueprint.Add(missingId))
            {
                Debug.LogWarning("[Caldalin] 客机暂未找到单位蓝图 UnitId=" + token.UnitId + " ModId=" + token.UnitModId + " NetworkId=" + missingId + "，将重试");
            }

            if (now - MissingBlueprintSince[missingId] > 8.0f)
                return true;

            // Cleared here because the original will not run on this call.
            suppressClientPlaceOrSpawnEvent = false;
            return false;
        }

        /// <summary>
        /// Registers riders of the just-spawned copy if the prefix chose the rider path. The
        /// finally block resets both flags so an exception cannot leave sends suppressed.
        /// </summary>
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
        /// The rider path applies only to a token that is not itself mounted and carries a non-zero
        /// LinkToUnitInstanceId; a missing token gives false.
        /// </summary>
        private static bool ShouldSpawnLocalCopyWithRiders(NetworkUnit networkUnit)
        {
            UnitSpawnToken token = SpawnTokenField?.GetValue(networkUnit) as UnitSpawnToken;
            if (token == null || token.IsMounted)
                return false;
            return token.LinkToUnitInstanceId != 0;
        }

        /// <summary>
        /// For a copy that is not itself a rider, walks its RiderHolder. Each rider Unit with
        /// InstanceId 0 goes to the current game mode's OnUnitSpawned with that rider's team;
        /// riders with a non-zero InstanceId are left as they are.
        /// </summary>
        private static void RegisterSpawnedRiders(NetworkUnit networkUnit)
        {
            Unit mount = networkUnit != null ? networkUnit.Unit : null;
            if (mount == null || mount.IsRider)
                return;

            RiderHolder holder = mount.GetComponent<RiderHolder>();
            if (holder == null || holder.riders == null)
                return;

            BaseGameMode mode = ServiceLocator.GetService<GameModeService>()?.CurrentGameMode;
            if (mode == null)
                return;

            for (int i = 0; i < holder.riders.Count; i++)
            {
                if (holder.riders[i] == null)
                    continue;
                Unit rider = holder.riders[i].GetComponent<Unit>();
                if (rider != null && rider.InstanceId == 0)
                    mode.OnUnitSpawned(rider, rider.Team);
            }
        }

        /// <summary>
        /// Harmony binds this by parameter name, so Place must keep a parameter named spawnRiders.
        /// It is forced true only on the rider path and otherwise keeps the caller's value.
        /// </summary>
        private static void PlaceSpawnRidersPrefix(ref bool spawnRiders)
        {
            if (spawnLocalCopyWithRiders)
                spawnRiders = true;
        }

        /// <summary>
        /// On a receiving client, handles a mounted rider token that has no link yet and whose
        /// mount is linked. Once the mount is found by its small network ID, the original is always
        /// skipped. If a rider at the token's MountSitId exists locally with a non-zero InstanceId,
        /// that ID becomes the link and the state becomes LinkingToLocalUnit; otherwise nothing
        /// happens on this call. A missing mount or an exception runs the original.
        /// </summary>
        private static bool UpdateWaitingForMountPrefix(NetworkUnit __instance)
        {
            try
            {
                if (__instance == null || __instance.entity == null || __instance.entity.IsOwner)
                    return true;

                UnitSpawnToken token = SpawnTokenField?.GetValue(__instance) as UnitSpawnToken;
                if (token == null || !token.IsMounted || token.LinkToUnitInstanceId != 0 || !token.IsRiderWithLinkedMount)
                    return true;

                // The unit's own manager reference is preferred, with the service locator as
                // fallback.
                INetworkUnitsManager networkUnits = NetworkUnitsField?.GetValue(__instance) as INetworkUnitsManager;
                if (networkUnits == null)
                    networkUnits = ServiceLocator.GetService<INetworkUnitsManager>();
                if (networkUnits == null)
                    return true;

                Unit mount = networkUnits.GetUnitBySmallNetworkId(token.MountUnitSmallNetworkId);
                if (mount == null)
                    return true;

                Unit rider = FindRiderOnMount(mount, token.MountSitId);
                if (rider != null && rider.InstanceId != 0)
                {
                    if (LinkToUnitInstanceIdField != null)
                        LinkToUnitInstanceIdField.SetValue(__instance, rider.InstanceId);
                    if (NetworkUnitSetStateMethod != null && LinkingToLocalUnitState != null)
                        NetworkUnitSetStateMethod.Invoke(__instance, new object[] { LinkingToLocalUnitState });
                    return false;
                }
                return false;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Caldalin] UnitSyncFix.UpdateWaitingForMountPrefix: " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Finds the Unit whose Mount component has the given SitId. It searches the mount's
        /// spawnedObjects first, skipping the mount itself, and then its RiderHolder. It returns
        /// the first match, or null.
        /// </summary>
        private static Unit FindRiderOnMount(Unit mount, int sitId)
        {
            if (mount == null)
                return null;

            if (mount.spawnedObjects != null)
            {
                for (int i = 0; i < mount.spawnedObjects.Length; i++)
                {
                    GameObject child = mount.spawnedObjects[i];
                    Unit unit = child != null ? child.GetComponent<Unit>() : null;
                    if (unit == null || unit == mount)
                        continue;
                    Mount mountComponent = unit.GetComponent<Mount>();
                    if (mountComponent != null && mountComponent.SitId == sitId)
                        return unit;
                }
            }

            RiderHolder holder = mount.GetComponent<RiderHolder>();
            if (holder == null || holder.riders == null)
                return null;
            for (int i = 0; i < holder.riders.Count; i++)
            {
                if (holder.riders[i] == null)
                    continue;
                Unit unit = holder.riders[i].GetComponent<Unit>();
                if (unit == null)
                    continue;
                Mount mountComponent = unit.GetComponent<Mount>();
                if (mountComponent != null && mountComponent.SitId == sitId)
                    return unit;
            }
            return null;
        }

        /// <summary>
        /// On a receiving client with a non-zero link instance ID, lets the original link only when
        /// UnitIdentityFixes.IsLinkableLocalUnit accepts the unit found for that ID. Otherwise the
        /// NetworkUnit is set to WaitingToSpawnLocalCopy and the original is skipped. Missing
        /// reflection handles, a missing service or any exception run the original instead.
        /// </summary>
        private static bool LinkToLocalUnitPrefix(NetworkUnit __instance, bool __runOriginal)
        {
            try
            {
                if (__instance == null || __instance.entity == null || __instance.entity.IsOwner)
                    return true;

                int instanceId = 0;
                if (LinkToUnitInstanceIdField != null)
                    instanceId = (int)LinkToUnitInstanceIdField.GetValue(__instance);
                if (instanceId == 0)
                    return true;

                INetworkUnitsManager networkUnits = ServiceLocator.GetService<INetworkUnitsManager>();
                if (networkUnits == null)
                    return true;

                if (UnitIdentityFixes.IsLinkableLocalUnit(networkUnits.GetUnitByInstanceId(instanceId)))
                    return true;

                if (WaitingToSpawnLocalCopyState == null || NetworkUnitSetStateMethod == null)
                    return true;

                // The false return skips the original.
                __runOriginal = false;
                NetworkUnitSetStateMethod.Invoke(__instance, new object[] { WaitingToSpawnLocalCopyState });
                return false;
            }
            catch (Exception ex)
            {
                Debug.LogError("[Caldalin] UnitSyncFix: LinkToLocalUnitPrefix 错误: " + ex.Message);
                return true;
            }
        }
    }
}
