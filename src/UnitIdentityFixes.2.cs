/*
 * Patches the game's networked unit handling through Harmony so that client and server agree on
 * unit identity and clients keep their battle units. ApplyPatches installs every hook and creates
 * a persistent object whose per-frame update drives the self-heal check. On a client, the first
 * spawn gives the unit manager its own InstanceId range, chosen by connection slot. Each later
 * spawn posts an id pair to the server, and the server's event hook records the remote id on the
 * matching unit. Placement removals are timestamped in a shared dictionary that the self-heal pass
 * consults and prunes. The token read and write hooks replace the original serializer and must
 * keep the same field order.
 */
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using UdpKit;
using UnityEngine;
using Photon.Bolt;
using TFBGames;
using HarmonyLib;
using Unit = Landfall.TABS.Unit;

namespace Caldalin
{
    /// <summary>
    /// 单位身份识别相关的修复。
    ///
    /// 一、客机生成的单位各自使用一段互不重叠的 InstanceId 区间（按连接 ID 分 16 槽，
    ///    每槽 2048 个，从 short.MinValue 起）。生成后客机用 UnitIdsEvent 把
    ///    "服务器 InstanceId -> 客机 InstanceId"告诉服务器，服务器据此补写
    ///    对应单位的 RemoteInstanceId。
    ///
    /// 二、客机不在游戏场景或处于主菜单场景时，NetworkUnit.IsInBattleScene() 不再
    ///    返回 true，避免回合结束后客机把存活的单位全部销毁。
    ///
    /// 三、战斗中本地副本已被销毁的单位，由自愈组件每秒检查一次并重新生成；
    ///    客机上刚在摆兵时移除的单位 15 秒内不参与。
    ///
    /// 四、UnitSpawnToken 的紧凑读写：可选字段只在存在时写出。
    /// </summary>
    internal static class UnitIdentityFixes
    {
        // 每个客机槽位独占 2048 个连续 InstanceId，共 16 槽，槽位 = 连接 ID 取模。
        private const int SlotCount = 16;
        /// <summary>
        /// 16 slots of 2048 ids cover 32768 values, exactly the negative short range -32768..-1, so
        /// no client range can reach zero or positive ids.
        /// </summary>
        private const int SlotSize = 2048;

        /// <summary>
        /// Bit width used for Team in both the token writer and the reader; the two must stay
        /// equal.
        /// </summary>
        private const int TeamBits = 16;

        /// <summary>
        /// Earliest Time.unscaledTime at which HealMissingCopies may run again; it starts at 0, so
        /// the first call runs.
        /// </summary>
        private static float nextHeal;

        public static void ApplyPatches()
        {
            var harmony = new Harmony("Caldalin.UnitIdentity");

            harmony.Patch(
                AccessTools.Method(typeof(NetworkUnitsManager), nameof(NetworkUnitsManager.OnSpawnedUnitOnClient)),
                prefix: new HarmonyMethod(typeof(UnitIdentityFixes), nameof(OnSpawnedUnitOnClientPrefix)),
                postfix: new HarmonyMethod(typeof(UnitIdentityFixes), nameof(OnSpawnedUnitOnClientPostfix))
            );

            harmony.Patch(
                AccessTools.Method(typeof(NetworkUnitsManager), nameof(NetworkUnitsManager.OnEvent),
                    new[] { typeof(UnitIdsEvent) }),
                prefix: new HarmonyMethod(typeof(UnitIdentityFixes), nameof(OnUnitIdsEventPrefix))
            );

            harmony.Patch(
                AccessTools.Method(typeof(NetworkUnit), nameof(NetworkUnit.IsInBattleScene)),
                postfix: new HarmonyMethod(typeof(UnitIdentityFixes), nameof(IsInBattleScenePostfix))
            );

            // 记录客机在摆兵时移除的单位，自愈时跳过它们
            harmony.Patch(
                AccessTools.Method(
                    typeof(Landfall.TABS.UnitPlacement.UnitPlacementBrush),
                    nameof(Landfall.TABS.UnitPlacement.UnitPlacementBrush.RemoveUnitInternal),
                    new[] { typeof(Landfall.TABS.Unit), typeof(Landfall.TABS.Team) }),
                prefix: new HarmonyMethod(typeof(UnitIdentityFixes), nameof(RemoveUnitInternalPrefix))
            );

            // The runner lives on an object that survives scene loads and is hidden from the
            // hierarchy, so healing keeps running across battles without being saved with a scene.
            var selfHealRunner = new GameObject("MP16_UnitSelfHeal");
            Object.DontDestroyOnLoad(selfHealRunner);
            selfHealRunner.hideFlags = HideFlags.HideAndDontSave;
            selfHealRunner.AddComponent<UnitSelfHealRunner>();

            // The write and read prefixes both return false, so together they fully replace the
            // token format; patching only one side would desynchronise the packet layout.
            harmony.Patch(
                AccessTools.Method(typeof(UnitSpawnToken), nameof(UnitSpawnToken.Write)),
                prefix: new HarmonyMethod(typeof(UnitIdentityFixes), nameof(TokenWritePrefix))
            );
            harmony.Patch(
                AccessTools.Method(typeof(UnitSpawnToken), nameof(UnitSpawnToken.Read)),
                prefix: new HarmonyMethod(typeof(UnitIdentityFixes), nameof(TokenReadPrefix))
            );

            Debug.Log("[Caldalin] UnitIdentityFixes 补丁应用完成");
        }

        // 客机槽位：服务器连接 ID 取模；连接 ID 未知（为 0）时使用最后一个槽位。
        internal static int GetClientSlot()
        {
            // Example: connection id 19 gives 19 % 16 = slot 3, and ids 35 and 3 share slot 3 as
            // well.
            uint id = PossessionSync.GetMyServerConnectionId();
            if (id == 0) return SlotCount - 1;
            return (int)(id % SlotCount);
        }

        private static void OnSpawnedUnitOnClientPrefix(NetworkUnitsManager __instance)
        {
            // The generator is created only once, before the original spawn handler runs, so a
            // range set up earlier is kept for the rest of the session.
            if (__instance.m_instanceIDGenerator != null) return;

            // Slot 3 gives start = -32768 + 3 * 2048 = -26624 and end = -24577; the fallback slot
            // 15 gives -2048..-1.
            int start = short.MinValue + GetClientSlot() * SlotSize;
            __instance.m_instanceIDGenerator = new NetworkIDGenerator(start, start + SlotSize - 1, false);
            Debug.Log($"[Caldalin] 客机单位 InstanceId 区间: {start}..{start + SlotSize - 1}");
        }

        // 把"服务器 InstanceId -> 客机 InstanceId"的映射发给服务器，由服务器补写 RemoteInstanceId。
        private static void OnSpawnedUnitOnClientPostfix(Unit unit)
        {
            // The pair is only worth sending when the unit has a network id and both instance ids,
            // because the server cannot link it otherwise.
            if (unit == null || !BoltNetwork.IsClient || unit.NetworkId == 0 || unit.InstanceId == 0 || unit.RemoteInstanceId == 0)
                return;

            try
            {
                // Sent reliable and ordered to the server only; any exception is caught so a
                // failed send logs a warning instead of interrupting the spawn.
                UnitIdsEvent.Post(GlobalTargets.OnlyServer, ReliabilityModes.ReliableOrdered,
                    (int)unit.RemoteInstanceId, (int)unit.InstanceId);
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning($"[Caldalin] UnitIdentityFixes: 发送 UnitIdsEvent 失败: {ex.Message}");
            }
        }

        // 服务器侧：为尚未记录远端实例 ID、且不是来自客机的单位补写 RemoteInstanceId。
        // 返回 false 跳过原方法；非服务器时走原版流程。
        private static bool OnUnitIdsEventPrefix(UnitIdsEvent idsEvent)
        {
            // Returning true lets the original handler run on clients and for a null event; every
            // other path below returns false and replaces it.
            if (!BoltNetwork.IsServer || idsEvent == null) return true;
            if (idsEvent.UnitRemoteInstanceId == 0)
            {
                // A zero remote id carries no mapping, so the event is consumed without touching
                // any unit.
                return false;
            }

            var manager = ServiceLocator.GetService<INetworkUnitsManager>();
            var unit = manager?.GetUnitByInstanceId(idsEvent.UnitInstanceId);
            // Only the first mapping for a unit is written, because later events find
            // RemoteInstanceId already non-zero; units that came from a client are left alone.
            if (unit != null && unit.RemoteInstanceId == 0 && !unit.OriginatesFromClient)
                unit.RemoteInstanceId = (short)idsEvent.UnitRemoteInstanceId;
            return false;
        }

        private static void IsInBattleScenePostfix(ref bool __result)
        {
            // 客机不在游戏场景或处于主菜单场景时不算"在战斗场景"，
            // 否则回合结束后客机会把存活单位全部销毁。
            if (__result && BoltNetwork.IsClient && (!TABSSceneManager.IsInGameScene() || TABSSceneManager.IsInMainMenuScene()))
                __result = false;
        }

        // 客机上被主动移除的单位记下时间，自愈时不把它们重新生成。
        private static void RemoveUnitInternalPrefix(Unit unit)
        {
            // Re-removing the same NetworkId overwrites its timestamp, which restarts its
            // 15-second exclusion window.
            if (unit != null && unit.NetworkId != 0 && BoltNetwork.IsClient)
                recentlyRemoved[unit.NetworkId] = Time.unscaledTime;
        }

        // NetworkId -> 移除时间（unscaledTime）
        private static readonly Dictionary<ulong, float> recentlyRemoved =
            new Dictionary<ulong, float>();

        internal static void HealMissingCopies()
        {
            // The next time is advanced before the other checks, so the scan runs at most once per
            // second even while none of the conditions below hold.
            if (Time.unscaledTime < nextHeal) return;
            nextHeal = Time.unscaledTime + 1f;

            if (!BoltNetwork.IsRunning || !BoltNetwork.IsClient || !TABSSceneManager.IsInGameScene()) return;

            var state = ServiceLocator.GetService<GameStateManager>();
            var mode = ServiceLocator.GetService<GameModeService>()?.CurrentGameMode;
            if (state == null || state.GameState != GameState.BattleState) return;
            if (mode == null || (mode.EnterPlacementStateSequencer != null && mode.EnterPlacementStateSequencer.IsRunning)) return;

            // Keys are copied to a list first because removing from a dictionary while enumerating
            // it throws. Example: removed at 100.0, the entry is dropped at 115.5 but still kept
            // at exactly 115.0, since the test is strictly greater than 15.
            foreach (ulong networkId in recentlyRemoved.Where(kv => Time.unscaledTime - kv.Value > 15f).Select(kv => kv.Key).ToList())
                recentlyRemoved.Remove(networkId);

            foreach (var entity in BoltNetwork.Entities)
            {
                // Only remote, attached unit entities are considered; the owner's own units are
                // never respawned here.
                if (entity == null || entity.IsOwner || !entity.IsAttached || !entity.StateIs<IUnitState>()) continue;
                var networkUnit = entity.GetComponent<NetworkUnit>();
                // 只处理本地副本引用仍在、但对象已被销毁的单位。
                if (networkUnit == null || ReferenceEquals(networkUnit.Unit, null) || networkUnit.Unit != null) continue;
                if (networkUnit.m_state != NetworkUnit.State.BattleEnded) continue;
                if (recentlyRemoved.ContainsKey(entity.NetworkId.PackedValue)) continue; // 摆兵时移除

                Debug.LogWarning($"[Caldalin] 单位本地副本丢失，重新生成 NetworkId={entity.NetworkId.PackedValue}");
                // Switching the component back to SpawnByToken rebuilds the local copy; a failure
                // is logged and the loop moves on to the next entity.
                try { networkUnit.SetState(NetworkUnit.State.SpawnByToken); }
                catch (System.Exception ex) { Debug.LogWarning($"[Caldalin] 重新生成本地副本失败: {ex.Message}"); }
            }
        }

        // 本机生成、且不是远端单位本地副本的单位。
        internal static bool IsLinkableLocalUnit(Unit unit)
        {
            // True only for a unit that has no NetworkId yet and is not a local copy of a unit
            // owned elsewhere.
            return unit != null && unit.NetworkId == 0 && !unit.IsLocalCopyOfRemoteUnit;
        }

        // 紧凑序列化：可选字段只在存在时写出，返回 false 跳过原方法。
        private static bool TokenWritePrefix(UnitSpawnToken __instance, UdpPacket packet)
        {
            bool hasCopyOf = __instance.CopyOfUnitSmallNetworkId != 0;
            bool hasMount = __instance.MountUnitSmallNetworkId != 0;
            // The two presence bits come first so the reader knows which optional blocks follow
            // before it reaches them.
            packet.WriteBool(hasCopyOf);
            packet.WriteBool(hasMount);

            packet.WriteInt(__instance.UnitId);
            packet.WriteInt(__instance.UnitModId);
            packet.WriteInt(__instance.Team, TeamBits);
            packet.WriteBool(__instance.IsMounted);
            // MountSitId gets 4 bits (0..15) and SpawnSource 1 bit (0 or 1) in both writer and
            // reader.
            packet.WriteInt(__instance.MountSitId, 4);
            packet.WriteInt(__instance.SpawnSource, 1);
            packet.WriteShort(__instance.LinkToUnitInstanceId);
            packet.WriteBool(__instance.IsRiderWithLinkedMount);
            packet.WriteShort(__instance.InstanceId);
            packet.WriteUShort(__instance.SmallNetworkId);
            // This IsInPool bit is what the reader treats as the pool-info presence flag.
            packet.WriteBool(__instance.IsInPool);

            // Optional blocks are written in a fixed order (copy source, mount, pool), and the
            // reader must consume them in the same order.
            if (hasCopyOf)
            {
                packet.WriteUShort(__instance.CopyOfUnitSmallNetworkId);
                MultiplayerHelper.WriteTabsPosition(packet, __instance.CopyOfUnitSpawnPosition);
            }
            if (hasMount)
                packet.WriteUShort(__instance.MountUnitSmallNetworkId);
            if (__instance.IsInPool)
            {
                // PoolIndex gets 4 bits, so it must fit in 0..15.
                packet.WriteInt(__instance.PoolInfo.Value.PoolIndex, 4);
                packet.WriteShort(__instance.PoolInfo.Value.PoolId);
            }
            return false;
        }

        private static bool TokenReadPrefix(UnitSpawnToken __instance, UdpPacket packet)
        {
            bool hasCopyOf = packet.ReadBool();
            bool hasMount = packet.ReadBool();

            __instance.UnitId = (int)packet.ReadInt();
            __instance.UnitModId = (int)packet.ReadInt();
            __instance.Team = packet.ReadInt(TeamBits);
            __instance.IsMounted = packet.ReadBool();
            __instance.MountSitId = packet.ReadInt(4);
            __instance.SpawnSource = packet.ReadInt(1);
            __instance.LinkToUnitInstanceId = packet.ReadShort();
            __instance.IsRiderWithLinkedMount = packet.ReadBool();
            __instance.InstanceId = packet.ReadShort();
            __instance.SmallNetworkId = packet.ReadUShort();
            bool hasPoolInfo = packet.ReadBool();

            // Fields whose presence bit is clear are not assigned, so they keep whatever value the
            // token held before Read.
            if (hasCopyOf)
            {
                __instance.CopyOfUnitSmallNetworkId = packet.ReadUShort();
                __instance.CopyOfUnitSpawnPosition = MultiplayerHelper.ReadTabsPosition(packet);
            }
            if (hasMount)
                __instance.MountUnitSmallNetworkId = packet.ReadUShort();
            if (hasPoolInfo)
            {
                int idx = packet.ReadInt(4);
                var id = packet.ReadShort();
                // Pool info is rebuilt from the index and id only.
                __instance.PoolInfo = new UnitPoolInfo(idx, id, false);
            }
            return false;
        }
    }

    internal class UnitSelfHealRunner : MonoBehaviour
    {
        private void Update()
        {
            // Called every frame; HealMissingCopies throttles itself to one scan per second.
            UnitIdentityFixes.HealMissingCopies();
        }
    }
}
