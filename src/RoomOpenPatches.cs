/*
 * Keeps the host's Bolt/Photon room joinable while it has free slots or carries a password value,
 * and lets the host mark the room as locked through a room property. ApplyPatches hooks
 * NetworkService.Connected with a prefix and a postfix and PhotonPoller.SetHostInfoRoutine with a
 * postfix, then starts a coroutine that sends a heartbeat and rechecks the room every two seconds.
 * Each path fetches the session's protocol token by reflection, sets IsOpen to true when players
 * are below the maximum or a password is present, and pushes the change through SafeUpdateSession.
 * That method shares the updatingSession flag across all callers, so only one UpdateSession runs
 * at a time. Only the Connected postfix sets IsOpen to false, and only for a full room without a
 * password.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Photon.Bolt;
using TFBGames;
using Photon.Bolt.Matchmaking;
using Photon.Bolt.Utils;
using UdpKit;

namespace Caldalin
{
    /// <summary>
    /// Stateless apart from IsManuallyClosed and updatingSession; every member is static, so all
    /// patches and coroutines share the same lock state and the same update guard.
    /// </summary>
    internal static class RoomOpenPatches
    {
        // 房间开关控制
        public static bool IsManuallyClosed { get; set; }
        /// <summary>
        /// The lock is written to the token as a boxed int, 1 or 0, by ApplyLockToProtocolToken.
        /// IsPropertiesLocked reads it back as a string, so both "1" and "True" in any case count
        /// as locked.
        /// </summary>
        internal const string ROOM_LOCKED_KEY = "MP16_Locked"; // 房间被关闭标记

        public static void SetRoomLocked(bool locked)
        {
            // The flag is stored before anything is applied, because the deferred path reads
            // IsManuallyClosed when it runs rather than receiving the value as an argument.
            IsManuallyClosed = locked; // 保留单一锁定状态
            UnityEngine.Debug.Log("[Caldalin] " + (locked ? "已锁定" : "已解锁") + "房间");

            // With a runner available, the work is deferred by one frame and the method returns
            // early. Without one, the lock is applied at once on the calling thread.
            var runner = GameModeSwitchPatches.GetCoroutineRunner();
            if (runner != null)
            {
                // Two calls within one frame queue two coroutines. Both apply the last value
                // written, so the final call wins, e.g. lock then unlock leaves the room unlocked
                // twice over.
                runner.StartCoroutine(CoApplyLockNextFrame());
                return;
            }

            ApplyLockToCurrentSession(IsManuallyClosed);
        }

        /// <summary>
        /// Waits exactly one frame (yield null), then applies whatever IsManuallyClosed holds at
        /// that moment, not the value when it was started.
        /// </summary>
        private static IEnumerator CoApplyLockNextFrame()
        {
            // 先等待到下一帧，确保协程挂载稳定。
            yield return null;
            ApplyLockToCurrentSession(IsManuallyClosed);
        }

        /// <summary>
        /// 检查房间属性中MP16_Locked是否为"1"（表示房间被关闭）
        /// </summary>
        public static bool IsPropertiesLocked(object properties)
        {
            string value = RoomPasswordSystem.ReadPropertyString(properties, ROOM_LOCKED_KEY);
            // A null or missing value equals neither string, so it returns false. For example, "1"
            // or "true" gives true, while "0", "" or null gives false.
            return value == "1" || string.Equals(value, "True", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Does nothing when there is no current session. Otherwise it tries an instance
        /// GetProtocolToken on the session, then falls back to the static
        /// BoltUtils.GetProtocolToken(UdpSession). Any exception, including one from a reflective
        /// Invoke, is logged as a warning and not rethrown.
        /// </summary>
        private static void ApplyLockToCurrentSession(bool locked)
        {
            try
            {
                UdpKit.UdpSession currentSession = Photon.Bolt.Matchmaking.BoltMatchmaking.CurrentSession;
                if (currentSession == null)
                {
                    return;
                }

                object protocolToken = null;
                MethodInfo getSessionTokenMethod = currentSession.GetType().GetMethod("GetProtocolToken");
                if (getSessionTokenMethod != null)
                {
                    protocolToken = getSessionTokenMethod.Invoke(currentSession, null);
                }

                // The fallback runs only when the first lookup is missing or returned null. A
                // non-null token from the session method is used as is.
                if (protocolToken == null)
                {
                    MethodInfo utilGetTokenMethod = AccessTools.Method(typeof(Photon.Bolt.Utils.BoltUtils), "GetProtocolToken", new Type[] { typeof(UdpKit.UdpSession) });
                    if (utilGetTokenMethod != null)
                    {
                        protocolToken = utilGetTokenMethod.Invoke(null, new object[] { currentSession });
                    }
                }

                // A null token is passed through and ignored by ApplyLockToProtocolToken, so a
                // session without a readable token leaves the lock unapplied without logging.
                ApplyLockToProtocolToken(protocolToken, locked);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[Caldalin] ApplyLockToCurrentSession 失败: " + ex.Message);
            }
        }

        /// <summary>
        /// True only while SafeUpdateSession is inside BoltMatchmaking.UpdateSession. The finally
        /// block resets it on every exit, including after a thrown exception.
        /// </summary>
        private static bool updatingSession = false;

        /// <summary>
        /// Locking never closes the room at the Photon level. IsOpen is forced to true first, and
        /// the lock is carried only by the MP16_Locked property. updateSession defaults to true;
        /// passing false changes the token locally without pushing it to the session.
        /// </summary>
        private static void ApplyLockToProtocolToken(object protocolToken, bool locked, bool updateSession = true)
        {
            if (protocolToken == null)
            {
                return;
            }

            Type tokenType = protocolToken.GetType();

            PropertyInfo isOpenProp = tokenType.GetProperty("IsOpen");
            // IsOpen is read and written only when it exists and is writable. The cast assumes a
            // bool property, and a value that is already true is left untouched.
            if (isOpenProp != null && isOpenProp.CanWrite && !(bool)isOpenProp.GetValue(protocolToken))
            {
                isOpenProp.SetValue(protocolToken, true);
            }

            // Needs an exact AddRoomProperty(string, object, bool) overload. If the token type has
            // none, the lock property is silently not written, though the IsOpen change above
            // still happens.
            MethodInfo addPropertyMethod = tokenType.GetMethod("AddRoomProperty", new Type[] { typeof(string), typeof(object), typeof(bool) });
            if (addPropertyMethod != null)
            {
                addPropertyMethod.Invoke(protocolToken, new object[] { ROOM_LOCKED_KEY, locked ? 1 : 0, true });
            }

            // 只有在需要时才调用UpdateSession，避免递归
            if (updateSession)
            {
                // Only tokens implementing IProtocolToken can be pushed. For any other object, the
                // changes stay on the local token.
                var token = protocolToken as Photon.Bolt.IProtocolToken;
                if (token != null)
                {
                    SafeUpdateSession(token);
                }
            }
        }
        
        /// <summary>
        /// Returns at once for a null token or while another update is in progress. A call arriving
        /// during an update is dropped, not queued, so that change reaches the session only when a
        /// later path pushes the token again.
        /// </summary>
        private static void SafeUpdateSession(Photon.Bolt.IProtocolToken token)
        {
            if (token == null || updatingSession)
            {
                return;
            }
            
            updatingSession = true;
            try
            {
                // Failures are logged, not rethrown, so callers continue and may still log success
                // afterwards.
                Photon.Bolt.Matchmaking.BoltMatchmaking.UpdateSession(token);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[Caldalin] UpdateSession 失败: " + ex.Message);
            }
            finally
            {
                updatingSession = false;
            }
        }

        /// <summary>
        /// Applies each hook independently under the Harmony id "Caldalin.RoomOpen". A target that
        /// cannot be found is skipped, while the others still apply. It also starts one periodic
        /// coroutine per call.
        /// </summary>
        public static void ApplyPatches()
        {
            Harmony harmony = new Harmony("Caldalin.RoomOpen");

            // Patch NetworkService.Connected 方法（保持房间开放，为服务器连接时恢复房间开放）
            Assembly gameAssembly = AssemblyHelper.GetGameAssembly();
            // If the game assembly is null, the ?. yields a null type and the Connected hook is
            // skipped without a log line.
            var networkServiceType = gameAssembly?.GetType("TFBGames.NetworkService");
            MethodInfo connectedMethod = networkServiceType != null 
                ? AccessTools.Method(networkServiceType, "Connected") 
                : null;
            if (connectedMethod != null)
            {
                HarmonyMethod connectedPrefix = new HarmonyMethod(typeof(RoomOpenPatches), nameof(ConnectedPrefix));
                HarmonyMethod connectedPostfix = new HarmonyMethod(typeof(RoomOpenPatches), nameof(ConnectedPostfix));
                // Void prefix and postfix: the original Connected always runs between them,
                // because the prefix returns nothing to cancel it.
                harmony.Patch(connectedMethod, prefix: connectedPrefix, postfix: connectedPostfix);
                UnityEngine.Debug.Log("[Caldalin] 已Patch NetworkService.Connected (保持房间开放)");
            }

            // Patch: PhotonPoller.SetHostInfoRoutine，在游戏可能关闭房间时恢复
            Type pollerType = null;
            if (gameAssembly != null)
            {
                pollerType = gameAssembly.GetType("UdpKit.Platform.Photon.PhotonPoller");
            }
            
            // Falls back to scanning every loaded assembly. Exceptions from individual assemblies
            // are swallowed, and the first assembly that resolves the type wins.
            if (pollerType == null)
            {
                // 尝试从所有程序集中查找
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    try
                    {
                        pollerType = asm.GetType("UdpKit.Platform.Photon.PhotonPoller");
                        if (pollerType != null)
                        {
                            UnityEngine.Debug.Log("[Caldalin] 从程序集 " + asm.GetName().Name + " 找到 PhotonPoller 类型");
                            break;
                        }
                    }
                    catch { }
                }
            }

            MethodInfo setHostInfoRoutineMethod = pollerType != null 
                ? AccessTools.Method(pollerType, "SetHostInfoRoutine")
                : null;
            if (setHostInfoRoutineMethod != null)
            {
                // 使用 Postfix 来监听房间信息更新
                HarmonyMethod setHostInfoPostfix = new HarmonyMethod(typeof(RoomOpenPatches), nameof(SetHostInfoRoutinePostfix));
                // Postfix only, so the original routine runs unchanged. The postfix just queues a
                // check on the main thread.
                harmony.Patch(setHostInfoRoutineMethod, postfix: setHostInfoPostfix);
                UnityEngine.Debug.Log("[Caldalin] 已Patch PhotonPoller.SetHostInfoRoutine (Postfix for room open)");
            }
            
            // 启动定期检查协程，持续确保房间保持开放
            Type coroutineRunnerType = Type.GetType("Caldalin.GameModeSwitchPatches+CoroutineRunner, Caldalin");
            if (coroutineRunnerType != null)
            {
                PropertyInfo instanceProp = coroutineRunnerType.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
                if (instanceProp != null)
                {
                    object runnerInstance = instanceProp.GetValue(null);
                    if (runnerInstance != null)
                    {
                        MethodInfo startCoroutineMethod = typeof(MonoBehaviour).GetMethod("StartCoroutine", new Type[] { typeof(System.Collections.IEnumerator) });
                        if (startCoroutineMethod != null)
                        {
                            // Unity coroutines stop when their MonoBehaviour is destroyed or its
                            // GameObject deactivated, so the loop below lives only as long as this
                            // runner.
                            startCoroutineMethod.Invoke(runnerInstance, new object[] { PeriodicEnsureRoomOpen() });
                            UnityEngine.Debug.Log("[Caldalin] 已启动定期检查房间开放状态的协程");
                        }
                    }
                }
            }

            UnityEngine.Debug.Log("[Caldalin] RoomOpen 补丁应用完成");
        }
        
        /// <summary>
        /// 定期确保房间保持开放状态（游戏在某些时候会关闭房间）
        /// </summary>
        private static IEnumerator PeriodicEnsureRoomOpen()
        {
            // Never ends on its own. Each 2-second tick sends a heartbeat first, whatever the
            // network role, then runs the reopen check only on a running server. A failure inside
            // one tick is swallowed, and the next tick retries from scratch.
            UnityEngine.Debug.Log("[Caldalin] PeriodicEnsureRoomOpen 协程已启动");
            int checkCount = 0;
            
            while (true)
            {
                // 每2秒检查一次
                yield return new UnityEngine.WaitForSeconds(2f);
                // Counts every tick, including skipped ones, so the "every 5th check" logs appear
                // about once per 10 seconds. For example, checks #5, #10 and #15 land at roughly
                // 10, 20 and 30 seconds.
                checkCount++;

                // Sent before the server check, so a connected client also sends it every tick.
                // The method itself returns early when Bolt is not running or not connected.
                SendStayConnectedHeartbeat();
                
                // 只在服务器运行时检查
                if (!BoltNetwork.IsServer || !BoltNetwork.IsRunning)
                {
                    // 每10秒输出一次状态（每5次检查）
                    if (checkCount % 5 == 0)
                    {
                        UnityEngine.Debug.Log("[Caldalin] PeriodicEnsureRoomOpen (检查 #" + checkCount + "): IsServer=" + BoltNetwork.IsServer + ", IsRunning=" + BoltNetwork.IsRunning + "，跳过检查");
                    }
                    // The continue skips only the rest of this tick. The next iteration still
                    // waits the full 2 seconds first.
                    continue;
                }
                
                try
                {
                    UdpKit.UdpSession currentSession = BoltMatchmaking.CurrentSession;
                    // Matches the session by runtime type name, so any session type other than
                    // PhotonSession is skipped every tick without a log.
                    if (currentSession == null || currentSession.GetType().Name != "PhotonSession")
                    {
                        // 不是PhotonSession，跳过（不输出日志，减少噪音）
                        continue;
                    }
                    
                    Type sessionType = currentSession.GetType();
                    PropertyInfo currentConnectionsProp = sessionType.GetProperty("ConnectionsCurrent");
                    PropertyInfo maxConnectionsProp = sessionType.GetProperty("ConnectionsMax");
                    // Looks up the exact BoltUtils.GetProtocolToken(UdpSession) overload each
                    // tick; the result is not cached between ticks.
                    MethodInfo getProtocolTokenMethod = AccessTools.Method(typeof(BoltUtils), "GetProtocolToken", new Type[] { typeof(UdpKit.UdpSession) });
                    
                    if (currentConnectionsProp == null || maxConnectionsProp == null || getProtocolTokenMethod == null)
                    {
                        // 属性不存在，跳过（不输出日志，减少噪音）
                        continue;
                    }
                    
                    // Unboxing casts that assume int properties. A mismatch throws into the outer
                    // catch and silently ends this tick only.
                    int currentPlayers = (int)currentConnectionsProp.GetValue(currentSession);
                    int maxPlayers = (int)maxConnectionsProp.GetValue(currentSession);
                    
                    object protocolToken = getProtocolTokenMethod.Invoke(null, new object[] { currentSession });
                    if (protocolToken == null || protocolToken.GetType().Name != "PhotonRoomProperties")
                    {
                        // 不是PhotonRoomProperties，跳过（不输出日志，减少噪音）
                        continue;
                    }
                    
                    Type tokenType = protocolToken.GetType();
                    PropertyInfo isOpenProp = tokenType.GetProperty("IsOpen");
                    PropertyInfo isVisibleProp = tokenType.GetProperty("IsVisible");
                    
                    // 检查是否有暗号（带暗号的房间特殊处理）
                    bool hasPassword = false;
                    try
                    {
                        // The string-parameter GetValue is closed over string to read the password
                        // key. If the lookup finds a non-generic method, MakeGenericMethod throws,
                        // the catch keeps hasPassword false, and the room is then treated like one
                        // without a password.
                        MethodInfo getValueMethod = tokenType.GetMethod("GetValue", new Type[] { typeof(string) });
                        if (getValueMethod != null)
                        {
                            var genericGetValue = getValueMethod.MakeGenericMethod(typeof(string));
                            object passwordValue = genericGetValue.Invoke(protocolToken, new object[] { RoomPasswordSystem.ROOM_PASSWORD_KEY });
                            // Only presence is tested: any non-empty value counts as a password,
                            // and its content is never compared.
                            hasPassword = passwordValue != null && !string.IsNullOrEmpty(passwordValue.ToString());
                        }
                    }
                    catch { }
                    
                    // For example, 3/4 with no password gives true, 4/4 with a password gives
                    // true, and 4/4 without one gives false. This loop never closes a room, it
                    // only skips it.
                    bool needFix = (currentPlayers < maxPlayers) || hasPassword;
                    
                    // 房间已满且没有暗号时跳过
                    if (!needFix)
                    {
                        continue;
                    }
                    
                    bool needsUpdate = false;
                    
                    // When IsOpen is missing or read-only, the tick changes nothing and logs
                    // nothing.
                    if (isOpenProp != null && isOpenProp.CanWrite)
                    {
                        bool currentIsOpen = (bool)isOpenProp.GetValue(protocolToken);
                        // 每5次检查或房间被关闭时输出状态
                        if (checkCount % 5 == 0 || !currentIsOpen)
                        {
                            UnityEngine.Debug.Log("[Caldalin] PeriodicEnsureRoomOpen (检查 #" + checkCount + "): 房间状态 - IsOpen=" + currentIsOpen + ", Players=" + currentPlayers + "/" + maxPlayers + ", 有暗号=" + hasPassword);
                        }
                        if (!currentIsOpen)
                        {
                            UnityEngine.Debug.LogWarning("[Caldalin] 定期检查：检测到房间被关闭，恢复开放 (" + currentPlayers + "/" + maxPlayers + ", 有暗号: " + hasPassword + ")");
                            isOpenProp.SetValue(protocolToken, true);
                            needsUpdate = true;
                        }
                    }
                    
                    // 只有在需要时才更新
                    if (needsUpdate)
                    {
                        // The session is pushed only after IsOpen actually flipped from false to
                        // true. An already open room causes no network update.
                        var token = protocolToken as Photon.Bolt.IProtocolToken;
                        if (token != null)
                        {
                            SafeUpdateSession(token);
                            UnityEngine.Debug.Log("[Caldalin] 定期检查：已恢复房间开放状态 (" + currentPlayers + "/" + maxPlayers + ")");
                        }
                    }
                }
                catch
                {
                    // 静默处理异常，避免日志噪音
                }
            }
        }

        /// <summary>
        /// Runs on the host before the game's Connected handler and reopens the room ahead of it
        /// when there are free slots or a password. The connection argument is used only for
        /// logging. Clients return after one log line, and errors are logged as warnings.
        /// </summary>
        private static void ConnectedPrefix(Photon.Bolt.BoltConnection connection)
        {
            UnityEngine.Debug.Log("[Caldalin] ConnectedPrefix 被调用: IsServer=" + BoltNetwork.IsServer + ", IsRunning=" + BoltNetwork.IsRunning + ", Connection=" + (connection != null ? connection.ToString() : "null"));
            if (!BoltNetwork.IsServer)
            {
                UnityEngine.Debug.Log("[Caldalin] ConnectedPrefix: 不是服务器，跳过");
                return;
            }

            try
            {
                UdpKit.UdpSession currentSession = BoltMatchmaking.CurrentSession;
                if (currentSession == null || currentSession.GetType().Name != "PhotonSession")
                {
                    return;
                }

                Type sessionType = currentSession.GetType();
                PropertyInfo currentConnectionsProp = sessionType.GetProperty("ConnectionsCurrent");
                PropertyInfo maxConnectionsProp = sessionType.GetProperty("ConnectionsMax");
                MethodInfo getProtocolTokenMethod = AccessTools.Method(typeof(BoltUtils), "GetProtocolToken", new Type[] { typeof(UdpKit.UdpSession) });

                if (currentConnectionsProp == null || maxConnectionsProp == null || getProtocolTokenMethod == null)
                {
                    return;
                }

                // Counts come from the session as it stands before the original Connected has run,
                // so they may not yet include the connecting player.
                int currentPlayers = (int)currentConnectionsProp.GetValue(currentSession);
                int maxPlayers = (int)maxConnectionsProp.GetValue(currentSession);

                object protocolToken = getProtocolTokenMethod.Invoke(null, new object[] { currentSession });
                if (protocolToken == null || protocolToken.GetType().Name != "PhotonRoomProperties")
                {
                    return;
                }

                Type tokenType = protocolToken.GetType();
                bool hasPassword = false;
                try
                {
                    MethodInfo getValueMethod = tokenType.GetMethod("GetValue", new Type[] { typeof(string) });
                    if (getValueMethod != null)
                    {
                        var genericGetValue = getValueMethod.MakeGenericMethod(typeof(string));
                        object passwordValue = genericGetValue.Invoke(protocolToken, new object[] { RoomPasswordSystem.ROOM_PASSWORD_KEY });
                        hasPassword = passwordValue != null && !string.IsNullOrEmpty(passwordValue.ToString());
                    }
                }
                catch { }

                // Same rule as the periodic loop. A full room without a password is left untouched
                // here, and closing it is left to the postfix.
                if (currentPlayers < maxPlayers || hasPassword)
                {
                    PropertyInfo isOpenProp = tokenType.GetProperty("IsOpen");
                    if (isOpenProp != null && isOpenProp.CanWrite)
                    {
                        bool currentIsOpen = (bool)isOpenProp.GetValue(protocolToken);
                        if (!currentIsOpen)
                        {
                            // 使用属性设置器，然后更新会话
                            isOpenProp.SetValue(protocolToken, true);
                            var token = protocolToken as Photon.Bolt.IProtocolToken;
                            if (token != null)
                            {
                                SafeUpdateSession(token);
                                UnityEngine.Debug.Log("[Caldalin] ConnectedPrefix: 预先确保房间开放 (" + currentPlayers + "/" + maxPlayers + ", 有暗号: " + hasPassword + ")");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[Caldalin] ConnectedPrefix 错误: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs after the game's Connected handler, with three outcomes. A closed room that should
        /// be open is reopened, pushed, and rechecked after a delay. An already open room only gets
        /// the delayed recheck. A full room without a password is closed and pushed.
        /// </summary>
        private static void ConnectedPostfix(Photon.Bolt.BoltConnection connection)
        {
            UnityEngine.Debug.Log("[Caldalin] ConnectedPostfix 被调用: IsServer=" + BoltNetwork.IsServer + ", IsRunning=" + BoltNetwork.IsRunning + ", Connection=" + (connection != null ? connection.ToString() : "null"));
            if (!BoltNetwork.IsServer)
            {
                UnityEngine.Debug.Log("[Caldalin] ConnectedPostfix: 不是服务器，跳过");
                return;
            }

            try
            {
                UdpKit.UdpSession currentSession = BoltMatchmaking.CurrentSession;
                UnityEngine.Debug.Log("[Caldalin] ConnectedPostfix: CurrentSession = " + (currentSession != null ? currentSession.GetType().Name : "null"));
                if (currentSession == null || currentSession.GetType().Name != "PhotonSession")
                {
                    return;
                }

                Type sessionType = currentSession.GetType();
                PropertyInfo currentConnectionsProp = sessionType.GetProperty("ConnectionsCurrent");
                PropertyInfo maxConnectionsProp = sessionType.GetProperty("ConnectionsMax");
                MethodInfo getProtocolTokenMethod = AccessTools.Method(typeof(BoltUtils), "GetProtocolToken", new Type[] { typeof(UdpKit.UdpSession) });

                UnityEngine.Debug.Log("[Caldalin] ConnectedPostfix: 属性检查 - ConnectionsCurrent=" + (currentConnectionsProp != null) + ", ConnectionsMax=" + (maxConnectionsProp != null) + ", GetProtocolToken=" + (getProtocolTokenMethod != null));
                if (currentConnectionsProp == null || maxConnectionsProp == null || getProtocolTokenMethod == null)
                {
                    return;
                }

                // Read again here rather than reused from the prefix, so they reflect the session
                // after the original handler ran.
                int currentPlayers = (int)currentConnectionsProp.GetValue(currentSession);
                int maxPlayers = (int)maxConnectionsProp.GetValue(currentSession);
                UnityEngine.Debug.Log("[Caldalin] ConnectedPostfix: 当前玩家数=" + currentPlayers + ", 最大玩家数=" + maxPlayers);

                object protocolToken = getProtocolTokenMethod.Invoke(null, new object[] { currentSession });
                UnityEngine.Debug.Log("[Caldalin] ConnectedPostfix: protocolToken = " + (protocolToken != null ? protocolToken.GetType().Name : "null"));
                if (protocolToken == null || protocolToken.GetType().Name != "PhotonRoomProperties")
                {
                    return;
                }

                Type tokenType = protocolToken.GetType();
                PropertyInfo isOpenProp = tokenType.GetProperty("IsOpen");
                PropertyInfo isVisibleProp = tokenType.GetProperty("IsVisible");

                UnityEngine.Debug.Log("[Caldalin] ConnectedPostfix: 属性检查 - IsOpen=" + (isOpenProp != null) + ", IsVisible=" + (isVisibleProp != null));

                bool hasPassword = false;
                try
                {
                    MethodInfo getValueMethod = tokenType.GetMethod("GetValue", new Type[] { typeof(string) });
                    if (getValueMethod != null)
                    {
                        var genericGetValue = getValueMethod.MakeGenericMethod(typeof(string));
                        object passwordValue = genericGetValue.Invoke(protocolToken, new object[] { RoomPasswordSystem.ROOM_PASSWORD_KEY });
                        hasPassword = passwordValue != null && !string.IsNullOrEmpty(passwordValue.ToString());
                    }
                }
                catch { }

                // For example, 4/4 with no password goes to the else branch below and closes the
                // room, while 3/4 or 4/4 with a password stays open.
                if (currentPlayers < maxPlayers || hasPassword)
                {
                    bool needsUpdate = false;
                    if (isOpenProp != null && isOpenProp.CanWrite)
                    {
                        bool currentIsOpen = (bool)isOpenProp.GetValue(protocolToken);
                        UnityEngine.Debug.Log("[Caldalin] ConnectedPostfix: 当前房间 IsOpen=" + currentIsOpen + ", Players=" + currentPlayers + "/" + maxPlayers + ", 有暗号=" + hasPassword);
                        if (!currentIsOpen)
                        {
                            isOpenProp.SetValue(protocolToken, true);
                            needsUpdate = true;
                            UnityEngine.Debug.LogWarning("[Caldalin] ConnectedPostfix: 检测到房间被关闭，恢复开放状态（不设为可见，阻止快速匹配）");
                        }
                    }
                    
                    // 如果修改了，立即更新会话
                    if (needsUpdate)
                    {
                        var token = protocolToken as Photon.Bolt.IProtocolToken;
                        if (token != null)
                        {
                            SafeUpdateSession(token);
                            UnityEngine.Debug.Log("[Caldalin] ConnectedPostfix: 房间 (" + currentPlayers + "/" + maxPlayers + ") 保持开放");
                            
                            // 异步延迟确保房间保持开放（在客户端数据传输之后）
                            MainThreadDispatch.StartCoroutine(DelayedReopenRoomAfterConnect(currentPlayers, maxPlayers, hasPassword));
                        }
                    }
                    else
                    {
                        // 即使没有修改，也检查一次，确保房间没有被关闭（不设为可见，阻止快速匹配）
                        bool currentIsOpen = isOpenProp != null ? (bool)isOpenProp.GetValue(protocolToken) : false;
                        // If the token has no IsOpen property, the value is reported as false even
                        // though nothing was read.
                        UnityEngine.Debug.Log("[Caldalin] ConnectedPostfix: 房间状态正常 (" + currentPlayers + "/" + maxPlayers + ", IsOpen: " + currentIsOpen + ")");
                        
                        if (currentPlayers < maxPlayers || hasPassword)
                        {
                            // 异步延迟确保房间保持开放（在客户端数据传输之后，阻止快速匹配）
                            MainThreadDispatch.StartCoroutine(DelayedReopenRoomAfterConnect(currentPlayers, maxPlayers, hasPassword));
                        }
                    }
                }
                else
                {
                    // 房间已满且没有暗号，关闭房间
                    if (isOpenProp != null && isOpenProp.CanWrite)
                    {
                        // This is the only place in the class that sets IsOpen to false. The
                        // prefix, the host-info postfix, the periodic loop and SetRoomLocked can
                        // all set it back to true later, for example once a player leaves and the
                        // count drops below the maximum.
                        isOpenProp.SetValue(protocolToken, false);
                        var token = protocolToken as Photon.Bolt.IProtocolToken;
                        if (token != null)
                        {
                            SafeUpdateSession(token);
                            UnityEngine.Debug.Log("[Caldalin] 房间已满员 (" + currentPlayers + "/" + maxPlayers + ")，关闭房间");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[Caldalin] ConnectedPostfix 错误: " + ex.Message);
            }
        }

        /// <summary>
        /// 连接后延迟再次确保房间开放（在客户端数据传输完成后执行，阻止快速匹配）
        /// </summary>
        private static IEnumerator DelayedReopenRoomAfterConnect(int currentPlayers, int maxPlayers, bool hasPassword)
        {
            // 异步延迟0.3秒
            yield return new UnityEngine.WaitForSeconds(0.3f);
            
            // After the 0.3-second wait, it exits unless this is still a running server. It then
            // fetches the token and IsOpen fresh, but keeps the counts and password flag captured
            // when it was scheduled. For example, if it was scheduled at 3/4 and the room is now
            // closed, it reopens it even if a player joined meanwhile. Any exception ends it
            // silently.
            if (!BoltNetwork.IsServer || !BoltNetwork.IsRunning)
            {
                yield break;
            }
            
            try
            {
                UdpKit.UdpSession currentSession = BoltMatchmaking.CurrentSession;
                if (currentSession == null || currentSession.GetType().Name != "PhotonSession")
                {
                    yield break;
                }
                
                MethodInfo getProtocolTokenMethod = AccessTools.Method(typeof(BoltUtils), "GetProtocolToken", new Type[] { typeof(UdpKit.UdpSession) });
                if (getProtocolTokenMethod == null)
                {
                    yield break;
                }
                
                object protocolToken = getProtocolTokenMethod.Invoke(null, new object[] { currentSession });
                if (protocolToken == null || protocolToken.GetType().Name != "PhotonRoomProperties")
                {
                    yield break;
                }
                
                Type tokenType = protocolToken.GetType();
                PropertyInfo isOpenProp = tokenType.GetProperty("IsOpen");
                
                // 房间保持开放，但不设为可见，阻止快速匹配系统匹配不相关房间
                if (isOpenProp != null && isOpenProp.CanWrite)
                {
                    bool currentIsOpen = (bool)isOpenProp.GetValue(protocolToken);
                    // Reopens only when the captured counts allowed it and the room is currently
                    // closed. An open room is left as is, and nothing is pushed.
                    if ((currentPlayers < maxPlayers || hasPassword) && !currentIsOpen)
                    {
                        isOpenProp.SetValue(protocolToken, true);
                        var token = protocolToken as Photon.Bolt.IProtocolToken;
                        if (token != null)
                        {
                            SafeUpdateSession(token);
                            UnityEngine.Debug.LogWarning("[Caldalin] ⚠⚠⚠ DelayedReopenRoomAfterConnect: 检测到房间被关闭，再次恢复开放 (" + currentPlayers + "/" + maxPlayers + ", 有暗号: " + hasPassword + ") ⚠⚠⚠");
                        }
                    }
                }
            }
            catch
            {
            }
        }

        private static void SetHostInfoRoutinePostfix(UdpKit.UdpSession session)
        {
            // Queues the real check through MainThreadDispatch.Run instead of running it in the
            // patched routine, with the session captured by the lambda. A null session queues
            // nothing.
            if (session != null)
            {
                MainThreadDispatch.Run(() => SetHostInfoRoutinePostfixMain(session));
            }
        }
        
        private static void SetHostInfoRoutinePostfixMain(UdpKit.UdpSession session)
        {
            // The session argument only gates the call. The state actually checked is
            // BoltMatchmaking.CurrentSession, read when the queued work runs.
            if (!BoltNetwork.IsServer || session == null)
            {
                return;
            }

            try
            {
                UdpKit.UdpSession currentSession = BoltMatchmaking.CurrentSession;
                if (currentSession == null || currentSession.GetType().Name != "PhotonSession")
                {
                    return;
                }

                Type sessionType = currentSession.GetType();
                PropertyInfo currentConnectionsProp = sessionType.GetProperty("ConnectionsCurrent");
                PropertyInfo maxConnectionsProp = sessionType.GetProperty("ConnectionsMax");
                MethodInfo getProtocolTokenMethod = AccessTools.Method(typeof(BoltUtils), "GetProtocolToken", new Type[] { typeof(UdpKit.UdpSession) });

                if (currentConnectionsProp == null || maxConnectionsProp == null || getProtocolTokenMethod == null)
                {
                    return;
                }

                int currentPlayers = (int)currentConnectionsProp.GetValue(currentSession);
                int maxPlayers = (int)maxConnectionsProp.GetValue(currentSession);

                object protocolToken = getProtocolTokenMethod.Invoke(null, new object[] { currentSession });
                if (protocolToken == null || protocolToken.GetType().Name != "PhotonRoomProperties")
                {
                    return;
                }

                Type tokenType = protocolToken.GetType();
                PropertyInfo isOpenProp = tokenType.GetProperty("IsOpen");
                PropertyInfo isVisibleProp = tokenType.GetProperty("IsVisible");

                bool hasPassword = false;
                try
                {
                    MethodInfo getValueMethod = tokenType.GetMethod("GetValue", new Type[] { typeof(string) });
                    if (getValueMethod != null)
                    {
                        var genericGetValue = getValueMethod.MakeGenericMethod(typeof(string));
                        object passwordValue = genericGetValue.Invoke(protocolToken, new object[] { RoomPasswordSystem.ROOM_PASSWORD_KEY });
                        hasPassword = passwordValue != null && !string.IsNullOrEmpty(passwordValue.ToString());
                    }
                }
                catch { }

                // Only reopens, never closes, and pushes only when IsOpen changed. A full room
                // without a password is not touched here.
                if (currentPlayers < maxPlayers || hasPassword)
                {
                    bool needsUpdate = false;
                    if (isOpenProp != null && isOpenProp.CanWrite)
                    {
                        bool currentIsOpen = (bool)isOpenProp.GetValue(protocolToken);
                        if (!currentIsOpen)
                        {
                            isOpenProp.SetValue(protocolToken, true);
                            needsUpdate = true;
                        }
                    }
                    
                    if (needsUpdate)
                    {
                        var token = protocolToken as Photon.Bolt.IProtocolToken;
                        if (token != null)
                        {
                            SafeUpdateSession(token);
                            UnityEngine.Debug.Log("[Caldalin] SetHostInfoRoutinePostfix: 房间 (" + currentPlayers + "/" + maxPlayers + ") 保持开放（不设为可见）");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[Caldalin] SetHostInfoRoutinePostfix 错误: " + ex.Message);
            }
        }
        
        private static void SendStayConnectedHeartbeat()
        {
            // Returns unless Bolt is both running and connected, so nothing is sent before a
            // connection exists.
            if (!BoltNetwork.IsRunning || !BoltNetwork.IsConnected)
            {
                return;
            }

            try
            {
                // Builds an unreliable event addressed only to the server. A failed create or send
                // is swallowed, and the periodic loop tries again on its next 2-second tick.
                var evt = PleaseStayConnectedEvent.Create(GlobalTargets.OnlyServer, ReliabilityModes.Unreliable);
                evt?.Send();
            }
            catch
            {
            }
        }
    }
}
