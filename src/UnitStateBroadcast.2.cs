/*
 * Sends, on the host, a stationary-or-moving flag for each possessed unit to every client, and on
 * clients freezes the units flagged stationary. The runner's per-frame Update reaches Update here,
 * which allows one broadcast per 0.066 s of unscaled time. BroadcastUnitStates packs the bytes,
 * and SendPacket wraps them in a UnitDiedEvent whose UnitSmallNetworkId is set to the token. On
 * receipt, the Harmony prefix installed by ApplyPatches recognises the token, passes the bytes to
 * ProcessPacket and stops the stock handler. HostLastPositions and InputCache persist across
 * calls, keyed by unit InstanceId.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Photon.Bolt;
using UnityEngine;
using TFBGames;
using Landfall.TABS;
using HarmonyLib;

namespace Caldalin
{
    /// <summary>
    /// 简化的附身兵种状态同步
    /// 
    /// 设计理念：
    /// - 只同步兵种的静止/移动状态
    /// - 不创建任何网络实体
    /// - 不暂停任何本地AI或物理系统
    /// - 让兵种自然运动，解决卡顿问题
    /// </summary>
    internal static class UnitStateBroadcast
    {
        private static Harmony _harmony;

        /// <summary>
        /// Written both as the payload's first two bytes and as the event's UnitSmallNetworkId; the
        /// prefix and ProcessPacket compare against it to tell these packets from real death
        /// events.
        /// </summary>
        private const ushort BroadcastEventToken = 65533;
        /// <summary>
        /// Seconds between host broadcasts, and also the divisor that turns a position change into
        /// a speed in ComputeStationaryFlag.
        /// </summary>
        private const float BroadcastInterval = 0.066f;

        // 发送缓冲区（避免 ToArray/GC）
        private static readonly byte[] SendBuffer = new byte[2048];

        // 附身兵种元数据（来自 PossessionSync 静态缓存）
        private static readonly List<int> PossessedIdBuffer = new List<int>(32);

        // Host 上用位移差分判断静止（消除位置权威与局部 physZero 残留速度的冲突）
        private static readonly Dictionary<int, Vector3> HostLastPositions = new Dictionary<int, Vector3>();

        // 输入组件缓存（GetComponentInChildren 每帧调用→50-100μs/兵种，缓存后→0）
        private static readonly Dictionary<int, GeneralInput> InputCache
            = new Dictionary<int, GeneralInput>();

        /// <summary>
        /// Must run before anything is broadcast or received: it creates the runner that drives
        /// Update and patches both UnitDiedEvent handlers with the same prefix. A handler whose
        /// method lookup returns null is left unpatched.
        /// </summary>
        public static void ApplyPatches()
        {
            _harmony = new Harmony("Caldalin.UnitStateBroadcast");

            UnitStateBroadcastRunner.Ensure();

            // EventHost 拦截：自定义 UnitDiedEvent 会被 BoltSetup 消费
            MethodInfo hostUnitDiedEvent = AccessTools.Method(
                typeof(GlobalEventListener), nameof(GlobalEventListener.OnEvent), new Type[] { typeof(UnitDiedEvent) });
            if (hostUnitDiedEvent != null)
            {
                _harmony.Patch(hostUnitDiedEvent,
                    new HarmonyMethod(typeof(UnitStateBroadcast), nameof(OnUnitDiedEventPrefix)));
            }

            // EventClient 拦截：NetworkUnitsManager.OnEvent(UnitDiedEvent)
            MethodInfo clientUnitDiedEvent = AccessTools.Method(
                typeof(NetworkUnitsManager), nameof(NetworkUnitsManager.OnEvent), new Type[] { typeof(UnitDiedEvent) });
            if (clientUnitDiedEvent != null)
            {
                _harmony.Patch(clientUnitDiedEvent,
                    new HarmonyMethod(typeof(UnitStateBroadcast), nameof(OnUnitDiedEventPrefix)));
            }

            Debug.Log($"[Caldalin] UnitStateBroadcast 补丁应用完成");
        }

        // ═══════════════════════════════════════════════════════════════
        // Host 端：发送静止标志
        // ═══════════════════════════════════════════════════════════════

        internal static void Update()
        {
            if (!BoltNetwork.IsServer || !BoltNetwork.IsRunning) return;
            // Unscaled time keeps the broadcast rate independent of the game's time scale.
            if (Time.unscaledTime - _lastBroadcastTime < BroadcastInterval) return;
            _lastBroadcastTime = Time.unscaledTime;

            BroadcastUnitStates();
        }

        private static float _lastBroadcastTime;

        /// <summary>
        /// Layout is two token bytes, one count byte, then three bytes per unit: its SmallNetworkId
        /// and a flag byte. Dead units, units not found by instance id and units without a positive
        /// SmallNetworkId are skipped and not counted. If no unit was written, nothing is sent.
        /// </summary>
        private static void BroadcastUnitStates()
        {
            PossessionSync.FillPossessedUnitIds(PossessedIdBuffer);
            if (PossessedIdBuffer.Count == 0) return;

            INetworkUnitsManager unitsManager = ServiceLocator.GetService<INetworkUnitsManager>();
            if (unitsManager == null) return;

            int pos = 0;
            WriteU16(SendBuffer, ref pos, BroadcastEventToken);
            int countOffset = pos;
            SendBuffer[pos++] = 0; // count 占位，下面填充并可能切分

            byte count = 0;
            for (int i = 0; i < PossessedIdBuffer.Count; i++)
            {
                Unit unit = unitsManager.GetUnitByInstanceId(PossessedIdBuffer[i]);
                if (unit == null || unit.data == null || unit.data.Dead || unit.SmallNetworkId <= 0)
                    continue;

                // 一兵种 = 2(smallNetworkId) + 1(flags)
                if (pos + 3 > 1200)
                {
                    // Before a unit would push the packet past 1200 bytes, the current packet is
                    // closed with its count and sent, and a new header starts at the front of the
                    // same buffer; SendPacket has already copied the sent bytes.
                    SendBuffer[countOffset] = count;
                    SendPacket(SendBuffer, pos);
                    pos = 0;
                    WriteU16(SendBuffer, ref pos, BroadcastEventToken);
                    countOffset = pos;
                    SendBuffer[pos++] = 0;
                    count = 0;
                }

                WriteU16(SendBuffer, ref pos, unit.SmallNetworkId);
                SendBuffer[pos++] = ComputeStationaryFlag(unit);
                count++;
            }

            if (count > 0)
            {
                SendBuffer[countOffset] = count;
                SendPacket(SendBuffer, pos);
            }
        }

        /// <summary>
        /// Returns 1 for stationary and 0 for moving. A unit counts as moving if its main rig is
        /// missing, if it moved 0.1 units per second or more since the last broadcast (0.0066 units
        /// over one interval), if its rig velocity is at least 0.1, or if its input direction is at
        /// least 0.05 long. On a unit's first broadcast there is no stored position, so speed stays
        /// 0 and only the velocity and input checks decide.
        /// </summary>
        private static byte ComputeStationaryFlag(Unit unit)
        {
            if (unit.data.mainRig == null)
                return 0;

            Vector3 currentPos = unit.data.mainRig.position;
            int id = unit.InstanceId;

            // 用 Host 自身的位置差分判断移动：消除了位置权威（client 覆盖）与
            // physZero 设置的残留 velocity 之间的冲突（physZero 会保留 Y 分量）
            float speed = 0f;
            Vector3 lastPos;
            if (HostLastPositions.TryGetValue(id, out lastPos))
                speed = Vector3.Distance(currentPos, lastPos) / BroadcastInterval;
            // Stored before the checks below, so the next broadcast compares against this position
            // whatever flag is returned.
            HostLastPositions[id] = currentPos;

            if (speed >= 0.1f)
                return 0; // 正在移动

            // 额外安全检查（任一持续成立即视为正在移动）
            // sqrMagnitude 避免了 Vector3.magnitude 内部的 sqrt 调用
            if (unit.data.mainRig.velocity.sqrMagnitude >= 0.01f
                || (GetCachedInput(unit) is GeneralInput input && input.inputDirection.sqrMagnitude >= 0.05f * 0.05f))
                return 0;

            return 1; // 静止
        }

        /// <summary>
        /// Shared by host and client. The cached != null test uses Unity's null check, so a
        /// destroyed component triggers a new search. A failed search is not cached, so it is
        /// repeated on the next call.
        /// </summary>
        private static GeneralInput GetCachedInput(Unit unit)
        {
            int id = unit.InstanceId;
            if (InputCache.TryGetValue(id, out var cached) && cached != null)
                return cached;
            var searched = unit.GetComponentInChildren<GeneralInput>();
            if (searched != null)
                InputCache[id] = searched;
            return searched;
        }

        /// <summary>
        /// Low byte first, matching the decoding in ProcessPacket.
        /// </summary>
        private static void WriteU16(byte[] buf, ref int pos, ushort value)
        {
            buf[pos++] = (byte)(value & 0xFF);
            buf[pos++] = (byte)((value >> 8) & 0xFF);
        }

        private static void SendPacket(byte[] data, int length)
        {
            // Bolt 异步序列化，缓冲区将被循环复用——必须拷贝
            byte[] payload = new byte[length];
            Buffer.BlockCopy(data, 0, payload, 0, length);

            // One event per client connection, sent unreliably; a lost packet is covered by the
            // next broadcast, which carries every unit's state again. An exception for one client
            // is swallowed so the remaining clients still get the event.
            foreach (BoltConnection client in BoltNetwork.Clients)
            {
                if (client == null) continue;
                try
                {
                    UnitDiedEvent evt = UnitDiedEvent.Create(client, ReliabilityModes.Unreliable);
                    evt.UnitSmallNetworkId = BroadcastEventToken;
                    evt.BinaryData = payload;
                    evt.Send();
                }
                catch { }
            }
        }

        // ═══════════════════════════════════════════════════════════════
        // Client 端：接收并应用状态
        // ═══════════════════════════════════════════════════════════════

        // 拦截 OnEvent(UnitDiedEvent)
        // 自定义事件在 Host 端被 BoltSetup 的 EventHost.OnEvent(UnitDiedEvent) 消费
        // 在 Client 端被 NetworkUnitsManager.OnEvent(UnitDiedEvent) 消费
        private static bool OnUnitDiedEventPrefix(UnitDiedEvent __0)
        {
            // Harmony passes the event as its first argument, __0. Returning false skips the
            // patched OnEvent, while returning true lets ordinary death events through untouched.
            if (__0.UnitSmallNetworkId == BroadcastEventToken && __0.BinaryData != null)
            {
                // 只在 Client 上处理（Host 不需要处理自己的广播）
                if (BoltNetwork.IsClient)
                {
                    ProcessPacket(__0.BinaryData);
                }
                // 不让原版逻辑处理此事件（避免控制台打印 UnitSmallNetworkId 65533 not found）
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the layout written by BroadcastUnitStates. A payload shorter than 3 bytes, or one
        /// with another token, is ignored. The loop stops early if the count byte promises more
        /// entries than the bytes hold. Only stationary entries act; moving units keep whatever
        /// motion they already have. An exception is logged and ends that packet.
        /// </summary>
        private static void ProcessPacket(byte[] data)
        {
            try
            {
                if (data == null || data.Length < 3) return;

                int pos = 0;
                ushort eventId = (ushort)(data[pos] | (data[pos + 1] << 8));
                pos += 2;
                if (eventId != BroadcastEventToken)
                    return;

                byte count = data[pos++];
                INetworkUnitsManager unitsManager = ServiceLocator.GetService<INetworkUnitsManager>();
                if (unitsManager == null) return;

                for (int i = 0; i < count; i++)
                {
                    if (pos + 3 > data.Length) break;

                    ushort smallNetId = (ushort)(data[pos] | (data[pos + 1] << 8));
                    pos += 2;
                    byte flags = data[pos++];
                    bool isStationary = (flags & 0x01) != 0;
                    if (!isStationary)
                        continue;

                    Unit unit = unitsManager.GetUnitBySmallNetworkId(smallNetId);
                    if (unit == null || unit.data == null || unit.data.Dead)
                        continue;

                    // 跳过本地附身兵
                    if (PossessionSync.IsUnitPossessedByLocalPlayer(unit))
                        continue;

                    // 跳过骑兵挂载看守（使用 CavalryPossessionPatches 的公共方法）
                    if (CavalryPossessionPatches.ShouldPreserveMountLook(unit))
                        continue;

                    // Units with input that is not remotely controlled are left alone; a unit
                    // without any GeneralInput still goes through, with a null input.
                    GeneralInput input = GetCachedInput(unit);
                    if (input != null && !input.IsRemotelyControlled)
                        continue;

                    ApplyUnitState(unit, input);
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Caldalin] ProcessPacket error: {e.Message}");
            }
        }

        /// <summary>
        /// Runs for each accepted stationary entry, so it is repeated with every packet that lists
        /// the unit.
        /// </summary>
        private static void ApplyUnitState(Unit unit, GeneralInput input)
        {
            // 重置动画到 Idle（每帧设置也无妨，成本极低）
            var setAnim = unit.GetComponentInChildren<SetAnimationByInput>();
            var anim = setAnim?.anim;
            if (anim != null)
                anim.currentState = 0;

            // 清除输入方向
            if (input != null)
                input.inputDirection = Vector3.zero;

            // 水平归零（保留 Y 重力）——仅当有残留速度时才写
            if (unit.data.mainRig != null)
            {
                Vector3 vel = unit.data.mainRig.velocity;
                // A squared magnitude of 0.01 is a speed of 0.1; below that the rig is not
                // written.
                if (vel.sqrMagnitude > 0.01f)
                    unit.data.mainRig.velocity = new Vector3(0f, vel.y, 0f);
            }

            // 清除移动速度（无条件调用——API 内部可能做乘法操作）
            unit.api?.SetMovementSpeed(0f, true);
        }
    }
}
