/*
 * Raises the player cap of hosted Photon/Bolt rooms to MAX_PLAYERS by Harmony-patching game and
 * networking methods found through reflection, and adds logging around joining and creating rooms.
 * ApplyPatches resolves each target by name and signature and skips any target it cannot find,
 * sometimes with a warning, so any subset of the patches may end up active. On the host path the
 * cap is pushed in layers: BoltConfig.serverConnectionLimit after platform setup,
 * UdpSession.ConnectionsMax in prefixes before host info is sent, a transpiler that rewrites the
 * RoomOptions.MaxPlayers store, and delayed coroutines that recheck the session and the live
 * Photon room afterwards. On the join path the prefixes mostly read room data and error codes,
 * except that a closed-room failure can show RoomPasswordSystem's locked popup and a missing-room
 * failure calls its retry method. After a room is created on a running server, a delayed coroutine
 * asks RoomPasswordSystem for a join code.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UdpKit;
using Photon.Bolt;
using Photon.Bolt.Matchmaking;
using Photon.Bolt.Internal;
using TFBGames;

namespace Caldalin
{
    /// <summary>
    /// 房间最大人数补丁 - 将最大人数从默认值（通常是2）扩展到16
    /// 
    /// 解决方案：
    /// - Patch NetworkService.SetupPlatform 中的 serverConnectionLimit，将其设置为16
    /// - 使用 Transpiler 修改 SetHostInfoRoutine 中的 MaxPlayers 赋值
    /// - 在 Prefix 和 Postfix 中确保房间创建时 MaxPlayers=16
    /// </summary>
    internal static class RoomMaxPlayersPatches
    {
        /// <summary>
        /// The cap used by every patch below. Each write happens only when the current value is
        /// lower, so a session or room already at or above it is left alone. The value is also
        /// narrowed to a byte: conv.u1 in the rewritten IL, and an explicit (byte) cast in the
        /// room-property update. A constant above 255 would therefore stop that cast from
        /// compiling.
        /// </summary>
        private const int MAX_PLAYERS = 16;
        
        /// <summary>
        /// 应用房间最大人数补丁
        /// </summary>
        public static void ApplyPatches()
        {
            // One Harmony id owns every patch applied in this method. Each lookup below is
            // guarded, so a target that cannot be found only skips its own patch and never stops
            // the ones after it.
            var harmony = new Harmony("Caldalin.RoomMaxPlayers");
            // This may be null. If it is, the NetworkService lookup falls through to its warning,
            // and the PhotonPoller search moves on to scanning every loaded assembly.
            var gameAssembly = AssemblyHelper.GetGameAssembly();
            
            // Patch 1: 尝试 patch NetworkService.SetupPlatform 来修改连接限制
            var networkServiceType = gameAssembly?.GetType("TFBGames.NetworkService");
            if (networkServiceType != null)
            {
                // Only the overload that takes a single string is patched. Its return value is
                // what SetupPlatformPostfix receives as __result.
                var setupPlatformMethod = AccessTools.Method(networkServiceType, "SetupPlatform", 
                    new Type[] { typeof(string) });
                if (setupPlatformMethod != null)
                {
                    var postfix = new HarmonyMethod(typeof(RoomMaxPlayersPatches), 
                        nameof(SetupPlatformPostfix));
                    harmony.Patch(setupPlatformMethod, postfix: postfix);
                    Debug.Log("[Caldalin] 已Patch NetworkService.SetupPlatform (设置连接限制)");
                }
                else
                {
                    Debug.LogWarning("[Caldalin] 未找到 NetworkService.SetupPlatform 方法");
                }
            }
            else
            {
                Debug.LogWarning("[Caldalin] 未找到 NetworkService 类型");
            }
            
            // 尝试多种方式获取 PhotonPoller 类型
            Type? photonPollerType = null;
            if (gameAssembly != null)
            {
                photonPollerType = gameAssembly.GetType("UdpKit.Platform.Photon.PhotonPoller");
            }
            
            // 如果在 Assembly-CSharp 中找不到，尝试从所有已加载的程序集中查找
            if (photonPollerType == null)
            {
                // GetType can throw for some loaded assemblies, so each probe is wrapped and a
                // failure moves on to the next assembly. The first assembly that defines the type
                // wins.
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    try
                    {
                        photonPollerType = assembly.GetType("UdpKit.Platform.Photon.PhotonPoller");
                        if (photonPollerType != null)
                        {
                            Debug.Log($"[Caldalin] 从程序集 {assembly.GetName().Name} 找到 PhotonPoller 类型");
                            break;
                        }
                    }
                    catch { }
                }
            }
            
            if (photonPollerType != null)
            {
                // Patch 1.5: 最优先拦截 PhotonPoller.SetHostInfo（在调用 SetHostInfoRoutine 之前）
                var setHostInfoMethod = AccessTools.Method(photonPollerType, "SetHostInfo", 
                    new Type[] { typeof(UdpSession), typeof(Action<bool, UdpSessionError>) });
                // Matches the exact (UdpSession, Action<bool, UdpSessionError>) signature.
                // SetHostInfoPrefix runs before the original body, and because UdpSession is
                // passed by reference, the cap it writes is seen by that body.
                if (setHostInfoMethod != null)
                {
                    var prefixHostInfo = new HarmonyMethod(typeof(RoomMaxPlayersPatches), 
                        nameof(SetHostInfoPrefix));
                    harmony.Patch(setHostInfoMethod, prefix: prefixHostInfo);
                    Debug.Log("[Caldalin] 已Patch PhotonPoller.SetHostInfo (在调用 SetHostInfoRoutine 之前)");
                }
                else
                {
                    Debug.LogWarning("[Caldalin] 未找到 PhotonPoller.SetHostInfo 方法");
                }
                
                // Patch 1.6: 尝试拦截 PhotonPoller.JoinSessionRoutine（加入房间时记录房间信息）
                var joinSessionRoutineMethodForHostInfo = AccessTools.Method(photonPollerType, "JoinSessionRoutine", 
                    new Type[] { typeof(UdpSession), typeof(object), typeof(Action<bool, UdpSessionError>), typeof(Action) });
                // Adds join-time logging only. When this four-parameter overload is absent, the
                // patch is skipped without a warning.
                if (joinSessionRoutineMethodForHostInfo != null)
                {
                    var prefixJoinHostInfo = new HarmonyMethod(typeof(RoomMaxPlayersPatches), 
                        nameof(JoinSessionRoutinePrefix));
                    harmony.Patch(joinSessionRoutineMethodForHostInfo, prefix: prefixJoinHostInfo);
                    Debug.Log("[Caldalin] 已Patch PhotonPoller.JoinSessionRoutine (记录加入房间信息)");
                }
                
                // Patch 2: 尝试 patch PhotonPoller.SetHostInfoRoutine 来修改 MaxPlayers
                // 首先尝试公开的方法
                var hostInfoMethods = AccessTools.GetDeclaredMethods(photonPollerType);
                // GetDeclaredMethods includes non-public members, so a private SetHostInfoRoutine
                // is found here. The first overload whose first parameter is a UdpSession is
                // chosen.
                MethodInfo? setHostInfoRoutineMethod = null;
                
                // 查找 SetHostInfoRoutine 方法（可能是私有方法）
                foreach (var method in hostInfoMethods)
                {
                    if (method.Name == "SetHostInfoRoutine")
                    {
                        var parameters = method.GetParameters();
                        if (parameters.Length >= 1 && parameters[0].ParameterType == typeof(UdpSession))
                        {
                            setHostInfoRoutineMethod = method;
                            break;
                        }
                    }
                }
                
                // 如果没有找到，尝试使用 AccessTools.Method 直接获取
                if (setHostInfoRoutineMethod == null)
                {
                    // 尝试不同的方法签名
                    setHostInfoRoutineMethod = AccessTools.Method(photonPollerType, "SetHostInfoRoutine", 
                        new Type[] { typeof(UdpSession), typeof(Action), typeof(Action<bool, UdpSessionError>) });
                    // If neither the scan nor the exact three-parameter signature matched, the
                    // method is looked up by name alone. A null parameter list accepts any
                    // overload.
                    if (setHostInfoRoutineMethod == null)
                    {
                        setHostInfoRoutineMethod = AccessTools.Method(photonPollerType, "SetHostInfoRoutine", (Type[])null!);
                    }
                }
                
                if (setHostInfoRoutineMethod != null)
                {
                    // 使用 Prefix、Postfix 和 Transpiler 来确保 MaxPlayers=16
                    var prefix = new HarmonyMethod(typeof(RoomMaxPlayersPatches), nameof(SetHostInfoRoutinePrefix));
                    var postfix = new HarmonyMethod(typeof(RoomMaxPlayersPatches), nameof(SetHostInfoRoutinePostfix));
                    var transpiler = new HarmonyMethod(typeof(RoomMaxPlayersPatches), nameof(SetHostInfoRoutineTranspiler));
                    // Three patches go on the same method. The transpiler rewrites the stored
                    // constant once, at patch time. The prefix raises session.ConnectionsMax on
                    // each call. The postfix starts the follow-up checks on the live room after
                    // the call returns.
                    harmony.Patch(setHostInfoRoutineMethod, prefix: prefix, postfix: postfix, transpiler: transpiler);
                    Debug.Log("[Caldalin] 已Patch PhotonPoller.SetHostInfoRoutine (Prefix + Postfix + Transpiler)");
                }
                else
                {
                    Debug.LogWarning("[Caldalin] 未找到 PhotonPoller.SetHostInfoRoutine 方法");
                    // Diagnostics only. Methods whose names contain Host or Room are listed with
                    // their parameter type names, so the right signature can be targeted.
                    Debug.LogWarning($"[Caldalin] PhotonPoller 类型找到，包含 {hostInfoMethods.Count} 个方法");
                    // 打印所有方法名以帮助调试
                    foreach (var method in hostInfoMethods)
                    {
                        if (method.Name.Contains("Host") || method.Name.Contains("Room"))
                        {
                            Debug.LogWarning($"[Caldalin] 找到方法: {method.Name}, 参数: {string.Join(", ", System.Array.ConvertAll(method.GetParameters(), p => p.ParameterType.Name))}");
                        }
                    }
                }
            }
            else
            {
                Debug.LogWarning("[Caldalin] 未找到 PhotonPoller 类型");
            }
            
            // Patch 3: 尝试 patch CreateSession 的 connections 参数（备用方案）
            var createSessionMethod = AccessTools.Method(typeof(BoltMatchmaking), "CreateSession", 
                new Type[] { typeof(string), typeof(IProtocolToken), typeof(string), typeof(IProtocolToken) });
            // This is a second host-side route. The postfix ignores CreateSession's arguments and
            // return value and starts a coroutine that polls BoltMatchmaking.CurrentSession
            // instead.
            if (createSessionMethod != null)
            {
                // 使用 Postfix 来修改已创建会话的 ConnectionsMax
                var postfix = new HarmonyMethod(typeof(RoomMaxPlayersPatches), 
                    nameof(CreateSessionPostfix));
                harmony.Patch(createSessionMethod, postfix: postfix);
                Debug.Log("[Caldalin] 已Patch BoltMatchmaking.CreateSession (备用方案)");
            }
            
            // Patch 4: 尝试 patch UdpSocket.SetHostInfo，在设置主机信息时确保 ConnectionsMax=16
            var udpSocketType = typeof(UdpSocket);
            var setHostInfoMethods = AccessTools.GetDeclaredMethods(udpSocketType);
            MethodInfo? udpSetHostInfoMethod = null;
            // Takes the first declared SetHostInfo with four parameters that start with (string,
            // bool). Harmony binds UdpSocketSetHostInfoPrefix's arguments by parameter name, so
            // its names must match the original's.
            foreach (var method in setHostInfoMethods)
            {
                if (method.Name == "SetHostInfo")
                {
                    var parameters = method.GetParameters();
                    // 需要 4 个参数且第二个是 bool 类型（dedicated）
                    if (parameters.Length == 4 && parameters[0].ParameterType == typeof(string) && parameters[1].ParameterType == typeof(bool))
                    {
                        udpSetHostInfoMethod = method;
                        break;
                    }
                }
            }
            if (udpSetHostInfoMethod != null)
            {
                var prefix = new HarmonyMethod(typeof(RoomMaxPlayersPatches), 
                    nameof(UdpSocketSetHostInfoPrefix));
                harmony.Patch(udpSetHostInfoMethod, prefix: prefix);
                Debug.Log("[Caldalin] 已Patch UdpSocket.SetHostInfo (备用方案)");
            }
            else
            {
                Debug.LogWarning("[Caldalin] 未找到 UdpSocket.SetHostInfo(string, bool, object, byte[]) 方法");
            }
            
            // Patch 5: 尝试 patch OnJoinRoomFailed 来拦截房间满员错误并提供更好的反馈
            if (photonPollerType != null)
            {
                // Only the (short, string) overload is patched, and no warning is logged if it is
                // missing.
                var onJoinRoomFailedMethod = AccessTools.Method(photonPollerType, "OnJoinRoomFailed", 
                    new Type[] { typeof(short), typeof(string) });
                if (onJoinRoomFailedMethod != null)
                {
                    var prefix = new HarmonyMethod(typeof(RoomMaxPlayersPatches), 
                        nameof(OnJoinRoomFailedPrefix));
                    harmony.Patch(onJoinRoomFailedMethod, prefix: prefix);
                    Debug.Log("[Caldalin] 已Patch PhotonPoller.OnJoinRoomFailed (拦截房间满员错误)");
                }
            }
            
            // Patch 6: 尝试 patch HandlerOperationResponse 来拦截 Photon 服务器返回的房间满员错误
            var operationResponseType = Type.GetType("ExitGames.Client.Photon.OperationResponse, Photon3Unity3D") ?? 
                                       Type.GetType("ExitGames.Client.Photon.OperationResponse");
            // The response type is tried first under its assembly-qualified name and then under
            // its bare name. If neither resolves, or the poller type is missing,
            // HandlerOperationResponse is not patched.
            if (operationResponseType != null && photonPollerType != null)
            {
                var handlerOperationResponseMethod = AccessTools.Method(photonPollerType, "HandlerOperationResponse", 
                    new Type[] { operationResponseType });
                if (handlerOperationResponseMethod != null)
                {
                    var prefix = new HarmonyMethod(typeof(RoomMaxPlayersPatches), 
                        nameof(HandlerOperationResponsePrefix));
                    harmony.Patch(handlerOperationResponseMethod, prefix: prefix);
                    Debug.Log("[Caldalin] 已Patch PhotonPoller.HandlerOperationResponse (拦截操作响应)");
                }
            }
            
            // Patch 8: 尝试 patch OnCreatedRoom 来在房间创建完成时立即生成JoinCode
            // OnCreatedRoom 是 LoadBalancingClient 的回调方法，在房间创建完成并同步到Photon服务器后调用
            if (photonPollerType != null)
            {
                // Looked up by name alone, because OnCreatedRoomPostfix only needs the instance
                // and none of the arguments.
                var onCreatedRoomMethod = AccessTools.Method(photonPollerType, "OnCreatedRoom");
                if (onCreatedRoomMethod != null)
                {
                    var postfix = new HarmonyMethod(typeof(RoomMaxPlayersPatches), 
                        nameof(OnCreatedRoomPostfix));
                    harmony.Patch(onCreatedRoomMethod, postfix: postfix);
                    Debug.Log("[Caldalin] 已Patch PhotonPoller.OnCreatedRoom (房间创建完成回调)");
                }
            }
            
            Debug.Log("[Caldalin] 房间人数限制补丁应用完成");
        }
        
        /// <summary>
        /// 在创建加入会话时记录信息
        /// </summary>
        private static void JoinSessionRoutinePrefix(object __instance, UdpSession session, object token, Action<bool, UdpSessionError> result, Action startTimer)
        {
            // Read-only diagnostics. A void prefix always lets the original run, so nothing here
            // changes the session or blocks the join. Harmony binds session, token, result and
            // startTimer by parameter name.
            if (session == null) return;
            
            Debug.Log($"[Caldalin] JoinSessionRoutinePrefix 被调用: 尝试加入房间 {session.HostName}");
            Debug.Log($"[Caldalin] session.ConnectionsMax = {session.ConnectionsMax}");
            
            try
            {
                // 尝试获取房间信息
                var lbClientField = AccessTools.Field(__instance.GetType(), "_lbClient");
                // The room list is read as an IDictionary keyed by session.HostName. A missing
                // client field, a non-dictionary list, or a host name that is not a key all skip
                // the report silently.
                if (lbClientField != null)
                {
                    var lbClient = lbClientField.GetValue(__instance);
                    if (lbClient != null)
                    {
                        var roomListProperty = lbClient.GetType().GetProperty("RoomList");
                        if (roomListProperty != null)
                        {
                            var roomList = roomListProperty.GetValue(lbClient);
                            if (roomList is System.Collections.IDictionary roomDict && roomDict.Contains(session.HostName))
                            {
                                var roomInfo = roomDict[session.HostName];
                                if (roomInfo != null)
                                {
                                    var maxPlayersProp = roomInfo.GetType().GetProperty("MaxPlayers");
                                    var playerCountProp = roomInfo.GetType().GetProperty("PlayerCount");
                                    
                                    if (maxPlayersProp != null)
                                    {
                                        int roomMaxPlayers = (int)maxPlayersProp.GetValue(roomInfo);
                                        // -1 marks a room object that has no PlayerCount property.
                                        // MaxPlayers and PlayerCount are unboxed straight to int,
                                        // so a property of any other type throws, and the catch
                                        // below reports it.
                                        int roomPlayerCount = playerCountProp != null ? (int)playerCountProp.GetValue(roomInfo) : -1;
                                        Debug.Log($"[Caldalin] 目标房间信息: MaxPlayers={roomMaxPlayers}, PlayerCount={roomPlayerCount}");
                                        
                                        // Flags target rooms whose cap is below MAX_PLAYERS. The
                                        // joining side only logs this and never tries to change
                                        // the room's cap.
                                        if (roomMaxPlayers < MAX_PLAYERS)
                                        {
                                            Debug.LogError($"[Caldalin] ⚠ 目标房间 MaxPlayers={roomMaxPlayers} 小于 {MAX_PLAYERS}，这会导致加入失败！");
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any reflection or cast failure is reduced to a warning, so the join itself
                // carries on.
                Debug.LogWarning($"[Caldalin] JoinSessionRoutinePrefix 获取房间信息失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 拦截 OnJoinRoomFailed 调用，检测房间满员错误并提供更好的反馈
        /// </summary>
        private static void OnJoinRoomFailedPrefix(object __instance, short returnCode, string message)
        {
            // The prefix returns void, so every branch below only adds handling. The original
            // OnJoinRoomFailed always runs afterwards.
            Debug.LogWarning($"[Caldalin] OnJoinRoomFailed 被调用: 错误码={returnCode}, 消息={message}");
            
            // GameClosed (32764): 房间已关闭或已锁定
            // GameFull (32765): 房间已满
            // GameDoesNotExist (32758): 房间不存在（客户端可能尝试加入还未完全创建的房间）
            if (returnCode == 32764) // GameClosed - 房间已关闭或已锁定
            {
                // During a join-code join, 32764 is only logged and the locked popup is
                // suppressed. The log text speaks of a retry, but this method does not start one
                // for this code.
                bool isJoinCodeJoin = RoomPasswordSystem.IsJoiningByJoinCode();
                if (isJoinCodeJoin)
                {
                    Debug.LogWarning($"[Caldalin] OnJoinRoomFailed: JoinCode 加入遇到 32764，将重试 ({message})");
                    return;
                }
                Debug.LogWarning($"[Caldalin] OnJoinRoomFailed: 房间已关闭或已锁定 (错误码: 32764) {message}");
                RoomPasswordSystem.ShowRoomLockedPopup();
                return; // 让原方法继续执行
            }
            else if (returnCode == 32765) // GameFull error
            {
                // GameFull is only logged here, with hints that point at the host-side prefix and
                // transpiler. The original method then shows its usual error.
                Debug.LogError($"[Caldalin] ✗✗✗ OnJoinRoomFailed: 房间满员 (错误码: 32765) ✗✗✗");
                Debug.LogError($"[Caldalin] 消息: {message}");
                Debug.LogError($"[Caldalin] 这可能是由于房间 MaxPlayers 仍然是 2 导致的");
                Debug.LogError($"[Caldalin] 请检查 SetHostInfoRoutinePrefix 和 Transpiler 是否正确修改了 MaxPlayers");
                // 让原方法继续执行以显示默认错误提示
            }
            else if (returnCode == 32758) // GameDoesNotExist - 房间不存在
            {
                // GameDoesNotExist gets several warnings and then a retry request, and the
                // original handler still runs after that.
                Debug.LogWarning($"[Caldalin] ⚠ OnJoinRoomFailed: 房间不存在 (错误码: 32758) ⚠");
                Debug.LogWarning($"[Caldalin] 消息: {message}");
                Debug.LogWarning($"[Caldalin] 这通常表示房间还在同步到Photon服务器中，客户端应该重试");
                Debug.LogWarning($"[Caldalin] 如果持续出现此错误，可能是：");
                Debug.LogWarning($"[Caldalin]   1. 主机和客户端在不同的Photon区域");
                Debug.LogWarning($"[Caldalin]   2. 房间创建后还没有完全同步到Photon服务器");
                Debug.LogWarning($"[Caldalin]   3. 房间的可见性设置有问题");
                
                // 触发重试（如果有待加入的房间）
                try
                {
                    var roomPasswordSystemType = typeof(RoomPasswordSystem);
                    if (roomPasswordSystemType != null)
                    {
                        // The retry method is found by name as a public static method and invoked
                        // with no arguments, so it must take no parameters. Anything it throws is
                        // caught below and logged as an error.
                        var retryMethod = roomPasswordSystemType.GetMethod("RetryJoinFromOnJoinRoomFailed", 
                            BindingFlags.Public | BindingFlags.Static);
                        if (retryMethod != null)
                        {
                            Debug.Log($"[Caldalin] 调用 RoomPasswordSystem.RetryJoinFromOnJoinRoomFailed 触发重试");
                            retryMethod.Invoke(null, null);
                        }
                        else
                        {
                            Debug.LogWarning($"[Caldalin] 未找到 RetryJoinFromOnJoinRoomFailed 方法");
                        }
                    }
                    else
                    {
                        Debug.LogWarning($"[Caldalin] 未找到 RoomPasswordSystem 类型");
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogError($"[Caldalin] 触发重试失败: {ex.Message}");
                }
                
                // 让原方法继续执行以显示默认错误提示
            }
        }
        
        /// <summary>
        /// 拦截 HandlerOperationResponse 调用，检测 Photon 服务器返回的房间满员错误
        /// </summary>
        private static void HandlerOperationResponsePrefix(object __instance, object response)
        {
            // Observes every operation response without changing it. Exceptions are reduced to a
            // warning, so the original handler always proceeds.
            try
            {
                // 使用反射获取 ReturnCode 属性
                var returnCodeProperty = response.GetType().GetProperty("ReturnCode");
                if (returnCodeProperty != null)
                {
                    // ReturnCode is unboxed straight to short, and OperationCode to int below. A
                    // property of a different runtime type throws here and ends at the outer
                    // catch.
                    short returnCode = (short)returnCodeProperty.GetValue(response);
                    var operationCodeProperty = response.GetType().GetProperty("OperationCode");
                    var debugMessageProperty = response.GetType().GetProperty("DebugMessage");
                    
                    int operationCode = operationCodeProperty != null ? (int)operationCodeProperty.GetValue(response) : -1;
                    string debugMessage = debugMessageProperty != null ? debugMessageProperty.GetValue(response)?.ToString() : "";
                    
                    // A return code of 0 is treated as success and not logged. Any other code is
                    // logged together with its operation code.
                    if (returnCode != 0)
                    {
                        Debug.LogWarning($"[Caldalin] HandlerOperationResponse: 操作码 {operationCode} 返回错误码 {returnCode}, 消息: {debugMessage}");
                    }
                    
                    // Only GameFull gets the extra diagnostics. Every other non-zero code stops
                    // after the warning above.
                    if (returnCode == 32765) // GameFull error
                    {
                        Debug.LogError($"[Caldalin] ✗✗✗ Photon 服务器返回 GameFull (错误码: 32765) ✗✗✗");
                        Debug.LogError($"[Caldalin] 操作码: {operationCode}, 消息: {debugMessage}");
                        Debug.LogError($"[Caldalin] 这表明房间的 MaxPlayers 在 Photon 服务器端仍然是 2");
                        Debug.LogError($"[Caldalin] 请检查房间创建时 MaxPlayers 是否被正确设置为 16");
                        
                        // 尝试获取当前房间信息进行诊断
                        try
                        {
                            // The same diagnostic as in JoinSessionRoutinePrefix, except that it
                            // reads CurrentRoom, the room this client is in, instead of the room
                            // list.
                            var lbClientField = AccessTools.Field(__instance.GetType(), "_lbClient");
                            if (lbClientField != null)
                            {
                                var lbClient = lbClientField.GetValue(__instance);
                                if (lbClient != null)
                                {
                                    var currentRoomProperty = lbClient.GetType().GetProperty("CurrentRoom");
                                    if (currentRoomProperty != null)
                                    {
                                        var currentRoom = currentRoomProperty.GetValue(lbClient);
                                        if (currentRoom != null)
                                        {
                                            var maxPlayersProp = currentRoom.GetType().GetProperty("MaxPlayers");
                                            var playerCountProp = currentRoom.GetType().GetProperty("PlayerCount");
                                            if (maxPlayersProp != null)
                                            {
                                                int roomMaxPlayers = (int)maxPlayersProp.GetValue(currentRoom);
                                                int roomPlayerCount = playerCountProp != null ? (int)playerCountProp.GetValue(currentRoom) : -1;
                                                Debug.LogError($"[Caldalin] 当前房间状态: MaxPlayers={roomMaxPlayers}, PlayerCount={roomPlayerCount}");
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Debug.LogWarning($"[Caldalin] 获取房间信息失败: {ex.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Caldalin] HandlerOperationResponsePrefix 错误: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 在创建 Bolt 会话后修改 UdpSession.ConnectionsMax
        /// </summary>
        private static void CreateSessionPostfix()
        {
            // The postfix runs as soon as CreateSession returns, when the session may not exist
            // yet, so the actual work is handed to a coroutine.
            MainThreadDispatch.StartCoroutine(DelayedUpdateSessionConnectionsMax());
        }
        
        /// <summary>
        /// 延迟更新会话连接限制（因为会话可能还未创建完成）
        /// </summary>
        private static IEnumerator DelayedUpdateSessionConnectionsMax()
        {
            // Timing: one 0.1 s wait, then up to 20 checks, each followed by another 0.1 s. That
            // gives about 2.1 s in total before the coroutine ends without a message.
            yield return new WaitForSeconds(0.1f); // 等待会话创建
            
            for (int i = 0; i < 20; i++) // 最多尝试 2 秒
            {
                // A null session, or a write that did not happen, falls through to the next wait
                // and is tried again. A session already at or above MAX_PLAYERS ends the coroutine
                // at once.
                var session = BoltMatchmaking.CurrentSession;
                if (session != null && session.ConnectionsMax < MAX_PLAYERS)
                {
                    // 使用反射设置 ConnectionsMax（如果它是属性而不是字段）
                    try
                    {
                        // If the ConnectionsMax property has a setter, it is used. The yield break
                        // inside this try is allowed, because C# only forbids yield return in a
                        // try with a catch clause.
                        var property = AccessTools.Property(typeof(UdpSession), "ConnectionsMax");
                        if (property != null && property.CanWrite)
                        {
                            property.SetValue(session, MAX_PLAYERS);
                            Debug.Log($"[Caldalin] CreateSessionPostfix: 已将 session.ConnectionsMax 设置为 {MAX_PLAYERS}");
                            yield break;
                        }
                        else
                        {
                            // 如果是字段，尝试直接设置
                            var field = AccessTools.Field(typeof(UdpSession), "ConnectionsMax");
                            // Without a setter, a field named ConnectionsMax is tried, then
                            // _connectionsMax on UdpKit.UdpSessionImpl. The session's type is not
                            // checked on this path. FieldInfo.SetValue throws for an object of
                            // another type, and the catch logs that before the next round.
                            if (field == null)
                            {
                                // 尝试在实现类中查找
                                var implType = typeof(UdpSession).Assembly.GetType("UdpKit.UdpSessionImpl");
                                if (implType != null)
                                {
                                    field = AccessTools.Field(implType, "_connectionsMax");
                                }
                            }
                            if (field != null)
                            {
                                field.SetValue(session, MAX_PLAYERS);
                                Debug.Log($"[Caldalin] CreateSessionPostfix: 已将 session.ConnectionsMax (字段) 设置为 {MAX_PLAYERS}");
                                yield break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning($"[Caldalin] CreateSessionPostfix: 设置 ConnectionsMax 失败: {ex.Message}");
                    }
                }
                else if (session != null && session.ConnectionsMax >= MAX_PLAYERS)
                {
                    // 已经是 16 或更多，不需要修改
                    Debug.Log($"[Caldalin] CreateSessionPostfix: session.ConnectionsMax 已经是 {session.ConnectionsMax}，无需修改");
                    yield break;
                }
                
                // This wait sits outside the try for the same C# rule, and it paces the retries.
                yield return new WaitForSeconds(0.1f);
            }
        }
        
        /// <summary>
        /// 在 UdpSocket.SetHostInfo 调用时确保 ConnectionsMax=16
        /// </summary>
        private static void UdpSocketSetHostInfoPrefix(UdpSocket __instance, string name, bool dedicated, object tokenObject, byte[] token)
        {
            // Reaches the socket's current session through its private sessionManager field and
            // CurrentSession property. Any missing link ends the prefix without a message.
            // Exceptions become a warning, so SetHostInfo still runs.
            try
            {
                // 使用反射获取 sessionManager
                var sessionManagerField = AccessTools.Field(typeof(UdpSocket), "sessionManager");
                if (sessionManagerField != null)
                {
                    var sessionManager = sessionManagerField.GetValue(__instance);
                    if (sessionManager != null)
                    {
                        var currentSessionProperty = sessionManager.GetType().GetProperty("CurrentSession");
                        if (currentSessionProperty != null)
                        {
                            // Only a session below the cap is touched. A non-UdpSession result of
                            // CurrentSession becomes null through the as cast and is skipped.
                            var session = currentSessionProperty.GetValue(sessionManager) as UdpSession;
                            if (session != null && session.ConnectionsMax < MAX_PLAYERS)
                            {
                                // 使用反射设置 ConnectionsMax
                                var property = AccessTools.Property(typeof(UdpSession), "ConnectionsMax");
                                if (property != null && property.CanWrite)
                                {
                                    property.SetValue(session, MAX_PLAYERS);
                                    Debug.Log($"[Caldalin] SetHostInfoPrefix: 已将 session.ConnectionsMax 设置为 {MAX_PLAYERS}");
                                }
                                else
                                {
                                    // 如果是字段，尝试直接设置
                                    var implType = typeof(UdpSession).Assembly.GetType("UdpKit.UdpSessionImpl");
                                    // The field fallback writes only when the session really is a
                                    // UdpSessionImpl. Other session types keep their value, with
                                    // no message.
                                    if (implType != null && implType.IsInstanceOfType(session))
                                    {
                                        var field = AccessTools.Field(implType, "_connectionsMax");
                                        if (field != null)
                                        {
                                            field.SetValue(session, MAX_PLAYERS);
                                            Debug.Log($"[Caldalin] SetHostInfoPrefix: 已将 session.ConnectionsMax (字段) 设置为 {MAX_PLAYERS}");
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Caldalin] SetHostInfoPrefix: 错误: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 在 NetworkService.SetupPlatform 之后设置连接限制
        /// </summary>
        private static void SetupPlatformPostfix(ref object __result)
        {
            // 尝试设置 serverConnectionLimit（这会影响网络传输层的最大连接数）
            if (__result != null)
            {
                // __result is the value SetupPlatform returned. Because as only works with
                // reference types, the limit is raised on the returned config object itself. For
                // example, a limit of 2 becomes 16, while a limit of 20 is kept. A result that is
                // not a BoltConfig is left unchanged.
                var boltConfig = __result as BoltConfig;
                if (boltConfig != null && boltConfig.serverConnectionLimit < MAX_PLAYERS)
                {
                    boltConfig.serverConnectionLimit = MAX_PLAYERS;
                    Debug.Log($"[Caldalin] SetupPlatformPostfix: 已将 BoltConfig.serverConnectionLimit 设置为 {MAX_PLAYERS}");
                }
            }
        }
        
        /// <summary>
        /// 在 PhotonPoller.SetHostInfo 调用之前确保 ConnectionsMax=16
        /// </summary>
        private static void SetHostInfoPrefix(UdpSession session, Action<bool, UdpSessionError> result)
        {
            // Runs before PhotonPoller.SetHostInfo. Harmony binds session and result by name, and
            // result is not used.
            if (session != null)
            {
                int currentMax = session.ConnectionsMax;
                Debug.Log($"[Caldalin] SetHostInfoPrefix 被调用: session.ConnectionsMax = {currentMax}");
                
                // Worked case: a session at 2 is raised to 16 through the property setter when one
                // exists. Otherwise it goes through a field named ConnectionsMax, then
                // _connectionsMax on UdpKit.UdpSessionImpl when the session is of that type. A
                // session at 16 or more is only logged. If no member can be written, an error is
                // logged and the original runs with the old value.
                if (currentMax < MAX_PLAYERS)
                {
                    var property = AccessTools.Property(typeof(UdpSession), "ConnectionsMax");
                    if (property != null && property.CanWrite)
                    {
                        property.SetValue(session, MAX_PLAYERS);
                        Debug.Log($"[Caldalin] ✓ SetHostInfoPrefix: 已将 session.ConnectionsMax 从 {currentMax} 设置为 {MAX_PLAYERS}");
                    }
                    else
                    {
                        var field = AccessTools.Field(typeof(UdpSession), "ConnectionsMax");
                        if (field == null)
                        {
                            var implType = typeof(UdpSession).Assembly.GetType("UdpKit.UdpSessionImpl");
                            if (implType != null && implType.IsInstanceOfType(session))
                            {
                                field = AccessTools.Field(implType, "_connectionsMax");
                            }
                        }
                        if (field != null)
                        {
                            field.SetValue(session, MAX_PLAYERS);
                            Debug.Log($"[Caldalin] ✓ SetHostInfoPrefix: 已将 session.ConnectionsMax (字段) 从 {currentMax} 设置为 {MAX_PLAYERS}");
                        }
                        else
                        {
                            Debug.LogError($"[Caldalin] ✗ SetHostInfoPrefix: 无法找到 UdpSession.ConnectionsMax 属性或字段");
                        }
                    }
                }
                else
                {
                    Debug.Log($"[Caldalin] SetHostInfoPrefix: session.ConnectionsMax 已经是 {currentMax}，无需修改");
                }
            }
            else
            {
                Debug.LogWarning($"[Caldalin] SetHostInfoPrefix: session 为 null");
            }
        }
        
        /// <summary>
        /// 在 SetHostInfoRoutine 之前确保 ConnectionsMax=16
        /// </summary>
        private static void SetHostInfoRoutinePrefix(UdpSession session)
        {
            // The same steps and outcomes as SetHostInfoPrefix, run at entry to
            // SetHostInfoRoutine. If an earlier prefix on the same session already raised the
            // value, this one only logs.
            if (session != null)
            {
                int currentMax = session.ConnectionsMax;
                Debug.Log($"[Caldalin] SetHostInfoRoutinePrefix 被调用: session.ConnectionsMax = {currentMax}");
                
                // The fallback order matches SetHostInfoPrefix: setter, then field, then
                // _connectionsMax on UdpSessionImpl, guarded by a type check.
                if (currentMax < MAX_PLAYERS)
                {
                    var property = AccessTools.Property(typeof(UdpSession), "ConnectionsMax");
                    if (property != null && property.CanWrite)
                    {
                        property.SetValue(session, MAX_PLAYERS);
                        Debug.Log($"[Caldalin] ✓ Prefix: 已将 session.ConnectionsMax 从 {currentMax} 设置为 {MAX_PLAYERS}");
                    }
                    else
                    {
                        var field = AccessTools.Field(typeof(UdpSession), "ConnectionsMax");
                        if (field == null)
                        {
                            var implType = typeof(UdpSession).Assembly.GetType("UdpKit.UdpSessionImpl");
                            if (implType != null && implType.IsInstanceOfType(session))
                            {
                                field = AccessTools.Field(implType, "_connectionsMax");
                            }
                        }
                        if (field != null)
                        {
                            field.SetValue(session, MAX_PLAYERS);
                            Debug.Log($"[Caldalin] ✓ Prefix: 已将 session.ConnectionsMax (字段) 从 {currentMax} 设置为 {MAX_PLAYERS}");
                        }
                        else
                        {
                            Debug.LogError($"[Caldalin] ✗ Prefix: 无法找到 UdpSession.ConnectionsMax 属性或字段");
                        }
                    }
                }
                else
                {
                    Debug.Log($"[Caldalin] Prefix: session.ConnectionsMax 已经是 {currentMax}，无需修改");
                }
            }
            else
            {
                Debug.LogWarning($"[Caldalin] SetHostInfoRoutinePrefix: session 为 null");
            }
        }
        
        /// <summary>
        /// 在 SetHostInfoRoutine 之后确保房间 MaxPlayers=16
        /// </summary>
        private static void SetHostInfoRoutinePostfix(object __instance, UdpSession session)
        {
            if (session != null)
            {
                // The instance and session are captured in a closure and passed to
                // MainThreadDispatch.Run. A null session starts nothing.
                MainThreadDispatch.Run(() => SetHostInfoRoutinePostfixMain(__instance, session));
            }
        }

        /// <summary>
        /// Does the actual postfix work: a direct attempt on the current room, then a coroutine
        /// that keeps checking it.
        /// </summary>
        private static void SetHostInfoRoutinePostfixMain(object __instance, UdpSession session)
        {
            if (session == null) return;
            Debug.Log($"[Caldalin] SetHostInfoRoutinePostfix 被调用: session.ConnectionsMax = {session.ConnectionsMax}");
            
            // 尝试直接修改当前房间的 MaxPlayers（如果房间已经创建）
            try
            {
                // Immediate attempt: if the poller's _lbClient already has a CurrentRoom whose
                // MaxPlayers is below the cap, that property is set directly. If there is no room
                // yet, nothing happens here and the coroutine below takes over.
                var lbClientField = AccessTools.Field(__instance.GetType(), "_lbClient");
                if (lbClientField != null)
                {
                    var lbClient = lbClientField.GetValue(__instance);
                    if (lbClient != null)
                    {
                        var currentRoomProperty = lbClient.GetType().GetProperty("CurrentRoom");
                        if (currentRoomProperty != null)
                        {
                            var currentRoom = currentRoomProperty.GetValue(lbClient);
                            if (currentRoom != null)
                            {
                                var maxPlayersProp = currentRoom.GetType().GetProperty("MaxPlayers");
                                if (maxPlayersProp != null)
                                {
                                    // MaxPlayers is unboxed to int, so a property of another type,
                                    // or a setter that rejects the value, throws and ends in the
                                    // warning below.
                                    int currentMax = (int)maxPlayersProp.GetValue(currentRoom);
                                    Debug.Log($"[Caldalin] Postfix: 当前房间 MaxPlayers = {currentMax}");
                                    
                                    if (currentMax < MAX_PLAYERS)
                                    {
                                        maxPlayersProp.SetValue(currentRoom, MAX_PLAYERS);
                                        Debug.Log($"[Caldalin] ✓ Postfix: 已尝试设置房间 MaxPlayers 为 {MAX_PLAYERS}");
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Caldalin] Postfix 直接修改 MaxPlayers 失败: {ex.Message}");
            }
            
            // Started whether or not the direct write worked, because the room may not exist yet
            // when the routine returns.
            MainThreadDispatch.StartCoroutine(DelayedUpdateRoomMaxPlayers(session));
        }

        /// <summary>
        /// Polls until the live Photon room reports a MaxPlayers of at least MAX_PLAYERS, trying to
        /// raise it along the way.
        /// </summary>
        private static IEnumerator DelayedUpdateRoomMaxPlayers(UdpSession session)
        {
            // The session argument is only logged. The checks below read
            // BoltMatchmaking.CurrentSession and the poller's own room instead.
            Debug.Log($"[Caldalin] DelayedUpdateRoomMaxPlayers 开始: session.ConnectionsMax = {session?.ConnectionsMax}");
            
            // Timing: 0.3 s, then up to 50 rounds that each start with a 0.2 s wait. That is about
            // 10.3 s, plus any 0.5 s verification waits, before the timeout warning.
            yield return new WaitForSeconds(0.3f); // 初始等待，让房间完全创建
            
            // The counter i also drives the throttled logs: a message only when i is a multiple of
            // 5, which is about once per second.
            for (int i = 0; i < 50; i++) // 最多尝试 10 秒（50 * 0.2）
            {
                yield return new WaitForSeconds(0.2f);
                
                var currentSess = BoltMatchmaking.CurrentSession;
                // Only a session whose runtime type is named PhotonSession is inspected. Any other
                // session, or none, skips the round.
                if (currentSess != null && currentSess.GetType().Name == "PhotonSession")
                {
                    Type? photonPollerType = null;
                    object? lbClient = null;
                    object? currentRoom = null;
                    PropertyInfo? maxPlayersProp = null;
                    
                    // 通过反射访问 Photon 的 LoadBalancer 客户端
                    try
                    {
                        // 尝试多种方式获取 PhotonPoller 类型（和上面相同）
                        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                        {
                            // The poller type is searched again on every round, first across all
                            // loaded assemblies and then in the game assembly.
                            try
                            {
                                photonPollerType = assembly.GetType("UdpKit.Platform.Photon.PhotonPoller");
                                if (photonPollerType != null)
                                    break;
                            }
                            catch { }
                        }
                        
                        // 如果还是找不到，尝试从 gameAssembly 获取
                        if (photonPollerType == null)
                        {
                            var gameAssembly = AssemblyHelper.GetGameAssembly();
                            photonPollerType = gameAssembly?.GetType("UdpKit.Platform.Photon.PhotonPoller");
                        }
                        
                        if (photonPollerType != null)
                        {
                            // Reaches the live room through the public static Instance property,
                            // the private _lbClient field and CurrentRoom. Any null link leaves
                            // maxPlayersProp null, and the round is treated as "room not ready".
                            var instance = photonPollerType.GetProperty("Instance", 
                                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)?.GetValue(null);
                            if (instance != null)
                            {
                                lbClient = AccessTools.Field(photonPollerType, "_lbClient")?.GetValue(instance);
                                if (lbClient != null)
                                {
                                    currentRoom = lbClient.GetType().GetProperty("CurrentRoom")?.GetValue(lbClient);
                                    if (currentRoom != null)
                                    {
                                        maxPlayersProp = currentRoom.GetType().GetProperty("MaxPlayers");
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (i % 5 == 0)
                        {
                            Debug.LogWarning($"[Caldalin] 获取房间信息时出错（重试 {i}/50）: {ex.Message}");
                        }
                    }
                    
                    // The live room was found, so its cap is checked against MAX_PLAYERS.
                    if (maxPlayersProp != null && currentRoom != null)
                    {
                        int currentMax = (int)maxPlayersProp.GetValue(currentRoom);
                        Debug.Log($"[Caldalin] DelayedUpdateRoomMaxPlayers (检查 #{i}): 当前房间 MaxPlayers = {currentMax}, 目标 = {MAX_PLAYERS}");
                        
                        // Below the cap, two update methods are tried in turn, each followed by a
                        // recheck 0.5 s later. If both fail, errors are logged and the loop goes
                        // on to the next round. The whole attempt therefore repeats until a check
                        // passes or the rounds run out.
                        if (currentMax < MAX_PLAYERS)
                        {
                            Debug.LogWarning($"[Caldalin] ⚠ 房间 MaxPlayers={currentMax} 小于目标值 {MAX_PLAYERS}，尝试更新...");
                            
                            // 方法1: 直接设置属性（如果支持）
                            try
                            {
                                // A read-only MaxPlayers is skipped without a message, and the
                                // code goes straight to the verification wait.
                                if (maxPlayersProp.CanWrite)
                                {
                                    maxPlayersProp.SetValue(currentRoom, MAX_PLAYERS);
                                    Debug.Log($"[Caldalin] ✓ 已通过 setter 设置房间 MaxPlayers 为 {MAX_PLAYERS}");
                                }
                            }
                            catch (Exception ex)
                            {
                                Debug.LogWarning($"[Caldalin] 通过 setter 设置 MaxPlayers 失败: {ex.Message}");
                            }
                            
                            // 验证是否设置成功
                            if (maxPlayersProp != null && currentRoom != null)
                            {
                                // Every wait in this coroutine stays outside any try block with a
                                // catch clause, because C# does not allow yield return there. That
                                // is why the room values are gathered first and checked
                                // afterwards.
                                yield return new WaitForSeconds(0.5f);
                                int verifyMax = (int)maxPlayersProp.GetValue(currentRoom);
                                if (verifyMax >= MAX_PLAYERS)
                                {
                                    Debug.Log($"[Caldalin] ✓✓ 房间最大人数已成功更新为 {verifyMax}");
                                    yield break;
                                }
                                else
                                {
                                    Debug.LogWarning($"[Caldalin] ⚠ 房间 MaxPlayers 仍然是 {verifyMax}，可能 Photon 服务器不允许修改");
                                }
                            }
                            
                            // 方法2: 尝试通过 OpSetPropertiesOfRoom 更新（可能不工作）
                            bool success = false;
                            // Second method: a Photon Hashtable holding the cap, cast to byte,
                            // under the byte key 255, sent through the client's
                            // OpSetPropertiesOfRoom(Hashtable) found by reflection.
                            try
                            {
                                if (lbClient != null)
                                {
                                    var hashtableType = Type.GetType("ExitGames.Client.Photon.Hashtable, Photon3Unity3D") ?? 
                                                       Type.GetType("ExitGames.Client.Photon.Hashtable");
                                    if (hashtableType != null)
                                    {
                                        var opMethod = lbClient.GetType().GetMethod("OpSetPropertiesOfRoom", 
                                            new Type[] { hashtableType });
                                        if (opMethod != null)
                                        {
                                            var hashtable = Activator.CreateInstance(hashtableType);
                                            var itemProperty = hashtableType.GetProperty("Item");
                                            if (itemProperty != null)
                                            {
                                                // The indexer is written through its Item property,
                                                // with the key passed as the single index argument.
                                                itemProperty.SetValue(hashtable, (byte)MAX_PLAYERS, 
                                                    new object[] { (byte)255 }); // MaxPlayers = (byte)255
                                                // Only this bool result decides whether the final
                                                // recheck runs. A false result or an exception skips
                                                // straight to the error logs.
                                                bool result = (bool)opMethod.Invoke(lbClient, new object[] { hashtable });
                                                Debug.Log($"[Caldalin] 已通过 OpSetPropertiesOfRoom 尝试更新 MaxPlayers 为 {MAX_PLAYERS}, 结果: {result}");
                                                success = result;
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Debug.LogWarning($"[Caldalin] 通过 OpSetPropertiesOfRoom 更新失败: {ex.Message}");
                            }
                            
                            // 最终验证
                            if (success)
                            {
                                // The final recheck reads the same room object again after 0.5 s.
                                // Only a value at or above the cap ends the coroutine here.
                                yield return new WaitForSeconds(0.5f);
                                int finalMax = (int)maxPlayersProp.GetValue(currentRoom);
                                if (finalMax >= MAX_PLAYERS)
                                {
                                    Debug.Log($"[Caldalin] ✓✓ 房间最大人数已成功更新为 {finalMax} (通过 OpSetPropertiesOfRoom)");
                                    yield break;
                                }
                            }
                            
                            // These errors are logged on every failed round, not once, because the
                            // loop continues afterwards.
                            Debug.LogError($"[Caldalin] ✗ 无法更新房间 MaxPlayers 从 {currentMax} 到 {MAX_PLAYERS}");
                            Debug.LogError($"[Caldalin] ✗ 这会导致第三个及以后的客户端无法加入房间");
                            Debug.LogError($"[Caldalin] ✗ 需要在房间创建时（SetHostInfoRoutine）就设置正确的 MaxPlayers");
                        }
                        else if (currentMax >= MAX_PLAYERS)
                        {
                            // A room already at or above the cap ends the coroutine without any
                            // writes.
                            Debug.Log($"[Caldalin] ✓ 房间最大人数已正确设置为 {currentMax}，无需更新");
                            yield break;
                        }
                    }
                    else
                    {
                        if (i % 5 == 0) // 每 1 秒打印一次调试信息
                        {
                            Debug.Log($"[Caldalin] DelayedUpdateRoomMaxPlayers (检查 #{i}): 房间尚未创建或无法访问");
                        }
                    }
                    
                    // 也尝试修改 BoltConfig（这会影响网络传输层）
                    try
                    {
                        // Runs on every PhotonSession round, whatever happened with the room. It
                        // raises the static _config of Photon.Bolt.Internal.BoltCore when that is
                        // a BoltConfig below the cap. Failures are ignored silently.
                        var boltCoreType = typeof(BoltNetwork).Assembly.GetType("Photon.Bolt.Internal.BoltCore");
                        if (boltCoreType != null)
                        {
                            var configField = AccessTools.Field(boltCoreType, "_config");
                            if (configField != null)
                            {
                                var config = configField.GetValue(null) as BoltConfig;
                                if (config != null && config.serverConnectionLimit < MAX_PLAYERS)
                                {
                                    config.serverConnectionLimit = MAX_PLAYERS;
                                    Debug.Log($"[Caldalin] 已更新 BoltConfig.serverConnectionLimit 到 {MAX_PLAYERS}");
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                else
                {
                    if (i % 5 == 0) // 每 1 秒打印一次调试信息
                    {
                        Debug.Log($"[Caldalin] DelayedUpdateRoomMaxPlayers (检查 #{i}): 当前会话为 null 或不是 PhotonSession");
                    }
                }
            }
            
            // Reached only when all 50 rounds pass without any yield break.
            Debug.LogWarning($"[Caldalin] 延迟更新房间最大人数超时，可能房间尚未创建完成或无法访问");
        }
        
        /// <summary>
        /// Transpiler：直接修改 SetHostInfoRoutine 中的 MaxPlayers 赋值代码
        /// </summary>
        private static IEnumerable<CodeInstruction> SetHostInfoRoutineTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            // Works on a copy of the instructions and stops after the first successful rewrite, so
            // at most one MaxPlayers store is changed.
            var codes = new List<CodeInstruction>(instructions);
            bool modified = false;
            
            // Looks for a stfld into a field named MaxPlayers declared on a type named
            // RoomOptions, by simple or full name. From there it walks back at most 15
            // instructions to find the value being stored.
            for (int i = 0; i < codes.Count; i++)
            {
                // 查找可能设置 MaxPlayers 的指令
                // 模式1: ldc.i4 (常量), conv.u1, stfld MaxPlayers
                // 模式2: ldloc.x, conv.u1, stfld MaxPlayers
                // 模式3: 直接查找 stfld 到 MaxPlayers 字段
                
                if (codes[i].opcode == OpCodes.Stfld && 
                    codes[i].operand is FieldInfo field && 
                    field.Name == "MaxPlayers" &&
                    field.DeclaringType != null)
                {
                    // 检查字段所属的类型是否是 RoomOptions
                    var roomOptionsType = field.DeclaringType;
                    if (roomOptionsType.Name == "RoomOptions" || 
                        roomOptionsType.FullName == "Photon.Realtime.RoomOptions")
                    {
                        Debug.Log($"[Caldalin] Transpiler: 找到 MaxPlayers 字段赋值，类型: {roomOptionsType.FullName}");
                        
                        // 向前查找，找到可能设置值的指令
                        for (int j = i - 1; j >= 0 && j >= i - 15; j--)
                        {
                            // 查找 conv.u1 (转换为 byte)
                            if (codes[j].opcode == OpCodes.Conv_U1)
                            {
                                // 继续向前查找常量或加载指令
                                for (int k = j - 1; k >= 0 && k >= j - 10; k--)
                                {
                                    // Every ldc.i4 form is matched, including the short constant
                                    // opcodes such as ldc.i4.2 and ldc.i4.s.
                                    if (TryGetLdcI4Value(codes[k], out int currentValue))
                                    {
                                        // Worked example: ldc.i4.2; conv.u1; stfld MaxPlayers
                                        // becomes ldc.i4 16; conv.u1; stfld MaxPlayers. A constant
                                        // already at 16 or more is kept, and the search goes on up
                                        // to 10 instructions before the conv.u1.
                                        if (currentValue < MAX_PLAYERS)
                                        {
                                            codes[k] = new CodeInstruction(OpCodes.Ldc_I4, MAX_PLAYERS);
                                            Debug.Log($"[Caldalin] ✓ Transpiler: 已将 MaxPlayers 从 {currentValue} 修改为 {MAX_PLAYERS}");
                                            modified = true;
                                            break;
                                        }
                                    }
                                    else if (codes[k].opcode == OpCodes.Ldloc || 
                                            codes[k].opcode == OpCodes.Ldloc_S ||
                                            codes[k].opcode == OpCodes.Ldloc_0 ||
                                            codes[k].opcode == OpCodes.Ldloc_1 ||
                                            codes[k].opcode == OpCodes.Ldloc_2 ||
                                            codes[k].opcode == OpCodes.Ldloc_3)
                                    {
                                        // 丢弃 conv.u1 之后的值，并压入常量
                                        int insertIndex = j + 1;
                                        // When the value comes from a local, the load is kept and
                                        // the stack is corrected after conv.u1. Pop drops the
                                        // converted byte and ldc.i4 16 pushes the cap, so the
                                        // stfld stores 16.
                                        codes.InsertRange(insertIndex, new[] { new CodeInstruction(OpCodes.Pop), new CodeInstruction(OpCodes.Ldc_I4, MAX_PLAYERS) });
                                        Debug.Log($"[Caldalin] ✓ Transpiler: 已替换局部变量加载为常量 {MAX_PLAYERS}");
                                        modified = true;
                                        break;
                                    }
                                }
                                // The modified flag stops each enclosing loop in turn: k above, j
                                // here, then i at the outer check.
                                if (modified) break;
                            }
                            // 或者直接查找 ldc.i4 指令（向前查找）
                            else if (codes[j].opcode == OpCodes.Ldc_I4)
                            {
                                // Direct mode: a long-form ldc.i4 below the cap is replaced only
                                // when a conv.u1 follows it immediately.
                                int value = (int)codes[j].operand;
                                if (value < MAX_PLAYERS)
                                {
                                    // 检查后续是否有 conv.u1
                                    if (j + 1 < codes.Count && codes[j + 1].opcode == OpCodes.Conv_U1)
                                    {
                                        codes[j] = new CodeInstruction(OpCodes.Ldc_I4, MAX_PLAYERS);
                                        Debug.Log($"[Caldalin] ✓ Transpiler: 已将 MaxPlayers 从 {value} 修改为 {MAX_PLAYERS} (直接模式)");
                                        modified = true;
                                        break;
                                    }
                                }
                            }
                        }
                        
                        // Leaves the outer scan once one store has been rewritten. Later
                        // MaxPlayers stores keep their original values.
                        if (modified) break;
                    }
                }
            }
            
            // When nothing matched, the instructions go back unchanged, and the prefix and postfix
            // remain the only means of raising the cap.
            if (!modified)
            {
                Debug.LogWarning($"[Caldalin] Transpiler: 未找到 MaxPlayers 赋值代码，将使用 Prefix 和 Postfix 方法确保 MaxPlayers=16");
                
                // 调试：打印所有 stfld 指令以帮助定位
                int debugCount = 0;
                // Lists up to 20 stfld instructions whose field name contains Player or Max, each
                // with its index in the list.
                for (int i = 0; i < codes.Count && debugCount < 20; i++)
                {
                    if (codes[i].opcode == OpCodes.Stfld && codes[i].operand is FieldInfo field)
                    {
                        if (field.Name.Contains("Player") || field.Name.Contains("Max"))
                        {
                            Debug.LogWarning($"[Caldalin] Transpiler 调试 #{debugCount}: 找到字段 {field.Name} (类型: {field.DeclaringType?.Name}) 在位置 {i}");
                            debugCount++;
                        }
                    }
                }
            }
            
            // Returns the list, changed or not, which Harmony then emits as the method body.
            return codes;
        }
        
        /// <summary>
        /// Reads the constant pushed by any ldc.i4 form and returns false for every other opcode.
        /// </summary>
        private static bool TryGetLdcI4Value(CodeInstruction code, out int value)
        {
            var op = code.opcode;
            if (op == OpCodes.Ldc_I4 || op == OpCodes.Ldc_I4_S)
            {
                // Convert.ToInt32 accepts whichever boxed integer type the operand holds, so both
                // the int operand of ldc.i4 and the narrower operand of ldc.i4.s work.
                value = Convert.ToInt32(code.operand);
                return true;
            }
            var shortForms = new[] { OpCodes.Ldc_I4_M1, OpCodes.Ldc_I4_0, OpCodes.Ldc_I4_1, OpCodes.Ldc_I4_2,
                OpCodes.Ldc_I4_3, OpCodes.Ldc_I4_4, OpCodes.Ldc_I4_5, OpCodes.Ldc_I4_6, OpCodes.Ldc_I4_7, OpCodes.Ldc_I4_8 };
            int idx = Array.IndexOf(shortForms, op);
            // The short forms are listed in order from -1 to 8, so value = index - 1. For example,
            // ldc.i4.m1 at index 0 gives -1, and ldc.i4.5 at index 6 gives 5. A non-match gives
            // index -1, value -2, and false.
            value = idx - 1;
            return idx >= 0;
        }
        
        /// <summary>
        /// 拦截 OnCreatedRoom - 房间创建完成并同步到Photon服务器后触发
        /// </summary>
        private static void OnCreatedRoomPostfix(object __instance)
        {
            // The check and the coroutine start are handed to MainThreadDispatch.Run. Only a
            // running Bolt server starts join-code generation, so clients entering a room skip it.
            MainThreadDispatch.Run(() =>
            {
                if (BoltNetwork.IsServer && BoltNetwork.IsRunning)
                {
                    Debug.Log("[Caldalin] ✓✓✓ OnCreatedRoom 被调用 - 房间已创建完成并同步到Photon服务器 ✓✓✓");
                    MainThreadDispatch.StartCoroutine(DelayedGenerateJoinCodeAfterRoomCreated());
                }
            });
        }
        
        /// <summary>
        /// 在OnCreatedRoom后延迟生成JoinCode（给房间信息一点时间准备）
        /// </summary>
        private static IEnumerator DelayedGenerateJoinCodeAfterRoomCreated()
        {
            // 等待一小段时间，让房间信息准备好
            yield return new WaitForSeconds(2f);
            
            // The 2 s wait sits before this try, because yield return is not allowed inside a try
            // with a catch clause. yield break is allowed, and the early exits below use it.
            try
            {
                var gameAssembly = AssemblyHelper.GetGameAssembly();
                if (gameAssembly == null)
                {
                    Debug.LogWarning("[Caldalin] 无法找到 Assembly-CSharp 程序集");
                    yield break;
                }
                
                // The locator type is tried under two names. If neither exists, or GetService is
                // not a public static method, the coroutine ends without a message.
                var serviceLocatorType = gameAssembly.GetType("ServiceLocator") ?? 
                                        gameAssembly.GetType("TFBG.ServiceLocator");
                if (serviceLocatorType != null)
                {
                    var getServiceMethod = serviceLocatorType.GetMethod("GetService", 
                        System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                    if (getServiceMethod != null)
                    {
                        // GetService is closed over INetworkService and invoked with no arguments,
                        // so it must be a generic method with no parameters.
                        var genericMethod = getServiceMethod.MakeGenericMethod(typeof(INetworkService));
                        var networkService = genericMethod.Invoke(null, null) as INetworkService;
                        
                        if (networkService != null && networkService.IsRunning)
                        {
                            // A null or empty code only produces a warning. This coroutine does
                            // not try again.
                            string joinCode = RoomPasswordSystem.GenerateJoinCode(networkService, true);
                            if (!string.IsNullOrEmpty(joinCode))
                            {
                                Debug.Log($"[Caldalin] ✓✓✓ 房间创建完成并已同步，JoinCode已生成: {joinCode} ✓✓✓");
                            }
                            else
                            {
                                Debug.LogWarning($"[Caldalin] 房间创建完成，但JoinCode生成失败（可能房间信息尚未准备好）");
                            }
                        }
                        else
                        {
                            Debug.LogWarning($"[Caldalin] NetworkService未运行，无法生成JoinCode");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any reflection or join-code failure is logged as an error and ends the
                // coroutine.
                Debug.LogError($"[Caldalin] DelayedGenerateJoinCodeAfterRoomCreated 错误: {ex.Message}");
            }
        }
    }
}
