/*
 * Uses Harmony to hook Bolt and Photon networking code so that punch-through stays switched on
 * whenever a platform or its config is set up, built or swapped in. ApplyPatches sets the global
 * punch flag directly, then patches each target only where reflection finds it, so a missing
 * method just skips that hook. The hooks funnel into EnablePunchSetting, ForcePunchOnPlatform and
 * ForcePunchOnConfig, which set the runtime-settings flag and a UsePunchThrough field by
 * reflection. A Connected hook logs whether each connection went direct or through a relay, and
 * GetConnectionTypeLabel gives a short tag for the same distinction.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Photon.Bolt;
using UdpKit;
using UdpKit.Platform;

namespace Caldalin
{
    /// <summary>
    /// Forces Photon Cloud P2P Punch as the default transport for new connections.
    /// </summary>
    internal static class PhotonP2PPatches
    {
        /// <summary>
        /// Id and frame of the last logged connection, used by ConnectedPostfix to suppress repeat
        /// log lines for the same connection within one frame.
        /// </summary>
        private static uint _loggedConnectId;
        private static int _loggedConnectFrame;

        public static void ApplyPatches()
        {
            // Sets the flag right away, so it is on even before any hooked method runs.
            EnablePunchSetting();

            var harmony = new Harmony("Caldalin.PhotonP2P");

            // 1) TFBGames.NetworkService.SetupPlatform (pre/post) — Punch=true for initial platform
            var miSetupPlatform = AccessTools.Method(typeof(TFBGames.NetworkService), "SetupPlatform", new[] { typeof(string) });
            // AccessTools returns null when the method is not found, so the patch is skipped
            // instead of throwing.
            if (miSetupPlatform != null)
            {
                harmony.Patch(miSetupPlatform,
                    prefix: new HarmonyMethod(typeof(PhotonP2PPatches), nameof(SetupPlatformPrefix)),
                    postfix: new HarmonyMethod(typeof(PhotonP2PPatches), nameof(SetupPlatformPostfix)));
                Debug.Log("[Caldalin] 已Patch NetworkService.SetupPlatform (启用 P2P Punch)");
            }

            // 2) Bolt.BoltLauncher.SetUdpPlatform (pre) — enforce UsePunchThrough for all platform swaps
            var miSetUdpPlatform = AccessTools.Method(typeof(BoltLauncher), "SetUdpPlatform", new[] { typeof(UdpPlatform) });
            if (miSetUdpPlatform != null)
            {
                harmony.Patch(miSetUdpPlatform,
                    prefix: new HarmonyMethod(typeof(PhotonP2PPatches), nameof(SetUdpPlatformPrefix)));
                Debug.Log("[Caldalin] 已Patch BoltLauncher.SetUdpPlatform (强制 UsePunchThrough)");
            }

            // 3) UdpKit.Platform.PhotonPlatform constructor + PhotonPlatformConfig.InitDefaults (post)
            var tPhotonPlatform = FindType("UdpKit.Platform.PhotonPlatform");
            var tPhotonPlatformConfig = FindType("UdpKit.Platform.PhotonPlatformConfig");
            if (tPhotonPlatform != null && tPhotonPlatformConfig != null)
            {
                // Only the constructor taking a single PhotonPlatformConfig is hooked.
                var ctor = AccessTools.Constructor(tPhotonPlatform, new[] { tPhotonPlatformConfig });
                if (ctor != null)
                {
                    harmony.Patch(ctor,
                        postfix: new HarmonyMethod(typeof(PhotonP2PPatches), nameof(PhotonPlatformCtorPostfix)));
                    Debug.Log("[Caldalin] 已Patch PhotonPlatform 构造函数 (强制 UsePunchThrough)");
                }

                // A postfix here overrides whatever value InitDefaults chose for UsePunchThrough.
                var miInit = AccessTools.Method(tPhotonPlatformConfig, "InitDefaults");
                if (miInit != null)
                {
                    harmony.Patch(miInit,
                        postfix: new HarmonyMethod(typeof(PhotonP2PPatches), nameof(InitDefaultsPostfix)));
                    Debug.Log("[Caldalin] 已Patch PhotonPlatformConfig.InitDefaults (强制 UsePunchThrough)");
                }
            }
            else
            {
                Debug.LogWarning("[Caldalin] P2P: 未找到 PhotonPlatform / PhotonPlatformConfig，依赖 SetupPlatform 与 SetUdpPlatform");
            }

            // 4) Bolt.GlobalEventListener.Connected (post) — log connection type on connection
            var miConnected = AccessTools.Method(typeof(GlobalEventListener), "Connected");
            if (miConnected != null)
            {
                harmony.Patch(miConnected,
                    postfix: new HarmonyMethod(typeof(PhotonP2PPatches), nameof(ConnectedPostfix)));
            }

            Debug.Log("[Caldalin] Photon P2P 补丁应用完成");
        }

        internal static void EnablePunchSetting()
        {
            // Exceptions are logged, not rethrown, because this also runs inside patched game
            // methods.
            try
            {
                if (BoltRuntimeSettings.instance != null)
                {
                    BoltRuntimeSettings.instance.photonUsePunch = true;
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Caldalin] P2P: 设置 photonUsePunch 失败: " + e.Message);
            }
        }

        private static void SetupPlatformPrefix()
        {
            // Runs before SetupPlatform so the original executes with the flag already set.
            EnablePunchSetting();
        }

        /// <summary>
        /// The result is taken as object, so any return type is accepted; only a BoltConfig gets
        /// its limits raised.
        /// </summary>
        private static void SetupPlatformPostfix(ref object __result)
        {
            // Repeated after the original so the flag is on whatever SetupPlatform did to it.
            EnablePunchSetting();

            // Enforce longer connection timeouts and more connection request attempts
            if (__result is BoltConfig config)
            {
                // Values are only raised, never lowered: a timeout of 30000 becomes 90000, while
                // 120000 stays as it is.
                if (config.connectionTimeout < 90000) config.connectionTimeout = 90000;
                if (config.connectionRequestAttempts < 20) config.connectionRequestAttempts = 20;
                if (config.connectionLocalRequestAttempts < 10) config.connectionLocalRequestAttempts = 10;
            }
        }

        private static void SetUdpPlatformPrefix(UdpPlatform platform)
        {
            EnablePunchSetting();
            // Applied before the original so the incoming platform already has punch-through when
            // Bolt takes it.
            ForcePunchOnPlatform(platform);
        }

        private static void PhotonPlatformCtorPostfix(object __instance)
        {
            // The instance is typed as object because the platform type is only known through
            // reflection.
            ForcePunchOnPlatform(__instance);
        }

        private static void InitDefaultsPostfix(object __instance)
        {
            ForcePunchOnConfig(__instance);
        }

        private static void ConnectedPostfix(BoltConnection connection)
        {
            if (connection == null)
            {
                return;
            }
            var frame = Time.frameCount;
            // Example: connection 5 in frame 100 logs; a second call for 5 in frame 100 is
            // skipped; 5 in frame 101 or 6 in frame 100 logs again. Only the latest pair is kept,
            // so alternating ids in one frame each log.
            if (_loggedConnectId != connection.ConnectionId || _loggedConnectFrame != frame)
            {
                _loggedConnectId = connection.ConnectionId;
                _loggedConnectFrame = frame;
                // P2P and Relay get localized text through ModL10n.T; any other enum value is
                // printed by its name.
                var kind = connection.ConnectionType == UdpConnectionType.P2P
                    ? ModL10n.T("p2p_direct")
                    : connection.ConnectionType == UdpConnectionType.Relay
                        ? ModL10n.T("p2p_relay")
                        : connection.ConnectionType.ToString();
                Debug.Log(string.Format(
                    "[Caldalin] P2P: 连接 {0} 类型={1} 远端={2}",
                    connection.ConnectionId, kind, connection.RemoteEndPoint));
            }
        }

        /// <summary>
        /// Returns an empty string for null or any type other than P2P or Relay, so callers can
        /// concatenate the result unchecked; the P2P tag is fixed text, the relay tag localized.
        /// </summary>
        internal static string GetConnectionTypeLabel(BoltConnection connection)
        {
            if (connection == null)
            {
                return "";
            }
            switch (connection.ConnectionType)
            {
                case UdpConnectionType.P2P:
                    return "[P2P]";
                case UdpConnectionType.Relay:
                    return ModL10n.T("p2p_relay_mark");
                default:
                    return "";
            }
        }

        private static void ForcePunchOnPlatform(object platform)
        {
            if (platform == null)
            {
                return;
            }
            try
            {
                // Reads the PhotonConfig property by reflection; a missing property or null value
                // leaves the platform unchanged.
                var prop = AccessTools.Property(platform.GetType(), "PhotonConfig");
                if (prop == null)
                {
                    return;
                }
                var config = prop.GetValue(platform);
                ForcePunchOnConfig(config);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Caldalin] P2P: ForcePunchOnPlatform 失败: " + e.Message);
            }
        }

        private static void ForcePunchOnConfig(object config)
        {
            if (config == null)
            {
                return;
            }
            // The field is set only if it exists under this exact name and is a bool; otherwise
            // nothing happens.
            var field = AccessTools.Field(config.GetType(), "UsePunchThrough");
            if (field != null && field.FieldType == typeof(bool))
            {
                field.SetValue(config, true);
            }
        }

        private static Type FindType(string fullName)
        {
            // Scans every loaded assembly in order and returns the first match; an assembly whose
            // lookup throws is skipped.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    var t = asm.GetType(fullName);
                    if (t != null)
                    {
                        return t;
                    }
                }
                catch { }
            }
            try
            {
                // Fallback for a name not found in any loaded assembly; returns null if this also
                // fails or throws.
                return Type.GetType(fullName);
            }
            catch
            {
                return null;
            }
        }
    }
}
