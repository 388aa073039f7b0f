/*
 * Turns on Photon punch-through at every point these patches reach: the runtime settings flag,
 * each platform config after its defaults are set, and each Photon platform when it is built or
 * handed to BoltLauncher.SetUdpPlatform. The flag is set once directly, and again before and after
 * NetworkService.SetupPlatform. The SetupPlatform postfix also raises the connection timeout and
 * request attempt counts to fixed floors. A postfix on GlobalEventListener.Connected logs each new
 * connection's type, and GetConnectionTypeLabel turns that type into a short UI tag.
 */
using System;
using HarmonyLib;
using Photon.Bolt;
using TFBGames;
using UdpKit;
using UdpKit.Platform;
using UnityEngine;

namespace Caldalin
{
    /// <summary>
    /// Photon Punch P2P 适配补丁
    /// 启用 Photon punchthrough 实现客户端之间的直连（NAT 穿透），
    /// 打洞失败的连接退回中转。同时延长连接超时与重试次数，并记录每条连接的类型。
    /// </summary>
    internal static class PhotonP2PPatches
    {
        /// <summary>
        /// Together with _loggedConnectFrame, suppresses repeat logs when Connected fires more than
        /// once for the same connection in the same frame. A call for a different connection in
        /// between resets the pair.
        /// </summary>
        private static uint _loggedConnectId;
        private static int _loggedConnectFrame;

        public static void ApplyPatches()
        {
            EnablePunchSetting();

            // Patches 3 and 4 are applied without the null checks used for the lookups around
            // them.
            var harmony = new Harmony("Caldalin.PhotonP2P");

            // Patch1 NetworkService.SetupPlatform —— 延长连接超时 + 启 Photon punch
            var setupPlatform = AccessTools.Method(typeof(NetworkService), "SetupPlatform", new[] { typeof(string) });
            if (setupPlatform != null)
            {
                harmony.Patch(
                    setupPlatform,
                    prefix: new HarmonyMethod(typeof(PhotonP2PPatches), nameof(SetupPlatformPrefix)),
                    postfix: new HarmonyMethod(typeof(PhotonP2PPatches), nameof(SetupPlatformPostfix))
                );
                Debug.Log("[Caldalin] 已Patch NetworkService.SetupPlatform (启用 P2P Punch)");
            }

            // Patch2 BoltLauncher.SetUdpPlatform(UdpPlatform) —— 显式把 UsePunchThrough 锁 true
            var setUdpPlatform = AccessTools.Method(
                typeof(BoltLauncher),
                "SetUdpPlatform",
                new[] { typeof(UdpPlatform) }
            );
            if (setUdpPlatform != null)
            {
                harmony.Patch(
                    setUdpPlatform,
                    prefix: new HarmonyMethod(typeof(PhotonP2PPatches), nameof(SetUdpPlatformPrefix))
                );
                Debug.Log("[Caldalin] 已Patch BoltLauncher.SetUdpPlatform (强制 UsePunchThrough)");
            }

            // Patch3 PhotonPlatform ctor 后置 —— 实例化时直接把 UsePunchThrough 拉 true
            harmony.Patch(
                AccessTools.Constructor(typeof(PhotonPlatform), new[] { typeof(PhotonPlatformConfig) }),
                postfix: new HarmonyMethod(typeof(PhotonP2PPatches), nameof(PhotonPlatformCtorPostfix))
            );

            // Patch4 PhotonPlatformConfig.InitDefaults 后置 —— config 默认初始化时把 UsePunchThrough 锁 true
            harmony.Patch(
                AccessTools.Method(typeof(PhotonPlatformConfig), "InitDefaults"),
                postfix: new HarmonyMethod(typeof(PhotonP2PPatches), nameof(InitDefaultsPostfix))
            );

            // Patch5 GlobalEventListener.Connected 后置 —— 记录每条连接的类型
            var connectedMethod = AccessTools.Method(typeof(GlobalEventListener), "Connected");
            if (connectedMethod != null)
            {
                harmony.Patch(
                    connectedMethod,
                    postfix: new HarmonyMethod(typeof(PhotonP2PPatches), nameof(ConnectedPostfix))
                );
            }

            Debug.Log("[Caldalin] Photon P2P 补丁应用完成");
        }

        /// <summary>
        /// 启用 punch 开关（BoltRuntimeSettings.instance.photonUsePunch），
        /// mod 把它强制为 true 来启用 P2P 直连。
        /// </summary>
        internal static void EnablePunchSetting()
        {
            // Does nothing when the settings instance is null, and only logs if setting the flag
            // throws.
            try
            {
                if (BoltRuntimeSettings.instance != null)
                {
                    BoltRuntimeSettings.instance.photonUsePunch = true;
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Caldalin] P2P: 设置 photonUsePunch 失败: {ex.Message}");
            }
        }

        private static void SetupPlatformPrefix()
        {
            EnablePunchSetting();
        }

        /// <summary>
        /// SetupPlatform 返回 BoltConfig 时，把连接超时与重试次数提高到下限值。
        /// </summary>
        private static void SetupPlatformPostfix(ref object __result)
        {
            EnablePunchSetting();

            // __result is typed object, so the limits are changed only when the result really is a
            // BoltConfig. Each value is only raised, never lowered. Example: a timeout of 10000
            // becomes 90000, while 120000 is left as is.
            if (__result is BoltConfig config)
            {
                // 连接超时至少 90000ms
                if (config.connectionTimeout < 90000)
                {
                    config.connectionTimeout = 90000;
                }

                // Applies the same floor rule: 5 attempts become 20, and 30 stay 30.
                if (config.connectionRequestAttempts < 20)
                {
                    config.connectionRequestAttempts = 20;
                }

                if (config.connectionLocalRequestAttempts < 10)
                {
                    config.connectionLocalRequestAttempts = 10;
                }
            }
        }

        private static void SetUdpPlatformPrefix(UdpPlatform platform)
        {
            EnablePunchSetting();
            // Forces punch-through on the platform before the original SetUdpPlatform stores it.
            ForcePunchOnPlatform(platform);
        }

        private static void PhotonPlatformCtorPostfix(PhotonPlatform __instance)
        {
            ForcePunchOnPlatform(__instance);
        }

        private static void InitDefaultsPostfix(PhotonPlatformConfig __instance)
        {
            ForcePunchOnConfig(__instance);
        }

        private static void ConnectedPostfix(BoltConnection connection)
        {
            if (connection == null)
            {
                return;
            }

            int frame = Time.frameCount;
            // Both the ID and the frame must match to skip, so the same connection is logged again
            // in a later frame.
            if (_loggedConnectId == connection.ConnectionId && _loggedConnectFrame == frame)
            {
                return;
            }

            _loggedConnectId = connection.ConnectionId;
            _loggedConnectFrame = frame;

            // Direct and Relayed get localized text; any other type is logged by its enum name.
            string typeLabel = connection.ConnectionType == UdpConnectionType.Direct
                ? ModL10n.T("p2p_direct")
                : connection.ConnectionType == UdpConnectionType.Relayed
                    ? ModL10n.T("p2p_relay")
                    : connection.ConnectionType.ToString();

            Debug.Log($"[Caldalin] P2P: 连接 {connection.ConnectionId} 类型={typeLabel} 远端={connection.RemoteEndPoint}");
        }

        /// <summary>
        /// 翻译 UdpConnectionType 为 UI 标签：
        /// 直连显示 [P2P]，中转显示本地化的中转标记，其余为空。
        /// </summary>
        internal static string GetConnectionTypeLabel(BoltConnection connection)
        {
            if (connection == null)
            {
                return "";
            }

            // Unlike the log label, only Direct gets the fixed "[P2P]" tag and only Relayed gets a
            // localized mark. Other types, and a null connection, give an empty string.
            switch (connection.ConnectionType)
            {
                case UdpConnectionType.Direct:
                    return "[P2P]";
                case UdpConnectionType.Relayed:
                    return ModL10n.T("p2p_relay_mark");
                default:
                    return "";
            }
        }

        private static void ForcePunchOnPlatform(UdpPlatform platform)
        {
            // A platform that is not a PhotonPlatform gives a null config, which
            // ForcePunchOnConfig ignores.
            var photonPlatform = platform as PhotonPlatform;
            var config = photonPlatform?.PhotonConfig;
            ForcePunchOnConfig(config);
        }

        private static void ForcePunchOnConfig(PhotonPlatformConfig config)
        {
            if (config == null)
            {
                return;
            }

            config.UsePunchThrough = true;
        }
    }
}
