/*
 * Replaces how a multiplayer host handles client unit placement, and keeps client-side placement
 * state consistent, through Harmony patches installed by ApplyPatches. On the host, the
 * PlaceUnitEvent and SpawnUnitEvent prefixes run the placement or spawn themselves through
 * reflection, using the team mapped from the sending connection, and skip the original handler.
 * While that nested call runs, the sender's connection id sits in static fields, so the
 * server-spawn postfix can record the unit's owner and a later caller can take the layout owner
 * once. Short-lived XZ occupancy boxes refuse a second placement on the same spot. On classic-mode
 * clients, units the host never confirms are timed out from the brush's Update. Rider and mount
 * instance ids are kept in two dictionaries, so a removal is raised to the root unit and its
 * riders are cleared with it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using HarmonyLib;
using Photon.Bolt;
using TFBGames;
using Landfall.TABS;
using Landfall.TABS.UnitPlacement;
using Landfall.TABS.GameState;
using Landfall.TABS.GameMode;
using DM;

namespace Caldalin
{
    /// <summary>
    /// 多人单位放置同步系统
    /// 解决主机生成单位到蓝队，客户端生成单位到红队的问题
    /// </summary>
    internal static class UnitPlacementSync
    {
        /// <summary>
        /// 战斗初始化时记录主机 spawn 的单位，用于屏蔽重复的客机 SpawnUnitEvent（会往蓝队各放一套）。
        /// 该重复 SpawnUnitEvent 在 IsUnitAllowedSpawn 为 true（战斗中）时不会触发已有的 OnPlaceUnitEvent 过滤。
        /// </summary>
        private struct RecentBattleSpawn
        {
            /// <summary>
            /// World position of the host-spawned unit when it was recorded; matched against the
            /// client event's position by squared distance.
            /// </summary>
            public Vector3 Pos;
            /// <summary>
            /// Blueprint id from the GUID's m_ID field; it must equal SpawnUnitEvent.UnitId for a
            /// match.
            /// </summary>
            public int UnitId;
            /// <summary>
            /// Mod id from the GUID's m_modID field; it must equal SpawnUnitEvent.UnitModId for a
            /// match.
            /// </summary>
            public int ModId;
            /// <summary>
            /// Time.time (scaled game time) at recording, so the duplicate window is measured in
            /// game seconds.
            /// </summary>
            public float Time;
        }
        /// <summary>
        /// Records are pruned lazily: RecordHostBattleSpawn drops stale entries before adding, and
        /// IsDuplicateClientBattleSpawn drops them while scanning. No timer touches this list.
        /// </summary>
        private static readonly List<RecentBattleSpawn> recentBattleSpawns = new List<RecentBattleSpawn>(8);
        /// <summary>
        /// Example: a host spawn recorded at t=10.0 still matches a client event at t=12.5, but by
        /// t=13.1 it is older than 3 s and is removed instead of matched.
        /// </summary>
        private const float DuplicateBattleSpawnWindow = 3f;
        /// <summary>
        /// 6 squared, compared with sqrMagnitude so no square root is taken. An offset of (3,0,4)
        /// gives 25 and counts as a duplicate; (5,0,4) gives 41 and does not.
        /// </summary>
        private const float DuplicateBattleSpawnDistSqr = 36f; // 6m 内接受
        /// <summary>
        /// Set to the sender's connection id before the host places or spawns for a client event.
        /// OnSpawnedUnitOnServerPostfix reads it while that call runs, and it is set back to 0 once
        /// PlaceUnitInternal or Spawn returns.
        /// </summary>
        private static uint lastPlacementConnectionId = 0;
        /// <summary>True while the host spawns for a client's SpawnUnitEvent; such spawns are not recorded as host battle spawns.</summary>
        private static bool suppressBattleSpawnRecord;
        /// <summary>
        /// One-slot handoff flag: true from SetPendingLayoutOwner until
        /// TryConsumePendingLayoutOwner reads the value.
        /// </summary>
        private static bool hasPendingLayoutOwner = false;
        /// <summary>
        /// Only meaningful while hasPendingLayoutOwner is true. A second Set before a consume
        /// overwrites the first id.
        /// </summary>
        private static uint pendingLayoutOwner = 0u;

        // 经典客机放置：服务端常因校验拒绝，客机本地幻影 NetworkId=0，需超时清除
        private static readonly FieldInfo UnitBlueprintField =
            AccessTools.Field(typeof(Landfall.TABS.Unit), "unitBlueprint");
        /// <summary>
        /// Classic client placements that still had NetworkId 0 when spawned locally.
        /// TickClassicClientPlaceTimeout drains it, and NetworkUnitInitializePostfix and
        /// RemoveUnitInternalPostfix also remove entries.
        /// </summary>
        private static readonly List<PendingClassicClientPlace> pendingClassicClientPlaces = new List<PendingClassicClientPlace>(16);
        /// <summary>
        /// Holds an instance id only while ForceClearUnsyncedClassicClientUnit runs.
        /// OnRemovedUnitPrefix checks it and skips the original OnRemovedUnit for that unit.
        /// </summary>
        private static readonly HashSet<int> classicForceClearInstanceIds = new HashSet<int>();
        /// <summary>
        /// Seconds of unscaled time a classic client placement may keep NetworkId 0 before it is
        /// removed locally.
        /// </summary>
        private const float ClassicClientPlaceTimeout = 5f;
        private struct PendingClassicClientPlace
        {
            /// <summary>
            /// Copied when the entry is made, so the entry can be matched and reported by id even
            /// after Unit is gone.
            /// </summary>
            public int InstanceId;
            /// <summary>
            /// Held so the timeout tick can look at NetworkId again and remove this exact object. A
            /// destroyed Unity object compares equal to null here.
            /// </summary>
            public Landfall.TABS.Unit Unit;
            /// <summary>
            /// Time.unscaledTime at registration, so pausing or slowing the game does not stretch
            /// the timeout.
            /// </summary>
            public float Time;
        }

        // 骑兵联动：RiderHolder 上骑兵与马是两套 InstanceId，需成对跟踪
        private static readonly Dictionary<int, int> riderInstanceToMount = new Dictionary<int, int>();
        /// <summary>
        /// Reverse of riderInstanceToMount: a mount's instance id maps to all rider instance ids
        /// registered on it, with no repeats.
        /// </summary>
        private static readonly Dictionary<int, List<int>> mountInstanceToRiders = new Dictionary<int, List<int>>();
        /// <summary>
        /// Private spawn token of a NetworkUnit, read in RegisterCavalryFromNetworkUnit to find a
        /// rider's mount by small network id. If the field is missing this stays null and that
        /// lookup is skipped.
        /// </summary>
        private static readonly FieldInfo NetworkUnitSpawnTokenField =
            AccessTools.Field(typeof(TFBGames.NetworkUnit), "m_spawnToken");

        // 客机放置占用（瞬时窗口内的“幽灵单位”）
        private struct PlaceOccupancy
        {
            /// <summary>
            /// Centre of the reserved box; only x and z take part in overlap tests.
            /// </summary>
            public Vector3 Position;
            /// <summary>
            /// Full extents of the box; ReservePlaceOccupancy replaces a degenerate size with
            /// 1×1×1.
            /// </summary>
            public Vector3 Size;
            /// <summary>
            /// Time.unscaledTime after which ExpirePlaceOccupancy drops the entry.
            /// </summary>
            public float ExpireTime;
        }
        /// <summary>
        /// Reserved spots for placements that have been sent or accepted but have no unit in place
        /// yet, on either host or client.
        /// </summary>
        private static readonly List<PlaceOccupancy> placeOccupancies = new List<PlaceOccupancy>(32);
        /// <summary>
        /// Lifetime of a reservation. Example: reserved at unscaled 20.0, it blocks until 21.5,
        /// unless a spawned unit overlapping it releases it sooner.
        /// </summary>
        private const float PlaceOccupancySeconds = 1.5f;
        /// <summary>
        /// Scratch list shared by the RemoveUnitInternal prefix and postfix. The prefix clears and
        /// fills it, and the postfix destroys what it holds and clears it.
        /// </summary>
        private static readonly List<Landfall.TABS.Unit> pendingCavalryRiderCleanup = new List<Landfall.TABS.Unit>(8);

        /// <summary>
        /// Both event prefixes call this before any fallback, so the owner is set even when the
        /// original handler ends up running.
        /// </summary>
        internal static void SetPendingLayoutOwner(uint connectionId)
        {
            hasPendingLayoutOwner = true;
            pendingLayoutOwner = connectionId;
        }

        /// <summary>
        /// Gives out each stored owner once: the first call after a Set returns true with the id
        /// and clears the flag, and later calls return false with 0.
        /// </summary>
        internal static bool TryConsumePendingLayoutOwner(out uint connectionId)
        {
            if (!hasPendingLayoutOwner)
            {
                connectionId = 0u;
                return false;
            }

            connectionId = pendingLayoutOwner;
            hasPendingLayoutOwner = false;
            return true;
        }

        /// <summary>
        /// Gets the unit's id pair by walking unitBlueprint.Entity.GUID through reflection and
        /// reading m_ID and m_modID. Any missing link returns without recording. It records only
        /// during BattleState, and not while the host is spawning for a client's SpawnUnitEvent.
        /// </summary>
        private static void RecordHostBattleSpawn(Landfall.TABS.Unit unit)
        {
            if (unit == null || UnitBlueprintField == null || suppressBattleSpawnRecord) return;
            try
            {
                GameStateManager gsm = ServiceLocator.GetService<GameStateManager>();
                if (gsm == null || gsm.GameState != GameState.BattleState) return;
            }
            catch { return; }

            object bp = UnitBlueprintField.GetValue(unit);
            if (bp == null) return;
            object entity = bp.GetType().GetProperty("Entity", BindingFlags.Public | BindingFlags.Instance)?.GetValue(bp);
            if (entity == null) return;
            object guidBox = entity.GetType().GetProperty("GUID", BindingFlags.Public | BindingFlags.Instance)?.GetValue(entity);
            if (guidBox == null) return;
            System.Type guidType = guidBox.GetType();
            FieldInfo fId = guidType.GetField("m_ID", BindingFlags.Public | BindingFlags.Instance);
            FieldInfo fMod = guidType.GetField("m_modID", BindingFlags.Public | BindingFlags.Instance);
            if (fId == null || fMod == null) return;

            // Stale entries are pruned before the add, so the list holds only spawns inside the
            // current window.
            float now = Time.time;
            for (int i = recentBattleSpawns.Count - 1; i >= 0; i--)
            {
                if (now - recentBattleSpawns[i].Time > DuplicateBattleSpawnWindow)
                    recentBattleSpawns.RemoveAt(i);
            }
            // Position is taken from the unit's transform after spawning, and the boxed GUID
            // fields are unboxed as int.
            recentBattleSpawns.Add(new RecentBattleSpawn
            {
                Pos = unit.transform.position,
                UnitId = (int)fId.GetValue(guidBox),
                ModId = (int)fMod.GetValue(guidBox),
                Time = now
            });
        }

        /// <summary>
        /// Walks the list from newest to oldest, removing expired records on the way. It returns
        /// true when a record with the same UnitId and ModId lies within 6 m of pos, and false for
        /// an empty list.
        /// </summary>
        private static bool IsDuplicateClientBattleSpawn(int unitId, int modId, Vector3 pos)
        {
            float now = Time.time;
            for (int i = recentBattleSpawns.Count - 1; i >= 0; i--)
            {
                RecentBattleSpawn r = recentBattleSpawns[i];
                if (now - r.Time > DuplicateBattleSpawnWindow)
                {
                    recentBattleSpawns.RemoveAt(i);
                    continue;
                }
                if (r.UnitId != unitId || r.ModId != modId) continue;
                if ((r.Pos - pos).sqrMagnitude <= DuplicateBattleSpawnDistSqr)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Sends a reliable ordered FailedToSpawnUnitEvent to every client, carrying the client's
        /// UnitInstanceId, so clients learn the spawn with that id did not take place. It only logs
        /// on the host side.
        /// </summary>
        private static void RejectClientBattleSpawn(SpawnUnitEvent spawnEvent)
        {
            if (spawnEvent == null) return;
            FailedToSpawnUnitEvent failEvent =
                FailedToSpawnUnitEvent.Create(GlobalTargets.AllClients,
                ReliabilityModes.ReliableOrdered);
            failEvent.UnitInstanceId = spawnEvent.UnitInstanceId;
            failEvent.Send();
            Debug.Log(string.Format(
                "[Caldalin] UnitPlacementSync: 战斗中忽略重复 SpawnUnitEvent（默认蓝图/蓝队）instance={0}",
                spawnEvent.UnitInstanceId));
        }

        /// <summary>
        /// 关卡重开恢复布局期间（进入放置阶段的序列正在运行）
        /// </summary>
        private static bool IsPlacementLayoutRestoreRunning()
        {
            // Any exception while reaching the game mode is treated as "not running", so the place
            // prefix then goes on with normal handling.
            try
            {
                BaseGameMode gameMode = ServiceLocator.GetService<GameModeService>()?.CurrentGameMode;
                return gameMode?.EnterPlacementStateSequencer != null && gameMode.EnterPlacementStateSequencer.IsRunning;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 应用所有 Harmony 补丁
        /// </summary>
        public static void ApplyPatches()
        {
            // Every patch is applied only when AccessTools resolves its target. A target that is
            // not found is skipped, and some skips are not logged.
            Harmony harmony = new Harmony("Caldalin.UnitPlacementSync");
            
            // 补丁1: 服务端处理客户端放置事件时，根据客户端队伍决定
            MethodInfo placeUnitEventMethod = AccessTools.Method(
                typeof(NetworkUnitsManager), "OnEvent", new Type[] { typeof(PlaceUnitEvent) });
            // Prefix on the host's PlaceUnitEvent handler; see OnPlaceUnitEventPrefix for when it
            // replaces the original.
            if (placeUnitEventMethod != null)
            {
                HarmonyMethod placeUnitEventPrefix = new HarmonyMethod(
                    typeof(UnitPlacementSync), "OnPlaceUnitEventPrefix");
                harmony.Patch(placeUnitEventMethod, prefix: placeUnitEventPrefix);
                Debug.Log("[Caldalin] 已Patch NetworkUnitsManager.OnEvent(PlaceUnitEvent) (多队伍支持)");
            }
            
            // 补丁2: 服务端处理客户端生成事件时，根据客户端队伍决定
            MethodInfo spawnUnitEventMethod = AccessTools.Method(
                typeof(NetworkUnitsManager), "OnEvent", new Type[] { typeof(SpawnUnitEvent) });
            // Prefix on the SpawnUnitEvent handler, which also filters duplicate client spawns
            // during battle.
            if (spawnUnitEventMethod != null)
            {
                HarmonyMethod spawnUnitEventPrefix = new HarmonyMethod(
                    typeof(UnitPlacementSync), "OnSpawnUnitEventPrefix");
                harmony.Patch(spawnUnitEventMethod, prefix: spawnUnitEventPrefix);
                Debug.Log("[Caldalin] 已Patch NetworkUnitsManager.OnEvent(SpawnUnitEvent) (多队伍支持)");
            }
            
            // 补丁3: 服务端生成单位后，记录队伍与归属信息（不修改队伍）
            MethodInfo onSpawnedUnitOnServerMethod = AccessTools.Method(
                typeof(NetworkUnitsManager), "OnSpawnedUnitOnServer", new Type[] { typeof(Landfall.TABS.Unit) });
            // Postfix that records the battle spawn, the owner connection and the always-proxy
            // setting for each unit spawned on the server.
            if (onSpawnedUnitOnServerMethod != null)
            {
                HarmonyMethod onSpawnedUnitOnServerPostfix = new HarmonyMethod(
                    typeof(UnitPlacementSync), "OnSpawnedUnitOnServerPostfix");
                harmony.Patch(onSpawnedUnitOnServerMethod, postfix: onSpawnedUnitOnServerPostfix);
                Debug.Log("[Caldalin] 已Patch NetworkUnitsManager.OnSpawnedUnitOnServer (诊断日志)");
            }

            // 补丁3b: 经典客机放置 — 客机生成单位后释放占用，并登记待确认的本地单位
            MethodInfo onSpawnedUnitOnClientMethod = AccessTools.Method(
                typeof(NetworkUnitsManager), "OnSpawnedUnitOnClient", new Type[] { typeof(Landfall.TABS.Unit) });
            // Postfix that frees reservations and queues unconfirmed classic placements on
            // clients.
            if (onSpawnedUnitOnClientMethod != null)
            {
                harmony.Patch(onSpawnedUnitOnClientMethod,
                    postfix: new HarmonyMethod(typeof(UnitPlacementSync), "OnSpawnedUnitOnClientPostfix"));
                Debug.Log("[Caldalin] 已Patch NetworkUnitsManager.OnSpawnedUnitOnClient (经典客机放置确认)");
            }

            // 补丁4: 战役客机放置时检查占用，防止同一位置重复放置
            MethodInfo canPlaceMethod = AccessTools.Method(
                typeof(Landfall.TABS.UnitPlacement.BrushBehaviourOnlineMultiplayer), "CanPlace");
            // Postfix that can only turn a true CanPlace result into false.
            if (canPlaceMethod != null)
            {
                HarmonyMethod canPlacePostfix = new HarmonyMethod(
                    typeof(UnitPlacementSync), "CanPlacePostfix");
                harmony.Patch(canPlaceMethod, postfix: canPlacePostfix);
            }
            
            // 补丁4b: NetworkUnit 初始化后登记骑兵配对
            MethodInfo networkUnitInitializeMethod = AccessTools.Method(
                typeof(NetworkUnit), "Initialize", new Type[] { typeof(Landfall.TABS.Unit), typeof(bool) });
            // Runs after NetworkUnit.Initialize(Unit, bool), which is the first point where a
            // client can pair riders and mounts.
            if (networkUnitInitializeMethod != null)
            {
                HarmonyMethod networkUnitInitializePostfix = new HarmonyMethod(
                    typeof(UnitPlacementSync), "NetworkUnitInitializePostfix");
                harmony.Patch(networkUnitInitializeMethod, postfix: networkUnitInitializePostfix);
            }

            // 补丁5: 客机删除请求兜底（UI/UnitPlacementBrush.Remove 非封装 OnRemovedUnit）
            MethodInfo clientRemoveMethod = AccessTools.Method(
                typeof(NetworkUnitsManager), "ClientSendRemoveUnitEvent", new Type[] { typeof(Landfall.TABS.Unit) });
            // Prefix on the client's remove send, replaced in campaign mode and redirected to the
            // root unit otherwise.
            if (clientRemoveMethod != null)
            {
                harmony.Patch(clientRemoveMethod,
                    prefix: new HarmonyMethod(typeof(UnitPlacementSync), "ClientSendRemoveUnitEventPrefix"));
            }

            // 补丁6: 客机放置占用 + 超时清除幻影（经典客机放置不阻塞客户端生产）
            MethodInfo brushUpdateMethod = AccessTools.Method(
                typeof(UnitPlacementBrush), "Update");
            // The Update postfix runs every brush frame and is the only driver of reservation
            // expiry and classic-placement timeouts.
            if (brushUpdateMethod != null)
            {
                harmony.Patch(brushUpdateMethod,
                    postfix: new HarmonyMethod(typeof(UnitPlacementSync), "UnitPlacementBrushUpdatePostfix"));
            }
            // On entering battle, every pending placement, force-clear id and reservation is
            // dropped, so nothing times out into the battle.
            MethodInfo enterBattleMethod = AccessTools.Method(
                typeof(UnitPlacementBrush), "OnEnterBattleState");
            if (enterBattleMethod != null)
            {
                harmony.Patch(enterBattleMethod,
                    postfix: new HarmonyMethod(typeof(UnitPlacementSync), "ClearPendingClassicClientPlaces"));
            }

            // 补丁：OnRemovedUnit — 跳过超时强制清除的单位；战役客机放置阶段改为向主机请求删除
            MethodInfo onRemovedUnitMethod = AccessTools.Method(
                typeof(NetworkUnitsManager), "OnRemovedUnit", new Type[] { typeof(Landfall.TABS.Unit) });
            // Prefix on local unit removal that skips units being force-cleared and turns campaign
            // client removals into requests to the host.
            if (onRemovedUnitMethod != null)
            {
                harmony.Patch(onRemovedUnitMethod,
                    prefix: new HarmonyMethod(typeof(UnitPlacementSync), "OnRemovedUnitPrefix"));
            }

            // 补丁：UnitPlacementBrush.RemoveUnitInternal — 删除时提升为根单位，
            // 在原方法执行前收集骑兵，执行后一并清除骑兵并注销配对
            MethodInfo rmInternalMethod = AccessTools.Method(
                typeof(UnitPlacementBrush), "RemoveUnitInternal", new Type[] { typeof(Landfall.TABS.Unit), typeof(Team) });
            // Prefix and postfix must both be applied: the prefix fills
            // pendingCavalryRiderCleanup, and only the postfix empties it.
            if (rmInternalMethod != null)
            {
                harmony.Patch(rmInternalMethod,
                    prefix: new HarmonyMethod(typeof(UnitPlacementSync), "RemoveUnitInternalPrefix"),
                    postfix: new HarmonyMethod(typeof(UnitPlacementSync), "RemoveUnitInternalPostfix"));
            }

            Debug.Log("[Caldalin] UnitPlacementSync 补丁应用完成");
        }

        /// <summary>
        /// PlaceUnitEvent 处理前缀
        /// 根据客户端连接实际使用的队伍决定恢复 ConnectionId
        /// </summary>
        private static bool OnPlaceUnitEventPrefix(
            NetworkUnitsManager __instance, PlaceUnitEvent placeEvent, bool __runOriginal)
        {
            // 只在服务端处理
            if (!BoltNetwork.IsServer)
            {
                // Returning true lets the original handler run unchanged on clients.
                return true;
            }
            
            // 关卡重开恢复期间（进入放置阶段的序列运行中）会由主机
            // PlaceUnitInternal(false, false, ...) 重新放置所有单位并把客户端同步在位。
            // 此时客户端发来的 PlaceUnitEvent 不应再被转发执行，
            // 否则会按 ConnectionId 再次占位，残留两份。
            if (IsPlacementLayoutRestoreRunning())
            {
                // Returning false skips the original handler, so the client's event is dropped
                // with no reply.
                __runOriginal = false;
                return false;
            }
            
            // The state name is read by reflection and compared as a string. If the check throws,
            // handling goes on as if the state were PlacementState.
            try
            {
                // 检查游戏状态 - 只在 PlacementState 阶段允许放置
                Landfall.TABS.GameState.GameStateManager gameStateManager = Landfall.TABS.ServiceLocator.GetService<Landfall.TABS.GameState.GameStateManager>();
                if (gameStateManager != null)
                {
                    string gs = typeof(Landfall.TABS.GameState.GameStateManager)
                        .GetProperty("GameState")?.GetValue(gameStateManager)?.ToString();
                    if (gs != "PlacementState")
                    {
                        Debug.LogWarning("[Caldalin] UnitPlacementSync: 当前状态为 " + gs + "，不是 PlacementState，跳过放置事件处理");
                        // Outside PlacementState the original handler runs.
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Caldalin] UnitPlacementSync: 检查游戏状态时出错: " + ex.Message);
            }
            
            // 获取发送事件的连接
            BoltConnection connection = placeEvent.RaisedBy;
            if (connection == null)
            {
                Debug.LogWarning("[Caldalin] UnitPlacementSync: PlaceUnitEvent.RaisedBy 为 null");
                return true;
            }
            
            try
            {
                // 保存原始ConnectionId
                lastPlacementConnectionId = connection.ConnectionId;
                // Both values are set before any of the reflection steps below can fall back, so
                // even a fallback leaves the layout owner pending.
                SetPendingLayoutOwner(connection.ConnectionId);
                
                // 获取 UnitPlacementBrush
                Type gameModeServiceType = null;
                // The chain below walks GameModeService → CurrentGameMode → Brush → BrushBehaviour
                // → UnitPlacementBrush through reflection. If any step yields null, the original
                // handler runs.
                Assembly gameAssembly = AssemblyHelper.GetGameAssembly();
                if (gameAssembly != null)
                {
                    gameModeServiceType = gameAssembly.GetType("Landfall.TABS.GameMode.GameModeService");
                    if (gameModeServiceType == null)
                    {
                        // Fallback used when GetType by full name finds nothing: scan every type
                        // in the assembly for a matching name and namespace.
                        foreach (Type t in gameAssembly.GetTypes())
                        {
                            if (t.Name == "GameModeService" && t.Namespace == "Landfall.TABS.GameMode")
                            {
                                gameModeServiceType = t;
                                break;
                            }
                        }
                    }
                }
                
                if (gameModeServiceType == null)
                {
                    return true;
                }
                
                // GetService is called as a generic method built for the found type, because that
                // type is only known at run time here.
                MethodInfo getServiceMethod = typeof(ServiceLocator).GetMethod("GetService", 
                    BindingFlags.Public | BindingFlags.Static);
                if (getServiceMethod == null)
                {
                    return true;
                }
                
                object gameModeServiceInst = getServiceMethod.MakeGenericMethod(gameModeServiceType).Invoke(null, null);
                if (gameModeServiceInst == null)
                {
                    return true;
                }
                
                PropertyInfo currentGameModeProp = gameModeServiceType.GetProperty("CurrentGameMode");
                if (currentGameModeProp == null)
                {
                    return true;
                }
                
                object currentGameMode = currentGameModeProp.GetValue(gameModeServiceInst);
                if (currentGameMode == null)
                {
                    return true;
                }
                
                PropertyInfo brushProp = currentGameMode.GetType().GetProperty("Brush");
                if (brushProp == null)
                {
                    return true;
                }
                
                object brush = brushProp.GetValue(currentGameMode);
                if (brush == null)
                {
                    return true;
                }
                
                PropertyInfo brushBehaviourProp = brush.GetType().GetProperty("BrushBehaviour");
                if (brushBehaviourProp == null)
                {
                    return true;
                }
                
                object brushBehaviour = brushBehaviourProp.GetValue(brush);
                if (brushBehaviour == null)
                {
                    return true;
                }
                
                PropertyInfo unitPlacementBrushProp = brushBehaviour.GetType().GetProperty("UnitPlacementBrush");
                if (unitPlacementBrushProp == null)
                {
                    return true;
                }
                
                object unitPlacementBrush = unitPlacementBrushProp.GetValue(brushBehaviour);
                if (unitPlacementBrush == null)
                {
                    return true;
                }
                
                // 根据客户端连接映射队伍
                Team team = PlayerTeamMapping.GetPlayerTeam(connection);
                
                // 如果映射队伍是蓝队或红队，根据位置决定队伍
                Team positionTeam = team;
                bool classicClientPlace = GameRoomModeState.UsesClassicClientPlace;
                // In classic client-place mode the mapped team is kept as is. Otherwise a mapped
                // Blue or Red is replaced by the team whose area contains the position.
                if (!classicClientPlace && (team == Team.Blue || team == Team.Red))
                {
                    // 使用UnitPlacementBrush的逻辑根据位置确定队伍
                    MethodInfo getTeamAreaMethod = unitPlacementBrush.GetType()
                        .GetProperty("BrushBehaviour")
                        ?.GetValue(unitPlacementBrush)
                        ?.GetType()
                        .GetMethod("GetTeamAreaAtPosition", new Type[] { typeof(Vector3), typeof(Quaternion).MakeByRefType() });
                    
                    if (getTeamAreaMethod != null)
                    {
                        // The null second slot receives the out Quaternion, which is not read
                        // afterwards.
                        object[] methodArgs = new object[] { placeEvent.Position, null };
                        Team determinedTeam = (Team)getTeamAreaMethod.Invoke(
                            unitPlacementBrush.GetType().GetProperty("BrushBehaviour").GetValue(unitPlacementBrush),
                            methodArgs
                        );
                        
                        // Only a Blue or Red area result overrides the mapping. Any other result,
                        // such as a point outside both areas, keeps the mapped team.
                        if (determinedTeam == Team.Blue || determinedTeam == Team.Red)
                        {
                            positionTeam = determinedTeam;
                            Debug.Log($"[Caldalin] 根据位置 {placeEvent.Position} 将队伍调整为 {positionTeam} (原映射: {team})");
                        }
                    }
                }
                
                // 如果仍然没有有效队伍，使用原方法
                if (positionTeam != Team.Blue && positionTeam != Team.Red && (int)positionTeam < 2)
                {
                    Debug.LogWarning($"[Caldalin] UnitPlacementSync: 无效的队伍 {positionTeam}，使用原方法");
                    return true;
                }
                
                // 获取兵种蓝图
                ContentDatabase contentDatabase = ContentDatabase.Instance();
                if (contentDatabase == null)
                {
                    return true;
                }
                
                MethodInfo getUnitBlueprintMethod = contentDatabase.GetType()
                    .GetMethod("GetUnitBlueprint", new Type[] { typeof(DatabaseID) });
                if (getUnitBlueprintMethod == null)
                {
                    return true;
                }
                
                // DatabaseID takes the mod id first and the unit id second, the reverse of the
                // field order of the event.
                object unitBlueprint = getUnitBlueprintMethod.Invoke(
                    contentDatabase, 
                    new object[] { new DatabaseID(placeEvent.UnitModId, placeEvent.UnitId) }
                );
                
                if (unitBlueprint == null)
                {
                    Debug.LogWarning($"[Caldalin] UnitPlacementSync: 无法获取兵种蓝图 (ModId={placeEvent.UnitModId}, UnitId={placeEvent.UnitId})");
                    return true;
                }
                
                // 调用 PlaceUnitInternal 方法，使用 UnitPlacementBrush 的目标队伍
                MethodInfo placeUnitInternalMethod = AccessTools.Method(
                    typeof(UnitPlacementBrush), "PlaceUnitInternal");
                
                if (placeUnitInternalMethod != null)
                {
                    // In campaign mode a unit not allowed on the bound level is refused: a
                    // ReplyPlaceUnitEvent is sent for the client's instance id and nothing is
                    // placed.
                    if (!CanHostAcceptClientPlace(unitBlueprint, positionTeam, placeEvent.UnitInstanceId))
                    {
                        __runOriginal = false;
                        return false;
                    }

                    // Falls back to 1×1×1 when the blueprint's placement square can't be read or
                    // is too small.
                    Vector3 placementSize = GetPlacementSize(unitBlueprint);
                    // In campaign mode the spot is checked against both reservations and live
                    // non-rider units. An overlap drops the event without any reply.
                    if (GameRoomModeState.IsCampaign && IsPlacementOccupied(placeEvent.Position, placementSize, includeLiveUnits: true))
                    {
                        __runOriginal = false;
                        return false;
                    }

                    if (GameRoomModeState.IsCampaign)
                    {
                        // Reserving before placing means a second campaign event arriving within
                        // 1.5 s for an overlapping spot is dropped by the check above.
                        ReservePlaceOccupancy(placeEvent.Position, placementSize);
                    }

                    // Campaign placements pass 0 as the reply instance id; other modes pass the
                    // client's own id. The array is positional, and the fixed true/null/true
                    // values are passed as they stand.
                    int replyInstanceId = GameRoomModeState.IsCampaign ? 0 : placeEvent.UnitInstanceId;
                    placeUnitInternalMethod.Invoke(
                        unitPlacementBrush,
                        new object[]
                        {
                            unitBlueprint,
                            positionTeam,
                            placeEvent.Position,
                            placeEvent.Rotation,
                            true,
                            null,
                            true,
                            placeEvent.IsCampaignUnit,
                            GameRoomModeState.IsClassic,
                            replyInstanceId
                        }
                    );
                    
                    // Cleared after the nested placement, so host-side spawns later on are
                    // recorded with owner 0.
                    lastPlacementConnectionId = 0;
                    Debug.Log($"[Caldalin] PlaceUnitInternal 调用完成 (UnitInstanceId={placeEvent.UnitInstanceId}, Team={positionTeam}, ConnectionId={connection.ConnectionId})");
                    
                    // 跳过原方法
                    __runOriginal = false;
                    return false;
                }
                else
                {
                    Debug.LogError("[Caldalin] UnitPlacementSync: 无法找到 PlaceUnitInternal 方法");
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any reflection or invocation exception lets the original handler process the
                // event.
                Debug.LogError("[Caldalin] UnitPlacementSync.OnPlaceUnitEventPrefix 错误: " + ex.Message);
                return true;
            }
        }
        
        /// <summary>
        /// SpawnUnitEvent 处理前缀
        /// 根据客户端连接实际使用的队伍，而不是依赖KnownUnitHelper
        /// </summary>
        private static bool OnSpawnUnitEventPrefix(
            NetworkUnitsManager __instance, SpawnUnitEvent spawnEvent, bool __runOriginal)
        {
            // 只在服务端处理
            if (!BoltNetwork.IsServer)
            {
                // Clients always run the original SpawnUnitEvent handler.
                return true;
            }

            // 战斗中客机若走默认生成路径会收到重复 FailedToSpawnUnitEvent / NetworkId 不匹配
            try
            {
                // In BattleState, an event matching a recent host spawn is rejected; other battle
                // events go on to the team-mapped spawn. PlacementState also goes on; every other
                // state runs the original.
                GameStateManager gsm = ServiceLocator.GetService<GameStateManager>();
                if (gsm != null)
                {
                    if (gsm.GameState == GameState.BattleState)
                    {
                        if (IsDuplicateClientBattleSpawn(spawnEvent.UnitId, spawnEvent.UnitModId, spawnEvent.Position))
                        {
                            RejectClientBattleSpawn(spawnEvent);
                            __runOriginal = false;
                            return false;
                        }
                    }
                    else if (gsm.GameState != GameState.PlacementState)
                    {
                        // 其他状态交由原方法处理
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Caldalin] UnitPlacementSync: 检查游戏状态时出错: " + ex.Message);
            }
            
            // 获取发送事件的连接
            BoltConnection connection = spawnEvent.RaisedBy;
            if (connection == null)
            {
                Debug.LogWarning("[Caldalin] UnitPlacementSync: SpawnUnitEvent.RaisedBy 为 null");
                return true;
            }
            
            try
            {
                // 保存原始ConnectionId
                lastPlacementConnectionId = connection.ConnectionId;
                // Set before the fallbacks below, as in the place prefix, so the layout owner is
                // pending even when the original handler runs.
                SetPendingLayoutOwner(connection.ConnectionId);
                
                // 根据客户端连接映射队伍
                Team team = PlayerTeamMapping.GetPlayerTeam(connection);
                
                // 如果没有有效队伍，使用原方法
                if (team != Team.Blue && team != Team.Red && (int)team < 2)
                {
                    Debug.LogWarning($"[Caldalin] UnitPlacementSync: 无效的队伍 {team}，使用原方法");
                    return true;
                }
                
                // 获取兵种蓝图
                ContentDatabase contentDatabase = ContentDatabase.Instance();
                if (contentDatabase == null)
                {
                    Debug.LogError("[Caldalin] UnitPlacementSync: ContentDatabase.Instance() 返回 null");
                    return true;
                }
                
                MethodInfo getUnitBlueprintMethod = contentDatabase.GetType()
                    .GetMethod("GetUnitBlueprint", new Type[] { typeof(DatabaseID) });
                if (getUnitBlueprintMethod == null)
                {
                    Debug.LogError("[Caldalin] UnitPlacementSync: 无法找到 GetUnitBlueprint 方法");
                    return true;
                }
                
                // Same mod-id-then-unit-id order as in the place prefix.
                object unitBlueprint = getUnitBlueprintMethod?.Invoke(
                    contentDatabase,
                    new object[] { new DatabaseID(spawnEvent.UnitModId, spawnEvent.UnitId) }
                );
                
                if (unitBlueprint == null)
                {
                    Debug.LogWarning($"[Caldalin] UnitPlacementSync: 无法获取兵种蓝图 (ModId={spawnEvent.UnitModId}, UnitId={spawnEvent.UnitId})");
                    return true;
                }
                
                // 获取 RuntimeReferenceService（用于创建 Unit 的 RuntimeReference）
                Assembly assembly = AssemblyHelper.GetGameAssembly();
                if (assembly == null)
                {
                    Debug.LogError("[Caldalin] UnitPlacementSync: 无法找到 Assembly-CSharp 程序集");
                    return true;
                }
                
                Type referenceServiceType = assembly.GetType("RuntimeReferenceService");
                if (referenceServiceType == null)
                {
                    Debug.LogError("[Caldalin] UnitPlacementSync: 无法找到 RuntimeReferenceService 类型");
                    return true;
                }
                
                MethodInfo getServiceMethod = typeof(ServiceLocator).GetMethod("GetService", 
                    BindingFlags.Public | BindingFlags.Static);
                if (getServiceMethod == null)
                {
                    Debug.LogError("[Caldalin] UnitPlacementSync: 无法找到 ServiceLocator.GetService 方法");
                    return true;
                }
                
                object referenceService = getServiceMethod?.MakeGenericMethod(referenceServiceType).Invoke(null, null);
                
                // 查找 Spawn 方法 - 需要找到带有8个参数的Spawn方法
                // 方法签名: Spawn(Vector3, Quaternion, Team, out Unit, float, bool, bool, int)
                MethodInfo spawnMethod = null;
                MethodInfo[] spawnMethods = unitBlueprint.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance);
                foreach (MethodInfo method in spawnMethods)
                {
                    if (method.Name == "Spawn" && method.GetParameters().Length == 8)
                    {
                        ParameterInfo[] parameters = method.GetParameters();
                        // 检查参数类型：Vector3, Quaternion, Team, out Unit, float, bool, bool, int
                        if (parameters[2].ParameterType == typeof(Team) && parameters[3].IsOut)
                        {
                            spawnMethod = method;
                            break;
                        }
                    }
                }
                
                if (spawnMethod != null)
                {
                    // 准备参数
                    object[] parameters = new object[]
                    {
                        spawnEvent.Position,
                        spawnEvent.Rotation,
                        team, // 使用客户端映射的队伍！
                        null, // unit 的 out 参数
                        1f,
                        false,
                        false,
                        spawnEvent.UnitInstanceId
                    };

                    // 调用 Spawn 方法
                    suppressBattleSpawnRecord = true;
                    try { spawnMethod.Invoke(unitBlueprint, parameters); }
                    finally { suppressBattleSpawnRecord = false; }
                    // Reset right after the spawn so the owner id does not carry over to units
                    // spawned later.
                    lastPlacementConnectionId = 0;
                    
                    // 从 out 参数获取 unit
                    Landfall.TABS.Unit unit = null;
                    // After Invoke, reflection writes the out argument back into slot 3 of the
                    // array, which is how the spawned unit is recovered.
                    if (parameters[3] != null)
                    {
                        unit = parameters[3] as Landfall.TABS.Unit;
                    }
                    
                    // 如果 unit 不为 null 且 referenceService 不为 null，创建并设置 RuntimeReference
                    if (unit != null && referenceService != null)
                    {
                        // A reference is created and assigned only when the unit has none and the
                        // property has a setter; an existing reference is left untouched.
                        PropertyInfo runtimeReferenceProp = typeof(Landfall.TABS.Unit).GetProperty("RuntimeReference");
                        if (runtimeReferenceProp != null)
                        {
                            object currentReference = runtimeReferenceProp.GetValue(unit);
                            if (currentReference == null)
                            {
                                MethodInfo createReferenceMethod = referenceService.GetType()
                                    .GetMethod("CreateReference", BindingFlags.Public | BindingFlags.Instance);
                                if (createReferenceMethod != null)
                                {
                                    object runtimeReference = createReferenceMethod.MakeGenericMethod(typeof(Landfall.TABS.Unit))
                                        .Invoke(referenceService, new object[] { unit });
                                    
                                    if (runtimeReferenceProp.CanWrite && runtimeReference != null)
                                    {
                                        runtimeReferenceProp.SetValue(unit, runtimeReference);
                                    }
                                }
                            }
                        }
                    }
                    
                    Debug.Log($"[Caldalin] 使用队伍 {team} 生成兵种 (ConnectionId={connection.ConnectionId})");
                    
                    // 跳过原方法
                    __runOriginal = false;
                    // The spawn has been done here, so the original handler is skipped.
                    return false;
                }
                else
                {
                    // 找不到 Spawn 方法，回退到原方法
                    return true;
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[Caldalin] UnitPlacementSync.OnSpawnUnitEventPrefix 错误: " + ex.Message);
                return true;
            }
        }
        
        /// <summary>
        /// 服务端生成单位 Postfix（诊断日志）
        /// 记录生成单位时的队伍信息，用于验证队伍是否正确
        /// </summary>
        private static void OnSpawnedUnitOnServerPostfix(
            NetworkUnitsManager __instance, Landfall.TABS.Unit unit)
        {
            if (unit == null)
            {
                return;
            }

            // Called for every server-side spawn. RecordHostBattleSpawn itself filters by battle
            // state and the suppression flag.
            if (BoltNetwork.IsServer && BoltNetwork.IsRunning)
            {
                RecordHostBattleSpawn(unit);
            }
            
            // 只在服务端执行
            if (!BoltNetwork.IsServer || !BoltNetwork.IsRunning)
            {
                return;
            }
            
            try
            {
                // 以单位自身 NetworkId 查关联的 NetworkUnit
                MethodInfo getNetworkUnitMethod = typeof(NetworkUnitsManager).GetMethod(
                    "GetNetworkUnit",
                    BindingFlags.NonPublic | BindingFlags.Instance,
                    null,
                    new Type[] { typeof(ulong) },
                    null);
                if (getNetworkUnitMethod == null)
                {
                    return;
                }
                
                NetworkUnit networkUnit = getNetworkUnitMethod.Invoke(__instance, new object[] { unit.NetworkId }) as NetworkUnit;
                
                // 记录队伍信息（用于调试）
                if (networkUnit != null && networkUnit.entity != null)
                {
                    Debug.Log($"[Caldalin] OnSpawnedUnitOnServerPostfix: NetworkUnit 实体已创建 (UnitInstanceId={unit.InstanceId}, Team={unit.Team}, NetworkId={networkUnit.entity.NetworkId.PackedValue})");
                    // Counting is done only for the log line; a null connection collection counts
                    // as 0.
                    int connCount = BoltNetwork.Connections != null ? System.Linq.Enumerable.Count(BoltNetwork.Connections) : 0;
                    Debug.Log($"[Caldalin] OnSpawnedUnitOnServerPostfix: 当前连接数={connCount}, UnitInstanceId={unit.InstanceId}, Team={unit.Team}");
                    // The owner is the connection whose place or spawn event is being handled on
                    // this host. It is 0 when no client event is being handled.
                    if (lastPlacementConnectionId != 0)
                    {
                        UnitOwnershipSystem.RecordUnitOwner(unit, lastPlacementConnectionId);
                    }
                    else
                    {
                        UnitOwnershipSystem.RecordUnitOwner(unit, 0u);
                    }
                    // Runs only when a NetworkUnit with a Bolt entity was found for the unit's
                    // NetworkId, after the owner has been recorded.
                    UnitSyncFix.EnableAlwaysProxy(networkUnit.entity);
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Caldalin] UnitPlacementSync.OnSpawnedUnitOnServerPostfix 错误: " + ex.Message);
            }
        }

        /// <summary>
        /// 客机生成单位后释放附近的放置占用；经典客机放置阶段未获 NetworkId 的单位登记为待确认，超时清除。
        /// </summary>
        private static void OnSpawnedUnitOnClientPostfix(Landfall.TABS.Unit unit)
        {
            // Runs for every client-side spawn, in any mode. Any reservation overlapping the new
            // non-rider unit is freed at once instead of waiting 1.5 s.
            if (unit != null && !unit.IsRider && !unit.IsInPool)
            {
                ReleasePlaceOccupancyNear(unit.transform.position, GetPlacementSize(unit));
            }
            // Everything below applies only to clients in classic client-place mode, and only to
            // non-rider units not held in the pool.
            if (!GameRoomModeState.UsesClassicClientPlace || !BoltNetwork.IsClient || unit == null || unit.IsRider || unit.IsInPool)
            {
                return;
            }
            try
            {
                GameStateManager gsm = ServiceLocator.GetService<GameStateManager>();
                if (gsm == null || gsm.GameState != GameState.PlacementState)
                {
                    return;
                }
            }
            catch { return; }

            // A NetworkId of 0 is the unconfirmed case; a unit that already has an id needs no
            // timeout.
            if (unit.NetworkId == 0)
            {
                pendingClassicClientPlaces.Add(new PendingClassicClientPlace
                {
                    InstanceId = unit.InstanceId,
                    Unit = unit,
                    Time = Time.unscaledTime
                });
            }
        }

        /// <summary>
        /// 客机收到 SpawnedUnitEvent 后创建并初始化 NetworkUnit 时，尽快登记骑兵↔马配对。
        /// 否则 SpawnedUnitEvent 后续处理 / RiderHolder 初始化可能调用 DismountRidersAfterServerSpawn → InitiateRemoval
        /// 卸鞍，GetMountUnitFromRider 即为 null。
        /// </summary>
        private static void NetworkUnitInitializePostfix(NetworkUnit __instance, Landfall.TABS.Unit unit)
        {
            // Getting a NetworkUnit means the unit is confirmed, so any pending timeout entry for
            // its instance id is removed before pairing.
            if (unit == null) return;
            UnregisterPendingClassicClientPlace(unit.InstanceId);
            RegisterCavalryFromNetworkUnit(__instance, unit);
        }

        /// <summary>
        /// Pairs come from two places: the rider's spawn token, which names its mount by small
        /// network id, and the unit's own RiderHolder, whose riders are paired to it. Exceptions
        /// are swallowed, so a pairing failure never breaks initialization.
        /// </summary>
        private static void RegisterCavalryFromNetworkUnit(NetworkUnit networkUnit, Landfall.TABS.Unit unit)
        {
            if (unit == null) return;
            try
            {
                if (networkUnit != null && NetworkUnitSpawnTokenField != null)
                {
                    var token = NetworkUnitSpawnTokenField.GetValue(networkUnit) as TFBGames.UnitSpawnToken;
                    // A token counts as mounted if IsMounted is set or it carries a nonzero mount
                    // id. If the mount isn't spawned yet, the lookup returns null and nothing is
                    // registered from the token.
                    if (token != null && (token.IsMounted || token.MountUnitSmallNetworkId != 0))
                    {
                        TFBGames.INetworkUnitsManager mgr = ServiceLocator.GetService<TFBGames.INetworkUnitsManager>();
                        Landfall.TABS.Unit mount = mgr != null ? mgr.GetUnitBySmallNetworkId(token.MountUnitSmallNetworkId) : null;
                        if (mount != null) RegisterCavalryPair(unit, mount);
                    }
                }

                // 单位自身的 RiderHolder 里可能挂着骑兵
                RiderHolder holder = unit.GetComponent<RiderHolder>();
                if (holder != null && holder.riders != null)
                {
                    for (int i = 0; i < holder.riders.Count; i++)
                    {
                        GameObject go = holder.riders[i];
                        if (go == null) continue;
                        // The rider's Unit may sit on the rider GameObject itself or on a child.
                        Landfall.TABS.Unit rider = go.GetComponent<Landfall.TABS.Unit>() ?? go.GetComponentInChildren<Landfall.TABS.Unit>();
                        if (rider != null) RegisterCavalryPair(rider, unit);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Needs two distinct units with nonzero instance ids. The rider entry is set by
        /// assignment, and the mount's list gets the rider id only if it is not already there.
        /// </summary>
        internal static void RegisterCavalryPair(Landfall.TABS.Unit rider, Landfall.TABS.Unit mount)
        {
            if (rider == null || mount == null || rider == mount) return;
            int riderIid = rider.InstanceId;
            int mountIid = mount.InstanceId;
            if (riderIid == 0 || mountIid == 0) return;
            riderInstanceToMount[riderIid] = mountIid;
            List<int> list;
            if (!mountInstanceToRiders.TryGetValue(mountIid, out list))
            {
                list = new List<int>(2);
                mountInstanceToRiders[mountIid] = list;
            }
            if (!list.Contains(riderIid)) list.Add(riderIid);
        }

        /// <summary>
        /// Works for either role: as a rider, its entry and its place in the mount's list are
        /// removed; as a mount, its whole rider list is dropped. Id 0 is ignored.
        /// </summary>
        private static void UnregisterCavalryUnit(int instanceId)
        {
            if (instanceId == 0) return;
            int mount;
            if (riderInstanceToMount.TryGetValue(instanceId, out mount))
            {
                riderInstanceToMount.Remove(instanceId);
                List<int> riders;
                if (mountInstanceToRiders.TryGetValue(mount, out riders))
                {
                    riders.Remove(instanceId);
                }
            }
            mountInstanceToRiders.Remove(instanceId);
        }

        /// <summary>
        /// Asks the network units manager first and swallows its exceptions, then falls back to a
        /// scan of loaded Unit components. Returns null for id 0 or when nothing matches.
        /// </summary>
        private static Landfall.TABS.Unit FindUnitByInstanceId(int instanceId)
        {
            if (instanceId == 0) return null;
            try
            {
                var mgr = ServiceLocator.GetService<TFBGames.INetworkUnitsManager>();
                Landfall.TABS.Unit u = mgr != null ? mgr.GetUnitByInstanceId(instanceId) : null;
                if (u != null) return u;
            }
            catch { }
            Landfall.TABS.Unit[] all = UnityEngine.Object.FindObjectsOfType<Landfall.TABS.Unit>();
            if (all == null) return null;
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] != null && all[i].InstanceId == instanceId) return all[i];
            }
            return null;
        }

        /// <summary>
        /// Gathers riders from three sources in turn and skips the mount itself and repeats. A
        /// rider found by several sources is added once.
        /// </summary>
        private static void CollectCavalryRiders(Landfall.TABS.Unit mount, List<Landfall.TABS.Unit> dest)
        {
            if (mount == null || dest == null) return;

            // 1) RiderHolder（活体骑兵挂在马身上）
            try
            {
                RiderHolder holder = mount.GetComponent<RiderHolder>();
                if (holder != null && holder.riders != null)
                {
                    for (int i = 0; i < holder.riders.Count; i++)
                    {
                        GameObject go = holder.riders[i];
                        if (go == null) continue;
                        Landfall.TABS.Unit rider = go.GetComponent<Landfall.TABS.Unit>() ?? go.GetComponentInChildren<Landfall.TABS.Unit>();
                        if (rider != null && rider != mount && !dest.Contains(rider)) dest.Add(rider);
                    }
                }
            }
            catch { }

            // 2) 配对表（RiderHolder 已被清空时仍能取回骑兵）
            List<int> ids;
            // Used when the RiderHolder list is already empty: the pairing table still names the
            // riders by instance id.
            if (mountInstanceToRiders.TryGetValue(mount.InstanceId, out ids))
            {
                for (int i = 0; i < ids.Count; i++)
                {
                    Landfall.TABS.Unit rider = FindUnitByInstanceId(ids[i]);
                    if (rider != null && rider != mount && !dest.Contains(rider)) dest.Add(rider);
                }
            }

            // 3) Mount 组件扫描（无 RiderHolder 时）
            try
            {
                // Scene scan for Mount components whose OtherData points at this mount. The rider
                // is the Unit on the same GameObject as that Mount.
                Mount[] mounts = UnityEngine.Object.FindObjectsOfType<Mount>();
                if (mounts == null) return;
                for (int i = 0; i < mounts.Length; i++)
                {
                    Mount m = mounts[i];
                    if (m == null || m.OtherData == null || m.OtherData.unit != mount) continue;
                    Landfall.TABS.Unit rider = m.GetComponent<Landfall.TABS.Unit>();
                    if (rider != null && rider != mount && !dest.Contains(rider)) dest.Add(rider);
                }
            }
            catch { }
        }

        /// <summary>
        /// Reservations expire before the timeout tick runs, so each frame starts from current
        /// reservations.
        /// </summary>
        private static void UnitPlacementBrushUpdatePostfix()
        {
            ExpirePlaceOccupancy();
            TickClassicClientPlaceTimeout();
        }

        /// <summary>
        /// Also the postfix of OnEnterBattleState, and called when classic client-place mode no
        /// longer applies. It empties all three pending collections.
        /// </summary>
        private static void ClearPendingClassicClientPlaces()
        {
            pendingClassicClientPlaces.Clear();
            classicForceClearInstanceIds.Clear();
            placeOccupancies.Clear();
        }

        /// <summary>
        /// Returning false skips the original OnRemovedUnit. That happens for units being
        /// force-cleared, and for campaign clients in PlacementState, where a remove request goes
        /// to the host and the local unit is left to the host's answer.
        /// </summary>
        private static bool OnRemovedUnitPrefix(Landfall.TABS.Unit unit)
        {
            if (unit != null && classicForceClearInstanceIds.Contains(unit.InstanceId))
            {
                return false;
            }
            // Everything other than a client-only campaign session, including the host itself,
            // keeps the original removal.
            if (!GameRoomModeState.IsCampaign || !BoltNetwork.IsClient || BoltNetwork.IsServer || unit == null)
            {
                return true;
            }
            try
            {
                GameStateManager gsm = ServiceLocator.GetService<GameStateManager>();
                if (gsm == null || gsm.GameState != GameState.PlacementState)
                {
                    return true;
                }
            }
            catch { return true; }

            SendClientRemoveRequest(unit);
            return false;
        }

        /// <summary>
        /// Campaign mode always swaps the original send for SendClientRemoveRequest. In other modes
        /// only a removal that resolves to a different root unit is replaced.
        /// </summary>
        private static bool ClientSendRemoveUnitEventPrefix(Landfall.TABS.Unit unit)
        {
            if (unit == null)
            {
                return true;
            }
            if (GameRoomModeState.IsCampaign)
            {
                SendClientRemoveRequest(unit);
                return false;
            }

            // 经典/挑战：删除骑兵时传入的可能不是根单位，
            // 此处提升为根单位后再向主机发送 RemoveUnitEvent。
            Landfall.TABS.Unit root = GetRootPlacementUnit(unit);
            // When the unit is already its own root, or no root was found, the original event for
            // that unit is sent.
            if (root == null || root == unit)
            {
                return true;
            }
            try
            {
                // The event names the root's small network id and instance id, so the host removes
                // the whole mounted unit. If creating or sending throws, the original runs with
                // the unit it was given.
                RemoveUnitEvent removeEvent = RemoveUnitEvent.Create(GlobalTargets.OnlyServer, ReliabilityModes.ReliableOrdered);
                removeEvent.UnitSmallNetworkId = root.SmallNetworkId;
                removeEvent.UnitInstanceId = root.InstanceId;
                removeEvent.Send();
                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Client-only: the request always targets the root unit when there is one. Reservations
        /// around the root are freed first, so the spot can be used again at once.
        /// </summary>
        internal static void SendClientRemoveRequest(Landfall.TABS.Unit unit)
        {
            if (unit == null || !BoltNetwork.IsClient || BoltNetwork.IsServer)
            {
                return;
            }
            Landfall.TABS.Unit root = GetRootPlacementUnit(unit) ?? unit;
            try
            {
                ReleasePlaceOccupancyNear(root.transform.position, GetPlacementSize(root));
                // Prefers RemoteInstanceId when it is nonzero and falls back to the local
                // InstanceId.
                int instanceId = root.RemoteInstanceId != 0 ? root.RemoteInstanceId : root.InstanceId;
                RemoveUnitEvent remove = RemoveUnitEvent.Create(GlobalTargets.OnlyServer, ReliabilityModes.ReliableOrdered);
                if (remove != null)
                {
                    remove.UnitSmallNetworkId = root.SmallNetworkId;
                    remove.UnitInstanceId = instanceId;
                    remove.Send();
                    Debug.Log($"[Caldalin] UnitPlacementSync: 客机请求删除 InstanceId={instanceId} SmallNetworkId={root.SmallNetworkId}");
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Caldalin] UnitPlacementSync: 客机请求删除失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Client-only placement request. It is dropped when a reservation overlaps the spot (live
        /// units are not checked) or when the blueprint's GUID fields can't be read. The spot is
        /// reserved only after the event has been sent.
        /// </summary>
        internal static void SendClientPlaceRequest(
            object blueprint,
            Landfall.TABS.Team team,
            Vector3 position,
            Quaternion rotation,
            bool isCampaignUnit)
        {
            if (!BoltNetwork.IsRunning || !BoltNetwork.IsClient || BoltNetwork.IsServer || blueprint == null)
            {
                return;
            }
            try
            {
                Vector3 size = GetPlacementSize(blueprint);
                if (IsPlacementOccupied(position, size, includeLiveUnits: false))
                {
                    return;
                }

                object entity = blueprint.GetType().GetProperty("Entity", BindingFlags.Public | BindingFlags.Instance)?.GetValue(blueprint);
                object guidBox = entity?.GetType().GetProperty("GUID", BindingFlags.Public | BindingFlags.Instance)?.GetValue(entity);
                if (guidBox == null) return;
                FieldInfo m_ID = guidBox.GetType().GetField("m_ID", BindingFlags.Public | BindingFlags.Instance);
                FieldInfo m_modID = guidBox.GetType().GetField("m_modID", BindingFlags.Public | BindingFlags.Instance);
                if (m_ID == null || m_modID == null) return;
                PlaceUnitEvent placeEvent = PlaceUnitEvent.Create(GlobalTargets.OnlyServer, ReliabilityModes.ReliableOrdered);
                if (placeEvent != null)
                {
                    placeEvent.UnitId = (int)m_ID.GetValue(guidBox);
                    placeEvent.UnitModId = (int)m_modID.GetValue(guidBox);
                    placeEvent.Position = position;
                    placeEvent.Rotation = rotation;
                    placeEvent.IsCampaignUnit = isCampaignUnit;
                    // Instance id 0 means no local copy is waiting. RejectClientPlaceRequest also
                    // returns early for 0, so a refused campaign request gets no reply.
                    placeEvent.UnitInstanceId = 0;
                    placeEvent.Send();
                    ReservePlaceOccupancy(position, size);
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Caldalin] UnitPlacementSync: 客机请求放置失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Only ever turns a true result into false, and only for campaign clients that are not the
        /// host. Both the pivot centre and the given position are checked against reservations.
        /// </summary>
        private static void CanPlacePostfix(Landfall.TABS.UnitBlueprint unitToSpawn, ref Vector3 position, Quaternion rotation, ref bool __result)
        {
            if (__result && GameRoomModeState.IsCampaign && BoltNetwork.IsClient && !BoltNetwork.IsServer)
            {
                Vector3 size = GetPlacementSize(unitToSpawn);
                // The placement square's offset, rotated and flattened, is subtracted to get the
                // pivot. Example: offset (0,0,1) with no rotation at position (5,0,5) gives a
                // pivot of (5,0,4).
                Vector3 pivotCenter = position - GetPlacementOffset(unitToSpawn, rotation);
                if (IsPlacementOccupied(pivotCenter, size, includeLiveUnits: false) ||
                    IsPlacementOccupied(position, size, includeLiveUnits: false))
                {
                    __result = false;
                }
            }
        }

        /// <summary>
        /// Accepts either a Unit, which is returned directly, or any object with a public UnitBase
        /// GameObject property, whose Unit component is used. Anything else yields null.
        /// </summary>
        private static Landfall.TABS.Unit GetPlacementUnitPrefab(object blueprintOrUnit)
        {
            if (blueprintOrUnit == null)
            {
                return null;
            }

            Landfall.TABS.Unit unit = blueprintOrUnit as Landfall.TABS.Unit;
            if (unit != null) return unit;
            try
            {
                GameObject unitBase = blueprintOrUnit.GetType().GetProperty("UnitBase", BindingFlags.Public | BindingFlags.Instance)?.GetValue(blueprintOrUnit) as GameObject;
                return unitBase != null ? unitBase.GetComponent<Landfall.TABS.Unit>() : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the prefab's PlacementSquare.Size only when both x and z exceed 0.05. A null
        /// prefab, a lookup failure or a thinner square gives 1×1×1.
        /// </summary>
        private static Vector3 GetPlacementSize(object blueprintOrUnit)
        {
            Landfall.TABS.Unit unit = GetPlacementUnitPrefab(blueprintOrUnit);
            if (unit == null) return new Vector3(1f, 1f, 1f);
            try
            {
                Vector3 size = unit.PlacementSquare.Size;
                if (size.x > 0.05f && size.z > 0.05f) return size;
            }
            catch { }
            return new Vector3(1f, 1f, 1f);
        }

        /// <summary>
        /// The offset's y is zeroed before rotating, so the pivot shift stays on the ground plane.
        /// A missing prefab or a lookup failure gives zero.
        /// </summary>
        private static Vector3 GetPlacementOffset(object blueprintOrUnit, Quaternion rotation)
        {
            Landfall.TABS.Unit unit = GetPlacementUnitPrefab(blueprintOrUnit);
            if (unit == null) return Vector3.zero;
            try
            {
                Vector3 offset = unit.PlacementSquare.Offset;
                offset.y = 0f;
                return rotation * offset;
            }
            catch { return Vector3.zero; }
        }

        /// <summary>
        /// Applies the same 0.05 threshold as GetPlacementSize, so a degenerate size becomes 1×1×1;
        /// the entry expires 1.5 s of unscaled time from now.
        /// </summary>
        private static void ReservePlaceOccupancy(Vector3 position, Vector3 size)
        {
            placeOccupancies.Add(new PlaceOccupancy
            {
                Position = position,
                Size = size.x > 0.05f && size.z > 0.05f ? size : new Vector3(1f,1f,1f),
                ExpireTime = Time.unscaledTime + PlaceOccupancySeconds
            });
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not skip the entry after each removal. An entry expires
        /// exactly at its ExpireTime.
        /// </summary>
        private static void ExpirePlaceOccupancy()
        {
            float now = Time.unscaledTime;
            for (int i = placeOccupancies.Count - 1; i >= 0; i--)
            {
                if (placeOccupancies[i].ExpireTime <= now)
                {
                    placeOccupancies.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Removes every reservation overlapping the given box, not only the first one.
        /// </summary>
        private static void ReleasePlaceOccupancyNear(Vector3 position, Vector3 size)
        {
            for (int i = placeOccupancies.Count - 1; i >= 0; i--)
            {
                PlaceOccupancy o = placeOccupancies[i];
                if (OccupancyOverlaps(position, size, o.Position, o.Size))
                {
                    placeOccupancies.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Expires reservations first, then tests them. With includeLiveUnits it also tests every
        /// active unit that is not a rider or pooled, using each unit's own placement size around
        /// its transform position.
        /// </summary>
        private static bool IsPlacementOccupied(Vector3 position, Vector3 size, bool includeLiveUnits)
        {
            ExpirePlaceOccupancy();
            for (int i = 0; i < placeOccupancies.Count; i++)
            {
                PlaceOccupancy o = placeOccupancies[i];
                if (OccupancyOverlaps(position, size, o.Position, o.Size))
                {
                    return true;
                }
            }

            if (!includeLiveUnits)
            {
                return false;
            }

            Landfall.TABS.Unit[] all = UnityEngine.Object.FindObjectsOfType<Landfall.TABS.Unit>();
            if (all == null) return false;
            foreach (Landfall.TABS.Unit u in all)
            {
                if (u == null || u.IsRider || u.IsInPool) continue;
                if (OccupancyOverlaps(position, size, u.transform.position, GetPlacementSize(u)))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tests two axis-aligned rectangles on the XZ plane; height and rotation are ignored. Half
        /// extents are at least 0.25, and the test is strict. Example: two 1-wide boxes have
        /// half-widths summing to 1.0, so centres 0.9 apart overlap and 1.0 apart do not. A 0.2
        /// width counts as half-width 0.25.
        /// </summary>
        private static bool OccupancyOverlaps(Vector3 aPos, Vector3 aSize, Vector3 bPos, Vector3 bSize)
        {
            float ax = Mathf.Max(0.25f, aSize.x * 0.5f);
            float az = Mathf.Max(0.25f, aSize.z * 0.5f);
            float bx = Mathf.Max(0.25f, bSize.x * 0.5f);
            float bz = Mathf.Max(0.25f, bSize.z * 0.5f);
            return Mathf.Abs(aPos.x - bPos.x) < (ax + bx) && Mathf.Abs(aPos.z - bPos.z) < (az + bz);
        }

        /// <summary>
        /// Host-only refusal: a reliable ordered ReplyPlaceUnitEvent carrying the client's instance
        /// id goes to all clients. Id 0 sends nothing.
        /// </summary>
        internal static void RejectClientPlaceRequest(int instanceId)
        {
            if (!BoltNetwork.IsServer || instanceId == 0)
            {
                return;
            }
            try
            {
                ReplyPlaceUnitEvent reply = ReplyPlaceUnitEvent.Create(GlobalTargets.AllClients, ReliabilityModes.ReliableOrdered);
                if (reply != null)
                {
                    reply.UnitInstanceId = instanceId;
                    reply.Send();
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Caldalin] UnitPlacementSync: 拒绝客机放置失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Only campaign mode restricts placements, by the bound level's allowed units. A refusal
        /// also sends the reply before returning false.
        /// </summary>
        private static bool CanHostAcceptClientPlace(object unitBlueprint, Landfall.TABS.Team team, int instanceId)
        {
            if (GameRoomModeState.IsCampaign && !CampaignModeSystem.IsUnitAllowedOnBoundLevel(unitBlueprint))
            {
                RejectClientPlaceRequest(instanceId);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Tries ways to find the unit that owns a mounted pair, in order, and returns the unit
        /// itself when none applies. Null returns null.
        /// </summary>
        internal static Landfall.TABS.Unit GetRootPlacementUnit(Landfall.TABS.Unit unit)
        {
            if (unit == null)
            {
                return null;
            }

            // 自身带 RiderHolder 即为根单位，直接使用
            try
            {
                // A unit carrying a RiderHolder holds riders, so it is treated as the root at
                // once.
                if (unit.GetComponent<RiderHolder>() != null)
                {
                    return unit;
                }
            }
            catch { }

            // 配对表：由骑兵 InstanceId 查马匹
            int mountInstanceId;
            // The pairing table answers only when the mount can still be found by instance id.
            if (riderInstanceToMount.TryGetValue(unit.InstanceId, out mountInstanceId))
            {
                Landfall.TABS.Unit mountUnit = FindUnitByInstanceId(mountInstanceId);
                if (mountUnit != null)
                {
                    return mountUnit;
                }
            }

            // 单位自身的 Mount 组件指向的另一方
            try
            {
                // The unit's own Mount component points at the other side of the pair, and that
                // side is returned as root.
                Mount mount = unit.GetComponent<Mount>();
                if (mount != null && mount.OtherData != null && mount.OtherData.unit != null)
                {
                    return mount.OtherData.unit;
                }
            }
            catch { }

            // 未走 NetworkUnit 路径时可能没有配对表，尝试骑手侧 Mount 反查
            try
            {
                Landfall.TABS.Unit mountByRider = CavalryPossessionPatches.GetMountUnitFromRider(unit);
                if (mountByRider != null)
                {
                    return mountByRider;
                }
            }
            catch { }

            try
            {
                // Scene scan for Mount components whose GameObject's Unit is this unit, for when
                // GetComponent on the unit did not find one.
                Mount[] mounts = UnityEngine.Object.FindObjectsOfType<Mount>();
                if (mounts != null)
                {
                    foreach (Mount mount in mounts)
                    {
                        if (mount == null) continue;
                        Landfall.TABS.Unit mountUnit = mount.GetComponent<Landfall.TABS.Unit>();
                        if (mountUnit == unit && mount.OtherData != null && mount.OtherData.unit != null)
                        {
                            return mount.OtherData.unit;
                        }
                    }
                }
            }
            catch { }

            try
            {
                // Last resort: a holder counts as this unit's root when any rider entry is the
                // unit's GameObject, holds the unit on itself or a child, or shares its transform
                // root.
                RiderHolder[] holders = UnityEngine.Object.FindObjectsOfType<RiderHolder>();
                if (holders != null)
                {
                    foreach (RiderHolder holder in holders)
                    {
                        if (holder == null || holder.riders == null) continue;
                        for (int i = 0; i < holder.riders.Count; i++)
                        {
                            GameObject riderObj = holder.riders[i];
                            if (riderObj == null) continue;
                            if (riderObj == unit.gameObject ||
                                riderObj.GetComponent<Landfall.TABS.Unit>() == unit ||
                                riderObj.GetComponentInChildren<Landfall.TABS.Unit>() == unit ||
                                riderObj.transform.root == unit.transform.root)
                            {
                                Landfall.TABS.Unit rootUnit = holder.GetComponent<Landfall.TABS.Unit>();
                                if (rootUnit != null)
                                {
                                    return rootUnit;
                                }
                            }
                        }
                    }
                }
            }
            catch { }

            // No owner found, so the unit is taken as its own root.
            return unit;
        }

        // 在原方法执行前把删除对象提升为根单位，并收集其骑兵（销毁后 RiderHolder 组件会消失），
        // 供 RemoveUnitInternalPostfix 一并清除。
        private static void RemoveUnitInternalPrefix(ref Landfall.TABS.Unit unit)
        {
            if (unit == null) return;
            // Because unit is passed by ref, assigning the root makes the original
            // RemoveUnitInternal, and this postfix, work on the root.
            Landfall.TABS.Unit root = GetRootPlacementUnit(unit);
            if (root != null) unit = root;
            pendingCavalryRiderCleanup.Clear();
            // Riders are gathered now, while RiderHolder and Mount components still exist on the
            // root.
            CollectCavalryRiders(unit, pendingCavalryRiderCleanup);
        }

        /// <summary>
        /// Drops the root's pending-timeout entry and pairing, then does the same for each gathered
        /// rider and destroys its GameObject. Unity carries out Destroy at the end of the frame.
        /// </summary>
        private static void RemoveUnitInternalPostfix(Landfall.TABS.Unit unit)
        {
            if (unit != null)
            {
                UnregisterPendingClassicClientPlace(unit.InstanceId);
                UnregisterCavalryUnit(unit.InstanceId);
            }
            for (int i = 0; i < pendingCavalryRiderCleanup.Count; i++)
            {
                Landfall.TABS.Unit rider = pendingCavalryRiderCleanup[i];
                if (rider == null) continue;
                UnregisterPendingClassicClientPlace(rider.InstanceId);
                UnregisterCavalryUnit(rider.InstanceId);
                try
                {
                    if (rider.gameObject != null)
                        UnityEngine.Object.Destroy(rider.gameObject);
                }
                catch { }
            }
            pendingCavalryRiderCleanup.Clear();
        }

        /// <summary>
        /// Removes every entry with this instance id, walking backwards so no entry is skipped.
        /// </summary>
        private static void UnregisterPendingClassicClientPlace(int instanceId)
        {
            for (int i = pendingClassicClientPlaces.Count - 1; i >= 0; i--)
            {
                if (pendingClassicClientPlaces[i].InstanceId == instanceId)
                {
                    pendingClassicClientPlaces.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Returns at once when nothing is pending. Outside classic client-place mode, or on a
        /// non-client, all pending state is cleared instead of timed out.
        /// </summary>
        private static void TickClassicClientPlaceTimeout()
        {
            if (pendingClassicClientPlaces.Count == 0)
            {
                return;
            }
            if (!GameRoomModeState.UsesClassicClientPlace || !BoltNetwork.IsClient)
            {
                ClearPendingClassicClientPlaces();
                return;
            }

            float now = Time.unscaledTime;
            for (int i = pendingClassicClientPlaces.Count - 1; i >= 0; i--)
            {
                PendingClassicClientPlace pending = pendingClassicClientPlaces[i];
                Landfall.TABS.Unit unit = pending.Unit;
                if (unit == null)
                {
                    pendingClassicClientPlaces.RemoveAt(i);
                    continue;
                }
                // The host confirmed the unit after it was queued, so it is dropped without
                // clearing.
                if (unit.NetworkId != 0)
                {
                    pendingClassicClientPlaces.RemoveAt(i);
                    continue;
                }
                // Example: registered at unscaled 10.0, it is kept at 14.9 and cleared at 15.0 if
                // it still has NetworkId 0.
                if (now - pending.Time < ClassicClientPlaceTimeout)
                {
                    continue;
                }
                pendingClassicClientPlaces.RemoveAt(i);
                ForceClearUnsyncedClassicClientUnit(unit, pending.InstanceId);
            }
        }

        /// <summary>
        /// Removes an unconfirmed local unit through the current brush's RemoveUnitInternal, so
        /// riders are cleared too, or destroys its GameObject when there is no brush. The
        /// force-clear id keeps OnRemovedUnitPrefix from running the original removal path
        /// meanwhile.
        /// </summary>
        private static void ForceClearUnsyncedClassicClientUnit(Landfall.TABS.Unit unit, int instanceId)
        {
            if (unit == null)
            {
                return;
            }
            try
            {
                classicForceClearInstanceIds.Add(instanceId);
                UnitPlacementBrush brush = ServiceLocator.GetService<GameModeService>()?.CurrentGameMode?.Brush;
                if (brush != null)
                {
                    brush.RemoveUnitInternal(unit, unit.Team);
                }
                else
                {
                    UnityEngine.Object.Destroy(unit.gameObject);
                }
                Debug.LogWarning($"[Caldalin] UnitPlacementSync: 客机放置超时未确认，已清除本地单位 (UnitInstanceId={instanceId})");
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Caldalin] UnitPlacementSync: 超时清除本地单位失败: " + ex.Message);
            }
            finally
            {
                // The id is removed in finally so a failed clear doesn't keep later removals of
                // that instance id blocked.
                classicForceClearInstanceIds.Remove(instanceId);
            }
        }
    }
}
