/*
 * Decides which team a unit placed or spawned by a remote player belongs to, and keeps client-side
 * placement in step with the host. ApplyPatches hooks the network unit manager, the placement
 * brush and NetworkUnit. On the host, place and spawn events raised by a connection are re-run
 * through PlaceUnitInternal or Spawn with the team mapped from that connection, after level,
 * budget and unit-cap checks. The hooks share static state: a short list of recent host battle
 * spawns filters duplicate client spawn events, and time-limited occupancy boxes block overlapping
 * placements. A rider/mount table lets removals act on the whole cavalry pair. On clients, placed
 * units that get no network binding within a timeout are removed, and removal requests go to the
 * server for the root unit.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Photon.Bolt;
using TFBGames;
using Landfall.TABS;
using Landfall.TABS.AI.Components;
using Landfall.TABS.GameState;
using Landfall.TABS.GameMode;
using Landfall.TABS.WinConditions;
using Landfall.TABS.Budget;
using Landfall.TABS.UnitPlacement;
using DM;
using Object = UnityEngine.Object;

namespace Caldalin
{
    /// <summary>
    /// 处理联机模式下的单位放置同步
    /// 根据玩家ID分配对应的队伍
    /// </summary>
    internal static class UnitPlacementSync
    {
        // 最近一次放置事件关联的连接ID（用于将下一个出现的单位标记为该玩家的单位）
        private static uint lastPlacementConnectionId = 0;

        /// <summary>
        /// Set together with pendingLayoutOwner by SetPendingLayoutOwner and cleared by
        /// TryConsumePendingLayoutOwner, so a stored owner is handed out at most once.
        /// </summary>
        private static bool hasPendingLayoutOwner;
        private static uint pendingLayoutOwner;

        /// <summary>
        /// Seconds of unscaled time a client-placed unit may stay without a NetworkId before
        /// TickClassicClientPlaceTimeout removes it.
        /// </summary>
        private const float ClassicClientPlaceTimeout = 5f;
        /// <summary>
        /// Lifetime in unscaled seconds of each reserved placement box; ExpirePlaceOccupancy drops
        /// a box once its ExpireTime is reached, so an unanswered request blocks its spot for at
        /// most this long.
        /// </summary>
        private const float PlaceOccupancySeconds = 1.5f;

        /// <summary>
        /// Client units waiting for a network binding; an entry leaves on NetworkUnit.Initialize,
        /// on removal, when the unit gets a nonzero NetworkId, or on timeout.
        /// </summary>
        private static readonly List<PendingClassicClientPlace> pendingClassicClientPlaces = new List<PendingClassicClientPlace>(16);
        /// <summary>
        /// InstanceIds being removed right now by ForceClearUnsyncedClassicClientUnit;
        /// OnRemovedUnitPrefix skips the original OnRemovedUnit for these, and each id is taken out
        /// again in a finally block.
        /// </summary>
        private static readonly HashSet<int> classicForceClearInstanceIds = new HashSet<int>();
        /// <summary>
        /// Rider InstanceId to mount InstanceId, one mount per rider; a later registration for the
        /// same rider overwrites the earlier one.
        /// </summary>
        private static readonly Dictionary<int, int> riderInstanceToMount = new Dictionary<int, int>();
        /// <summary>
        /// Mount InstanceId to the InstanceIds of its riders, kept in step with
        /// riderInstanceToMount by RegisterCavalryPair and UnregisterCavalryUnit.
        /// </summary>
        private static readonly Dictionary<int, List<int>> mountInstanceToRiders = new Dictionary<int, List<int>>();
        /// <summary>
        /// Reserved placement boxes, added on the client when a request is sent and on the host for
        /// campaign placements, tested by IsPlacementOccupied.
        /// </summary>
        private static readonly List<PlaceOccupancy> placeOccupancies = new List<PlaceOccupancy>(32);
        /// <summary>
        /// Filled by RemoveUnitInternalPrefix and drained by RemoveUnitInternalPostfix around the
        /// same removal, so riders are collected before the mount goes and destroyed after.
        /// </summary>
        private static readonly List<Unit> pendingCavalryRiderCleanup = new List<Unit>(8);

        /// <summary>客机放置但尚未收到 Bolt 实体绑定（NetworkId/remote InstanceId）的单位。</summary>
        private struct PendingClassicClientPlace
        {
            public int InstanceId;
            public Unit Unit;
            /// <summary>
            /// Time.unscaledTime at registration, compared against ClassicClientPlaceTimeout.
            /// </summary>
            public float Time;
        }

        /// <summary>
        /// Box on the XZ plane reserved at a placement point; OccupancyOverlaps reads only the x
        /// and z parts of Position and Size.
        /// </summary>
        private struct PlaceOccupancy
        {
            public Vector3 Position;
            public Vector3 Size;
            /// <summary>
            /// Absolute Time.unscaledTime at which the box stops counting.
            /// </summary>
            public float ExpireTime;
        }

        /// <summary>
        /// Remembers the connection that last raised a place or spawn event on the host; a new call
        /// overwrites an owner that was never consumed.
        /// </summary>
        internal static void SetPendingLayoutOwner(uint connectionId)
        {
            hasPendingLayoutOwner = true;
            pendingLayoutOwner = connectionId;
        }

        /// <summary>
        /// Returns the stored owner once and clears the flag; with nothing stored it returns false
        /// and sets connectionId to 0.
        /// </summary>
        internal static bool TryConsumePendingLayoutOwner(out uint connectionId)
        {
            if (!hasPendingLayoutOwner)
            {
                connectionId = 0;
                return false;
            }
            connectionId = pendingLayoutOwner;
            hasPendingLayoutOwner = false;
            return true;
        }

        /// <summary>
        /// 战斗中客机仍可放置单位（金币/人口/放置区）时，Bolt 会再次触发 OnSpawnUnitEvent。
        /// 并行预放置允许多条合法命令同帧生成；仅强方有 isBlueprintRedTeam 路径，LimitAIUnits 会生成蓝色「蓝图 sample」代理。
        /// 记录宿主侧战斗生成，客机重复事件再检测（并在 spawnEvent.Team 仍为默认值时按 RaisedBy 修正队伍）。
        /// </summary>
        private const float DuplicateBattleSpawnWindow = 3f;
        /// <summary>
        /// Squared distance, so the check needs no square root; 36 means within 6 units, measured
        /// in 3D including height.
        /// </summary>
        private const float DuplicateBattleSpawnDistSqr = 36f; // 6m

        private struct RecentBattleSpawn
        {
            public Vector3 Pos;
            public int UnitId;
            public int ModId;
            public float Time;
        }

        /// <summary>
        /// Host-side battle spawns from the last DuplicateBattleSpawnWindow seconds, pruned when a
        /// spawn is recorded and during each duplicate check.
        /// </summary>
        private static readonly List<RecentBattleSpawn> recentBattleSpawns = new List<RecentBattleSpawn>(8);

        /// <summary>宿主正在按客机 SpawnUnitEvent 生成单位时为 true，此类生成不计入宿主侧战斗生成记录。</summary>
        private static bool suppressBattleSpawnRecord;

        /// <summary>
        /// Records only during BattleState, and not while the host is spawning for a client
        /// SpawnUnitEvent. It uses Time.time, so the window follows scaled game time.
        /// </summary>
        private static void RecordHostBattleSpawn(Unit unit)
        {
            if (unit == null || unit.unitBlueprint == null || suppressBattleSpawnRecord) return;
            var gsm = ServiceLocator.GetService<GameStateManager>();
            if (gsm == null || gsm.GameState != GameState.BattleState) return;
            DatabaseID guid = unit.unitBlueprint.Entity.GUID;
            float now = Time.time;
            // Prunes before adding, so the list only ever holds entries from the last 3 seconds.
            recentBattleSpawns.RemoveAll(s => now - s.Time > DuplicateBattleSpawnWindow);
            recentBattleSpawns.Add(new RecentBattleSpawn
            {
                Pos = unit.transform.position,
                UnitId = guid.m_ID,
                ModId = guid.m_modID,
                Time = now
            });
        }

        /// <summary>
        /// Walks backward so expired entries can be removed in place. Example: a spawn recorded at
        /// time 10 with the same UnitId and ModId, 4 units away, counts as a duplicate of a request
        /// at time 12 (16 &lt;= 36). It does not count at time 13.5, because it is then older than
        /// 3 seconds.
        /// </summary>
        private static bool IsDuplicateClientBattleSpawn(int unitId, int modId, Vector3 pos)
        {
            float now = Time.time;
            for (int i = recentBattleSpawns.Count - 1; i >= 0; i--)
            {
                var s = recentBattleSpawns[i];
                if (now - s.Time > DuplicateBattleSpawnWindow)
                {
                    recentBattleSpawns.RemoveAt(i);
                    continue;
                }
                if (s.UnitId != unitId || s.ModId != modId) continue;
                if ((s.Pos - pos).sqrMagnitude <= DuplicateBattleSpawnDistSqr)
                    return true;
            }
            return false;
        }

        private static void RejectClientBattleSpawn(SpawnUnitEvent spawnEvent)
        {
            if (spawnEvent == null) return;
            // Sent only to the connection that raised the spawn event, carrying that event's
            // UnitInstanceId.
            var failed = FailedToSpawnUnitEvent.Create(GlobalTargets.OnlyRaiser, ReliabilityModes.ReliableOrdered);
            failed.UnitInstanceId = spawnEvent.UnitInstanceId;
            failed.Send();
            Debug.Log($"[Caldalin] UnitPlacementSync: 战斗中忽略重复 SpawnUnitEvent（默认蓝图/蓝队）instance={spawnEvent.UnitInstanceId}");
        }

        /// <summary>PlaceableUnitLayout 宿主恢复上一局期间，忽略客机放置事件，避免覆盖回档位置。</summary>
        private static bool IsPlacementLayoutRestoreRunning()
        {
            // Any exception while reading the game mode is treated as no restore running.
            try
            {
                BaseGameMode mode = ServiceLocator.GetService<GameModeService>()?.CurrentGameMode;
                // True only while the current mode has an EnterPlacementStateSequencer and it
                // reports IsRunning.
                return mode?.EnterPlacementStateSequencer != null && mode.EnterPlacementStateSequencer.IsRunning;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// 应用补丁
        /// </summary>
        public static void ApplyPatches()
        {
            // Each target is looked up by name and parameter types; a target that is not found is
            // skipped and the others are still patched.
            var harmony = new Harmony("Caldalin.UnitPlacementSync");

            // Patch NetworkUnitsManager.OnEvent(PlaceUnitEvent)
            var originalPlaceOnEvent = AccessTools.Method(typeof(NetworkUnitsManager), "OnEvent",
                new Type[] { typeof(PlaceUnitEvent) });
            if (originalPlaceOnEvent != null)
            {
                var prefixPlaceEvent = new HarmonyMethod(typeof(UnitPlacementSync),
                    nameof(OnPlaceUnitEventPrefix));
                harmony.Patch(originalPlaceOnEvent, prefix: prefixPlaceEvent);
                Debug.Log("[Caldalin] 已Patch NetworkUnitsManager.OnEvent(PlaceUnitEvent) (多队伍支持)");
            }

            // Patch NetworkUnitsManager.OnEvent(SpawnUnitEvent)
            var originalSpawnOnEvent = AccessTools.Method(typeof(NetworkUnitsManager), "OnEvent",
                new Type[] { typeof(SpawnUnitEvent) });
            if (originalSpawnOnEvent != null)
            {
                var prefixSpawnEvent = new HarmonyMethod(typeof(UnitPlacementSync),
                    nameof(OnSpawnUnitEventPrefix));
                harmony.Patch(originalSpawnOnEvent, prefix: prefixSpawnEvent);
                Debug.Log("[Caldalin] 已Patch NetworkUnitsManager.OnEvent(SpawnUnitEvent) (多队伍支持)");
            }

            // Patch NetworkUnitsManager.OnSpawnedUnitOnServer（记录战斗生成与单位归属）
            var originalOnSpawnedServer = AccessTools.Method(typeof(NetworkUnitsManager), "OnSpawnedUnitOnServer",
                new Type[] { typeof(Unit) });
            if (originalOnSpawnedServer != null)
            {
                var postfixSpawnedServer = new HarmonyMethod(
                    typeof(UnitPlacementSync),
                    nameof(OnSpawnedUnitOnServerPostfix));
                harmony.Patch(originalOnSpawnedServer, postfix: postfixSpawnedServer);
                Debug.Log("[Caldalin] 已Patch NetworkUnitsManager.OnSpawnedUnitOnServer (诊断日志)");
            }

            // Patch OnSpawnedUnitOnClient — 客机经典模式需在实体就绪后解除放置遮罩
            var originalOnSpawnedClient = AccessTools.Method(typeof(NetworkUnitsManager), "OnSpawnedUnitOnClient",
                new Type[] { typeof(Unit) });
            if (originalOnSpawnedClient != null)
            {
                harmony.Patch(originalOnSpawnedClient,
                    postfix: new HarmonyMethod(typeof(UnitPlacementSync), nameof(OnSpawnedUnitOnClientPostfix)));
                Debug.Log("[Caldalin] 已Patch NetworkUnitsManager.OnSpawnedUnitOnClient (经典客机放置确认)");
            }

            // Patch BrushBehaviourOnlineMultiplayer.CanPlace 后缀 - 战役客机在放置区已被占用时拒绝放置
            var originalCanPlace = AccessTools.Method(
                typeof(BrushBehaviourOnlineMultiplayer), nameof(BrushBehaviourOnlineMultiplayer.CanPlace));
            if (originalCanPlace != null)
            {
                var postfixCanPlace = new HarmonyMethod(typeof(UnitPlacementSync),
                    nameof(CanPlacePostfix));
                harmony.Patch(originalCanPlace, postfix: postfixCanPlace);
            }

            // Patch NetworkUnit.Initialize 后缀 - 清除待确认放置并登记骑兵关系
            var originalNUInit = AccessTools.Method(typeof(NetworkUnit), "Initialize",
                new Type[] { typeof(Unit), typeof(bool) });
            if (originalNUInit != null)
            {
                var postfixNUInit = new HarmonyMethod(typeof(UnitPlacementSync),
                    nameof(NetworkUnitInitializePostfix));
                harmony.Patch(originalNUInit, postfix: postfixNUInit);
            }

            // 客机本地放置后发删除请求（经典模式用；战役用 RemoveUnitInternal 补丁）
            var originalClientSendRemove = AccessTools.Method(
                typeof(NetworkUnitsManager), nameof(NetworkUnitsManager.ClientSendRemoveUnitEvent),
                new Type[] { typeof(Unit) });
            if (originalClientSendRemove != null)
            {
                harmony.Patch(originalClientSendRemove,
                    prefix: new HarmonyMethod(typeof(UnitPlacementSync), nameof(ClientSendRemoveUnitEventPrefix)));
            }

            // The brush Update postfix drives the per-frame expiry of reservations and the client
            // placement timeout.
            var originalBrushUpdate = AccessTools.Method(typeof(UnitPlacementBrush), "Update");
            if (originalBrushUpdate != null)
            {
                harmony.Patch(originalBrushUpdate,
                    postfix: new HarmonyMethod(typeof(UnitPlacementSync), nameof(UnitPlacementBrushUpdatePostfix)));
            }

            // Entering battle empties pending placements, force-clear ids and occupancy boxes.
            var originalBrushOnEnterBattle = AccessTools.Method(typeof(UnitPlacementBrush), "OnEnterBattleState");
            if (originalBrushOnEnterBattle != null)
            {
                harmony.Patch(originalBrushOnEnterBattle,
                    postfix: new HarmonyMethod(typeof(UnitPlacementSync), nameof(ClearPendingClassicClientPlaces)));
            }

            // 删除路径：经典模式删骑兵时客机不会 RemoveUnitInternal，导致 pendingCavalry 常驻
            var originalOnRemovedUnit = AccessTools.Method(typeof(NetworkUnitsManager), "OnRemovedUnit",
                new Type[] { typeof(Unit) });
            if (originalOnRemovedUnit != null)
            {
                harmony.Patch(originalOnRemovedUnit,
                    prefix: new HarmonyMethod(typeof(UnitPlacementSync), nameof(OnRemovedUnitPrefix)));
            }

            // The prefix rewrites the unit argument to its root mount and collects its riders; the
            // postfix unregisters and destroys those riders after the original removal has run.
            var originalRemoveUnitInternal = AccessTools.Method(
                typeof(UnitPlacementBrush), nameof(UnitPlacementBrush.RemoveUnitInternal),
                new Type[] { typeof(Unit), typeof(Team) });
            if (originalRemoveUnitInternal != null)
            {
                harmony.Patch(originalRemoveUnitInternal,
                    prefix: new HarmonyMethod(typeof(UnitPlacementSync), nameof(RemoveUnitInternalPrefix)),
                    postfix: new HarmonyMethod(typeof(UnitPlacementSync), nameof(RemoveUnitInternalPostfix)));
            }

            Debug.Log("[Caldalin] UnitPlacementSync 补丁应用完成");
        }

        /// <summary>
        /// Prefix: 处理放置事件，根据ConnectionId确定队伍（强制覆盖游戏自动判定的队伍）
        /// </summary>
        private static bool OnPlaceUnitEventPrefix(PlaceUnitEvent placeEvent)
        {
            // Clients run the original handler unchanged; wherever this prefix returns false
            // below, the host skips the original handler.
            if (!BoltNetwork.IsServer)
                return true;
            // While a layout restore runs, the event is dropped with no reply to the raiser.
            if (IsPlacementLayoutRestoreRunning())
                return false;

            var gsm = ServiceLocator.GetService<GameStateManager>();
            // A missing GameStateManager counts as placement state; any other known state falls
            // back to the original handler.
            if (gsm != null && gsm.GameState != GameState.PlacementState)
            {
                Debug.LogWarning($"[Caldalin] UnitPlacementSync: 当前状态为 {gsm.GameState}，不是 PlacementState，跳过放置事件处理");
                return true;
            }

            BoltConnection connection = placeEvent.RaisedBy;
            if (connection != null)
            {
                // The ownership fallback and the layout owner are both set before any check below,
                // so even a rejected request leaves its connection recorded.
                lastPlacementConnectionId = connection.ConnectionId;
                SetPendingLayoutOwner(connection.ConnectionId);
            }
            if (connection == null)
                return true;

            var unitPlacementBrush = ServiceLocator.GetService<GameModeService>()?.CurrentGameMode?.Brush;
            if (unitPlacementBrush?.BrushBehaviour == null)
                return true;

            // 根据玩家ConnectionId获取其所属队伍
            Team playerTeam = PlayerTeamMapping.GetPlayerTeam(connection);

            // 非经典客机放置时，以放置位置所在的队伍区域为准
            if (!GameRoomModeState.UsesClassicClientPlace)
            {
                // Outside classic client placement, a player mapped to Blue or Red takes the team
                // of the area under the placement point when that area is Blue or Red. Any other
                // mapped team, or a point outside both areas, keeps the mapping.
                if (playerTeam == Team.Blue || playerTeam == Team.Red)
                {
                    Quaternion areaRotation = default;
                    Team returnedTeam = unitPlacementBrush.BrushBehaviour.GetTeamAreaAtPosition(placeEvent.Position, ref areaRotation);
                    // 如果放置位置属于合法的队伍区域，则使用该区域的队伍
                    if (returnedTeam == Team.Blue || returnedTeam == Team.Red)
                    {
                        playerTeam = returnedTeam;
                    }
                }
            }
            // A negative team value means no usable mapping, so the original handler decides.
            if ((int)playerTeam < 0)
                return true;

            // 从ContentDatabase查找UnitBlueprint
            var contentDatabase = DM.ContentDatabase.Instance();
            // DatabaseID takes mod id first, then unit id: the same pair SendClientPlaceRequest
            // fills in.
            UnitBlueprint unitBlueprint = contentDatabase?.GetUnitBlueprint(new DatabaseID(placeEvent.UnitModId, placeEvent.UnitId));

            if (unitBlueprint == null)
            {
                Debug.LogWarning($"[Caldalin] UnitPlacementSync: 无法获取兵种蓝图 (ModId={placeEvent.UnitModId}, UnitId={placeEvent.UnitId})");
                return true;
            }

            // 检查关卡是否允许该兵种、金币与单位上限，不满足时拒绝客机放置
            if (!CanHostAcceptClientPlace(unitBlueprint, playerTeam, placeEvent.UnitInstanceId))
                return false;

            // Campaign placements also test live units. The box is then reserved, so a second
            // request for the same spot within 1.5 seconds is refused even before the first unit
            // exists.
            Vector3 placeSize = GetPlacementSize(unitBlueprint);
            if (GameRoomModeState.IsCampaign)
            {
                // Refused here without a reply event.
                if (IsPlacementOccupied(placeEvent.Position, placeSize, checkLiveUnits: true))
                    return false;
                ReservePlaceOccupancy(placeEvent.Position, placeSize);
            }

            // Campaign placements pass 0 as the hidden spawn instance id; other modes forward the
            // client's UnitInstanceId.
            int hiddenId = GameRoomModeState.IsCampaign ? 0 : placeEvent.UnitInstanceId;
            unitPlacementBrush.PlaceUnitInternal(
                unitBlueprint,
                playerTeam,
                placeEvent.Position,
                placeEvent.Rotation,
                broadcastEvent: true,
                runtimeReference: null,
                spawnUnshaken: true,
                isCampaignUnit: placeEvent.IsCampaignUnit,
                forcePlacementStateShared: GameRoomModeState.IsClassic,
                hiddenSpawnUnitInstanceId: hiddenId);
            // Reset once PlaceUnitInternal returns, so only code reached during that call sees
            // this connection as the placement owner.
            lastPlacementConnectionId = 0;

            Debug.Log($"[Caldalin] PlaceUnitInternal 调用完成 (UnitInstanceId={placeEvent.UnitInstanceId}, Team={playerTeam}, ConnectionId={connection.ConnectionId})");
            return false;
        }

        /// <summary>
        /// Prefix: 处理生成事件，根据ConnectionId确定队伍（强制覆盖游戏自动判定的队伍）
        /// </summary>
        private static bool OnSpawnUnitEventPrefix(SpawnUnitEvent spawnEvent)
        {
            // Clients run the original handler unchanged.
            if (!BoltNetwork.IsServer)
                return true;

            var gsm = ServiceLocator.GetService<GameStateManager>();
            if (gsm != null)
            {
                // In battle, a spawn matching a host battle spawn from the last 3 seconds gets
                // FailedToSpawnUnitEvent and is dropped. A spawn that matches nothing goes on to
                // the team-mapped spawn below.
                if (gsm.GameState == GameState.BattleState)
                {
                    // 战斗中客机放置：Bolt 会再发一条 SpawnUnitEvent（UnitModId=0, UnitId=0, Team 可能为蓝）
                    if (IsDuplicateClientBattleSpawn(spawnEvent.UnitId, spawnEvent.UnitModId, spawnEvent.Position))
                    {
                        RejectClientBattleSpawn(spawnEvent);
                        return false;
                    }
                    // spawnEvent.Team 在客机为 Undefined 时，RaisedBy 必须优先（否则会落回蓝队蓝图代理）
                }
                else if (gsm.GameState != GameState.PlacementState)
                {
                    // States other than placement and battle keep the original behaviour.
                    return true;
                }
            }

            BoltConnection connection = spawnEvent.RaisedBy;
            if (connection != null)
            {
                lastPlacementConnectionId = connection.ConnectionId;
                SetPendingLayoutOwner(connection.ConnectionId);
            }
            if (connection == null)
                return true;

            // Unlike placement events, the mapped team is used as is, with no area override.
            Team playerTeam = PlayerTeamMapping.GetPlayerTeam(connection);
            if ((int)playerTeam < 0)
                return true;

            // 从蓝图查找单位
            var spawnDatabase = DM.ContentDatabase.Instance();
            UnitBlueprint unitBlueprint = spawnDatabase?.GetUnitBlueprint(new DatabaseID(spawnEvent.UnitModId, spawnEvent.UnitId));

            if (unitBlueprint == null)
            {
                Debug.LogWarning($"[Caldalin] UnitPlacementSync: 无法获取兵种蓝图 (ModId={spawnEvent.UnitModId}, UnitId={spawnEvent.UnitId})");
                return true;
            }

            Unit spawnedUnit;
            // Set before Spawn so RecordHostBattleSpawn ignores the unit this handler creates; the
            // finally block restores it even if Spawn throws.
            suppressBattleSpawnRecord = true;
            try
            {
                // The client's UnitInstanceId is passed as the hidden spawn instance id, with a
                // spawn shield of 1 and no squad leader.
                unitBlueprint.Spawn(
                    spawnEvent.Position,
                    spawnEvent.Rotation,
                    playerTeam,
                    out spawnedUnit,
                    spawnShield: 1f,
                    maxUnitsSpawn: false,
                    spawnSquadLeader: false,
                    hiddenSpawnUnitInstanceId: spawnEvent.UnitInstanceId);
            }
            finally
            {
                suppressBattleSpawnRecord = false;
                lastPlacementConnectionId = 0;
            }

            // P2P/云端单机：远程 Spawn 的单位常无 IUnit.RuntimeReference，主机 PlaceRuntimeReference.SetRuntimeSetup 会 NRE，
            // 导致出生物化单位无法受攻击（伤害在 Unit.ShouldBeDead 中读取 IUnit.RuntimeReference）。
            if (spawnedUnit != null && spawnedUnit.RuntimeReference == null)
            {
                // A reference is created only for a unit left without one; if the service is
                // missing, it stays null.
                var refService = ServiceLocator.GetService<RuntimeReferenceService>();
                spawnedUnit.RuntimeReference = refService?.CreateReference(spawnedUnit);
            }

            Debug.Log($"[Caldalin] 使用队伍 {playerTeam} 生成兵种 (ConnectionId={connection.ConnectionId})");
            return false;
        }

        /// <summary>
        /// Postfix: 宿主创建并绑定 NetworkUnit 后触发；记录战斗生成，并为已绑定实体的单位记录归属
        /// </summary>
        private static void OnSpawnedUnitOnServerPostfix(NetworkUnitsManager __instance, Unit unit)
        {
            // Host-only, and only while Bolt is running.
            if (unit == null || !BoltNetwork.IsServer || !BoltNetwork.IsRunning)
                return;

            // Every host spawn reaches the recorder; RecordHostBattleSpawn filters by game state
            // and by the suppress flag itself.
            RecordHostBattleSpawn(unit);

            var nu = __instance.GetNetworkUnit(unit.NetworkId);
            // Ownership and always-proxy are applied only once the NetworkUnit has a Bolt entity.
            // The owner passed is whatever lastPlacementConnectionId holds at that moment, which
            // is 0 after the place and spawn handlers reset it.
            if (nu != null && nu.entity != null)
            {
                UnitOwnershipSystem.RecordUnitOwner(unit, lastPlacementConnectionId);
                UnitSyncFix.EnableAlwaysProxy(nu.entity);
            }
        }

        /// <summary>
        /// Postfix: 客机收到生成事件并创建 NetworkUnit 后调用；用于放置遮罩超时逻辑。
        /// </summary>
        private static void OnSpawnedUnitOnClientPostfix(Unit unit)
        {
            // On any peer, a non-rider unit that appears frees every reservation box overlapping
            // it, ending the 1.5 second mask early.
            if (unit != null && !unit.IsRider && !unit.IsInPool)
            {
                ReleasePlaceOccupancyNear(unit.transform.position, GetPlacementSize(unit));
            }

            // Only clients in classic client placement or sandbox track units for confirmation.
            if (!ClientPlacementNeedsConfirmation || !BoltNetwork.IsClient || unit == null || unit.IsRider || unit.IsInPool)
                return;

            var gsm = ServiceLocator.GetService<GameStateManager>();
            if (gsm == null || gsm.GameState != GameState.PlacementState) return;
            // A unit that already has a NetworkId is bound, and a local copy of a remote unit is
            // not this client's placement, so neither is tracked.
            if (unit.NetworkId != 0UL) return;

            if (unit.IsLocalCopyOfRemoteUnit)
                return;

            // Unscaled time keeps a paused or slowed game from stretching the 5 second timeout.
            pendingClassicClientPlaces.Add(new PendingClassicClientPlace
            {
                InstanceId = unit.InstanceId,
                Unit = unit,
                Time = Time.unscaledTime
            });
        }

        /// <summary>经典模式客机需要 NetworkUnit 确认；战役客机缺少时单位只会在本地看见，对方永远收不到。</summary>
        private static bool ClientPlacementNeedsConfirmation =>
            GameRoomModeState.UsesClassicClientPlace || GameRoomModeState.IsSandbox;

        /// <summary>NetworkUnit 注册到 NetworkIdToNetworkUnit 后立即清除（战役 NetworkId=0 但已绑定远程实体）。</summary>
        private static void NetworkUnitInitializePostfix(NetworkUnit __instance, Unit unit)
        {
            if (unit == null)
                return;

            // Binding counts as confirmation: the pending entry for this InstanceId is dropped
            // before cavalry links are read from the spawn token and rider holder.
            UnregisterPendingClassicClientPlace(unit.InstanceId);
            RegisterCavalryFromNetworkUnit(__instance, unit);
        }

        /// <summary>Bolt 绑定时从 SpawnToken / riders 关联骑兵（峰值绝活仅主机 MountUnit 能识别）。</summary>
        private static void RegisterCavalryFromNetworkUnit(NetworkUnit networkUnit, Unit unit)
        {
            if (unit == null)
                return;

            // A token marked as mounted, or one with a mount small network id, links this unit as
            // rider to that mount; if the mount is not found locally, no pair is registered.
            var token = networkUnit?.m_spawnToken;
            if (token != null && (token.IsMounted || token.MountUnitSmallNetworkId != 0))
            {
                var mountManager = ServiceLocator.GetService<INetworkUnitsManager>();
                Unit mount = mountManager?.GetUnitBySmallNetworkId(token.MountUnitSmallNetworkId);
                if (mount != null)
                    RegisterCavalryPair(unit, mount);
            }

            // If this unit holds riders, each rider GameObject (or a child of it) that carries a
            // Unit is linked to this unit as its mount.
            var holder = unit.GetComponent<RiderHolder>();
            if (holder == null || holder.riders == null)
                return;

            foreach (var rider in holder.riders)
            {
                if (rider == null) continue;
                Unit riderUnit = rider.GetComponent<Unit>() ?? rider.GetComponentInChildren<Unit>();
                if (riderUnit != null)
                    RegisterCavalryPair(riderUnit, unit);
            }
        }

        internal static void RegisterCavalryPair(Unit rider, Unit mount)
        {
            // Self-pairs and InstanceId 0 are ignored.
            if (rider == null || mount == null || rider == mount)
                return;

            int riderId = rider.InstanceId;
            int mountId = mount.InstanceId;
            if (riderId == 0 || mountId == 0)
                return;

            // The rider's mount is overwritten. The mount's rider list is deduplicated with
            // Contains, so binding the same pair again adds nothing.
            riderInstanceToMount[riderId] = mountId;
            if (!mountInstanceToRiders.TryGetValue(mountId, out var list))
            {
                list = new List<int>(2);
                mountInstanceToRiders[mountId] = list;
            }
            if (!list.Contains(riderId))
                list.Add(riderId);
        }

        /// <summary>
        /// Handles the id in both roles: as a rider it leaves its mount's list, and as a mount its
        /// rider list is dropped.
        /// </summary>
        private static void UnregisterCavalryUnit(int instanceId)
        {
            if (instanceId == 0)
                return;

            if (riderInstanceToMount.TryGetValue(instanceId, out int mountId))
            {
                riderInstanceToMount.Remove(instanceId);
                if (mountInstanceToRiders.TryGetValue(mountId, out var list))
                    list.Remove(instanceId);
            }
            mountInstanceToRiders.Remove(instanceId);
        }

        /// <summary>
        /// Asks the network units manager first and falls back to a scan of every loaded Unit. Id 0
        /// returns null without searching.
        /// </summary>
        private static Unit FindUnitByInstanceId(int instanceId)
        {
            if (instanceId == 0)
                return null;
            try
            {
                var mgr = ServiceLocator.GetService<INetworkUnitsManager>();
                Unit u = mgr?.GetUnitByInstanceId(instanceId);
                if (u != null)
                    return u;
            }
            catch { }

            var units = Object.FindObjectsOfType<Unit>();
            if (units == null) return null;
            for (int i = 0; i < units.Length; i++)
            {
                if (units[i] != null && units[i].InstanceId == instanceId)
                    return units[i];
            }
            return null;
        }

        /// <summary>
        /// Gathers riders from three sources, each deduplicated into dest and excluding the mount
        /// itself: the mount's RiderHolder, the InstanceId table, and any Mount component whose
        /// OtherData points at this mount. Exceptions in the first or third source skip only that
        /// source.
        /// </summary>
        private static void CollectCavalryRiders(Unit mount, List<Unit> dest)
        {
            if (mount == null || dest == null)
                return;

            try
            {
                var holder = mount.GetComponent<RiderHolder>();
                if (holder != null && holder.riders != null)
                {
                    for (int i = 0; i < holder.riders.Count; i++)
                    {
                        GameObject go = holder.riders[i];
                        if (go == null) continue;
                        Unit rider = go.GetComponent<Unit>() ?? go.GetComponentInChildren<Unit>();
                        if (rider != null && rider != mount && !dest.Contains(rider))
                            dest.Add(rider);
                    }
                }
            }
            catch { }

            if (mountInstanceToRiders.TryGetValue((int)mount.InstanceId, out var byInstance))
            {
                for (int i = 0; i < byInstance.Count; i++)
                {
                    // Each id in the table is resolved back to a live Unit; ids with no live unit
                    // are skipped.
                    Unit rider = FindUnitByInstanceId(byInstance[i]);
                    if (rider != null && rider != mount && !dest.Contains(rider))
                        dest.Add(rider);
                }
            }

            try
            {
                var mounts = Object.FindObjectsOfType<Mount>();
                if (mounts == null) return;
                foreach (var m in mounts)
                {
                    if (m == null || m.OtherData == null || m.OtherData.unit != mount)
                        continue;
                    Unit rider = m.GetComponent<Unit>();
                    if (rider != null && rider != mount && !dest.Contains(rider))
                        dest.Add(rider);
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs on every brush update: expired reservations go first, then the client placement
        /// timeout.
        /// </summary>
        private static void UnitPlacementBrushUpdatePostfix()
        {
            ExpirePlaceOccupancy();
            TickClassicClientPlaceTimeout();
        }

        /// <summary>
        /// Also the postfix for entering battle, so no placement bookkeeping carries into the
        /// battle.
        /// </summary>
        private static void ClearPendingClassicClientPlaces()
        {
            pendingClassicClientPlaces.Clear();
            classicForceClearInstanceIds.Clear();
            placeOccupancies.Clear();
        }

        private static bool OnRemovedUnitPrefix(Unit unit)
        {
            // Units being force-cleared skip the original OnRemovedUnit.
            if (unit != null && classicForceClearInstanceIds.Contains(unit.InstanceId))
                return false;

            // Only a campaign client that is not the host, in placement state, redirects the
            // removal to the server; everything else runs the original.
            if (!GameRoomModeState.IsCampaign ||
                !BoltNetwork.IsClient || BoltNetwork.IsServer || unit == null)
                return true;

            try
            {
                var gsm = ServiceLocator.GetService<GameStateManager>();
                if (gsm == null || gsm.GameState != GameState.PlacementState)
                    return true;
            }
            catch { return true; }

            // Returning false skips the local removal; the server gets a RemoveUnitEvent instead.
            SendClientRemoveRequest(unit);
            return false;
        }

        /// <summary>经典/国度联机底层删除：客机走 RemoveUnitEvent，不删本地副本。</summary>
        private static bool ClientSendRemoveUnitEventPrefix(Unit unit)
        {
            if (unit == null)
                return true;

            // Campaign removals always go through SendClientRemoveRequest.
            if (GameRoomModeState.IsCampaign)
            {
                SendClientRemoveRequest(unit);
                return false;
            }

            // Outside campaign, a unit that is its own root keeps the original path; a rider
            // instead sends the remove event for its mount.
            Unit removeRoot = GetRootPlacementUnit(unit);
            if (removeRoot == null || removeRoot == unit)
                return true;

            try
            {
                var eventToRaise = RemoveUnitEvent.Create(
                    GlobalTargets.OnlyServer, ReliabilityModes.ReliableOrdered);
                eventToRaise.UnitSmallNetworkId = (int)removeRoot.SmallNetworkId;
                eventToRaise.UnitInstanceId = (int)removeRoot.InstanceId;
                eventToRaise.Send();
                return false;
            }
            catch
            {
                // If building or sending the event throws, the original method runs.
                return true;
            }
        }

        internal static void SendClientRemoveRequest(Unit unit)
        {
            // Only a client that is not also the host sends this request.
            if (unit == null || !BoltNetwork.IsClient || BoltNetwork.IsServer)
                return;

            // Falls back to the unit itself when no root is found; the local reservation over the
            // root is released before the request goes out.
            Unit removeRoot = GetRootPlacementUnit(unit) ?? unit;
            try
            {
                ReleasePlaceOccupancyNear(removeRoot.transform.position, GetPlacementSize(removeRoot));
                // Uses RemoteInstanceId when it is nonzero, otherwise the local InstanceId.
                int instanceId = removeRoot.RemoteInstanceId != 0
                    ? removeRoot.RemoteInstanceId
                    : removeRoot.InstanceId;
                var removeEvt = RemoveUnitEvent.Create(
                    GlobalTargets.OnlyServer,
                    ReliabilityModes.ReliableOrdered);
                if (removeEvt != null)
                {
                    removeEvt.UnitSmallNetworkId = (int)removeRoot.SmallNetworkId;
                    removeEvt.UnitInstanceId = instanceId;
                    removeEvt.Send();
                    Debug.Log(
                        $"[Caldalin] UnitPlacementSync: 客机请求删除 InstanceId={instanceId} SmallNetworkId={removeRoot.SmallNetworkId}");
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Caldalin] UnitPlacementSync: 客机请求删除失败: {ex.Message}");
            }
        }

        internal static void SendClientPlaceRequest(
            UnitBlueprint blueprint,
            Team team,
            Vector3 position,
            Quaternion rotation,
            bool isCampaignUnit)
        {
            // Client-side path for sending a placement to the host; nothing is sent while Bolt is
            // not running, on the host, or without a blueprint.
            if (!BoltNetwork.IsRunning || !BoltNetwork.IsClient || BoltNetwork.IsServer || blueprint == null)
                return;

            Vector3 size = GetPlacementSize(blueprint);
            // Only reservations are checked here, not live units; in campaign the host repeats the
            // check including live units.
            if (IsPlacementOccupied(position, size, checkLiveUnits: false))
                return;

            var ev = PlaceUnitEvent.Create(GlobalTargets.OnlyServer, ReliabilityModes.ReliableOrdered);
            ev.UnitId = blueprint.Entity.GUID.m_ID;
            ev.UnitModId = blueprint.Entity.GUID.m_modID;
            ev.Position = position;
            ev.Rotation = rotation;
            ev.IsCampaignUnit = isCampaignUnit;
            // Id 0 means RejectClientPlaceRequest on the host sends no reply for this request.
            ev.UnitInstanceId = 0;
            ev.Send();

            // Reserved after sending, so another click on the same spot within 1.5 seconds is
            // refused by the check above.
            ReservePlaceOccupancy(position, size);
        }

        /// <summary>客机预判拒绝后不再发包；请求发出后遮罩 1.5s，主机确认/拒绝后解除。</summary>
        private static void CanPlacePostfix(UnitBlueprint unitToSpawn, ref Vector3 position, Quaternion rotation, ref bool __result)
        {
            // Can only turn a true result into false, and only for campaign clients that are not
            // the host.
            if (!__result || !GameRoomModeState.IsCampaign || !BoltNetwork.IsClient || BoltNetwork.IsServer)
                return;

            Vector3 size = GetPlacementSize(unitToSpawn);
            // Subtracts the rotated placement offset to get the unit's root point. Example: offset
            // (0, y, 2) with a 90 degree yaw rotates to (2, 0, 0), so position (10, 0, 10) gives
            // root (8, 0, 10). The root point and the given point are both tested.
            Vector3 rootPos = position - GetPlacementOffset(unitToSpawn, rotation);

            if (IsPlacementOccupied(rootPos, size, checkLiveUnits: false) ||
                IsPlacementOccupied(position, size, checkLiveUnits: false))
                __result = false;
        }

        /// <summary>
        /// Accepts a live Unit, or a blueprint whose UnitBase supplies the Unit; anything else
        /// gives null.
        /// </summary>
        private static Unit GetPlacementUnitPrefab(object blueprintOrUnit)
        {
            if (blueprintOrUnit is Unit asUnit)
                return asUnit;
            if (blueprintOrUnit is UnitBlueprint blueprint && blueprint.UnitBase != null)
                return blueprint.UnitBase.GetComponent<Unit>();
            return null;
        }

        /// <summary>
        /// Falls back to 1x1x1 when no unit is found, when reading PlacementSquare throws, or when
        /// x or z is 0.05 or less.
        /// </summary>
        private static Vector3 GetPlacementSize(object blueprintOrUnit)
        {
            Unit u = GetPlacementUnitPrefab(blueprintOrUnit);
            if (u == null)
                return Vector3.one;
            try
            {
                Vector3 size = u.PlacementSquare.Size;
                if (size.x > 0.05f && size.z > 0.05f)
                    return size;
            }
            catch { }
            return Vector3.one;
        }

        private static Vector3 GetPlacementOffset(object blueprintOrUnit, Quaternion rotation)
        {
            Unit u = GetPlacementUnitPrefab(blueprintOrUnit);
            if (u == null)
                return Vector3.zero;
            try
            {
                Vector3 offset = u.PlacementSquare.Offset;
                // Height is zeroed so the offset only moves the point across the XZ plane.
                offset.y = 0f;
                return rotation * offset;
            }
            catch { }
            return Vector3.zero;
        }

        private static void ReservePlaceOccupancy(Vector3 position, Vector3 size)
        {
            // A size with x or z at 0.05 or below is replaced by 1x1x1, the same rule
            // GetPlacementSize applies.
            placeOccupancies.Add(new PlaceOccupancy
            {
                Position = position,
                Size = size.x > 0.05f && size.z > 0.05f ? size : Vector3.one,
                ExpireTime = Time.unscaledTime + PlaceOccupancySeconds
            });
        }

        private static void ExpirePlaceOccupancy()
        {
            float now = Time.unscaledTime;
            // Walks backward so entries can be removed during the loop.
            for (int i = placeOccupancies.Count - 1; i >= 0; i--)
            {
                if (placeOccupancies[i].ExpireTime <= now)
                    placeOccupancies.RemoveAt(i);
            }
        }

        /// <summary>
        /// Removes every reservation overlapping the given box, not only the closest one.
        /// </summary>
        private static void ReleasePlaceOccupancyNear(Vector3 position, Vector3 size)
        {
            for (int i = placeOccupancies.Count - 1; i >= 0; i--)
            {
                var o = placeOccupancies[i];
                if (OccupancyOverlaps(position, size, o.Position, o.Size))
                    placeOccupancies.RemoveAt(i);
            }
        }

        private static bool IsPlacementOccupied(Vector3 position, Vector3 size, bool checkLiveUnits)
        {
            // Expires stale boxes first, so a reservation older than 1.5 seconds never blocks a
            // placement.
            ExpirePlaceOccupancy();
            for (int i = 0; i < placeOccupancies.Count; i++)
            {
                var o = placeOccupancies[i];
                if (OccupancyOverlaps(position, size, o.Position, o.Size))
                    return true;
            }

            if (!checkLiveUnits)
                return false;

            // With checkLiveUnits, every loaded unit that is not a rider and not pooled is also
            // tested, using its own placement size.
            var units = Object.FindObjectsOfType<Unit>();
            if (units == null) return false;
            foreach (var u in units)
            {
                if (u == null || u.IsRider || u.IsInPool) continue;
                Vector3 uSize = GetPlacementSize(u);
                if (OccupancyOverlaps(position, size, u.transform.position, uSize))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Overlap test on X and Z only, ignoring height; each half extent has a floor of 0.25.
        /// Example: x sizes 1 and 2 give half extents 0.5 and 1, so centres 1.4 apart overlap (1.4
        /// &lt; 1.5) and centres 1.5 apart do not. The strict less-than means touching edges do not
        /// count.
        /// </summary>
        private static bool OccupancyOverlaps(Vector3 aPos, Vector3 aSize, Vector3 bPos, Vector3 bSize)
        {
            float ax = Mathf.Max(0.25f, aSize.x * 0.5f);
            float az = Mathf.Max(0.25f, aSize.z * 0.5f);
            float bx = Mathf.Max(0.25f, bSize.x * 0.5f);
            float bz = Mathf.Max(0.25f, bSize.z * 0.5f);
            return Mathf.Abs(aPos.x - bPos.x) < ax + bx && Mathf.Abs(aPos.z - bPos.z) < az + bz;
        }

        /// <summary>主机拒绝客机经典模式放置，客机收到后立即清除本地单位。</summary>
        internal static void RejectClientPlaceRequest(int instanceId)
        {
            // Host-only; an id of 0 never produces a reply.
            if (!BoltNetwork.IsServer || instanceId == 0)
                return;
            try
            {
                // Addressed only to the raiser of the event being handled.
                var reply = ReplyPlaceUnitEvent.Create(GlobalTargets.OnlyRaiser, ReliabilityModes.ReliableOrdered);
                if (reply != null)
                {
                    reply.UnitInstanceId = instanceId;
                    reply.Send();
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Caldalin] UnitPlacementSync: 拒绝客机放置失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Checks run in order: the level's allowed units in campaign, then budget, then the unit
        /// cap in classic. The first failure sends a rejection to the raiser and returns false.
        /// </summary>
        private static bool CanHostAcceptClientPlace(UnitBlueprint unitBlueprint, Team team, int instanceId)
        {
            if (GameRoomModeState.IsCampaign &&
                !CampaignModeSystem.IsUnitAllowedOnBoundLevel(unitBlueprint))
            {
                RejectClientPlaceRequest(instanceId);
                return false;
            }
            var budget = ServiceLocator.GetService<GameModeService>()?.CurrentGameMode?.BattleBudget;
            // The cost from GetUnitCost(true) is cast to int before CanAfford.
            if (budget != null && !budget.CanAfford(team, (int)unitBlueprint.GetUnitCost(true)))
            {
                Debug.Log($"[Caldalin] 拒绝放置：队伍 {team} 金币不足");
                RejectClientPlaceRequest(instanceId);
                return false;
            }

            if (GameRoomModeState.IsClassic)
            {
                var maxUnits = ServiceLocator.GetService<MaxUnitsController>();
                int? max = maxUnits?.GetMaxUnits();
                // FoodCost counts toward the cap. Example: cap 20 and a team count of 18 with
                // FoodCost 3 gives 21 > 20, which is rejected; FoodCost 2 gives exactly 20, which
                // is accepted.
                if (max != null && maxUnits.GetTeamUnitCount(team) + unitBlueprint.FoodCost > max.Value)
                {
                    Debug.Log($"[Caldalin] 拒绝放置：队伍 {team} 已达单位上限 {max.Value}");
                    RejectClientPlaceRequest(instanceId);
                    return false;
                }
            }

            return true;
        }

        /// <summary>丝路等骑兵活动地图：骑兵类兵种也会生成 RiderHolder，须走本表挂载解析，避免误判为步兵。</summary>
        internal static Unit GetRootPlacementUnit(Unit unit)
        {
            // Tries cheaper sources first: a unit with a RiderHolder is its own root, then the
            // rider table, then the unit's own Mount component, then CavalryPossessionPatches,
            // then scans of all Mount and all RiderHolder objects. Exceptions in each step are
            // swallowed and the next step runs; with no match, the unit itself is returned.
            if (unit == null)
                return null;

            try
            {
                if (unit.GetComponent<RiderHolder>() != null)
                    return unit;
            }
            catch { }

            if (riderInstanceToMount.TryGetValue((int)unit.InstanceId, out int mountInstanceId))
            {
                // A table entry whose mount can no longer be found falls through to the component
                // checks below.
                Unit mount = FindUnitByInstanceId(mountInstanceId);
                if (mount != null)
                    return mount;
            }

            try
            {
                Mount mountComponent = unit.GetComponent<Mount>();
                if (mountComponent != null && mountComponent.OtherData != null && mountComponent.OtherData.unit != null)
                    return mountComponent.OtherData.unit;
            }
            catch { }

            try
            {
                Unit viaSharedData = CavalryPossessionPatches.GetMountUnitFromRider(unit);
                if (viaSharedData != null)
                    return viaSharedData;
            }
            catch { }

            try
            {
                Mount[] mounts = Object.FindObjectsOfType<Mount>();
                if (mounts != null)
                {
                    foreach (Mount m in mounts)
                    {
                        if (m == null || m.GetComponent<Unit>() != unit)
                            continue;
                        if (m.OtherData != null && m.OtherData.unit != null)
                            return m.OtherData.unit;
                    }
                }
            }
            catch { }

            try
            {
                RiderHolder[] holders = Object.FindObjectsOfType<RiderHolder>();
                if (holders != null)
                {
                    foreach (RiderHolder holder in holders)
                    {
                        if (holder == null || holder.riders == null)
                            continue;
                        for (int i = 0; i < holder.riders.Count; i++)
                        {
                            GameObject rider = holder.riders[i];
                            if (rider == null)
                                continue;
                            // A shared transform root also counts as a match, so a rider nested in
                            // the same hierarchy resolves to the holder's Unit.
                            if (rider == unit.gameObject ||
                                rider.GetComponent<Unit>() == unit ||
                                rider.GetComponentInChildren<Unit>() == unit ||
                                rider.transform.root == unit.transform.root)
                            {
                                Unit mount = holder.GetComponent<Unit>();
                                if (mount != null)
                                    return mount;
                            }
                        }
                    }
                }
            }
            catch { }

            return unit;
        }

        private static void RemoveUnitInternalPrefix(ref Unit unit)
        {
            if (unit == null)
                return;

            // The ref parameter lets the prefix replace the argument, so the original removal acts
            // on the root mount.
            Unit removeRoot = GetRootPlacementUnit(unit);
            if (removeRoot != null)
                unit = removeRoot;

            // Cleared before collecting so the postfix handles only riders gathered for this
            // removal.
            pendingCavalryRiderCleanup.Clear();
            CollectCavalryRiders(unit, pendingCavalryRiderCleanup);
        }

        private static void RemoveUnitInternalPostfix(Unit unit)
        {
            if (unit != null)
            {
                UnregisterPendingClassicClientPlace(unit.InstanceId);
                UnregisterCavalryUnit(unit.InstanceId);
            }

            // Each collected rider is removed from the pending list and both cavalry tables, and
            // its GameObject is destroyed.
            for (int i = 0; i < pendingCavalryRiderCleanup.Count; i++)
            {
                Unit rider = pendingCavalryRiderCleanup[i];
                if (rider == null) continue;
                UnregisterPendingClassicClientPlace(rider.InstanceId);
                UnregisterCavalryUnit(rider.InstanceId);
                try
                {
                    if (rider.gameObject != null)
                        Object.Destroy(rider.gameObject);
                }
                catch { }
            }
            pendingCavalryRiderCleanup.Clear();
        }

        private static void UnregisterPendingClassicClientPlace(int instanceId)
        {
            // Removes every entry with a matching InstanceId, walking backward.
            for (int i = pendingClassicClientPlaces.Count - 1; i >= 0; i--)
            {
                if (pendingClassicClientPlaces[i].InstanceId == instanceId)
                    pendingClassicClientPlaces.RemoveAt(i);
            }
        }

        private static void TickClassicClientPlaceTimeout()
        {
            if (pendingClassicClientPlaces.Count == 0)
                return;

            // If confirmation no longer applies, because the mode changed or this peer is not a
            // client, all placement bookkeeping is cleared.
            if (!ClientPlacementNeedsConfirmation || !BoltNetwork.IsClient)
            {
                ClearPendingClassicClientPlaces();
                return;
            }

            float now = Time.unscaledTime;
            for (int i = pendingClassicClientPlaces.Count - 1; i >= 0; i--)
            {
                var pending = pendingClassicClientPlaces[i];
                var unit = pending.Unit;
                if (unit == null)
                {
                    pendingClassicClientPlaces.RemoveAt(i);
                    continue;
                }
                // A unit that has gained a NetworkId is bound and leaves the list without being
                // cleared.
                if (unit.NetworkId != 0UL)
                {
                    pendingClassicClientPlaces.RemoveAt(i);
                    continue;
                }
                // Example: a unit placed at unscaled time 12.0 is still waiting at 16.9 and is
                // cleared on the first update at or after 17.0.
                if (now - pending.Time < ClassicClientPlaceTimeout)
                    continue;

                pendingClassicClientPlaces.RemoveAt(i);
                ForceClearUnsyncedClassicClientUnit(unit, pending.InstanceId);
            }
        }

        private static void ForceClearUnsyncedClassicClientUnit(Unit unit, int instanceId)
        {
            if (unit == null) return;
            try
            {
                // The id is held in classicForceClearInstanceIds only while the removal runs, so
                // OnRemovedUnitPrefix skips the original OnRemovedUnit for it; without a brush,
                // the GameObject is destroyed directly.
                classicForceClearInstanceIds.Add(instanceId);
                var brush = ServiceLocator.GetService<GameModeService>()?.CurrentGameMode?.Brush;
                if (brush != null)
                    brush.RemoveUnitInternal(unit, unit.Team);
                else
                    Object.Destroy(unit.gameObject);
                Debug.LogWarning(
                    $"[Caldalin] UnitPlacementSync: 客机放置超时未确认，已清除本地单位 (UnitInstanceId={instanceId})");
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Caldalin] UnitPlacementSync: 超时清除本地单位失败: {ex.Message}");
            }
            finally
            {
                classicForceClearInstanceIds.Remove(instanceId);
            }
        }
    }
}
