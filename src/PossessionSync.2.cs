/*
 * Keeps unit possession in step between a Bolt host and its clients by hooking the possession
 * controller, the camera exit and the enter/exit send methods with Harmony prefixes and postfixes.
 * On a host that is not also a client, the enter and exit prefixes skip the game's own logic and
 * route through HandleHostSelfPossession and HandleHostSelfExit. On clients, the send prefixes
 * replace the original with UnitEnterPossessionEvent or UnitExitPossessionEvent sent to the
 * server, carrying the network unit id and the sender's connection id as four bytes. Possession
 * state is shared through the UnitPossessor and ConnectionPossessedUnit maps, each locked on
 * itself, and through the _inheritTransformPossession flag, which suppresses exit handling while
 * InheritPossessionToNewUnit moves the camera to a replacement unit. The remaining helpers reach
 * the camera possession component by reflection, send events to each connection, and return units
 * to AI or replica control once possession ends.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Bolt;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TFBGames;
using Landfall.TABS;

namespace Caldalin
{
    internal static partial class PossessionSync
    {
        /// <summary>
        /// Removes every possession record for the unit under both its local and remote instance
        /// ids, because either id may have been used as a key. A remote id of 0 means the unit has
        /// none, so that id is skipped. Everything runs inside one catch-all, so if a step throws,
        /// the steps after it are silently not done.
        /// </summary>
        public static void ClearStalePossessionForUnit(Unit unit)
        {
            if (unit == null)
            {
                return;
            }

            try
            {
                int localId = unit.InstanceId;
                int remoteId = unit.RemoteInstanceId;

                lock (UnitPossessor)
                {
                    UnitPossessor.Remove(localId);
                    if (remoteId != 0)
                    {
                        UnitPossessor.Remove(remoteId);
                    }
                }

                lock (ConnectionPossessedUnit)
                {
                    // The host uses 0 as its own connection key. A client uses the id the server
                    // assigned to it.
                    uint serverConn = BoltNetwork.IsServer ? 0u : GetMyServerConnectionId();
                    // The map is scanned only when this side's own connection does not point at
                    // the unit. If it does, ConnectionPossessedUnit is left untouched. Example:
                    // own key 5 maps to 30 and key 7 maps to unit 12, so clearing unit 12 removes
                    // key 7. If key 5 maps to 12, nothing is removed.
                    if (!ConnectionPossessedUnit.TryGetValue(serverConn, out int mapped) ||
                        (mapped != localId && (remoteId == 0 || mapped != remoteId)))
                    {
                        // Keys are gathered first because removing entries while the foreach is
                        // enumerating the map would invalidate the enumerator.
                        var connKeys = new List<uint>();
                        foreach (var kvp in ConnectionPossessedUnit)
                        {
                            if (kvp.Value == localId || (remoteId != 0 && kvp.Value == remoteId))
                            {
                                connKeys.Add(kvp.Key);
                            }
                        }

                        for (int i = 0; i < connKeys.Count; i++)
                        {
                            ConnectionPossessedUnit.Remove(connKeys[i]);
                        }
                    }
                }

                try
                {
                    // A unit still flagged as possessed is reactivated. Any failure here is
                    // swallowed so the overhead-name and transform-sync cleanup below still runs.
                    if (unit.api != null && unit.api.IsPossessed)
                    {
                        unit.api.SetActive(true, false);
                    }
                }
                catch { }

                PossessionNameOverhead.ClearByUnitInstanceId(localId);
                if (remoteId != 0)
                {
                    PossessionNameOverhead.ClearByUnitInstanceId(remoteId);
                }

                // Both the transform receiver and the host observer are dropped for each id,
                // matching whichever key they were registered under.
                PossessedUnitTransformSync.RemoveReceiver(localId);
                PossessedUnitTransformSync.RemoveHostPossessionObserver(localId);
                if (remoteId != 0)
                {
                    PossessedUnitTransformSync.RemoveReceiver(remoteId);
                    PossessedUnitTransformSync.RemoveHostPossessionObserver(remoteId);
                }
            }
            catch { }
        }

        /// <summary>
        /// Acts only on a pure host, meaning a server that is not also a client.
        /// </summary>
        private static void ExitUnitPostfix(object __instance)
        {
            try
            {
                if (!BoltNetwork.IsServer || BoltNetwork.IsClient)
                    return;

                // While the camera is being moved to a replacement unit, the old unit is not
                // really exited, so host exit handling must not run.
                if (_inheritTransformPossession)
                    return;

                Unit exitingUnit = GetCameraCurrentUnit(__instance);
                if (exitingUnit == null)
                {
                    // 原版退出时可能已清空 currentUnit，用服务器连接映射兜底
                    lock (ConnectionPossessedUnit)
                    {
                        // Key 0 is the host's own connection, so this finds the unit the host
                        // itself last possessed.
                        if (ConnectionPossessedUnit.TryGetValue(0u, out int mappedId))
                        {
                            exitingUnit = ServiceLocator.GetService<INetworkUnitsManager>()?.GetUnitByInstanceId(mappedId);
                        }
                    }
                }

                if (exitingUnit != null)
                    HandleHostSelfExit(exitingUnit);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Caldalin] ExitUnitPostfix 异常: " + ex.Message);
            }
        }

        /// <summary>
        /// Host-only setup. It refreshes the host name, stores the camera manager in the
        /// controller's field through F_PlayerCameras, then binds the possession callbacks either
        /// now or once cameras exist.
        /// </summary>
        private static void StartPostfix(PossessedNetworkUnitController __instance)
        {
            try
            {
                if (!BoltNetwork.IsServer || BoltNetwork.IsClient)
                    return;

                EnsureHostPlayerName();

                var playerCamerasManager = ServiceLocator.GetService<PlayerCamerasManager>();
                if (playerCamerasManager == null)
                    return;

                F_PlayerCameras?.SetValue(__instance, playerCamerasManager);

                // Cameras already exist, so the ready event may never fire again for this
                // controller, and registration happens immediately.
                if (playerCamerasManager.CamerasCount > 0)
                {
                    RegisterHostPossessCameraCallbacks(__instance);
                    return;
                }

                // 相机尚未创建，放到就绪回调中注册（原版 FoundPlayerCameras 不会回溯触发）
                playerCamerasManager.FoundPlayerCameras += () =>
                {
                    try
                    {
                        // The field is written again inside the callback so the controller holds
                        // the manager even if something cleared it in between.
                        F_PlayerCameras?.SetValue(__instance, playerCamerasManager);
                        RegisterHostPossessCameraCallbacks(__instance);
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning("[Caldalin] StartPostfix 相机就绪回调异常: " + (ex.InnerException?.Message ?? ex.Message));
                    }
                };

                Debug.Log("[Caldalin] PossessionSync: 主机端已订阅相机事件，等待相机准备好");
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Caldalin] StartPostfix 异常: " + (ex.InnerException?.Message ?? ex.Message));
            }
        }

        /// <summary>
        /// Prefers the manager already stored on the controller and falls back to the service
        /// locator. It then writes the manager back so the field is set before the private
        /// OnFoundPlayerCameras runs. If that method cannot be found, the null-conditional Invoke
        /// does nothing.
        /// </summary>
        private static void RegisterHostPossessCameraCallbacks(PossessedNetworkUnitController instance)
        {
            if (instance == null)
                return;

            var playerCamerasManager = F_PlayerCameras?.GetValue(instance) as PlayerCamerasManager
                ?? ServiceLocator.GetService<PlayerCamerasManager>();
            if (playerCamerasManager == null)
                return;

            F_PlayerCameras?.SetValue(instance, playerCamerasManager);

            // 相机就绪后手动执行原版回调，完成 cameraPossess / OnEnterPossession 绑定
            typeof(PossessedNetworkUnitController)
                .GetMethod("OnFoundPlayerCameras", BindingFlags.Instance | BindingFlags.NonPublic)
                ?.Invoke(instance, null);

            // The host name is pushed again here because this point can be reached later than
            // StartPostfix, after clients have connected.
            EnsureHostPlayerName();
            Debug.Log("[Caldalin] PossessionSync: 主机端已注册相机回调，可以触发OnEnterPossession");
        }

        // ===== OnEnterPossession 和 OnExitPossession 的 Harmony 补丁 =====

        /// <summary>
        /// OnEnterPossession 的 Harmony 前缀补丁：仅服务端模式下跳过原版逻辑，
        /// 改为：验证→设置unit→调用HandleHostSelfPossession
        /// </summary>
        private static bool OnEnterPossessionPrefix(PossessedNetworkUnitController __instance, ref bool __runOriginal)
        {
            // Returning true lets the original run. Returning false with __runOriginal cleared
            // skips it. Whenever the camera component or its current unit cannot be read, and on
            // every client or host-client, the original logic runs unchanged.
            try
            {
                Debug.Log($"[Caldalin] PossessionSync OnEnterPossessionPrefix: 被调用 IsServer={BoltNetwork.IsServer}, IsClient={BoltNetwork.IsClient}");

                var m_cameraPossess = AccessTools.Field(typeof(PossessedNetworkUnitController), "m_cameraPossess");
                var cameraPossess = m_cameraPossess?.GetValue(__instance);
                if (cameraPossess == null)
                {
                    Debug.LogWarning("[Caldalin] PossessionSync OnEnterPossessionPrefix: cameraPossess 为 null，继续执行原版逻辑");
                    return true;
                }

                Unit unit = GetCameraCurrentUnit(cameraPossess);
                if (unit == null)
                {
                    Debug.LogWarning("[Caldalin] PossessionSync OnEnterPossessionPrefix: unit 为 null，继续执行原版逻辑");
                    return true;
                }

                Debug.Log($"[Caldalin] PossessionSync OnEnterPossessionPrefix: 检测到附身 unit={unit.InstanceId}, RemoteInstanceId={unit.RemoteInstanceId}, IsServer={BoltNetwork.IsServer}, IsClient={BoltNetwork.IsClient}");

                if (BoltNetwork.IsServer && !BoltNetwork.IsClient)
                {
                    // The possessed-unit field is set before host handling so the exit prefix and
                    // postfix can later find the unit.
                    F_PossessedUnit?.SetValue(__instance, unit);
                    HandleHostSelfPossession(unit);
                    __runOriginal = false;
                    return false;
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Caldalin] OnEnterPossessionPrefix 异常: " + ex.Message);
            }

            return true;
        }

        /// <summary>
        /// OnEnterPossession 的 Harmony 后缀补丁：仅记录日志
        /// </summary>
        private static void OnEnterPossessionPostfix(PossessedNetworkUnitController __instance)
        {
            try
            {
                // Resolves the private field by name on every call, and only logs. It does not
                // change the result of the original.
                var m_possessedUnit = AccessTools.Field(typeof(PossessedNetworkUnitController), "m_possessedUnit");
                var unit = m_possessedUnit?.GetValue(__instance) as Unit;
                if (unit != null)
                {
                    Debug.Log($"[Caldalin] PossessionSync OnEnterPossessionPostfix: 原版逻辑执行完成 unit={unit.InstanceId}, RemoteInstanceId={unit.RemoteInstanceId}, IsServer={BoltNetwork.IsServer}, IsClient={BoltNetwork.IsClient}");
                }
                else
                {
                    Debug.LogWarning("[Caldalin] PossessionSync OnEnterPossessionPostfix: unit 为 null，可能原版逻辑未正确执行");
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Caldalin] OnEnterPossessionPostfix 异常: " + ex.Message);
            }
        }

        /// <summary>
        /// OnExitPossession 的 Harmony 前缀补丁
        /// </summary>
        private static bool OnExitPossessionPrefix(PossessedNetworkUnitController __instance, ref bool __runOriginal)
        {
            try
            {
                // With no possessed unit recorded, there is nothing for this prefix to intercept,
                // so the original runs.
                var m_possessedUnit = AccessTools.Field(typeof(PossessedNetworkUnitController), "m_possessedUnit");
                var possessedUnit = m_possessedUnit?.GetValue(__instance) as Unit;
                if (possessedUnit == null)
                {
                    return true;
                }

                // A client whose Bolt session has stopped only has the field cleared; the original
                // exit logic is skipped.
                if (BoltNetwork.IsClient && !BoltNetwork.IsRunning)
                {
                    F_PossessedUnit?.SetValue(__instance, null);
                    __runOriginal = false;
                    return false;
                }

                // 服务端自附身或仅服务端模式：不执行原版 OnExitPossession
                // （requester=SERVER 会破坏 NetworkSyncedTransform，单机逻辑无需连接 ID）
                if (BoltNetwork.IsServer && !BoltNetwork.IsClient)
                {
                    // The field is cleared before HandleHostSelfExit so the controller no longer
                    // reports the unit during host cleanup.
                    F_PossessedUnit?.SetValue(__instance, null);
                    HandleHostSelfExit(possessedUnit);
                    __runOriginal = false;
                    return false;
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Caldalin] OnExitPossessionPrefix 异常: " + ex.Message);
            }

            return true;
        }

        /// <summary>
        /// OnExitPossession 的 Harmony 后缀补丁
        /// </summary>
        private static void OnExitPossessionPostfix(PossessedNetworkUnitController __instance)
        {
            try
            {
                var m_possessedUnit = AccessTools.Field(typeof(PossessedNetworkUnitController), "m_possessedUnit");
                var unit = m_possessedUnit?.GetValue(__instance) as Unit;
                if (unit == null)
                {
                    Debug.Log($"[Caldalin] PossessionSync OnExitPossessionPostfix: 原版逻辑执行完成，unit已清空 IsServer={BoltNetwork.IsServer}, IsClient={BoltNetwork.IsClient}");
                    return;
                }

                Debug.Log($"[Caldalin] PossessionSync OnExitPossessionPostfix: 原版逻辑执行完成 unit={unit.InstanceId}, RemoteInstanceId={unit.RemoteInstanceId}, IsServer={BoltNetwork.IsServer}, IsClient={BoltNetwork.IsClient}");
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Caldalin] OnExitPossessionPostfix 异常: " + ex.Message);
            }
        }

        /// <summary>
        /// 获取附身事件使用的网络单位ID
        /// </summary>
        private static int GetPossessionNetworkUnitId(Unit unit)
        {
            // On a client the remote instance id is the id the server knows the unit by, with a
            // fallback to the local id when it is 0. Example: a client unit with local 40 and
            // remote 12 gives 12. On a host, the local id is always returned.
            if (unit == null)
            {
                return 0;
            }

            if (BoltNetwork.IsClient)
            {
                int remoteId = unit.RemoteInstanceId;
                if (remoteId != 0)
                {
                    return remoteId;
                }
            }

            return unit.InstanceId;
        }

        private static bool SendEnterPossessionPrefix(Unit unit, ref bool __runOriginal)
        {
            // __runOriginal is cleared and false is returned on every path, including a null unit
            // and an exception, so the original send never runs.
            __runOriginal = false;

            if (unit == null)
            {
                return false;
            }

            try
            {
                int localId = unit.InstanceId;
                int remoteId = unit.RemoteInstanceId;
                int networkUnitId = GetPossessionNetworkUnitId(unit);
                BoltConnection connection = null;
                // The connection is used only for the log line and as a fallback source of this
                // client's id. The first listed connection is tried, then BoltNetwork.Server.
                if (BoltNetwork.IsClient && BoltNetwork.IsRunning)
                {
                    connection = BoltNetwork.Connections?.FirstOrDefault();
                    if (connection == null)
                    {
                        connection = BoltNetwork.Server;
                    }
                }
                Debug.Log($"[Caldalin] PossessionSync SendEnter: 发送附身 localId={localId}, remoteId={remoteId}, netId={networkUnitId}, IsClient={BoltNetwork.IsClient}, IsServer={BoltNetwork.IsServer}, ConnectionId={(connection?.ConnectionId ?? 0u)}");

                // 客户端记录最近发送的附身事件
                if (BoltNetwork.IsClient && !BoltNetwork.IsServer)
                {
                    // Records the time of this send, keyed by the unit's remote id.
                    lock (ClientRecentPossessionEvents)
                    {
                        ClientRecentPossessionEvents[remoteId] = Time.time;
                        Debug.Log($"[Caldalin] PossessionSync SendEnter: 客户端记录最近发送的附身事件 remoteId={remoteId}");
                    }
                }

                // 服务端本地端不发网络事件
                if (BoltNetwork.IsServer)
                {
                    // A host applies its own possession directly, with no network event.
                    HandleHostSelfPossession(unit);
                }
                else
                {
                    // If GetMyServerConnectionId yields 0, the id of the connection found above is
                    // sent instead.
                    uint possessorConnectionId = GetMyServerConnectionId();
                    if (possessorConnectionId == 0 && connection != null)
                    {
                        possessorConnectionId = connection.ConnectionId;
                    }

                    // 发送附身事件到服务端
                    var evt = UnitEnterPossessionEvent.Create(GlobalTargets.OnlyServer, PossessionReliability);
                    if (evt != null)
                    {
                        evt.UnitInstanceId = networkUnitId;
                        // BitConverter writes the uint as four bytes in machine byte order, so
                        // receivers must decode it with BitConverter.ToUInt32.
                        evt.BinaryData = BitConverter.GetBytes(possessorConnectionId);
                        evt.Send();
                    }
                    else
                    {
                        // When Create returns null, Post sends the unit id only, and the possessor
                        // connection id is lost.
                        UnitEnterPossessionEvent.Post(GlobalTargets.OnlyServer, PossessionReliability, networkUnitId);
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Caldalin] SendEnterPossession 异常: " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// SendExitPossession 补丁：完整替代原版逻辑
        /// </summary>
        private static bool SendExitPossessionPrefix(Unit unit, ref bool __runOriginal)
        {
            // As with the enter send, the original never runs, whatever path is taken.
            __runOriginal = false;

            if (unit == null)
            {
                return false;
            }

            try
            {
                int localId = unit.InstanceId;
                int remoteId = unit.RemoteInstanceId;
                int networkUnitId = GetPossessionNetworkUnitId(unit);
                uint myConnectionId = BoltNetwork.IsServer ? 0u : GetMyServerConnectionId();
                // During inheritance no exit is sent, so the server keeps its possession mapping
                // while the camera moves to the replacement unit.
                if (_inheritTransformPossession)
                {
                    Debug.Log($"[Caldalin] PossessionSync SendExit: 跳过转变继承退出 localId={localId} remoteId={remoteId}");
                    return false;
                }

                BoltConnection connection = null;
                if (BoltNetwork.IsClient && BoltNetwork.IsRunning)
                {
                    connection = BoltNetwork.Connections?.FirstOrDefault();
                    if (connection == null)
                    {
                        connection = BoltNetwork.Server;
                    }
                }
                Debug.Log($"[Caldalin] PossessionSync SendExit: 发送退出附身 localId={localId}, remoteId={remoteId}, netId={networkUnitId}, IsClient={BoltNetwork.IsClient}, IsServer={BoltNetwork.IsServer}, ConnectionId={(connection?.ConnectionId ?? 0u)}");

                // 服务端本地端不发网络事件
                if (BoltNetwork.IsServer)
                {
                    HandleHostSelfExit(unit);
                }
                else
                {
                    // The exit goes directly to the server connection. Only when that connection
                    // is null does it fall back to a server-targeted Post, which carries no
                    // connection id.
                    BoltConnection exitTarget = BoltNetwork.Server;
                    var evt = exitTarget != null
                        ? UnitExitPossessionEvent.Create(exitTarget, PossessionReliability)
                        : null;
                    if (evt != null)
                    {
                        evt.UnitInstanceId = networkUnitId;
                        // Unlike the enter send, there is no fallback to a connection's id here,
                        // so 0 is sent when GetMyServerConnectionId returns 0.
                        evt.BinaryData = BitConverter.GetBytes(myConnectionId);
                        evt.Send();
                    }
                    else
                    {
                        UnitExitPossessionEvent.Post(GlobalTargets.OnlyServer, PossessionReliability, networkUnitId);
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Caldalin] SendExitPossession 异常: " + ex.Message);
            }

            return false;
        }

        // ===== 辅助方法 =====

        private static Unit GetCameraCurrentUnit(object cameraPossess)
        {
            // Reads a public field named currentUnit by reflection. It returns null when the field
            // is missing, when its value is not a Unit, or when reading it throws.
            if (cameraPossess == null)
            {
                return null;
            }

            try
            {
                var currentUnitField = cameraPossess.GetType().GetField("currentUnit");
                if (currentUnitField != null)
                {
                    return currentUnitField.GetValue(cameraPossess) as Unit;
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// The cached component is valid only for the frame in which it was found. A null result is
        /// not reused, so a frame without a camera repeats the scene search on every call. The
        /// component type is looked up by name once and then kept.
        /// </summary>
        private static object GetPossessCamera()
        {
            // 缓存相机实例，同一帧内不重复 FindObjectsOfType
            if (_cachedPossessCam != null && _cachedPossessCamFrame == Time.frameCount)
                return _cachedPossessCam;

            if (_cameraPossessType == null)
            {
                _cameraPossessType = AccessTools.TypeByName("CameraAbilityPossess");
            }

            if (_cameraPossessType == null)
            {
                return null;
            }

            var cams = UnityEngine.Object.FindObjectsOfType(_cameraPossessType);
            // If several instances exist, the first one returned by the search is used.
            _cachedPossessCam = cams != null && cams.Length > 0 ? cams[0] : null;
            _cachedPossessCamFrame = Time.frameCount;
            return _cachedPossessCam;
        }

        internal static void TryLocalEnterUnit(Unit unit)
        {
            if (unit == null)
            {
                return;
            }

            try
            {
                // EnterUnit(Unit) is resolved on every call, using the cached type when
                // GetPossessCamera has already set it.
                var enterMethod = AccessTools.Method(
                    _cameraPossessType ?? AccessTools.TypeByName("CameraAbilityPossess"),
                    "EnterUnit",
                    new[] { typeof(Unit) });
                if (enterMethod == null)
                {
                    return;
                }

                var cam = GetPossessCamera();
                // Skips the call when the camera is already in this unit, so the unit is not
                // entered twice.
                if (cam != null && GetCameraCurrentUnit(cam) != unit)
                {
                    enterMethod.Invoke(cam, new object[] { unit });
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Caldalin] TryLocalEnterUnit: " + ex.Message);
            }
        }

        /// <summary>
        /// Acts only when the camera is currently possessing oldUnit. A null unit, the same unit
        /// passed twice, or a camera already elsewhere leaves everything unchanged.
        /// </summary>
        internal static void InheritPossessionToNewUnit(Unit oldUnit, Unit newUnit)
        {
            if (oldUnit == null || newUnit == null || oldUnit == newUnit)
            {
                return;
            }

            try
            {
                var enterMethod = AccessTools.Method(
                    _cameraPossessType ?? AccessTools.TypeByName("CameraAbilityPossess"),
                    "EnterUnit",
                    new[] { typeof(Unit) });
                if (enterMethod == null)
                {
                    return;
                }

                var cam = GetPossessCamera();
                if (cam == null || GetCameraCurrentUnit(cam) != oldUnit)
                {
                    return;
                }

                // The flag is raised only for the duration of EnterUnit, so ExitUnitPostfix and
                // SendExitPossessionPrefix skip exit handling if they run during the call. The
                // finally block lowers it even when the call throws.
                _inheritTransformPossession = true;
                try
                {
                    enterMethod.Invoke(cam, new object[] { newUnit });
                }
                finally
                {
                    _inheritTransformPossession = false;
                }
            }
            catch (Exception ex)
            {
                _inheritTransformPossession = false;
                Debug.LogWarning("[Caldalin] InheritPossessionToNewUnit: " + ex.Message);
            }
        }

        /// <summary>
        /// Tries three sources in order. First the session's host display name, which is used only
        /// on a server. Then the Steamworks.NET persona name, looked up by reflection so the
        /// assembly is not referenced directly. Last, a localized "player" or "host" label.
        /// </summary>
        internal static string GetLocalPlayerDisplayName()
        {
            try
            {
                string fromSession = ServiceLocator.GetService<INetworkService>()?.GetCurrentSession()?.Metadata?.HostPlayerDisplayName;
                if (!string.IsNullOrEmpty(fromSession) && BoltNetwork.IsServer)
                {
                    return fromSession;
                }
            }
            catch { }

            try
            {
                var type = System.Type.GetType("Steamworks.SteamFriends, Steamworks.NET");
                var mi = type?.GetMethod("GetPersonaName", BindingFlags.Public | BindingFlags.Static);
                string name = mi?.Invoke(null, null) as string;
                if (!string.IsNullOrEmpty(name))
                {
                    return name;
                }
            }
            catch { }

            if (!BoltNetwork.IsServer)
            {
                return ModL10n.T("player");
            }

            return ModL10n.T("host");
        }

        private static string GetLocalHostDisplayName()
        {
            return GetLocalPlayerDisplayName();
        }

        /// <summary>
        /// Registers the host's name locally under id 0, then sends it to each connection as
        /// "name|0", where the suffix is the host's connection key. This is called from several
        /// places, so clients may receive it more than once. A failure for one connection does not
        /// stop the rest.
        /// </summary>
        private static void EnsureHostPlayerName()
        {
            if (!BoltNetwork.IsServer)
                return;

            string hostName = GetLocalHostDisplayName();
            SetPlayerNameFromEvent(0, hostName);

            if (!BoltNetwork.IsRunning || BoltNetwork.Connections == null)
                return;

            foreach (var conn in BoltNetwork.Connections)
            {
                if (conn == null)
                    continue;

                try
                {
                    var infoEvt = PlayerInfoEvent.Create(conn, ReliabilityModes.ReliableOrdered);
                    if (infoEvt != null)
                    {
                        infoEvt.PlayerName = hostName + "|0";
                        infoEvt.Send();
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Sends to each connection separately, so a failure on one connection is logged and the
        /// loop continues. When Create returns null, Post sends the unit id without the possessor
        /// id.
        /// </summary>
        private static void BroadcastPossessionToClients(int netId, uint possessorCid)
        {
            if (BoltNetwork.Connections == null)
                return;

            foreach (var conn in BoltNetwork.Connections)
            {
                if (conn == null)
                    continue;

                try
                {
                    var evt = UnitEnterPossessionEvent.Create(conn, PossessionReliability);
                    if (evt == null)
                    {
                        UnitEnterPossessionEvent.Post(conn, PossessionReliability, netId);
                        continue;
                    }

                    evt.UnitInstanceId = netId;
                    evt.BinaryData = BitConverter.GetBytes(possessorCid);
                    evt.Send();
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[Caldalin] BroadcastPossessionToClients 失败 connectionId={conn.ConnectionId}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Same pattern as BroadcastPossessionToClients, except that after an exception the exit is
        /// retried once with a plain Post carrying only the unit id.
        /// </summary>
        private static void BroadcastExitToClients(int netId, uint possessorCid)
        {
            if (BoltNetwork.Connections == null)
                return;

            foreach (var conn in BoltNetwork.Connections)
            {
                if (conn == null)
                    continue;

                try
                {
                    var evt = UnitExitPossessionEvent.Create(conn, PossessionReliability);
                    if (evt == null)
                    {
                        UnitExitPossessionEvent.Post(conn, PossessionReliability, netId);
                        continue;
                    }

                    evt.UnitInstanceId = netId;
                    evt.BinaryData = BitConverter.GetBytes(possessorCid);
                    evt.Send();
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[Caldalin] BroadcastExitToClients 失败 connectionId={conn.ConnectionId}: {ex.Message}");
                    try { UnitExitPossessionEvent.Post(conn, PossessionReliability, netId); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Tells the network units manager the unit left possession, then turns transform syncing
        /// back on for the unit's network object through the reflected method. A NetworkId of 0
        /// means the unit has no network object, so only the manager is told.
        /// </summary>
        private static void RestoreHostUnitTransformSync(Unit unit)
        {
            if (unit == null)
                return;

            try
            {
                ServiceLocator.GetService<INetworkUnitsManager>()?.OnExitPossession(unit);

                if (unit.NetworkId != 0)
                {
                    var networkUnit = TFBGames.MultiplayerHelper.GetNetworkUnit(unit.NetworkId);
                    if (networkUnit != null)
                    {
                        M_NetworkUnitSyncTransforms?.Invoke(networkUnit, new object[] { true });
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Caldalin] RestoreHostUnitTransformSync: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs only on a client, and never for a unit this player possesses. It restores the unit,
        /// then each other member of its cavalry cluster, which may include the unit itself and is
        /// skipped, and finally lets the cavalry patches restore their own state.
        /// </summary>
        internal static void RestoreClientReplicaAfterPossession(Unit unit)
        {
            if (unit?.api == null || BoltNetwork.IsServer || IsUnitPossessedByLocalPlayer(unit))
                return;

            RestoreClientReplicaUnit(unit);

            var cavalryCluster = new List<Unit>(16);
            CavalryPossessionPatches.CollectCavalryCluster(unit, cavalryCluster);
            for (int i = 0; i < cavalryCluster.Count; i++)
            {
                var member = cavalryCluster[i];
                if (member == null || member == unit)
                {
                    continue;
                }

                RestoreClientReplicaUnit(member);
            }

            CavalryPossessionPatches.RestoreAfterPossession(unit);
        }

        /// <summary>
        /// Order matters: deactivate the unit's own control, mark it remotely controlled, zero its
        /// input, re-enable transform syncing, snap it to the network pose, then resume syncing on
        /// the network object. An exception silently skips the remaining steps.
        /// </summary>
        private static void RestoreClientReplicaUnit(Unit unit)
        {
            if (unit?.api == null)
                return;

            try
            {
                unit.api.SetActive(false, false);
                unit.api.SetIsRemotelyControlled(true);

                var input = unit.GetComponentInChildren<GeneralInput>();
                if (input != null)
                {
                    input.hasControl = false;
                    input.inputDirection = Vector3.zero;
                }

                unit.SetEnableSyncTransforms(true);
                SnapClientUnitToNetworkTransform(unit);

                if (unit.NetworkId != 0)
                {
                    var networkUnit = TFBGames.MultiplayerHelper.GetNetworkUnit(unit.NetworkId);
                    if (networkUnit != null)
                    {
                        M_NetworkUnitSyncTransforms?.Invoke(networkUnit, new object[] { true });
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Prefers the pose from the Bolt entity's unit state, using its bound Transform when
        /// present and the stored Position and Rotation otherwise. It falls back to the unit's
        /// synced transform. With no usable pose, the unit is left where it is.
        /// </summary>
        private static void SnapClientUnitToNetworkTransform(Unit unit)
        {
            if (!BoltNetwork.IsClient || unit?.data?.mainRig == null)
                return;

            Vector3 pos = Vector3.zero;
            Quaternion rot = Quaternion.identity;
            bool haveTransform = false;

            try
            {
                if (unit.NetworkId != 0)
                {
                    var networkUnit = TFBGames.MultiplayerHelper.GetNetworkUnit(unit.NetworkId);
                    if (networkUnit != null && networkUnit.entity != null && networkUnit.entity.IsAttached
                        && networkUnit.entity.StateIs<IUnitState>())
                    {
                        var state = networkUnit.entity.GetState<IUnitState>();
                        if (state?.MainTransform != null)
                        {
                            if (state.MainTransform.Transform != null)
                            {
                                pos = state.MainTransform.Transform.position;
                                rot = state.MainTransform.Transform.rotation;
                            }
                            else
                            {
                                pos = state.MainTransform.Position;
                                rot = state.MainTransform.Rotation;
                            }

                            // Positions within 0.1 of the origin count as unset. Example: (0.05,
                            // 0, 0.05) has a squared length of 0.005, so it is rejected, which
                            // means a unit truly at the origin is never snapped.
                            haveTransform = pos.sqrMagnitude > 0.01f;
                        }
                    }
                }
            }
            catch { }

            if (!haveTransform)
            {
                Transform synced = null;
                try { synced = unit.GetNetworkSyncedTransform(); }
                catch { }

                if (synced != null)
                {
                    pos = synced.position;
                    rot = synced.rotation;
                    haveTransform = pos.sqrMagnitude > 0.01f;
                }
            }

            if (!haveTransform)
            {
                return;
            }

            var rig = unit.data.mainRig;
            // Velocities are cleared before teleporting so the rigidbody does not carry its old
            // motion into the new pose.
            rig.velocity = Vector3.zero;
            rig.angularVelocity = Vector3.zero;
            rig.position = pos;
            rig.rotation = rot;

            // The synced transform is moved as well, so it agrees with the rigidbody.
            try { unit.GetNetworkSyncedTransform()?.SetPositionAndRotation(pos, rot); }
            catch { }
        }

        /// <summary>
        /// Runs only on a server. It hands the unit back to local AI by clearing the remote-control
        /// flags, reactivating the unit and zeroing its input. The cavalry restore sits outside the
        /// try block, so it still runs when an earlier step throws.
        /// </summary>
        private static void RestoreHostAiAfterPossession(Unit unit)
        {
            if (unit == null || !BoltNetwork.IsServer)
                return;

            try
            {
                unit.api?.SetIsRemotelyControlled(false);
                unit.api?.SetActive(true, false);

                var input = unit.GetComponentInChildren<GeneralInput>();
                if (input != null)
                {
                    input.hasControl = false;
                    input.SetIsRemotelyControlled(false);
                    input.inputDirection = Vector3.zero;
                }
            }
            catch { }

            CavalryPossessionPatches.RestoreAfterPossession(unit);
        }
    }
}
