/*
 * Makes unit health server-authoritative during a Bolt session with a matchmaking session. Clients
 * skip HealthHandler.TakeDamage. On the server, the TakeDamage postfix reads the resulting health
 * and, when it has moved by at least 0.1 since the last send, sends it to each client inside a
 * UnitDiedEvent tagged with UnitSmallNetworkId 65534. Prefixes on both OnEvent(UnitDiedEvent)
 * handlers catch tagged events, unpack the 8-byte payload and write the health into the unit's
 * DataHandler, while real death events pass through. LastSyncedHealth, keyed by InstanceId, is
 * written by both sender and receiver, and ClearUnitSync drops an entry.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Landfall.TABS;
using Photon.Bolt;
using TFBGames;
using UnityEngine;

namespace Caldalin
{
    internal static class UnitHealthSync
    {
        // 上次同步的值
        private static readonly Dictionary<int, float> LastSyncedHealth = new Dictionary<int, float>();


        // 血量变化阈值，避免微小浮点误差导致频繁同步
        private const float HealthChangeThreshold = 0.1f;

        // 正在应用服务器同步的血量时置位：放行 TakeDamage，并避免把收到的血量再广播出去
        private static bool IsApplyingRemoteHealth = false;

        private static Harmony _harmony;

        public static void ApplyPatches()
        {
            _harmony = new Harmony("Caldalin.UnitHealthSync");

            // 使用 Prefix 阻止原版的 TakeDamage 执行（客户端）
            System.Reflection.MethodInfo takeDamageMethod = AccessTools.Method(
                typeof(HealthHandler),
                "TakeDamage",
                new Type[] { typeof(float), typeof(Vector3), typeof(Unit), typeof(DamageType) }
            );

            // A missing TakeDamage only logs a warning, and the event patches below are still
            // attempted.
            if (takeDamageMethod != null)
            {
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

            // 检查 NetworkUnitsManager 是否有处理单位死亡事件的方法
            System.Reflection.MethodInfo onUnitDiedMethod = AccessTools.Method(
                typeof(NetworkUnitsManager),
                "OnEvent",
                new Type[] { typeof(UnitDiedEvent) }
            );

            // This lookup only logs; the actual patch is applied in SetupGlobalEventListener,
            // which repeats the same lookup.
            if (onUnitDiedMethod != null)
            {
                Debug.Log("[Caldalin] UnitHealthSync: 准备监听事件");
            }

            // Patch 接收 UnitDiedEvent 的事件处理方法
            SetupGlobalEventListener();


            Debug.Log("[Caldalin] UnitHealthSync 补丁应用完成");
        }

        /// <summary>
        /// 拦截 TakeDamage - 客户端上阻止计算，只应用服务器同步的血量变化
        /// </summary>
        private static bool TakeDamagePrefix(HealthHandler __instance)
        {
            // 如果不是联机模式，直接执行原版逻辑
            if (!BoltNetwork.IsRunning)
            {
                return true;
            }

            // 没有会话时按单机处理，执行原版逻辑
            try
            {
                if (Photon.Bolt.Matchmaking.BoltMatchmaking.CurrentSession == null)
                {
                    return true;
                }
            }
            catch
            {
                return true;
            }

            // 服务器照常执行原版伤害计算
            if (BoltNetwork.IsServer)
            {
                return true;
            }

            // 放行客户端自己的同步代应用
            if (IsApplyingRemoteHealth)
            {
                return true;
            }

            // 客户端阻止原版伤害，不自己计算，最终血量由服务器广播
            return false;
        }

        /// <summary>
        /// 服务器端：在伤害计算后发送血量同步
        /// </summary>
        private static void TakeDamagePostfix(HealthHandler __instance, float damage, Vector3 direction, Unit damager, DamageType damageType)
        {
            // 只在服务器上发送血量更新
            // 放行自己的同步代应用，否则会把刚收到的血量反向广播出去（回环）
            if (IsApplyingRemoteHealth || !BoltNetwork.IsServer)
            {
                return;
            }

            DataHandler dataHandler = __instance?.GetComponent<DataHandler>();
            if (dataHandler == null || dataHandler.unit == null)
            {
                return;
            }

            Unit unit = dataHandler.unit;
            int unitInstanceId = unit.InstanceId;
            float currentHealth = dataHandler.health;

            // 检查血量是否真的改变了（过滤掉连续调用但血量不变的情况）
            if (!LastSyncedHealth.TryGetValue(unitInstanceId, out float lastHealth) || Mathf.Abs(currentHealth - lastHealth) >= HealthChangeThreshold)
            {
                // The value is recorded even when SmallNetworkId is 0, so later changes are
                // measured from it.
                LastSyncedHealth[unitInstanceId] = currentHealth;

                if (unit.SmallNetworkId > 0)
                {
                    SendHealthSyncEvent(unit.SmallNetworkId, currentHealth);
                }
            }
        }

        private static void SendHealthSyncEvent(ushort unitSmallNetworkId, float health)
        {
            if (!BoltNetwork.IsServer)
            {
                return;
            }

            // 创建血量同步事件数据
            byte[] data = new byte[8];
            // Payload layout: bytes 0-1 hold 65535, bytes 2-3 the small id, bytes 4-7 the float
            // health. BitConverter uses machine byte order on both ends.
            BitConverter.GetBytes((ushort)65535).CopyTo(data, 0);  // 特殊事件开始标记
            BitConverter.GetBytes(unitSmallNetworkId).CopyTo(data, 2);  // 使用 UnitSmallNetworkId 而不是 InstanceId
            BitConverter.GetBytes(health).CopyTo(data, 4);  // health

            // 发送给所有客户端
            foreach (BoltConnection conn in BoltNetwork.Clients)
            {
                try
                {
                    if (conn is null)
                    {
                        continue;
                    }
                    UnitDiedEvent evt = UnitDiedEvent.Create(conn);
                    if (evt is not null)
                    {
                        // This tag is the only thing both receiving prefixes test to tell health
                        // packets from real deaths.
                        evt.UnitSmallNetworkId = 65534;  // 特殊标记：这是血量同步事件
                        evt.BinaryData = data;
                        evt.Send();
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError($"[Caldalin] 发送血量同步给客户端失败: {e.Message}");
                }
            }
        }

        /// <summary>
        /// 设置全局事件监听器以拦截 UnitDiedEvent
        /// </summary>
        private static void SetupGlobalEventListener()
        {
            // 尝试找到全局事件监听器类型
            Type globalListenerType = typeof(GlobalEventListener);
            if (globalListenerType is null)
            {
                return;
            }
            // 尝试 Patch OnEvent(UnitDiedEvent) 方法
            System.Reflection.MethodInfo onUnitDiedMethod = AccessTools.Method(
                globalListenerType,
                "OnEvent",
                new Type[] { typeof(UnitDiedEvent) }
            );

            // Each handler that exists gets its own prefix, so a health packet is caught whichever
            // handler receives it.
            if (onUnitDiedMethod != null)
            {
                _harmony.Patch(
                    onUnitDiedMethod,
                    prefix: new HarmonyMethod(typeof(UnitHealthSync), nameof(OnUnitDiedEventPrefix))
                );
                Debug.Log("[Caldalin] UnitHealthSync: 已 Patch GlobalEventListener.OnEvent(UnitDiedEvent)");
            }

            // 尝试直接 Patch NetworkUnitsManager 的 OnEvent(UnitDiedEvent) 方法
            System.Reflection.MethodInfo networkUnitsManagerOnUnitDiedMethod = AccessTools.Method(
                typeof(NetworkUnitsManager),
                "OnEvent",
                new Type[] { typeof(UnitDiedEvent) }
            );

            if (networkUnitsManagerOnUnitDiedMethod != null)
            {
                _harmony.Patch(
                    networkUnitsManagerOnUnitDiedMethod,
                    prefix: new HarmonyMethod(typeof(UnitHealthSync), nameof(OnNetworkUnitsManagerUnitDiedEventPrefix))
                );
                Debug.Log("[Caldalin] UnitHealthSync: 已 Patch NetworkUnitsManager.OnEvent(UnitDiedEvent)");
            }
        }

        /// <summary>
        /// 拦截 GlobalEventListener 的 OnEvent(UnitDiedEvent)
        /// </summary>
        private static bool OnUnitDiedEventPrefix(UnitDiedEvent evnt)
        {
            // Only the tag and a payload of at least 8 bytes are tested; the 65535 marker in bytes
            // 0-1 is not read.
            if (evnt.UnitSmallNetworkId == 65534 && evnt.BinaryData != null && evnt.BinaryData.Length >= 8)
            {
                ushort unitSmallNetworkId = BitConverter.ToUInt16(evnt.BinaryData, 2);
                float health = BitConverter.ToSingle(evnt.BinaryData, 4);
                ApplyHealthChange(unitSmallNetworkId, health);
                return false;  // 阻止原方法继续执行，因为这是血量同步事件，不是死亡事件
            }
            return true;
        }

        /// <summary>
        /// 拦截 NetworkUnitsManager 的 OnEvent(UnitDiedEvent)
        /// </summary>
        private static bool OnNetworkUnitsManagerUnitDiedEventPrefix(NetworkUnitsManager __instance, UnitDiedEvent diedEvent)
        {
            // Harmony binds prefix arguments by parameter name, so diedEvent here and evnt above
            // must match the names in each original method.
            if (diedEvent.UnitSmallNetworkId == 65534 && diedEvent.BinaryData != null && diedEvent.BinaryData.Length >= 8)
            {
                ushort unitSmallNetworkId = BitConverter.ToUInt16(diedEvent.BinaryData, 2);
                float health = BitConverter.ToSingle(diedEvent.BinaryData, 4);
                ApplyHealthChange(unitSmallNetworkId, health);
                return false;  // 阻止原方法继续执行，因为这是血量同步事件，不是死亡事件
            }
            return true;
        }

        /// <summary>
        /// 应用血量变化
        /// </summary>
        private static void ApplyHealthChange(ushort unitSmallNetworkId, float health)
        {
            try
            {
                // The flag is set inside try so the finally block clears it on early returns and
                // exceptions alike.
                IsApplyingRemoteHealth = true;

                INetworkUnitsManager networkUnitsManager = ServiceLocator.GetService<INetworkUnitsManager>();
                if (networkUnitsManager is null)
                {
                    Debug.LogWarning("[Caldalin] UnitHealthSync: 无法获取 NetworkUnitsManager");
                    return;
                }

                Unit unit = networkUnitsManager.GetUnitBySmallNetworkId(unitSmallNetworkId);
                // An unknown small id is ignored without logging.
                if (unit == null)
                {
                    return;
                }

                DataHandler dataHandler = unit.data;
                if (dataHandler == null)
                {
                    Debug.LogWarning($"[Caldalin] UnitHealthSync: 单位没有 DataHandler SmallNetworkId={unitSmallNetworkId}");
                    return;
                }

                // 设置血量，上限为最大血量
                float maxHealth = dataHandler.maxHealth;
                // Only the upper bound is applied: 150 with max 120 becomes 120, while negative
                // values pass unchanged.
                dataHandler.health = Mathf.Clamp(health, float.NegativeInfinity, maxHealth);

                // The applied value, after clamping, is recorded under the unit's InstanceId.
                LastSyncedHealth[unit.InstanceId] = dataHandler.health;
            }
            finally
            {
                IsApplyingRemoteHealth = false;
            }
        }

        /// <summary>
        /// 清理 LastSyncedHealth 缓存
        /// </summary>
        public static void ClearUnitSync(int unitInstanceId)
        {
            // After removal, the server's next change for this id is sent regardless of the
            // threshold.
            LastSyncedHealth.Remove(unitInstanceId);
        }
    }
}
