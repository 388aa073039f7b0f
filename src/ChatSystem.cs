/*
 * Runs a mod side channel over the game's PlayerInfoEvent. Outgoing packets put a 4-byte type tag
 * at the start of BinaryData, and a Harmony prefix on GlobalEventListener.OnEvent(PlayerInfoEvent)
 * reads that tag on arrival, hands mod packets to their handlers and lets other events reach the
 * game. Chat goes from client to host as a tagged text packet; the host stores it, resolves the
 * sender name and rebroadcasts a packet carrying connection id, name and text, which clients store
 * in the same capped list. A second patch rewrites PlayerInfoEvent.Create, and the host also sends
 * map-start packets while clients send a throttled handshake. Repeat deliveries are dropped
 * through a per-frame guard plus a bounded set of seen packet keys, and receiving depends on
 * Initialize having applied the OnEvent patch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using HarmonyLib;
using UnityEngine;
using Photon.Bolt;

namespace Caldalin {
    /// <summary>
    /// Every member is static, so one process holds one chat history and one dedup state whether it
    /// is host or client; handlers check BoltNetwork.IsServer at call time instead of storing a
    /// role.
    /// </summary>
    internal static class ChatSystem
    {
        // 聊天消息结构
        public struct ChatMessage
        {
            /// <summary>
            /// Sender's connection id as known to the host; 0 stands for the host itself, both in
            /// host-sent chat and when a received event has no RaisedBy.
            /// </summary>
            public uint ConnectionId;
            public string PlayerName;
            public string Message;
            /// <summary>
            /// Set from Unity's Time.time at construction, so it is the local time of adding, not
            /// the sender's clock.
            /// </summary>
            public float Timestamp;
            
            public ChatMessage(uint connectionId, string playerName, string message)
            {
                ConnectionId = connectionId;
                // A null name falls back to the localized "unknown_player" text and a null message
                // to an empty string, so readers of the list never see null in these fields.
                PlayerName = playerName ?? ModL10n.T("unknown_player");
                Message = message ?? "";
                Timestamp = Time.time;
            }
        }
        
        
        /// <summary>
        /// Shared between network callbacks and readers; every access locks this list, and readers
        /// get a copy from GetChatMessages.
        /// </summary>
        private static readonly List<ChatMessage> chatMessages = new List<ChatMessage>();
        /// <summary>
        /// When a 51st message is added, AddChatMessage drops index 0, the earliest one added.
        /// </summary>
        private const int MAX_MESSAGES = 50; // 最多保存50条消息
        
        // 事件去重机制：记录最近处理过的事件哈希和内容标识
        private static readonly HashSet<string> processedEvents = new HashSet<string>();
        /// <summary>
        /// Together with _prefixOnceEvent, remembers the last event object and the frame it was
        /// seen on, so a second prefix call with the same object in the same frame returns false at
        /// once; -1 matches no real frame count.
        /// </summary>
        private static int _prefixOnceFrame = -1;
        /// <summary>
        /// Owner id for both patches applied in Initialize.
        /// </summary>
        private static Harmony _harmony;
        private static PlayerInfoEvent _prefixOnceEvent;
        /// <summary>
        /// Connection id and realtimeSinceStartup of the last handshake; SendHandshake skips a
        /// resend to the same connection within 8 seconds.
        /// </summary>
        private static uint _handshakeSentTo;
        private static float _handshakeSentAt;
        
        // 初始化监听 - 在主机和Client端都需要监听
        public static void Initialize()
        {
            // 始终初始化，让主机和Client都能接收聊天消息和 MAP_START
            _harmony = new Harmony("Caldalin.ChatSystem");
            
            // 监听 PlayerInfoEvent 的接收（使用Harmony Patch）
            MethodInfo onEventMethod = AccessTools.Method(
                typeof(GlobalEventListener), 
                "OnEvent", 
                new Type[] { typeof(PlayerInfoEvent) });
            
            // If reflection cannot find the overload, no patch is applied and incoming mod packets
            // reach the game unhandled.
            if (onEventMethod != null)
            {
                // The prefix returns false to stop the original OnEvent for packets it has handled
                // and true to let it run.
                _harmony.Patch(onEventMethod, 
                    prefix: new HarmonyMethod(typeof(ChatSystem), "OnPlayerInfoEventPrefix"),
                    postfix: null,
                    transpiler: null,
                    finalizer: null);
                Debug.Log("[Caldalin] ChatSystem: 已 Patch OnEvent(PlayerInfoEvent) 处理聊天消息");
            }
            
            // 允许服务端发送 PlayerInfoEvent
            // 服务端可能无法通过 Create 方法创建事件（因为 ServerIsMissingConnection 异常）
            // 所以需要 Patch Create 方法，绕过服务端检查
            // 直接使用 AccessTools 查找方法，避免 reflection incomplete 错误
            Type playerInfoEventType = typeof(PlayerInfoEvent);
            // Only this exact overload is rewritten; if it is not found, Create stays as it is.
            MethodInfo createMethod = AccessTools.Method(
                playerInfoEventType,
                "Create",
                new Type[] { typeof(byte), typeof(BoltConnection), typeof(ReliabilityModes) });
            
            if (createMethod != null)
            {
                // The transpiler rewrites the IL once at patch time; it does not run on each
                // Create call.
                _harmony.Patch(createMethod,
                    prefix: null,
                    postfix: null,
                    transpiler: new HarmonyMethod(typeof(ChatSystem), "ChatAllowServerPostTranspiler"),
                    finalizer: null);
                Debug.Log("[Caldalin] ChatSystem: 已 Patch PlayerInfoEvent.Create 允许主机创建事件");
            }
        }
        
        // Transpiler: 将调用后的 Brtrue 替换为 Pop + 无条件跳转，始终走原跳转目标，跳过 ServerIsMissingConnection 检查
        static IEnumerable<CodeInstruction> ChatAllowServerPostTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            // Copied to a list so instructions can be replaced and inserted by index.
            var codes = new List<CodeInstruction>(instructions);
            
            // Stops at Count - 1 because each step reads codes[i + 1].
            for (int i = 0; i < codes.Count - 1; i++)
            {
                // 查找模式: Call (ServerIsMissingConnection) -> Brtrue/Brtrue_S
                if (codes[i].opcode == OpCodes.Call || codes[i].opcode == OpCodes.Callvirt)
                {
                    // Acts on the first call whose result feeds straight into a branch-if-true,
                    // which the header comment identifies as the ServerIsMissingConnection check.
                    if (codes[i + 1].opcode == OpCodes.Brtrue || codes[i + 1].opcode == OpCodes.Brtrue_S)
                    {
                        // 保存原始跳转目标
                        if (codes[i + 1].operand != null)
                        {
                            // Kept so the new branch has the same short or long form and the same
                            // target as the one it replaces.
                            var origOpcode = codes[i + 1].opcode;
                            var origOperand = codes[i + 1].operand;
                            // 将 Brtrue 替换为 Pop（弹出 call 结果）
                            codes[i + 1] = new CodeInstruction(OpCodes.Pop);
                            // 插入无条件跳转（保持与原 Brtrue 相同的跳转目标）
                            codes.Insert(i + 2, new CodeInstruction(
                                origOpcode == OpCodes.Brtrue_S ? OpCodes.Br_S : OpCodes.Br,
                                origOperand));
                            // Pop consumes the value the call left on the stack, as brtrue did, so
                            // the stack stays balanced, and the following br always takes the path
                            // the branch took on true. Returning here leaves all later
                            // instructions untouched.
                            return codes;
                        }
                    }
                }
            }
            
            // With no matching pair the method body comes back unchanged.
            return codes;
        }
        
        // 发送聊天消息（客户端和主机都可以发送）
        public static void SendChatMessage(string message)
        {
            // Null or empty text sends nothing.
            if (string.IsNullOrEmpty(message)) return;
            if (!BoltNetwork.IsRunning)
            {
                Debug.LogWarning("[Caldalin] ChatSystem: 网络未运行，无法发送消息");
                return;
            }
            
            try
            {
                // The host stores its own message locally and broadcasts it directly under
                // connection id 0 instead of building the client-to-host packet.
                if (BoltNetwork.IsServer)
                {
                    // 主机发送消息：直接添加到本地消息列表，然后广播给所有客户端
                    string localPlayerName = GetPlayerName(0); // 主机的 connectionId 是 0
                    AddChatMessage(0, localPlayerName, message);
                    
                    // 广播给所有客户端
                    BroadcastChatMessage(0, localPlayerName, message);
                }
                else
                {
                    // 客户端发送消息：使用 PlayerInfoEvent 发送给主机
                    byte[] messageBytes = System.Text.Encoding.UTF8.GetBytes(message);
                    
                    // 将消息放入 BinaryData 前面（4字节前缀 + 消息内容）
                    byte[] dataWithPrefix = new byte[4 + messageBytes.Length];
                    // Layout: tag at bytes 0-3, UTF-8 text from byte 4. For "hi" the array is 6
                    // bytes, and the host decodes bytes 4-5 back to the text.
                    BitConverter.GetBytes(0xCAFE0001u).CopyTo(dataWithPrefix, 0);
                    messageBytes.CopyTo(dataWithPrefix, 4);
                    
                    var otherCons = BoltNetwork.Connections;
                    if (otherCons != null && otherCons.Count() > 0)
                    {
                        // On a client the first connection in the list is taken as the host
                        // connection.
                        var serverConnection = otherCons.FirstOrDefault();
                        if (serverConnection != null)
                        {
                            var evnt = PlayerInfoEvent.Create(serverConnection, ReliabilityModes.ReliableOrdered);
                            if (evnt != null)
                            {
                                // The host's prefix routes by the tag in BinaryData, not by this
                                // empty PlayerName.
                                evnt.PlayerName = ""; // 空标识，表示这是聊天消息
                                evnt.BinaryData = dataWithPrefix;
                                evnt.Send();
                                Debug.Log($"[Caldalin] ChatSystem: 客户端已发送聊天消息给主机: {message}");
                            }
                        }
                    }
                    else
                    {
                        // Covers a null or empty connection list; a null event from Create is
                        // dropped without a log.
                        Debug.LogWarning($"[Caldalin] ChatSystem: 客户端无法找到服务器连接，消息发送失败");
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed so a failed send never reaches the caller.
                Debug.LogError($"[Caldalin] ChatSystem.SendChatMessage 错误: {ex.Message}\n{ex.StackTrace}");
            }
        }

        // 握手包：PlayerName=本地玩家名 + 0xCAFE0004 + 客户端版本。
        // 仅 Mod 客户端会发送。

        public static void SendHandshake()
        {
            // Only clients send the handshake; on the host or when Bolt is stopped the call does
            // nothing.
            if (!BoltNetwork.IsRunning || !BoltNetwork.IsClient) return;

            try
            {
                // Prefers BoltNetwork.Server and falls back to the first connection.
                var connection = BoltNetwork.Server ?? BoltNetwork.Connections?.FirstOrDefault();
                if (connection == null) return;

                float now = Time.realtimeSinceStartup;
                // Example: after a send to connection 3 at 10.0s, a call at 15.0s returns early
                // and one at 18.5s sends again; a different connection id sends at once.
                if (_handshakeSentTo == connection.ConnectionId && now - _handshakeSentAt < 8f) return;
                // Target and time are recorded before the packet is built, so a send that then
                // throws still starts the 8-second wait.
                _handshakeSentTo = connection.ConnectionId;
                _handshakeSentAt = now;

                byte[] handshake = new byte[8];
                BitConverter.GetBytes(0xCAFE0004u).CopyTo(handshake, 0);
                // 8 bytes: tag at 0-3 and int 1 at 4-7 (the client version, per the header
                // comment); the host handler reads only the tag and PlayerName.
                BitConverter.GetBytes(1).CopyTo(handshake, 4);

                var evnt = PlayerInfoEvent.Create(connection, ReliabilityModes.ReliableOrdered);
                if (evnt != null)
                {
                    // The host passes this name to PossessionSync.OnClientIdentityReceived.
                    evnt.PlayerName = PossessionSync.GetLocalPlayerDisplayName() ?? "";
                    evnt.BinaryData = handshake;
                    evnt.Send();
                    Debug.Log($"[Caldalin] ChatSystem: 已发送 Mod 客户端握手包");
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[Caldalin] ChatSystem.SendHandshake 错误: {ex.Message}");
            }
        }
        /// <summary>
        /// Host-only: builds one payload and sends it on every connection.
        /// </summary>
        private static void BroadcastChatMessage(uint connectionId, string playerName, string message)
        {
            if (!BoltNetwork.IsServer || !BoltNetwork.IsRunning) return;
            
            try
            {
                // 构造数据包：0xCAFE0002 + connectionId + playerName长度 + playerName + 消息内容
                byte[] messageBytes = System.Text.Encoding.UTF8.GetBytes(message);
                byte[] playerNameBytes = System.Text.Encoding.UTF8.GetBytes(playerName ?? "");
                
                // Layout: tag 0-3, sender connection id 4-7, name byte length 8-11, name, then
                // text. Example: name "Ann" and text "hi" give 12+3+2 = 17 bytes, name at 12-14,
                // text at 15-16.
                byte[] dataPacket = new byte[12 + playerNameBytes.Length + messageBytes.Length];
                BitConverter.GetBytes(0xCAFE0002u).CopyTo(dataPacket, 0);
                BitConverter.GetBytes(connectionId).CopyTo(dataPacket, 4);
                // The length counts UTF-8 bytes, not characters, matching how the client slices
                // the name.
                BitConverter.GetBytes(playerNameBytes.Length).CopyTo(dataPacket, 8);
                playerNameBytes.CopyTo(dataPacket, 12);
                messageBytes.CopyTo(dataPacket, 12 + playerNameBytes.Length);
                
                // 发送给所有客户端（包括主机自己）
                if (BoltNetwork.Connections != null)
                {
                    // The same byte array is assigned to every event.
                    foreach (var connection in BoltNetwork.Connections)
                    {
                        if (connection != null)
                        {
                            // Each connection has its own try so one failing send does not stop
                            // the rest.
                            try
                            {
                                var evnt = PlayerInfoEvent.Create(connection, ReliabilityModes.ReliableOrdered);
                                if (evnt != null)
                                {
                                    evnt.PlayerName = ""; // 空标识，表示这是聊天消息
                                    evnt.BinaryData = dataPacket;
                                    evnt.Send();
                                    Debug.Log($"[Caldalin] ChatSystem: 主机已通过连接 {connection.ConnectionId} 发送聊天消息: {playerName}: {message}");
                                }
                            }
                            catch (Exception ex)
                            {
                                Debug.LogWarning($"[Caldalin] ChatSystem: 通过连接 {connection.ConnectionId} 发送失败: {ex.Message}");
                            }
                        }
                    }
                }
                
                // Logged after the loop even if some connections failed.
                Debug.Log($"[Caldalin] ChatSystem: 主机已广播聊天消息: {playerName}: {message}");
            }
            catch (Exception ex)
            {
                Debug.LogError($"[Caldalin] ChatSystem.BroadcastChatMessage 错误: {ex.Message}\n{ex.StackTrace}");
            }
        }
        
        /// <summary>
        /// PlayerInfoEvent 消息处理Prefix（使用Harmony Patch）
        /// </summary>
        private static bool OnPlayerInfoEventPrefix(PlayerInfoEvent evnt)
        {
            // Under 4 bytes there is no tag to read, so the event goes to the game untouched.
            if (evnt == null || evnt.BinaryData == null || evnt.BinaryData.Length < 4)
                return true; // 继续执行原始方法
            try
            {
                // 仅处理本 Mod 的数据包；
                // 其余 PlayerInfoEvent（如官方的角色/队伍信息）原样交给引擎处理。
                uint packetType = BitConverter.ToUInt32(evnt.BinaryData, 0);
                // Key for the seen set; it stays null for tags without a rule below, so those are
                // never dropped as repeats.
                string eventIdentifier = null;

                // 同一帧内同一事件只处理一次
                int currentFrame = Time.frameCount;
                // The guard is set before the tag is checked, so it applies to every event with at
                // least 4 bytes of data.
                if (ReferenceEquals(_prefixOnceEvent, evnt) && _prefixOnceFrame == currentFrame)
                    return false;
                _prefixOnceEvent = evnt;
                _prefixOnceFrame = currentFrame;

                // 生成事件唯一标识：使用事件类型 + 连接ID（客户端）
                // 注意：服务器收到的是客户端A发送的事件，客户端A收到的也是同一个事件
                // 必须包含RaisedBy标识，确保不同客户端发送的相同事件不会被去重
                if (packetType == 0xCAFE0001u && evnt.BinaryData.Length >= 5) // 聊天消息
                {
                    string messageText = System.Text.Encoding.UTF8.GetString(
                        evnt.BinaryData, 4, evnt.BinaryData.Length - 4);
                    // 包含RaisedBy连接ID和对象哈希，确保不同客户端的事件不会被去重
                    uint senderId = (uint)(evnt.RaisedBy != null ? evnt.RaisedBy.ConnectionId : 0);
                    // The key includes the event object's hash code and the text, so only repeats
                    // sharing sender, object hash and text are dropped.
                    int eventHash = evnt.GetHashCode();
                    eventIdentifier = $"0xCAFE0001_{senderId}_{eventHash}_{messageText}";
                }
                else if (packetType == 0xCAFE0002u && evnt.BinaryData.Length >= 12) // 服务器广播聊天消息（已包含ConnectionId）
                {
                    // 聊天包已包含connectionId，但客户端作为RaisedBy时也可能收到，
                    // 所以需要包含消息内容和对象哈希确保唯一性
                    uint senderId = BitConverter.ToUInt32(evnt.BinaryData, 4);
                    int playerNameLength = BitConverter.ToInt32(evnt.BinaryData, 8);
                    // The key is built only when the declared name length fits in the data;
                    // otherwise there is no key and no dedup.
                    if (evnt.BinaryData.Length >= 12 + playerNameLength)
                    {
                        string messageText = System.Text.Encoding.UTF8.GetString(
                            evnt.BinaryData, 12 + playerNameLength, 
                            evnt.BinaryData.Length - 12 - playerNameLength);
                        int eventHash = evnt.GetHashCode();
                        eventIdentifier = $"0xCAFE0002_{senderId}_{eventHash}_{messageText}";
                    }
                }
                else if (packetType == 0xCAFE0004u) // Mod 客户端握手包
                {
                    uint senderId = (uint)(evnt.RaisedBy != null ? evnt.RaisedBy.ConnectionId : 0);
                    // Includes the frame, so only repeats within one frame collapse; a handshake
                    // in a later frame is handled again.
                    eventIdentifier = $"0xCAFE0004_{senderId}_{currentFrame}";
                }
                else if (packetType == 0xCAFE000Cu)
                {
                    // 按数据包内的请求序号去重；序号为 0 时不去重
                    uint requestId = evnt.BinaryData.Length >= 19
                        ? BitConverter.ToUInt32(evnt.BinaryData, 15)
                        : 0u;
                    if (requestId != 0)
                        eventIdentifier = $"0xCAFE000C_{requestId}";
                }
                else if (packetType == 0xCAFE000Eu)
                {
                    // The key is the whole payload as hex, so a byte-identical packet is dropped
                    // while its key remains in the set.
                    eventIdentifier = "0xCAFE000E_" + BitConverter.ToString(evnt.BinaryData);
                }

                // 检查是否已处理过这个事件
                if (eventIdentifier != null && processedEvents.Contains(eventIdentifier))
                {
                    return false; // 已处理过，跳过重复处理
                }
                
                // 记录已处理的事件（保留最近100个事件的标识）
                if (eventIdentifier != null)
                {
                    // Recorded before the handler runs, so a packet the handler then passes on as
                    // malformed is still marked as seen.
                    processedEvents.Add(eventIdentifier);
                    // 限制集合大小，移除最旧的事件
                    if (processedEvents.Count > 200)
                    {
                        // 简单策略：清空一半
                        var listCopy = new System.Collections.Generic.List<string>(processedEvents);
                        // Past 200 keys, the set is rebuilt from the last 100 entries in its
                        // enumeration order.
                        processedEvents.Clear();
                        foreach (var item in listCopy.Skip(listCopy.Count - 100))
                        {
                            processedEvents.Add(item);
                        }
                    }
                }

                // From here each tag picks both its handler and whether the game also sees the
                // event; handled mod packets return false.
                if (packetType == 0xCAFE0001u) // 主机收到的聊天消息
                {
                    // Only the host acts on client chat; a client receiving this tag drops it.
                    if (BoltNetwork.IsServer)
                    {
                        // 消息格式错误，让引擎处理
                        if (evnt.BinaryData.Length < 5)
                            return true;

                        string messageText = System.Text.Encoding.UTF8.GetString(
                            evnt.BinaryData, 4, evnt.BinaryData.Length - 4);
                        
                        // Stays 0 when RaisedBy is null, which GetPlayerName treats like the host.
                        uint senderConnectionId = 0;
                        if (evnt.RaisedBy != null)
                        {
                            senderConnectionId = evnt.RaisedBy.ConnectionId;
                        }
                        
                        // 从 PossessionSync 或使用连接ID获取玩家姓名
                        string senderName = GetPlayerName(senderConnectionId);
                        
                        // 添加到消息列表
                        AddChatMessage(senderConnectionId, senderName, messageText);
                        
                        // 广播给所有客户端
                        BroadcastChatMessage(senderConnectionId, senderName, messageText);
                        
                        // The host stores and rebroadcasts the name it resolved itself, so every
                        // client shows that name rather than one chosen by the sender.
                        Debug.Log($"[Caldalin] ChatSystem: 主机收到聊天消息: {senderName} ({senderConnectionId}): {messageText}");
                        
                        return false; // 已处理聊天消息
                    }
                    // 不是服务器，跳过
                    return false;
                }
                else if (packetType == 0xCAFE0002u) // 客户端收到的聊天消息
                {
                    // Only clients apply the broadcast; a host receiving it drops it.
                    if (!BoltNetwork.IsServer) // 客户端
                    {
                        // 消息格式错误，让引擎处理
                        if (evnt.BinaryData.Length < 12)
                            return true;

                        uint senderConnectionId = BitConverter.ToUInt32(evnt.BinaryData, 4);
                        int playerNameLength = BitConverter.ToInt32(evnt.BinaryData, 8);
                        
                        // Slicing needs at least 12 + name length bytes; shorter data goes on to
                        // the game unchanged.
                        if (evnt.BinaryData.Length >= 12 + playerNameLength)
                        {
                            string playerName = System.Text.Encoding.UTF8.GetString(
                                evnt.BinaryData, 12, playerNameLength);
                            string messageText = System.Text.Encoding.UTF8.GetString(
                                evnt.BinaryData, 12 + playerNameLength, 
                                evnt.BinaryData.Length - 12 - playerNameLength);
                            
                            // The sender id comes from the payload, not from RaisedBy, because the
                            // broadcast event is created by the host.
                            AddChatMessage(senderConnectionId, playerName, messageText);
                            Debug.Log($"[Caldalin] ChatSystem: 客户端收到聊天消息: {playerName} ({senderConnectionId}): {messageText}");
                            
                            return false; // 已处理聊天消息
                        }
                        return true;
                    }
                    // 不是客户端，跳过
                    return false;
                }
                else if (packetType == 0xCAFE0003u) // 主机下发的连接ID同步包（PlayerName="ID_SYNC"）
                {
                    // Needs the client role, at least 8 bytes and PlayerName exactly "ID_SYNC";
                    // any other combination goes on to the game.
                    if (!BoltNetwork.IsServer && evnt.BinaryData.Length >= 8 &&
                        string.Equals(evnt.PlayerName, "ID_SYNC", StringComparison.Ordinal))
                    {
                        uint serverConnectionId = BitConverter.ToUInt32(evnt.BinaryData, 4);
                        // A zero id is ignored, but the packet is still consumed.
                        if (serverConnectionId != 0)
                        {
                            PossessionSync.SetMyServerConnectionId(serverConnectionId);
                        }
                        return false;
                    }
                    return true;
                }
                else if (packetType == 0xCAFE0004u) // Mod 客户端握手包
                {
                    // On the host the sender id, 0 when RaisedBy is null, goes to
                    // RoomPasswordSystem.MarkConnectionAuthorized; on a client the event goes on
                    // to the game.
                    if (BoltNetwork.IsServer) // 主机收到握手包
                    {
                        uint senderCId = (uint)(evnt.RaisedBy != null ? evnt.RaisedBy.ConnectionId : 0);
                        Debug.Log($"[Caldalin] ChatSystem: 主机收到 Mod 客户端握手包 (ConnectionId: {senderCId})");
                        RoomPasswordSystem.MarkConnectionAuthorized(senderCId);
                        
                        // 通知 PossessionSync 记录该连接有 Mod
                        if (evnt.RaisedBy != null)
                        {
                            PossessionSync.OnClientIdentityReceived(evnt.RaisedBy, evnt.PlayerName);
                        }
                        
                        return false; // 已处理握手包
                    }
                    return true;
                }
                else if (packetType == 0xCAFE0005u) // 开局地图（主机→客户端）
                {
                    // 客机才需要应用官方列车 CurrentMapType/index
                    if (!BoltNetwork.IsServer
                        && evnt.BinaryData.Length >= 12)
                    {
                        // Layout matches SendMapStart: type 4-7, index 8-11, name length 12-13,
                        // name from 14.
                        int newMapType = BitConverter.ToInt32(evnt.BinaryData, 4);
                        int newMapIndex = BitConverter.ToInt32(evnt.BinaryData, 8);
                        string newMapName = "";
                        ushort nameLen = 0;
                        if (evnt.BinaryData.Length >= 14)
                        {
                            nameLen = BitConverter.ToUInt16(evnt.BinaryData, 12);
                            // A name is read only when nameLen is nonzero and fully present;
                            // otherwise it stays empty.
                            if (nameLen > 0 && evnt.BinaryData.Length >= 14 + nameLen)
                                newMapName = System.Text.Encoding.UTF8.GetString(evnt.BinaryData, 14, nameLen);
                        }
                        Debug.Log($"[Caldalin] 客机收到换图：地图 type={newMapType} index={newMapIndex} name={newMapName}");
                        // Both readers get offset 14 and nameLen, so they find the bytes
                        // SendMapStart appended after the name; with name "Dock" that data starts
                        // at byte 18.
                        CampaignModeSystem.TryApplyFromMapStart(evnt.BinaryData, 14, nameLen);
                        bool forceReload = GameModeSwitchPatches.ReadForceReloadFromMapStart(
                            evnt.BinaryData, 14, nameLen);
                        GameModeSwitchPatches.HandleClientMapStart(
                            newMapType, newMapIndex, newMapName, forceReload);
                        return false;
                    }
                    return true;
                }
                else if (packetType == 0xCAFE0008u) // Mod 在线成员名单
                {
                    // Rosters are applied only on clients with at least 8 bytes, and every other
                    // case is still consumed.
                    if (!BoltNetwork.IsServer && evnt.BinaryData.Length >= 8)
                    {
                        PossessionSync.ApplyPlayerRoster(evnt.BinaryData);
                        return false;
                    }
                    return false;
                }
                else if (packetType == 0xCAFE0009u)
                {
                    // Handled on either side without reading beyond the tag.
                    RoomPasswordSystem.ShowRoomLockedPopup();
                    return false;
                }
                else if (packetType == 0xCAFE000Au)
                {
                    // Clients apply the packet; on the host it is consumed unused.
                    if (!BoltNetwork.IsServer)
                        GameRoomModeState.ApplyFromPacket(evnt.BinaryData);
                    return false;
                }
                else if (packetType == 0xCAFE000Bu)
                {
                    // 战役状态与预算共用此标记，按事件名区分
                    if (!BoltNetwork.IsServer && evnt.PlayerName == CampaignModeSystem.EVENT_NAME)
                        CampaignModeSystem.TryApplyPacket(evnt.BinaryData);
                    else if (!BoltNetwork.IsServer)
                        PlacementHostUIPatches.ApplyFromPacket(evnt.BinaryData);
                    // The tag is shared, so PlayerName equal to CampaignModeSystem.EVENT_NAME
                    // selects the campaign handler and any other name selects
                    // PlacementHostUIPatches; the host ignores both.
                    return false;
                }
                else if (packetType == 0xCAFE000Cu)
                {
                    // Dedup by request id already ran above; here only clients apply the packet.
                    if (!BoltNetwork.IsServer)
                        KillFeedSystem.TryApplyPacket(evnt.BinaryData);
                    return false;
                }
                else if (packetType == 0xCAFE000Eu) // 夺旗：客户端计分请求 / 主机同步
                {
                    // Runs on both sides; the handler gets the full payload and a sender id that
                    // is 0 when RaisedBy is null.
                    uint sender = (uint)(evnt.RaisedBy != null ? evnt.RaisedBy.ConnectionId : 0);
                    PlunderModeSystem.TryApplyPacket(evnt.BinaryData, sender);
                    return false;
                }
                // Tags not listed here, including the game's own PlayerInfoEvent data, go on to
                // the original OnEvent.
                return true;
            }
            catch (Exception ex)
            {
                // After an exception the event goes to the game, and any dedup key already added
                // stays recorded.
                Debug.LogWarning($"[Caldalin] ChatSystem.OnPlayerInfoEventPrefix 错误: {ex.Message}");
            }
            
            return true; // 继续执行原始方法
        }
        /// <summary>
        /// Called from both receive paths and from the host's own send.
        /// </summary>
        private static void AddChatMessage(uint connectionId, string playerName, string message)
        {
            lock (chatMessages)
            {
                chatMessages.Add(new ChatMessage(connectionId, playerName, message));
                
                // 限制消息数量
                if (chatMessages.Count > MAX_MESSAGES)
                {
                    // Removing one per add keeps the count at most MAX_MESSAGES.
                    chatMessages.RemoveAt(0);
                }
            }
        }
        
        // 获取聊天消息列表
        public static List<ChatMessage> GetChatMessages()
        {
            lock (chatMessages)
            {
                // A snapshot copy, so callers can iterate while network callbacks keep adding.
                return new List<ChatMessage>(chatMessages);
            }
        }
        
        // 获取玩家姓名
        private static string GetPlayerName(uint connectionId)
        {
            // 优先从 PlayerInfoEvent 传递的昵称获取
            string realName = PossessionSync.GetPlayerNameFromEvent(connectionId);
            // A name recorded by PossessionSync wins over both fallbacks, including for id 0.
            if (!string.IsNullOrEmpty(realName))
            {
                return realName;
            }
            
            // 其次，如果是主机 (0)，使用本地化的主机名称
            if (connectionId == 0 && BoltNetwork.IsServer)
            {
                // The localized host name is used only on the host; on a client, id 0 falls
                // through to the numbered form.
                return ModL10n.T("host");
            }

            // Example: id 7 formats the "player_n" text with 7.
            return ModL10n.F("player_n", connectionId);
        }
        
        // 清空聊天消息
        public static void ClearMessages()
        {
            lock (chatMessages)
            {
                chatMessages.Clear();
            }
        }

        /// <summary>主机通知所有已连接客户端开局地图（type+index+地图名）</summary>
        public static void BroadcastMapStart(
            int mapType,
            int mapIndex,
            string mapName = null)
        {
            // Nothing is sent unless this peer is a running host with a connection list.
            if (!BoltNetwork.IsServer || !BoltNetwork.IsRunning || BoltNetwork.Connections == null)
                return;
            foreach (var connection in BoltNetwork.Connections)
                SendMapStart(connection, mapType, mapIndex, mapName);
        }

        /// <summary>向指定客户端发送开局地图。</summary>
        public static void SendMapStart(
            BoltConnection connection,
            int mapType,
            int mapIndex,
            string mapName = null)
        {
            if (!BoltNetwork.IsServer || connection == null) return;
            try
            {
                // An empty name is replaced by RoomPasswordSystem.GetStartedMapName(); if that is
                // empty too, the name section is zero bytes.
                if (string.IsNullOrEmpty(mapName))
                    mapName = RoomPasswordSystem.GetStartedMapName();

                byte[] mapNameBytes = string.IsNullOrEmpty(mapName)
                    ? Array.Empty<byte>()
                    : System.Text.Encoding.UTF8.GetBytes(mapName);
                // Names longer than 200 UTF-8 bytes are cut to exactly 200 bytes, which keeps the
                // count within the ushort length field.
                if (mapNameBytes.Length > 200)
                {
                    var trimmed = new byte[200];
                    Array.Copy(mapNameBytes, trimmed, 200);
                    mapNameBytes = trimmed;
                }

                // 0xCAFE0005 + type(4) + index(4) + nameLen(2) + mapName(UTF8)
                byte[] data = new byte[14 + mapNameBytes.Length];
                // Example: type 2, index 5 and name "Dock" give 18 bytes here: tag, 2 at 4-7, 5 at
                // 8-11, length 4 at 12-13, name at 14-17.
                BitConverter.GetBytes(0xCAFE0005u).CopyTo(data, 0);
                BitConverter.GetBytes(mapType).CopyTo(data, 4);
                BitConverter.GetBytes(mapIndex).CopyTo(data, 8);
                BitConverter.GetBytes((ushort)mapNameBytes.Length).CopyTo(data, 12);
                if (mapNameBytes.Length > 0)
                    mapNameBytes.CopyTo(data, 14);
                // Both appends come after the name, in this order; the client reads them from 14 +
                // nameLen.
                data = CampaignModeSystem.AppendToMapStart(data);
                data = GameModeSwitchPatches.AppendForceReloadToMapStart(data);

                var evnt = PlayerInfoEvent.Create(connection, ReliabilityModes.ReliableOrdered);
                if (evnt != null)
                {
                    // The client's prefix routes by the tag in BinaryData, not by this PlayerName.
                    evnt.PlayerName = "MAP_START";
                    evnt.BinaryData = data;
                    evnt.Send();
                    Debug.Log($"[Caldalin] 已向客机 {connection.ConnectionId} 发送开局地图 type={mapType} index={mapIndex} name={mapName}");
                }
            }
            catch (Exception ex)
            {
                // Failures are caught per call, so BroadcastMapStart carries on with the next
                // connection.
                Debug.LogWarning($"[Caldalin] SendMapStart 失败: {ex.Message}");
            }
        }

    }
}
