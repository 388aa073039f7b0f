/*
 * Keeps unit identities consistent between a Bolt server and its clients through Harmony patches
 * and one persistent helper object. Each client draws the InstanceIds of units it spawns from its
 * own 2048-wide range, chosen from its server connection id. It then reports each
 * (RemoteInstanceId, InstanceId) pair so the server can store the mapping on its authoritative
 * unit. Clients also report battle-scene presence as false outside the game scene, record units
 * they remove locally, and once a second re-run the spawn state machine for server units whose
 * local copy was destroyed without such a removal. The UnitSpawnToken serializer is replaced on
 * both ends with a layout that writes Team in 16 bits and writes optional blocks only when
 * present.
 */
using System;
using System.Reflection;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.UnitPlacement;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using UdpKit;
using TFBGames;
using Photon.Bolt;

namespace Caldalin
{
    /// <summary>
    /// 单位身份修复：InstanceId 槽位 + InstanceId 互换 + 食客检测 + 单位复制自愈 + Token 读写
    ///
    /// 1) 客户端按自身 ServerConnectionId 计算 0..15 槽位，每个槽位 2048 个 InstanceId
    /// 2) 客户端在 OnSpawnedUnitOnClient 之后发
    ///    UnitIdsEvent(RemoteInstanceId, InstanceId)，服务端回填权威单位的 RemoteInstanceId
    /// 3) NetworkUnit.IsInBattleScene()：客户端不在游戏场景或处于主菜单时返回 false，
    ///    残留副本随之被清理
    /// 4) UnitSelfHealRunner（ZERO-1）：检测生成状态机已完成但本地副本已被销毁的服务端单位，
    ///    复位并重跑生成状态机来重新生成副本（最近被本地卸载的单位除外）
    /// 5) UnitSpawnToken 读写替换：Team 用 16 bit 写入，并附带可选字段
    /// </summary>
    static class UnitIdentityFixes
    {
        /// <summary>
        /// These reflection handles are resolved once; each is null if the named private member
        /// does not exist, and the code using them then returns early.
        /// </summary>
        private static readonly FieldInfo InstanceIdGeneratorField =
            AccessTools.Field(typeof(NetworkUnitsManager), "m_instanceIDGenerator");

        private static readonly FieldInfo NetworkUnitStateField =
            AccessTools.Field(typeof(NetworkUnit), "m_state");
        private static readonly MethodInfo NetworkUnitSetStateMethod =
            AccessTools.Method(typeof(NetworkUnit), "SetState");

        // 最近被卸载的单位 NetworkId → 卸载时间：哨兵 Runner 复活时跳过刚卸载的单位，
        // 避免把合法的角色切换/死亡当成"丢失"再次生成
        private static readonly System.Collections.Generic.Dictionary<ulong, float> recentlyRemoved =
            new System.Collections.Generic.Dictionary<ulong, float>();

        /// <summary>
        /// Sixteen slots of 2048 ids cover exactly 32768 values, the negative half of a short, from
        /// -32768 to -1.
        /// </summary>
        private const int SlotCount = 16;
        private const int SlotSize = 2048;
        /// <summary>
        /// Team occupies 16 bits in the spawn token, and Write and Read use this same width.
        /// </summary>
        private const int TeamBits = 16;

        // 哨兵下次扫描的时间（每秒最多一次）
        private static float nextHeal;

        /// <summary>
        /// 此 DLL 同时被 Host/Client 加载，补丁内部按 Host/Client 区分行为
        /// </summary>
        public static void ApplyPatches()
        {
            var harmony = new Harmony("Caldalin.UnitIdentity");

            // 1) 客户端单位 InstanceId 槽位化
            harmony.Patch(
                AccessTools.Method(typeof(NetworkUnitsManager), "OnSpawnedUnitOnClient"),
                prefix: new HarmonyMethod(typeof(UnitIdentityFixes), nameof(OnSpawnedUnitOnClientPrefix)),
                postfix: new HarmonyMethod(typeof(UnitIdentityFixes), nameof(OnSpawnedUnitOnClientPostfix)));

            // 2) 服务端回填 RemoteInstanceId —— 必须 Prefix(返回false)把原方法整个替换掉，
            //    不能用 Postfix，否则原方法会再次覆写刚才的赋值
            harmony.Patch(
                AccessTools.Method(typeof(NetworkUnitsManager), "OnEvent", new Type[] { typeof(UnitIdsEvent) }),
                prefix: new HarmonyMethod(typeof(UnitIdentityFixes), nameof(OnUnitIdsEventPrefix)));

            // 3) 食客修复
            harmony.Patch(
                AccessTools.Method(typeof(NetworkUnit), "IsInBattleScene"),
                postfix: new HarmonyMethod(typeof(UnitIdentityFixes), nameof(IsInBattleScenePostfix)));

            // 4) 记录本地卸载的单位，供哨兵区分"合法卸载"与"丢失副本"
            harmony.Patch(
                AccessTools.Method(typeof(UnitPlacementBrush), "RemoveUnitInternal", new Type[] { typeof(Unit), typeof(Team) }),
                prefix: new HarmonyMethod(typeof(UnitIdentityFixes), nameof(RemoveUnitInternalPrefix)));

            // 5) ZERO-1：注册单位自愈哨兵
            GameObject runner = new GameObject("MP16_UnitSelfHeal");
            // DontDestroyOnLoad keeps the runner alive across scene loads, and HideAndDontSave
            // keeps it out of the hierarchy and scene saves; HealMissingCopies itself decides when
            // to act.
            UnityEngine.Object.DontDestroyOnLoad(runner);
            runner.hideFlags = HideFlags.HideAndDontSave;
            runner.AddComponent<UnitSelfHealRunner>();

            // 6) 单位 spawn token：替换原有读写
            harmony.Patch(
                AccessTools.Method(typeof(UnitSpawnToken), "Write"),
                prefix: new HarmonyMethod(typeof(UnitIdentityFixes), nameof(TokenWritePrefix)));
            // Write and Read are replaced as a pair; both ends must use the same layout for tokens
            // to decode.
            harmony.Patch(
                AccessTools.Method(typeof(UnitSpawnToken), "Read"),
                prefix: new HarmonyMethod(typeof(UnitIdentityFixes), nameof(TokenReadPrefix)));

            Debug.Log("[Caldalin] UnitIdentityFixes 补丁应用完成");
        }

        // ---- 槽位计算（客户端 0..15 × 2048，从 -32768 起）----
        internal static int GetClientSlot()
        {
            // Connection ids wrap modulo 16, so ids 3 and 19 share slot 3, and connection id 0
            // maps to slot 15.
            uint connId = PossessionSync.GetMyServerConnectionId();
            if (connId == 0) return 15; // Host 不会走客户端路径
            return (int)(connId % SlotCount);
        }

        /// <summary>
        /// OnSpawnedUnitOnClient 执行前：若 InstanceId 生成器还没初始化，
        /// 把它设置成本客户端专属段，使客户端生成的单位 InstanceId 在各自独立区间
        /// </summary>
        static void OnSpawnedUnitOnClientPrefix(NetworkUnitsManager __instance)
        {
            if (InstanceIdGeneratorField == null) return;
            object gen = InstanceIdGeneratorField.GetValue(__instance);
            // Only the first call per manager installs the range, so a generator that is already
            // present is kept as is.
            if (gen != null) return; // 已初始化则保持不变

            int slot = GetClientSlot();
            // Example: slot 3 gives start -32768 + 3*2048 = -26624 and end -24577; slot 15 gives
            // -2048..-1.
            int start = -32768 + slot * SlotSize;
            int end = start + SlotSize - 1;
            InstanceIdGeneratorField.SetValue(__instance,
                new NetworkIDGenerator(start, end, reverse: false));
            Debug.Log($"[Caldalin] 客机单位 InstanceId 区间: {start}..{end}");
        }

        /// <summary>
        /// OnSpawnedUnitOnClient 执行后：
        /// 以 (RemoteInstanceId, InstanceId) 向服务端发送 InstanceId 互换事件
        /// </summary>
        static void OnSpawnedUnitOnClientPostfix(Unit unit)
        {
            if (unit == null) return;
            if (!BoltNetwork.IsClient) return;
            // A zero in any of the three ids means the unit is not yet linked, so nothing is sent.
            if (unit.NetworkId == 0 || unit.InstanceId == 0 || unit.RemoteInstanceId == 0) return;

            try
            {
                // Sent reliably and in order to the server only; if posting fails, the failure is
                // logged and the server never gets the mapping for this unit.
                UnitIdsEvent.Post(GlobalTargets.OnlyServer, ReliabilityModes.ReliableOrdered,
                    unit.RemoteInstanceId, unit.InstanceId);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Caldalin] UnitIdentityFixes: 发送 UnitIdsEvent 失败: {ex.Message}");
            }
        }

        /// <summary>服务端：收到客户端的 InstanceId 互换事件，回填到权威单位</summary>
        static bool OnUnitIdsEventPrefix(UnitIdsEvent idsEvent)
        {
            // Clients run the original handler; on the server this prefix always returns false, so
            // the original is replaced entirely.
            if (!BoltNetwork.IsServer || idsEvent == null) return true; // 非服务端走原方法

            if (idsEvent.UnitRemoteInstanceId == 0) return false; // 数据无效直接丢弃

            // 查找匹配单位并赋值
            INetworkUnitsManager mgr = ServiceLocator.GetService<INetworkUnitsManager>();
            Unit unit = mgr?.GetUnitByInstanceId(idsEvent.UnitInstanceId);
            // Only a server unit that still has no RemoteInstanceId and did not come from a client
            // is filled, so the first report wins and later duplicates are ignored; the incoming
            // value is cast to short.
            if (unit != null && unit.RemoteInstanceId == 0 && !unit.OriginatesFromClient)
            {
                unit.RemoteInstanceId = (short)idsEvent.UnitRemoteInstanceId;
            }

            return false;
        }

        /// <summary>
        /// 食客修复：客户端不在游戏场景或处于主菜单时返回 false，
        /// 使残留副本被清理
        /// </summary>
        static void IsInBattleScenePostfix(ref bool __result)
        {
            // The result is only ever turned from true to false, and only on clients; the server's
            // answer is untouched.
            if (__result && BoltNetwork.IsClient)
            {
                if (!TABSSceneManager.IsInGameScene() || TABSSceneManager.IsInMainMenuScene())
                    __result = false;
            }
        }

        static void RemoveUnitInternalPrefix(Unit unit)
        {
            if (unit != null && unit.NetworkId != 0 && BoltNetwork.IsClient)
            {
                // Unscaled time is used so the 15-second expiry in HealMissingCopies is unaffected
                // by time scaling.
                recentlyRemoved[unit.NetworkId] = Time.unscaledTime;
            }
        }

        /// <summary>
        /// ZERO-1：哨兵调用，每秒最多一次。扫描生成状态机已完成但本地副本已被销毁的服务端单位，
        /// 帮它们重跑生成状态机
        /// </summary>
        internal static void HealMissingCopies()
        {
            // Update calls this every frame; the next scan time is set before the other guards, so
            // even a scan that bails out waits a full second of unscaled time.
            if (Time.unscaledTime < nextHeal) return;
            nextHeal = Time.unscaledTime + 1f;

            if (!BoltNetwork.IsRunning || !BoltNetwork.IsClient) return;
            if (NetworkUnitStateField == null || NetworkUnitSetStateMethod == null) return;
            if (!TABSSceneManager.IsInGameScene()) return; // 大厅/加载/准备阶段交给游戏原生流程

            GameStateManager gsm = ServiceLocator.GetService<GameStateManager>();
            if (gsm == null || gsm.GameState != GameState.BattleState) return;

            BaseGameMode gm = ServiceLocator.GetService<GameModeService>()?.CurrentGameMode;
            // 无游戏模式或放置阶段（ForceRespawn 状态机）运行中不介入
            if (gm == null || (gm.EnterPlacementStateSequencer != null && gm.EnterPlacementStateSequencer.IsRunning)) return;

            // 清理过期的卸载记录
            float now = Time.unscaledTime;
            // Entries older than 15 seconds are dropped: a unit removed at 100.0 stays protected
            // until unscaled time passes 115.0. Keys are copied to a list first because the
            // dictionary cannot be modified while it is being enumerated.
            foreach (ulong key in recentlyRemoved.Where(kv => now - kv.Value > 15f).Select(kv => kv.Key).ToList())
                recentlyRemoved.Remove(key);

            // The target state is parsed by name from the field's own enum type, so no
            // compile-time reference to that enum is needed; it is parsed once per scan.
            object spawnState = Enum.Parse(NetworkUnitStateField.FieldType, "WaitingToSpawnLocalCopy");

            foreach (BoltEntity entity in BoltNetwork.Entities)
            {
                // Only attached, state-bearing entities owned by another peer are considered.
                if (entity == null || entity.IsOwner || !entity.IsAttached) continue;
                if (!entity.StateIs<IUnitState>()) continue;

                // 只处理状态机已走完(Done)而本地副本已被销毁的单位；正在走状态机的单位会自行完成
                NetworkUnit networkUnit = entity.GetComponent<NetworkUnit>();
                // Unity overloads == so that a destroyed object compares equal to null while the
                // reference is still set; this keeps only units whose Unit reference exists but
                // whose object was destroyed, skipping never-assigned references and live copies.
                if (networkUnit == null || ReferenceEquals(networkUnit.Unit, null) || networkUnit.Unit != null) continue;
                // The state is compared by its enum name, so only units whose state machine
                // reports Done go on.
                if (NetworkUnitStateField.GetValue(networkUnit)?.ToString() != "Done") continue;

                // 最近被本地卸载的单位属于合法卸载，跳过
                bool wasRecentlyRemoved = recentlyRemoved.ContainsKey(entity.NetworkId.PackedValue);
                if (!wasRecentlyRemoved)
                {
                    Debug.LogWarning($"[Caldalin] 单位本地副本丢失，重新生成 NetworkId={entity.NetworkId.PackedValue}");
                    try
                    {
                        // The field is written directly and then SetState is invoked with the same
                        // value; an exception from either is logged and the scan moves on to the
                        // next entity.
                        NetworkUnitStateField.SetValue(networkUnit, spawnState);
                        NetworkUnitSetStateMethod.Invoke(networkUnit, new object[] { spawnState });
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning($"[Caldalin] 重新生成本地副本失败: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>是否为尚未联网的本地单位（非远端副本）</summary>
        internal static bool IsLinkableLocalUnit(Unit unit)
        {
            // True only for a unit whose NetworkId is 0 and that is not a local copy of a remote
            // unit.
            return unit != null && unit.NetworkId == 0 && !unit.IsLocalCopyOfRemoteUnit;
        }

        // 读写顺序必须一致
        private static bool TokenWritePrefix(UnitSpawnToken __instance, UdpPacket packet)
        {
            // A zero small network id counts as absent, so the copy-source and mount blocks are
            // written only for nonzero ids.
            bool hasCopySource = __instance.CopyOfUnitSmallNetworkId != 0;
            bool hasMountLink = __instance.MountUnitSmallNetworkId != 0;

            packet.WriteBool(hasCopySource);
            packet.WriteBool(hasMountLink);
            packet.WriteInt(__instance.UnitId);
            packet.WriteInt(__instance.UnitModId);
            packet.WriteInt(__instance.Team, TeamBits);
            packet.WriteBool(__instance.IsMounted);
            // MountSitId must fit in 4 bits (0..15) and SpawnSource in 1 bit (0 or 1).
            packet.WriteInt(__instance.MountSitId, 4);
            packet.WriteInt(__instance.SpawnSource, 1);
            packet.WriteShort(__instance.LinkToUnitInstanceId);
            packet.WriteBool(__instance.IsRiderWithLinkedMount);
            packet.WriteShort(__instance.InstanceId);
            packet.WriteUShort(__instance.SmallNetworkId);
            packet.WriteBool(__instance.IsInPool);

            // Optional blocks follow the fixed fields in the order copy source, mount link, pool
            // info, matching the order of their flags.
            if (hasCopySource)
            {
                packet.WriteUShort(__instance.CopyOfUnitSmallNetworkId);
                MultiplayerHelper.WriteTabsPosition(packet, __instance.CopyOfUnitSpawnPosition);
            }

            if (hasMountLink)
            {
                packet.WriteUShort(__instance.MountUnitSmallNetworkId);
            }

            if (__instance.IsInPool)
            {
                packet.WriteInt(__instance.PoolInfo.Value.PoolIndex, 4);
                packet.WriteShort(__instance.PoolInfo.Value.PoolId);
            }

            // Returning false skips the original Write, so only this layout is sent.
            return false;
        }

        private static bool TokenReadPrefix(UnitSpawnToken __instance, UdpPacket packet)
        {
            // The two flags come first because they were written first; every later read must
            // mirror TokenWritePrefix in order and bit width.
            bool hasCopySource = packet.ReadBool();
            bool hasMountLink = packet.ReadBool();
            __instance.UnitId = packet.ReadInt();
            __instance.UnitModId = packet.ReadInt();
            __instance.Team = packet.ReadInt(TeamBits);
            __instance.IsMounted = packet.ReadBool();
            __instance.MountSitId = packet.ReadInt(4);
            __instance.SpawnSource = packet.ReadInt(1);
            __instance.LinkToUnitInstanceId = packet.ReadShort();
            __instance.IsRiderWithLinkedMount = packet.ReadBool();
            __instance.InstanceId = packet.ReadShort();
            __instance.SmallNetworkId = packet.ReadUShort();
            // IsInPool is kept in a local variable; pool data reaches the token only through
            // PoolInfo below, and only when this flag is true.
            bool isInPool = packet.ReadBool();

            // When a flag is false, the matching fields keep whatever values the instance already
            // had.
            if (hasCopySource)
            {
                __instance.CopyOfUnitSmallNetworkId = packet.ReadUShort();
                __instance.CopyOfUnitSpawnPosition = MultiplayerHelper.ReadTabsPosition(packet);
            }

            if (hasMountLink)
            {
                __instance.MountUnitSmallNetworkId = packet.ReadUShort();
            }

            if (isInPool)
            {
                int poolIndex = packet.ReadInt(4);
                short poolId = packet.ReadShort();
                __instance.PoolInfo = new UnitPoolInfo(poolIndex, poolId, false);
            }

            return false;
        }
    }

    /// <summary>
    /// ZERO-1：纯客户端单位自愈哨兵（由 UnitIdentityFixes.ApplyPatches 创建）
    /// </summary>
    internal class UnitSelfHealRunner : MonoBehaviour
    {
        void Update()
        {
            // Called every frame; the once-per-second limit lives inside HealMissingCopies.
            UnitIdentityFixes.HealMissingCopies();
        }
    }
}
