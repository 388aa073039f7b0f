/*
 * On the server, UnitStateBroadcast checks the possessed units from PossessionSync at most once
 * per 0.066 s of unscaled time and computes a stationary flag for each. It packs the flags into a
 * shared byte buffer: a 2-byte little-endian token, a 1-byte count, then 3 bytes per unit. Each
 * client receives the buffer as an unreliable UnitDiedEvent whose UnitSmallNetworkId holds the
 * token. On clients, Harmony prefixes on both OnEvent(UnitDiedEvent) handlers catch token events,
 * block the original handler and parse the packet, forcing flagged units into idle. ApplyPatches
 * must run first, since it creates the runner that drives Update.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Bolt;
using UnityEngine;

namespace Caldalin
{
    /// <summary>
    /// 服主侧高频广播兵种"是否静止"标记（约 15Hz）。
    /// 客户端收到后应用 currentState=Idle + inputDirection=zero + 兵种速度清 0。
    /// </summary>
    internal static class UnitStateBroadcast
    {
        private static Harmony _harmony;

        // 包结构（3 字节 / 兵种）：U16 SmallNetworkId + U8 IsStationary
        // 包头：2 字节 token(0xFFFD) + 1 字节计数
        private const ushort BroadcastEventToken = 0xFFFD;
        /// <summary>
        /// This value is also the time step used to turn displacement into speed, so a speed
        /// reading assumes exactly one interval between samples.
        /// </summary>
        private const float BroadcastInterval = 0.066f;  // ~15Hz
        /// <summary>
        /// Starts at 0, so the first broadcast happens once unscaledTime reaches the interval.
        /// </summary>
        private static float _lastBroadcastTime;

        // 静态检测阈值
        private const float StationarySpeedThreshold = 0.1f;       // m/s

        // 反射缓存
        private static FieldInfo _inputDirField;
        private static PropertyInfo _isRemoteProp;
        private static Type _setAnimType;
        private static FieldInfo _setAnimAnimField;
        /// <summary>
        /// Looked up lazily in ApplyUnitState against the runtime type of the anim object, not in
        /// EnsureReflection.
        /// </summary>
        private static FieldInfo _animCurrentStateField;
        /// <summary>
        /// Set to true even when lookups fail, so a missing member stays null and every user
        /// null-checks it.
        /// </summary>
        private static bool _reflectionReady;

        // ---------- 服主侧：发送 ----------

        public static void ApplyPatches()
        {
            _harmony = new Harmony("Caldalin.UnitStateBroadcast");
            // The runner ticks on every peer; Update itself returns early unless this peer is a
            // running server.
            UnitStateBroadcastRunner.Ensure();

            // 客户端侧：Hook UnitDiedEvent 处理
            var hook = AccessTools.Method(typeof(GlobalEventListener), "OnEvent", new Type[] { typeof(UnitDiedEvent) });
            // The same prefix is put on both handlers so a token packet is caught whichever one
            // receives it; each patch is skipped if its method can't be found.
            if (hook != null)
            {
                _harmony.Patch(hook, prefix: new HarmonyMethod(typeof(UnitStateBroadcast), nameof(OnUnitDiedEventPrefix)));
            }

            // 同时 Hook NetworkUnitsManager 的 OnEvent
            var managerOnEventMethod = AccessTools.Method(typeof(TFBGames.NetworkUnitsManager), "OnEvent", new Type[] { typeof(UnitDiedEvent) });
            if (managerOnEventMethod != null)
            {
                _harmony.Patch(managerOnEventMethod, prefix: new HarmonyMethod(typeof(UnitStateBroadcast), nameof(OnUnitDiedEventPrefix)));
            }

            Debug.Log("[Caldalin] UnitStateBroadcast 补丁应用完成");
        }

        private static void EnsureReflection()
        {
            if (_reflectionReady) return;
            _inputDirField = AccessTools.Field(typeof(GeneralInput), "inputDirection");
            _isRemoteProp = AccessTools.Property(typeof(GeneralInput), "IsRemotelyControlled");
            // A null type leaves _setAnimAnimField null, so ApplyUnitState skips its animation
            // step.
            _setAnimType = AccessTools.TypeByName("SetAnimationByInput");
            if (_setAnimType != null)
            {
                _setAnimAnimField = AccessTools.Field(_setAnimType, "anim");
            }
            _reflectionReady = true;
        }

        // 由 UnitStateBroadcastRunner.Update 调用
        internal static void Update()
        {
            if (!BoltNetwork.IsServer || !BoltNetwork.IsRunning) return;
            float now = Time.unscaledTime;
            // Example: after a send at 0.000, a frame at 0.050 is skipped and a frame at 0.100
            // sends, so the real spacing can run up to one frame past the interval.
            if (now - _lastBroadcastTime < BroadcastInterval) return;
            _lastBroadcastTime = now;
            BroadcastUnitStates();
        }

        /// <summary>
        /// Reused by every tick; SendPacket copies out the used length before the buffer is
        /// rewritten.
        /// </summary>
        private static readonly byte[] SendBuffer = new byte[2048];

        // 复用的服主端附身兵种 InstanceId 列表，避免每 tick 分配
        private static readonly List<int> PossessedIdBuffer = new List<int>(32);

        // 服主侧缓存上一次广播帧的兵种位置，用来判断位置变化
        private static readonly Dictionary<int, Vector3> HostLastPositions = new Dictionary<int, Vector3>();

        // 输入对象缓存（避免每帧 GetComponentInChildren）
        private static readonly Dictionary<int, GeneralInput> InputCache = new Dictionary<int, GeneralInput>();

        private static void BroadcastUnitStates()
        {
            // 只发送被玩家附身的兵种
            PossessionSync.FillPossessedUnitIds(PossessedIdBuffer);
            // With no possessed units no packet goes out, so clients keep whatever state they last
            // applied.
            if (PossessedIdBuffer.Count == 0) return;

            var unitsManager = ServiceLocator.GetService<TFBGames.INetworkUnitsManager>();
            if (unitsManager == null) return;

            EnsureReflection();

            int pos = 0;
            WriteU16(SendBuffer, ref pos, BroadcastEventToken);
            // The count slot is remembered and filled in once the number of entries is known.
            int countPos = pos;
            SendBuffer[pos++] = 0;  // placeholder

            byte count = 0;
            int n = PossessedIdBuffer.Count;
            for (int i = 0; i < n; i++)
            {
                int instanceId = PossessedIdBuffer[i];

                var unit = unitsManager.GetUnitByInstanceId(instanceId);
                // Skipped units never reach ComputeStationaryFlag, so their stored position is not
                // updated.
                if (unit == null || unit.data == null || unit.data.Dead || unit.SmallNetworkId <= 0) continue;

                // Before an entry would push the packet past 1200 bytes, the current packet is
                // finalized and sent and a fresh header is started.
                if (pos + 3 > 1200)
                {
                    SendBuffer[countPos] = count;
                    SendPacket(SendBuffer, pos);
                    pos = 0;
                    WriteU16(SendBuffer, ref pos, BroadcastEventToken);
                    countPos = pos;
                    SendBuffer[pos++] = 0;
                    count = 0;
                }

                WriteU16(SendBuffer, ref pos, unit.SmallNetworkId);
                SendBuffer[pos++] = ComputeStationaryFlag(unit);
                count++;
            }

            // The trailing packet is sent only if it holds at least one entry.
            if (count > 0)
            {
                SendBuffer[countPos] = count;
                SendPacket(SendBuffer, pos);
            }
        }

        // 服主侧判定："是否静止"
        // 用"帧间位移"作为主判据，速度和输入方向作为兜底。
        private static byte ComputeStationaryFlag(Landfall.TABS.Unit unit)
        {
            var rig = unit.data.mainRig;
            // With no rig the unit counts as moving and no position is recorded.
            if (rig == null) return 0;
            var pos = rig.position;

            // 1) 帧间位移检测
            int instanceId = unit.InstanceId;
            float speed = 0f;
            // On first sighting there is no previous sample, so speed stays 0 and only the
            // velocity and input checks decide. Example: 0.005 m moved gives 0.005/0.066 ≈ 0.076
            // m/s, which is still stationary; 0.01 m gives about 0.15 m/s, which is moving.
            if (HostLastPositions.TryGetValue(instanceId, out var lastPos))
            {
                speed = Vector3.Distance(pos, lastPos) / BroadcastInterval;
            }
            // Stored before the thresholds are checked, so the next tick compares against this
            // sample.
            HostLastPositions[instanceId] = pos;

            if (speed >= StationarySpeedThreshold) return 0;
            // A squared magnitude of 0.01 matches a speed of 0.1 m/s.
            if (rig.velocity.sqrMagnitude >= 0.01f) return 0;  // 兜底

            // 2) GeneralInput.inputDirection 检测
            var input = GetCachedInput(unit);
            if (input != null && _inputDirField != null)
            {
                var inputDir = (Vector3)_inputDirField.GetValue(input);
                // 0.0025 is a squared magnitude, matching an input length of 0.05.
                if (inputDir.sqrMagnitude >= 0.0025f) return 0;
            }

            // 1 is returned only when all three checks pass.
            return 1;
        }

        // 缓存输入对象，避免每帧 GetComponentInChildren
        private static GeneralInput GetCachedInput(Landfall.TABS.Unit unit)
        {
            int instanceId = unit.InstanceId;
            // Destroyed Unity objects compare equal to null, so a stale entry falls through to a
            // fresh lookup.
            if (InputCache.TryGetValue(instanceId, out var cached) && cached != null)
            {
                return cached;
            }
            var input = unit.GetComponentInChildren<GeneralInput>();
            // A null result is not cached, so the search is retried on the next call.
            if (input != null)
            {
                InputCache[instanceId] = input;
            }
            return input;
        }

        private static void WriteU16(byte[] buf, ref int pos, ushort value)
        {
            // Little-endian order. Example: 0xFFFD is written as 0xFD and then 0xFF.
            buf[pos++] = (byte)(value & 0xFF);
            buf[pos++] = (byte)((value >> 8) & 0xFF);
        }

        private static void SendPacket(byte[] data, int length)
        {
            // The copy is needed because SendBuffer is rewritten for the next chunk in the same
            // tick; every client's event shares this one copy.
            var packet = new byte[length];
            Buffer.BlockCopy(data, 0, packet, 0, length);
            foreach (var conn in BoltNetwork.Clients)
            {
                if (conn == null) continue;
                // Exceptions are swallowed per connection, so one failing client does not stop
                // sends to the rest.
                try
                {
                    var evt = UnitDiedEvent.Create(conn, ReliabilityModes.Unreliable);
                    evt.UnitSmallNetworkId = BroadcastEventToken;
                    evt.BinaryData = packet;
                    evt.Send();
                }
                catch { }
            }
        }

        // ---------- 客户端侧：接收 ----------

        // 拦截 UnitDiedEvent：客户端处理兵种状态广播包
        private static bool OnUnitDiedEventPrefix(UnitDiedEvent __0)
        {
            // __0 is Harmony's positional name for the first parameter of the patched method.
            if (__0.UnitSmallNetworkId == BroadcastEventToken && __0.BinaryData != null)
            {
                if (BoltNetwork.IsClient)
                {
                    ProcessPacket(__0.BinaryData);
                }
                // Token events never reach the original handler on any peer, including the server;
                // only clients parse them.
                return false;
            }
            return true;
        }

        private static void ProcessPacket(byte[] data)
        {
            try
            {
                // Data shorter than the 3-byte header is ignored.
                if (data == null || data.Length < 3) return;
                EnsureReflection();

                int pos = 0;
                ushort token = (ushort)(data[pos] | (data[pos + 1] << 8));
                pos += 2;
                if (token != BroadcastEventToken) return;

                byte count = data[pos++];

                var unitsManager = ServiceLocator.GetService<TFBGames.INetworkUnitsManager>();
                if (unitsManager == null) return;

                for (int i = 0; i < count; i++)
                {
                    // Stops at a truncated entry instead of reading past the end when count claims
                    // more entries than the data holds.
                    if (pos + 3 > data.Length) break;
                    ushort smallId = (ushort)(data[pos] | (data[pos + 1] << 8));
                    pos += 2;
                    byte flags = data[pos++];
                    // Only bit 0 of the flags byte is read.
                    bool stationary = (flags & 0x01) != 0;

                    // Moving units get nothing applied and are left to normal simulation.
                    if (!stationary) continue;

                    var unit = unitsManager.GetUnitBySmallNetworkId(smallId);
                    if (unit == null) continue;
                    if (unit.data == null || unit.data.Dead) continue;
                    // 本地玩家附身的兵种：跳过 ApplyUnitState
                    if (PossessionSync.IsUnitPossessedByLocalPlayer(unit)) continue;
                    if (CavalryPossessionPatches.ShouldPreserveMountLook(unit)) continue;

                    // The input is used both for the remote-control filter and inside
                    // ApplyUnitState; when it is null or the property is missing, the unit is
                    // still processed.
                    var input = GetCachedInput(unit);

                    // 输入存在且可判定时，只对远程控制的兵种应用
                    if (input != null && _isRemoteProp != null && !(bool)_isRemoteProp.GetValue(input)) continue;

                    ApplyUnitState(unit, input);
                }
            }
            catch (System.Exception ex)
            {
                // An exception aborts the rest of this packet.
                Debug.LogWarning($"[Caldalin] ProcessPacket error: {ex.Message}");
            }
        }

        // 核心：强制兵种进入"标准待机"
        // 1. animation state → Idle (currentState=0)
        // 2. inputDirection → zero (继续本地模拟也不会走)
        // 3. velocity → 清掉水平分量（不破坏垂直重力）
        private static void ApplyUnitState(Landfall.TABS.Unit unit, GeneralInput input)
        {
            // 1) 强制动画 Idle
            if (_setAnimType != null)
            {
                var animator = unit.GetComponentInChildren(_setAnimType);
                if (animator != null && _setAnimAnimField != null)
                {
                    var anim = _setAnimAnimField.GetValue(animator);
                    if (anim != null)
                    {
                        // The field is resolved again whenever the runtime type of anim differs
                        // from the cached field's declaring type.
                        if (_animCurrentStateField == null || _animCurrentStateField.DeclaringType != anim.GetType())
                        {
                            _animCurrentStateField = AccessTools.Field(anim.GetType(), "currentState");
                        }
                        // The header comment treats state 0 as Idle.
                        _animCurrentStateField?.SetValue(anim, 0);
                    }
                }
            }

            // 2) 输入归零
            if (input != null && _inputDirField != null)
            {
                _inputDirField.SetValue(input, Vector3.zero);
            }

            // 3) 清速度（只清水平，保留垂直重力避免穿透地面）
            if (unit.data.mainRig != null)
            {
                var v = unit.data.mainRig.velocity;
                // Velocities at or below about 0.1 m/s are left alone; faster ones lose their
                // horizontal part while y is kept.
                if (v.sqrMagnitude > 0.01f)
                {
                    unit.data.mainRig.velocity = new Vector3(0f, v.y, 0f);
                }
            }

            // The API is optional; without one, only the steps above take effect.
            unit.api?.SetMovementSpeed(0f, true);
        }
    }
}
