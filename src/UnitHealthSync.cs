/*
 * Makes the Bolt server the only source of unit health. A Harmony prefix on
 * HealthHandler.TakeDamage stops clients in a live session from applying damage locally. A postfix
 * on the server reads the resulting health and, when it has moved by at least 0.1 since the last
 * send, packs it with the unit's small network id into an 8-byte payload carried by a
 * UnitDiedEvent marked with UnitSmallNetworkId 65534. Clients intercept that event in prefixes on
 * two OnEvent handlers, check that it came from the server connection, and overwrite the unit's
 * DataHandler.health. Both sides share LastSyncedHealth, keyed by InstanceId, and ApplyPatches
 * must run once before any of this takes effect.
 */
using HarmonyLib;
using Landfall.TABS;
using Photon.Bolt;
using Photon.Bolt.Matchmaking;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using TFBGames;

namespace Caldalin
{
    /// <summary>
    /// 单位血量同步（服务端权威 → 客户端只读）
    /// 
    /// 服务端：
    ///   1. Patch HealthHandler.TakeDamage Postfix，受伤后为服务端发送自定义同步事件
    ///   2. Patch GlobalEventListener + NetworkUnitsManager 监听自定义事件
    /// 
    /// 客户端：
    ///   TakeDamage Prefix 拦截本地伤害；收到同步事件后，更新对应单位的 DataHandler.health
    /// 
    /// 安全边界：
    ///   - 只 Patch TakeDamage / OnEvent
    ///   - 仅发送变化后的血量（差值 >= 0.1 才发送）
    ///   - 沿用自定义事件机制（BinaryData + UnitDiedEvent）
    /// </summary>
    static class UnitHealthSync
    {
        // 血量变化阈值：小于此值不发送同步
        private const float HealthChangeThreshold = 0.1f;

        // InstanceId → 上次同步的血量（去重用）
        private static readonly Dictionary<int, float> LastSyncedHealth = new Dictionary<int, float>();

        // 防止在客户端收到同步后又反射重发
        private static bool IsApplyingRemoteHealth = false;

        // ===== Harmony 实例 =====
        private static Harmony _harmony;

        /// <summary>
        /// 初始化补丁（插件启动后调用一次即可）
        /// </summary>
        public static void ApplyPatches()
        {
            // The Harmony instance is stored in a field because SetupGlobalEventListener patches
            // through it too, so that method must only run after this assignment.
            _harmony = new Harmony("Caldalin.UnitHealthSync");

            // 1. Patch HealthHandler.TakeDamage Postfix（服务端检测血量变化并发送同步事件）
            MethodInfo takeDamageMethod = AccessTools.Method(
                typeof(HealthHandler),
                "TakeDamage",
                new Type[] {
                    typeof(float),
                    typeof(Vector3),
                    typeof(Unit),
                    typeof(DamageType)
                },
                null);
            
            // AccessTools.Method returns null when no overload with exactly these four parameter
            // types exists; then neither local-damage blocking nor sending is installed, but the
            // receive patches below are still attempted.
            if (takeDamageMethod != null)
            {
                // 添加 Prefix/Postfix：Prefix 拦截客户端的本地 TakeDamage
                _harmony.Patch(
                    takeDamageMethod,
                    prefix: new HarmonyMethod(typeof(UnitHealthSync), nameof(TakeDamagePrefix)),
                    postfix: new HarmonyMethod(typeof(UnitHealthSync), nameof(TakeDamagePostfix))
                );
                Debug.Log("[Caldalin] UnitHealthSync: 已 Patch HealthHandler.TakeDamage (Prefix + Postfix)");
            }
            else
            {
                Debug.LogWarning("[Caldalin] UnitHealthSync: 未找到 HealthHandler.TakeDamage 方法");
            }

            // 2. Patch GlobalEventListener OnEvent（客户端接收自定义事件）- 由 Setup 负责
            // 3. Patch NetworkUnitsManager OnEvent（备用接收通道）- 由 Setup 负责
            MethodInfo unitsMgrOnEvent = AccessTools.Method(
                typeof(NetworkUnitsManager),
                "OnEvent",
                new Type[] { typeof(UnitDiedEvent) });
            
            // This lookup only logs; the actual patch on this method is applied in
            // SetupGlobalEventListener.
            if (unitsMgrOnEvent != null)
            {
                Debug.Log("[Caldalin] UnitHealthSync: 准备监听事件");
            }

            // 调用 Setup 注册监听
            SetupGlobalEventListener();
            
            Debug.Log("[Caldalin] UnitHealthSync 补丁应用完成");
        }

        /// <summary>
        /// TakeDamage Prefix：联机会话中的客户端跳过本地伤害（应用远端血量时除外）
        /// </summary>
        private static bool TakeDamagePrefix(HealthHandler __instance)
        {
            // Offline play keeps normal local damage.
            if (!BoltNetwork.IsRunning) return true;

            try
            {
                // A running Bolt instance with no matchmaking session, or one whose session query
                // throws, is treated as not online, so damage proceeds.
                if (BoltMatchmaking.CurrentSession == null) return true;
            }
            catch
            {
                return true;
            }

            // Only a client inside a session reaches the final false, which skips the original
            // TakeDamage; the server, and any call made while a remote value is being applied,
            // keep it.
            if (BoltNetwork.IsServer) return true;
            if (IsApplyingRemoteHealth) return true;

            return false;
        }

        /// <summary>
        /// TakeDamage Postfix：服务端血量变化超过阈值时发送同步事件
        /// </summary>
        private static void TakeDamagePostfix(HealthHandler __instance, float damage, Vector3 direction, Unit damager, DamageType damageType)
        {
            // Harmony runs postfixes even when a prefix skipped the original, so this guard is
            // what keeps clients, whose TakeDamage was skipped, from sending anything.
            if (IsApplyingRemoteHealth || !BoltNetwork.IsServer) return;

            DataHandler data = __instance?.GetComponent<DataHandler>();
            if (data == null || data.unit == null) return;

            Unit unit = data.unit;
            int instanceId = unit.InstanceId;
            // Read after the original TakeDamage ran, so this is the post-damage value.
            float health = data.health;

            // 去重：与上次同步的血量差值小于阈值则不发送
            if (LastSyncedHealth.TryGetValue(instanceId, out float lastHealth) && Mathf.Abs(health - lastHealth) < HealthChangeThreshold)
                return;

            // A unit's first hit always passes because it has no entry yet; after that, with 50.0
            // recorded, 49.95 is dropped (difference 0.05) while 49.8 is sent and becomes the new
            // baseline.
            LastSyncedHealth[instanceId] = health;
            // The cache is updated even when the small network id is zero and nothing is sent, so
            // that unit's next change is still compared against this value.
            if (unit.SmallNetworkId > 0)
            {
                SendHealthSyncEvent(unit.SmallNetworkId, health);
            }
        }

        /// <summary>
        /// 服务端发送血量变化事件，复用自定义事件机制
        /// 通过 SmallNetworkId 标识单位
        /// </summary>
        private static void SendHealthSyncEvent(ushort unitSmallNetworkId, float health)
        {
            if (!BoltNetwork.IsServer) return;

            // 用 UnitSmallNetworkId = 65534 作为健康同步事件标识
            // BinaryData 格式: [0-1]=65535, [2-3]=SmallNetworkId, [4-7]=health(float)
            byte[] data = new byte[8];
            // BitConverter uses the machine's byte order and the receivers decode with
            // BitConverter as well; the receivers never read bytes 0 and 1 and recognise the
            // payload only by the event's UnitSmallNetworkId.
            BitConverter.GetBytes((ushort)65535).CopyTo(data, 0);
            BitConverter.GetBytes(unitSmallNetworkId).CopyTo(data, 2);
            BitConverter.GetBytes(health).CopyTo(data, 4);

            // 发送给每个连接的客户端
            foreach (var conn in BoltNetwork.Clients)
            {
                try
                {
                    if (conn == null) continue;

                    // One event is created per connection so each client is targeted individually;
                    // a failure for one client is logged and the loop continues with the next.
                    var evt = UnitDiedEvent.Create(conn);
                    if (evt != null)
                    {
                        evt.UnitSmallNetworkId = 65534;  // 标记为健康同步
                        evt.BinaryData = data;
                        evt.Send();
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogError($"[Caldalin] 发送血量同步给客户端失败: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// 在 Setup 时注册额外的事件监听（双通道兼容）
        /// </summary>
        private static void SetupGlobalEventListener()
        {
            // 通道1：GlobalEventListener.OnEvent Prefix（核心监听）
            Type globalListenerType = typeof(GlobalEventListener);
            if (globalListenerType != null)
            {
                MethodInfo globalOnEvent = AccessTools.Method(
                    globalListenerType,
                    "OnEvent",
                    new Type[] { typeof(UnitDiedEvent) });
                
                if (globalOnEvent != null)
                {
                    // Both channels feed the same parsing and ApplyHealthChange, so a client
                    // receiving through either one applies the same value.
                    _harmony.Patch(
                        globalOnEvent,
                        prefix: new HarmonyMethod(typeof(UnitHealthSync), nameof(OnUnitDiedEventPrefix))
                    );
                    Debug.Log("[Caldalin] UnitHealthSync: 已 Patch GlobalEventListener.OnEvent(UnitDiedEvent)");
                }
            }

            // 通道2：NetworkUnitsManager.OnEvent Prefix（备用监听）
            MethodInfo unitsMgrOnEvent = AccessTools.Method(
                typeof(NetworkUnitsManager),
                "OnEvent",
                new Type[] { typeof(UnitDiedEvent) });
            
            if (unitsMgrOnEvent != null)
            {
                _harmony.Patch(
                    unitsMgrOnEvent,
                    prefix: new HarmonyMethod(typeof(UnitHealthSync), nameof(OnNetworkUnitsManagerUnitDiedEventPrefix))
                );
                Debug.Log("[Caldalin] UnitHealthSync: 已 Patch NetworkUnitsManager.OnEvent(UnitDiedEvent)");
            }
        }

        /// <summary>
        /// GlobalEventListener.OnEvent Prefix - 核心监听
        /// </summary>
        private static bool OnUnitDiedEventPrefix(UnitDiedEvent evnt)
        {
            // Only events marked 65534 are intercepted; ordinary death events return true and
            // reach the original handler unchanged.
            if (evnt.UnitSmallNetworkId == 65534)
            {
                // A marked event that did not come from the server connection, and any marked
                // event arriving on the server itself, is swallowed rather than handled as a
                // death.
                if (!IsRaisedByServer(evnt)) return false;

                var data = evnt.BinaryData;
                // A marked payload shorter than 8 bytes falls through to return true, so the
                // original handler receives it.
                if (data != null && data.Length >= 8)
                {
                    ushort unitSmallNetworkId = BitConverter.ToUInt16(data, 2);
                    float health = BitConverter.ToSingle(data, 4);
                    ApplyHealthChange(unitSmallNetworkId, health);
                    // Returning false keeps the original handler from processing the health
                    // payload as a real death.
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// NetworkUnitsManager.OnEvent Prefix - 备用监听
        /// </summary>
        private static bool OnNetworkUnitsManagerUnitDiedEventPrefix(NetworkUnitsManager __instance, UnitDiedEvent diedEvent)
        {
            // Same logic as OnUnitDiedEventPrefix; Harmony binds prefix arguments by parameter
            // name, so diedEvent must match the patched method's own parameter name.
            if (diedEvent.UnitSmallNetworkId == 65534)
            {
                if (!IsRaisedByServer(diedEvent)) return false;

                var data = diedEvent.BinaryData;
                if (data != null && data.Length >= 8)
                {
                    ushort unitSmallNetworkId = BitConverter.ToUInt16(data, 2);
                    float health = BitConverter.ToSingle(data, 4);
                    ApplyHealthChange(unitSmallNetworkId, health);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 血量同步只由服务端下发：仅客户端接收、且事件来自服务端连接时才应用
        /// </summary>
        private static bool IsRaisedByServer(UnitDiedEvent evnt)
        {
            // Returns false on the server, so health payloads are only applied on clients;
            // RaisedBy is compared by reference with the server connection.
            if (evnt == null || !BoltNetwork.IsClient) return false;
            BoltConnection server = BoltNetwork.Server;
            return server != null && evnt.RaisedBy == server;
        }

        /// <summary>
        /// 应用血量变化
        /// </summary>
        private static void ApplyHealthChange(ushort unitSmallNetworkId, float health)
        {
            try
            {
                // The flag stays set for the whole apply and is reset in finally, so it is cleared
                // on every return path and on exceptions; while set, TakeDamagePrefix lets
                // TakeDamage run and TakeDamagePostfix sends nothing.
                IsApplyingRemoteHealth = true;

                var unitsMgr = ServiceLocator.GetService<INetworkUnitsManager>();
                if (unitsMgr == null)
                {
                    Debug.LogWarning("[Caldalin] UnitHealthSync: 无法获取 NetworkUnitsManager");
                    return;
                }

                // 先尝试用 SmallNetworkId 查找，避免异常
                var unit = unitsMgr.GetUnitBySmallNetworkId(unitSmallNetworkId);
                // A unit not yet spawned, or already gone on this client, simply misses this
                // update.
                if (unit == null)
                {
                    // 找不到单位，静默忽略
                    return;
                }

                var data = unit.data;
                // Once data exists the value is capped only from above: with maxHealth 100, a sent
                // 120 becomes 100 while -5 stays -5, and that capped value is what gets stored in
                // LastSyncedHealth.
                if (data == null)
                {
                    Debug.LogWarning($"[Caldalin] UnitHealthSync: 单位没有 DataHandler SmallNetworkId={unitSmallNetworkId}");
                    return;
                }

                // 更新血量（客户端只读，直接覆盖）
                data.health = Mathf.Clamp(health, float.NegativeInfinity, data.maxHealth);
                
                // 记录已同步血量（用于去重）
                LastSyncedHealth[unit.InstanceId] = data.health;
            }
            finally
            {
                IsApplyingRemoteHealth = false;
            }
        }

        /// <summary>
        /// 单位死亡时清理缓存
        /// </summary>
        public static void ClearUnitSync(int unitInstanceId)
        {
            // Without this removal a reused InstanceId would be compared with the departed unit's
            // last health, and a first update within 0.1 of it would be dropped.
            LastSyncedHealth.Remove(unitInstanceId);
        }
    }
}
