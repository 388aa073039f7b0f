/*
 * Streams held-weapon poses from the host to other peers and replays them there. On the host, the
 * runner's LateUpdate rescans Bolt entities at most every 0.2 s. It picks live units that this
 * peer controls and its local player possesses. For each, it sends the right and left held
 * rigidbodies' positions and rotations, in main rig space, inside a UnitAttackEvent tagged with a
 * marker ForceWeapon value; sends are throttled by intervals, movement thresholds and an idle
 * heartbeat. On other peers, a Harmony prefix on NetworkUnit.OnEvent stores marked events as
 * targets in SmoothStates, keyed by InstanceId, and each LateUpdate smooths display poses toward
 * them and drives the weapon rigidbodies there. ApplyPatches must run once to install the prefix
 * and create the runner.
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
    /// <summary>
    /// 武器握持位置同步：主机借用 UnitAttackEvent（ForceWeapon = 自定义标记）发送持握武器相对躯干（refer）的局部位置与旋转；
    /// 客户端在 refer 局部空间平滑后用 MovePosition/MoveRotation 应用到远端单位的持握武器上。
    /// </summary>
    internal static class WeaponHoldPositionSync
    {
        /// <summary>
        /// Marker value in ForceWeapon that tells the receiving prefix an UnitAttackEvent carries a
        /// hold pose rather than a real attack; sender and receiver must use the same value.
        /// </summary>
        private const int HoldSyncForceWeapon = 126;
        /// <summary>
        /// Send period for possessed units, about 30 sends per second.
        /// </summary>
        private const float SendInterval = 0.033f;
        /// <summary>
        /// Send period for unpossessed units, about 8 sends per second.
        /// </summary>
        private const float AiSendInterval = 0.12f;
        // 静止时每 IdleHeartbeat 秒发一次事件，避免拾取后接收端 holdingHandler.leftObject 尚未建立就收到稀事件导致整件武器错手
        private const float IdleHeartbeatInterval = 0.35f;
        /// <summary>
        /// Between scans the host reuses the unit list gathered by the last scan.
        /// </summary>
        private const float HostEntityScanInterval = 0.2f;
        /// <summary>
        /// 80 m squared; clients skip applying poses to units farther than this from the camera.
        /// </summary>
        private const float ClientApplyMaxDistSqr = 80f * 80f;
        /// <summary>
        /// 0.03 m squared: a hand that moved less than 3 cm in body space since the last send does
        /// not count as moved.
        /// </summary>
        private const float MoveSqrThreshold = 0.0009f;
        /// <summary>
        /// Degrees; a smaller rotation change since the last send does not count as moved.
        /// </summary>
        private const float AngleThreshold = 3f;
        // 接收端 refer 本地空间插值时间（秒）：配合低频 + Fixed 插值得到的跳变
        private const float LocalPoseSmoothTime = 0.06f;
        // 本地目标与显示差距超过此平方米时突变（换人/拉回）
        private const float TeleportLocalSqr = 1.5f * 1.5f;
        // 单件武器相对躯干最大局部偏移（平方米）
        private const float MaxLocalOffsetSqr = 25f;

        private static Harmony _harmony;
        /// <summary>
        /// Per unit InstanceId, the unscaled time before which TrySendUnit will not send again.
        /// </summary>
        private static readonly Dictionary<int, float> NextSendTime = new Dictionary<int, float>();
        /// <summary>
        /// Per unit, the time at which an unchanged pose is resent anyway.
        /// </summary>
        private static readonly Dictionary<int, float> NextHeartbeatTime = new Dictionary<int, float>();
        /// <summary>
        /// Last body-space poses sent per unit, used by the moved test; the four last-sent
        /// dictionaries are always written together.
        /// </summary>
        private static readonly Dictionary<int, Vector3> LastSentRightLocal = new Dictionary<int, Vector3>();
        private static readonly Dictionary<int, Vector3> LastSentLeftLocal = new Dictionary<int, Vector3>();
        private static readonly Dictionary<int, Quaternion> LastSentRightRot = new Dictionary<int, Quaternion>();
        private static readonly Dictionary<int, Quaternion> LastSentLeftRot = new Dictionary<int, Quaternion>();
        /// <summary>
        /// Maps unit InstanceId to its NetworkUnit, filled by the host scan and GetNetworkUnit, and
        /// checked against the unit before reuse.
        /// </summary>
        private static readonly Dictionary<int, NetworkUnit> NetworkUnitCache = new Dictionary<int, NetworkUnit>();
        /// <summary>
        /// Client-side smoothing state per unit InstanceId; HoldSmoothState is a struct, so every
        /// change must be written back into the dictionary.
        /// </summary>
        private static readonly Dictionary<int, HoldSmoothState> SmoothStates = new Dictionary<int, HoldSmoothState>();
        private static float _nextCleanup;
        private static float _nextHostEntityScan;
        /// <summary>
        /// Host send list, rebuilt by CollectHostSendUnits and kept between scans.
        /// </summary>
        private static readonly List<Unit> UnitScratch = new List<Unit>(64);
        /// <summary>
        /// Snapshot of SmoothStates keys, so the apply loop can remove or replace entries while
        /// iterating.
        /// </summary>
        private static readonly List<int> StateKeysScratch = new List<int>(64);
        private static readonly List<int> CleanupScratch = new List<int>(32);
        /// <summary>
        /// Camera used for culling, looked up at most once per frame.
        /// </summary>
        private static Camera _applyCam;
        private static int _applyCamFrame;
        /// <summary>
        /// Shared scratch for packing: one flags byte plus four Vector3 values of 12 bytes each.
        /// </summary>
        private static readonly byte[] PackBuffer = new byte[1 + 48];

        /// <summary>
        /// Installs the prefix on NetworkUnit.OnEvent(UnitAttackEvent) under its own Harmony id and
        /// creates the runner that drives LateUpdate. If the method is not found, the runner is
        /// still created but no events are intercepted.
        /// </summary>
        public static void ApplyPatches()
        {
            _harmony = new Harmony("Caldalin.WeaponHoldPositionSync");

            var m = AccessTools.Method(typeof(NetworkUnit), "OnEvent", new[] { typeof(UnitAttackEvent) });
            if (m != null)
            {
                _harmony.Patch(m, prefix: new HarmonyMethod(typeof(WeaponHoldPositionSync), nameof(OnUnitAttackEventPrefix)));
            }

            WeaponHoldPositionSyncRunner.Ensure();
            Debug.Log("[Caldalin] WeaponHoldPositionSync 补丁应用完成");
        }

        internal static void LateUpdate()
        {
            if (!BoltNetwork.IsRunning)
            {
                return;
            }

            // Unscaled time keeps the send and cleanup schedules running at real-time rates when
            // the game's time scale changes.
            float now = Time.unscaledTime;
            if (now >= _nextCleanup)
            {
                // Caches are pruned every 5 seconds.
                _nextCleanup = now + 5f;
                CleanupCaches();
            }

            // Nothing is sent or applied until the network units manager service is available.
            var um = ServiceLocator.GetService<INetworkUnitsManager>();
            if (um == null)
            {
                return;
            }

            // The host only sends and clients only apply, so one process never does both.
            bool isServer = BoltNetwork.IsServer;
            if (isServer)
            {
                CollectHostSendUnits(now);
                for (int i = 0; i < UnitScratch.Count; i++)
                {
                    TrySendUnit(UnitScratch[i], now);
                }
            }
            else
            {
                ApplySmoothAll(um);
            }
        }

        /// <summary>
        /// True once a hold pose event for this unit has arrived and its smoothing state still
        /// exists.
        /// </summary>
        internal static bool HasNetworkHoldTarget(Unit unit)
        {
            return unit != null && SmoothStates.TryGetValue(unit.InstanceId, out var s) && s.HasNetworkTarget;
        }

        /// <summary>
        /// Snaps the held weapons to the pose computed from their own hold data, but only while no
        /// network target has been received. Dead and locally possessed units are left alone.
        /// </summary>
        internal static void SnapHeldWeapons(Unit unit)
        {
            if (unit == null || unit.data == null || unit.holdingHandler == null)
            {
                return;
            }

            if (unit.data.Dead || PossessionSync.IsUnitPossessedByLocalPlayer(unit))
            {
                return;
            }

            if (!SmoothStates.TryGetValue(unit.InstanceId, out var st) || !st.HasNetworkTarget)
            {
                SetGripPoseTargetLocal(unit);
            }
        }

        // ——— Host ———

        private static Transform GetRefTransform(Unit unit)
        {
            // The main rig is the frame that all sent and applied poses are expressed in; null if
            // the unit or its rig is missing.
            return unit?.data?.mainRig != null ? unit.data.mainRig.transform : null;
        }

        /// <summary>
        /// Fills UnitScratch with the units to send for. Until the next scan is due, the old list
        /// is kept and only pruned of destroyed units; an empty list forces a rescan every frame.
        /// </summary>
        private static void CollectHostSendUnits(float now)
        {
            if (!BoltNetwork.IsServer)
            {
                return;
            }
            // 持有武器者极少瞬间变化 — 200ms 一次 Entities 扫描足以捕获 + 节省 GC
            if (now < _nextHostEntityScan && UnitScratch.Count > 0)
            {
                for (int i = UnitScratch.Count - 1; i >= 0; i--)
                {
                    // Unity's null check also catches units that were destroyed while still in the
                    // list.
                    if (UnitScratch[i] == null)
                    {
                        UnitScratch.RemoveAt(i);
                    }
                }
                return;
            }
            // Schedules the next full scan 0.2 s ahead before rebuilding the list.
            _nextHostEntityScan = now + HostEntityScanInterval;
            UnitScratch.Clear();
            foreach (BoltEntity entity in BoltNetwork.Entities)
            {
                if (entity == null || !entity.StateIs<IUnitState>())
                {
                    continue;
                }

                NetworkUnit network = entity.GetComponent<NetworkUnit>();
                Unit unit = network != null ? network.Unit : null;
                if (!ShouldHostSend(unit))
                {
                    continue;
                }

                UnitScratch.Add(unit);
                // Caching the NetworkUnit here lets TrySendUnit skip its own entity search.
                NetworkUnitCache[unit.InstanceId] = network;
            }
        }

        /// <summary>
        /// Only live units with a network id that this peer controls and its local player possesses
        /// are sent.
        /// </summary>
        private static bool ShouldHostSend(Unit unit)
        {
            if (unit == null || unit.data == null || unit.data.Dead)
            {
                return false;
            }

            if (unit.SmallNetworkId <= 0)
            {
                return false;
            }

            if (unit.IsRemotelyControlled)
            {
                return false;
            }

            return PossessionSync.IsUnitPossessedByLocalPlayer(unit);
        }

        /// <summary>
        /// Sends one unit's hold pose when its interval has passed and either a hand moved or the
        /// heartbeat is due. Example: a possessed unit sent at t=1.000 is next checked at 1.033; if
        /// neither hand moves, it is sent again at the first check at or after the heartbeat time
        /// of 1.350.
        /// </summary>
        private static void TrySendUnit(Unit unit, float now)
        {
            if (!BoltNetwork.IsServer)
            {
                return;
            }

            int id = unit.InstanceId;
            if (unit.data == null || unit.data.Dead)
            {
                // Dropping the state here keeps a dead unit from being smoothed any further.
                SmoothStates.Remove(id);
                return;
            }

            // 被玩家附身的单位用 0.033s 的发送间隔，其余单位用 0.12s。
            bool possessed = PossessionSync.IsUnitPossessedByAnyone(unit);
            float holdInterval = possessed ? SendInterval : AiSendInterval;

            // Still inside the send interval, so there is no work this frame.
            if (NextSendTime.TryGetValue(id, out float nextAt) && now < nextAt)
            {
                return;
            }

            Transform refer = GetRefTransform(unit);
            if (refer == null)
            {
                return;
            }

            Holdable right = unit.holdingHandler != null ? unit.holdingHandler.rightObject : null;
            Holdable left = unit.holdingHandler != null ? unit.holdingHandler.leftObject : null;
            // A hand counts only if its object is held and has a rigidbody.
            bool hasRight = right != null && right.held && right.rig != null;
            bool hasLeft = left != null && left.held && left.rig != null;
            if (!hasRight && !hasLeft)
            {
                return;
            }

            // Bit 1 marks the right hand and bit 2 the left; the receiver reads the same bits.
            byte flags = 0;
            Vector3 rLocal = Vector3.zero;
            Vector3 lLocal = Vector3.zero;
            Quaternion rRot = Quaternion.identity;
            Quaternion lRot = Quaternion.identity;
            if (hasRight)
            {
                flags |= 1;
                // Position and rotation are taken relative to the main rig, so the receiver can
                // rebuild them on its own copy of the body wherever that body is.
                rLocal = refer.InverseTransformPoint(right.rig.position);
                rRot = Quaternion.Inverse(refer.rotation) * right.rig.rotation;
            }

            if (hasLeft)
            {
                flags |= 2;
                lLocal = refer.InverseTransformPoint(left.rig.position);
                lRot = Quaternion.Inverse(refer.rotation) * left.rig.rotation;
            }

            // A hand more than 5 m from the body makes the whole send skip without touching the
            // schedules.
            if (((flags & 1) != 0 && rLocal.sqrMagnitude > MaxLocalOffsetSqr) ||
                ((flags & 2) != 0 && lLocal.sqrMagnitude > MaxLocalOffsetSqr))
            {
                return;
            }

            // True on the first send, since the last-sent entries are then missing. An absent hand
            // contributes a zero position, so losing or gaining a weapon also counts as moved
            // unless the hand sat within 3 cm of the body origin.
            bool moved =
                !LastSentRightLocal.TryGetValue(id, out Vector3 lr) ||
                !LastSentLeftLocal.TryGetValue(id, out Vector3 ll) ||
                (rLocal - lr).sqrMagnitude >= MoveSqrThreshold ||
                (lLocal - ll).sqrMagnitude >= MoveSqrThreshold ||
                ((flags & 1) != 0 &&
                    Quaternion.Angle(LastSentRightRot.TryGetValue(id, out Quaternion lrr) ? lrr : Quaternion.identity, rRot) >= AngleThreshold) ||
                ((flags & 2) != 0 &&
                    Quaternion.Angle(LastSentLeftRot.TryGetValue(id, out Quaternion llr) ? llr : Quaternion.identity, lRot) >= AngleThreshold);

            // The heartbeat is due on the first check, or once IdleHeartbeatInterval has passed
            // since the last send.
            bool heartbeat = !NextHeartbeatTime.TryGetValue(id, out float hb) || now >= hb;
            if (!moved && !heartbeat)
            {
                // Nothing to send, so the next check is pushed out by a full interval.
                NextSendTime[id] = now + holdInterval;
                return;
            }

            NetworkUnit network = GetNetworkUnit(unit);
            // If the entity is detached or frozen, the schedules are left as they were, so the
            // send is retried next frame.
            if (network == null || network.entity == null || !network.entity.IsAttached || network.entity.IsFrozen)
            {
                return;
            }

            // The last-sent poses and both timers are updated before sending. If sending throws,
            // the catch below swallows it and the unit waits a full interval.
            LastSentRightLocal[id] = rLocal;
            LastSentLeftLocal[id] = lLocal;
            LastSentRightRot[id] = rRot;
            LastSentLeftRot[id] = lRot;
            NextSendTime[id] = now + holdInterval;
            NextHeartbeatTime[id] = now + IdleHeartbeatInterval;

            try
            {
                // 发送给除拥有者与控制者以外的所有端
                UnitAttackEvent ev = UnitAttackEvent.Create(network.entity, Photon.Bolt.EntityTargets.EveryoneExceptOwnerAndController);
                if (ev != null)
                {
                    // Position and ForceDirection also carry the two positions; the receiver falls
                    // back to them when BinaryData is missing or short.
                    ev.TargetUnitSmallNetworkId = unit.SmallNetworkId;
                    ev.Position = rLocal;
                    ev.ForceDirection = lLocal;
                    // This marker is what makes the receiving prefix treat the event as a hold
                    // pose.
                    ev.ForceWeapon = HoldSyncForceWeapon;
                    ev.BinaryData = PackPayload(flags, rLocal, lLocal, rRot, lRot);
                    ev.Send();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Layout: byte 0 holds the flags, followed by the right position, left position, right
        /// Euler angles and left Euler angles, each as three 4-byte floats, 49 bytes in total. It
        /// returns a fresh copy, so the array handed to the event is not overwritten by the next
        /// pack into PackBuffer.
        /// </summary>
        private static byte[] PackPayload(byte flags, Vector3 rPos, Vector3 lPos, Quaternion rRot, Quaternion lRot)
        {
            byte[] data = PackBuffer;
            data[0] = flags;
            int o = 1;
            WriteVec3(data, ref o, rPos);
            WriteVec3(data, ref o, lPos);
            // Rotations travel as Euler angles in degrees and are rebuilt with Quaternion.Euler on
            // the receiving side.
            WriteVec3(data, ref o, rRot.eulerAngles);
            WriteVec3(data, ref o, lRot.eulerAngles);
            byte[] copy = new byte[1 + 48];
            Buffer.BlockCopy(data, 0, copy, 0, copy.Length);
            return copy;
        }

        private static void WriteVec3(byte[] data, ref int o, Vector3 v)
        {
            WriteFloat(data, ref o, v.x);
            WriteFloat(data, ref o, v.y);
            WriteFloat(data, ref o, v.z);
        }

        /// <summary>
        /// Writes the float's raw bytes in the machine's native byte order, which
        /// BitConverter.ToSingle in ReadVec3 reads back on a machine of the same byte order, then
        /// advances the offset by 4.
        /// </summary>
        private static unsafe void WriteFloat(byte[] data, ref int o, float v)
        {
            fixed (byte* p = &data[o])
            {
                *(float*)p = v;
            }

            o += 4;
        }

        /// <summary>
        /// Reads three floats written by WriteVec3 and advances the offset by 12.
        /// </summary>
        private static Vector3 ReadVec3(byte[] data, ref int o)
        {
            float x = BitConverter.ToSingle(data, o);
            o += 4;
            float y = BitConverter.ToSingle(data, o);
            o += 4;
            float z = BitConverter.ToSingle(data, o);
            o += 4;
            return new Vector3(x, y, z);
        }

        // ——— Client ———

        // 仅当 ForceWeapon 为自定义握持同步标记时处理
        private static bool OnUnitAttackEventPrefix(NetworkUnit __instance, UnitAttackEvent attackEvent)
        {
            // Events without the marker return true and reach the original handler. Every marked
            // event returns false, which skips the original attack handling.
            if (attackEvent == null || attackEvent.ForceWeapon != HoldSyncForceWeapon)
            {
                return true;
            }

            // The host only sends these events, and an event raised by this peer is ignored.
            if (BoltNetwork.IsServer || attackEvent.FromSelf)
            {
                return false;
            }

            Unit unit = __instance != null ? __instance.Unit : null;
            if (unit == null || unit.data == null || unit.data.Dead)
            {
                return false;
            }

            // A unit the local player controls keeps its locally driven weapon pose.
            if (PossessionSync.IsUnitPossessedByLocalPlayer(unit))
            {
                return false;
            }

            SetNetworkTarget(unit, attackEvent);
            return false;
        }

        /// <summary>
        /// Stores a received pose as the unit's smoothing target. The first target snaps the
        /// display pose to it; later targets are reached only through SmoothLocalPose.
        /// </summary>
        private static void SetNetworkTarget(Unit unit, UnitAttackEvent ev)
        {
            Quaternion rRot = Quaternion.identity;
            Quaternion lRot = Quaternion.identity;
            byte flags;
            Vector3 refR;
            Vector3 refL;
            if (ev.BinaryData != null && ev.BinaryData.Length >= 1 + 48)
            {
                flags = ev.BinaryData[0];
                int o = 1;
                refR = ReadVec3(ev.BinaryData, ref o);
                refL = ReadVec3(ev.BinaryData, ref o);
                rRot = Quaternion.Euler(ReadVec3(ev.BinaryData, ref o));
                lRot = Quaternion.Euler(ReadVec3(ev.BinaryData, ref o));
            }
            else
            {
                // Without a full payload, both hands are assumed present, positions come from the
                // event fields, and rotations stay at identity.
                flags = 3;
                refR = ev.Position;
                refL = ev.ForceDirection;
            }

            // Out-of-range poses are dropped whole, leaving the previous target in place.
            if (((flags & 1) != 0 && refR.sqrMagnitude > MaxLocalOffsetSqr) ||
                ((flags & 2) != 0 && refL.sqrMagnitude > MaxLocalOffsetSqr))
            {
                return;
            }

            // A missing entry yields a default state with DisplayInitialized false.
            SmoothStates.TryGetValue(unit.InstanceId, out var st);
            // Flags are replaced, so a hand missing from this event stops being applied until a
            // later event includes it again.
            st.Flags = flags;
            if ((flags & 1) != 0)
            {
                st.RightTargetLocal = refR;
                st.RightTargetRot = rRot;
                if (!st.DisplayInitialized)
                {
                    st.RightDisplayLocal = refR;
                    st.RightDisplayRot = rRot;
                    st.RightLocalVel = Vector3.zero;
                }
            }

            if ((flags & 2) != 0)
            {
                st.LeftTargetLocal = refL;
                st.LeftTargetRot = lRot;
                if (!st.DisplayInitialized)
                {
                    st.LeftDisplayLocal = refL;
                    st.LeftDisplayRot = lRot;
                    st.LeftLocalVel = Vector3.zero;
                }
            }

            st.HasNetworkTarget = true;
            // This is set after both hand blocks, so both hands of the first event snap.
            st.DisplayInitialized = true;
            st.Unit = unit;
            // Writes the modified struct copy back.
            SmoothStates[unit.InstanceId] = st;
        }

        /// <summary>
        /// Builds a local baseline from each held object's hold data and snaps target and display
        /// straight to it. HasNetworkTarget is not touched, so a later network event still takes
        /// over.
        /// </summary>
        private static void SetGripPoseTargetLocal(Unit unit)
        {
            Transform refer = GetRefTransform(unit);
            if (refer == null || unit.holdingHandler == null)
            {
                return;
            }

            Holdable right = unit.holdingHandler.rightObject;
            Holdable left = unit.holdingHandler.leftObject;
            byte flags = 0;
            Vector3 rLocal = Vector3.zero;
            Vector3 lLocal = Vector3.zero;
            Quaternion rRot = Quaternion.identity;
            Quaternion lRot = Quaternion.identity;

            if (TryComputeGripLocal(right, unit.data, refer, out rLocal, out rRot))
            {
                flags |= 1;
            }

            if (TryComputeGripLocal(left, unit.data, refer, out lLocal, out lRot))
            {
                flags |= 2;
            }

            // No held hand produced a valid pose, so any existing state is left unchanged.
            if (flags == 0)
            {
                return;
            }

            SmoothStates.TryGetValue(unit.InstanceId, out var st);
            st.Flags = flags;
            if ((flags & 1) != 0)
            {
                st.RightTargetLocal = rLocal;
                st.RightTargetRot = rRot;
                st.RightDisplayLocal = rLocal;
                st.RightDisplayRot = rRot;
                st.RightLocalVel = Vector3.zero;
            }

            if ((flags & 2) != 0)
            {
                st.LeftTargetLocal = lLocal;
                st.LeftTargetRot = lRot;
                st.LeftDisplayLocal = lLocal;
                st.LeftDisplayRot = lRot;
                st.LeftLocalVel = Vector3.zero;
            }

            st.DisplayInitialized = true;
            st.Unit = unit;
            SmoothStates[unit.InstanceId] = st;
        }

        // 由 holdableData 的相对位置与朝向推算握持姿态（refer 局部空间）
        private static bool TryComputeGripLocal(Holdable holdable, DataHandler data, Transform refer, out Vector3 localPos, out Quaternion localRot)
        {
            // Outputs default to zero and identity, so a false return still leaves defined values.
            localPos = Vector3.zero;
            localRot = Quaternion.identity;
            if (holdable == null || !holdable.held || holdable.rig == null || holdable.holdableData == null)
            {
                return false;
            }

            if (data == null || refer == null)
            {
                return false;
            }

            // relativePosition is read as a point in main rig space.
            Vector3 latePosition = refer.TransformPoint(holdable.holdableData.relativePosition);
            // Orientation uses the character's forward object when present, and the main rig
            // otherwise.
            Transform orientTransform = data.characterForwardObject != null
                ? data.characterForwardObject
                : refer;
            Vector3 forward = orientTransform.TransformDirection(holdable.holdableData.forwardRotation);
            Vector3 up = orientTransform.TransformDirection(holdable.holdableData.upRotation);
            // A near-zero forward vector cannot define a rotation.
            if (forward.sqrMagnitude < 1e-6f)
            {
                return false;
            }

            // If the up vector is degenerate, world up is used instead.
            Quaternion latePhysicalObjectRotation = Quaternion.LookRotation(forward.normalized, up.sqrMagnitude > 1e-6f ? up.normalized : Vector3.up);
            // The world pose is converted back into main rig space to match what the host sends.
            // It returns false beyond 5 m, like the send and receive checks.
            localPos = refer.InverseTransformPoint(latePosition);
            localRot = Quaternion.Inverse(refer.rotation) * latePhysicalObjectRotation;
            return localPos.sqrMagnitude <= MaxLocalOffsetSqr;
        }

        /// <summary>
        /// Client per-frame pass: for each stored state, it resolves the unit and drops states for
        /// dead or weaponless units. It skips units controlled here or outside camera range, then
        /// smooths and applies each hand whose flag is set and which is still held.
        /// </summary>
        private static void ApplySmoothAll(INetworkUnitsManager um)
        {
            if (SmoothStates.Count == 0)
            {
                return;
            }

            // Keys are copied first because the loop removes and rewrites entries.
            StateKeysScratch.Clear();
            foreach (KeyValuePair<int, HoldSmoothState> pair in SmoothStates)
            {
                StateKeysScratch.Add(pair.Key);
            }

            // dt is clamped to 0.1 s so that one long frame cannot overshoot the smoothing.
            float dt = Mathf.Clamp(Time.deltaTime, 0f, 0.1f);
            Camera cullCam = GetApplyCam();
            for (int i = 0; i < StateKeysScratch.Count; i++)
            {
                int instId = StateKeysScratch[i];
                if (!SmoothStates.TryGetValue(instId, out var st))
                {
                    continue;
                }

                Unit unit = st.Unit;
                if (unit == null)
                {
                    // States without a unit reference are resolved through the units manager by
                    // InstanceId.
                    unit = um.GetUnitByInstanceId(instId);
                    if (unit != null)
                    {
                        st.Unit = unit;
                        SmoothStates[instId] = st;
                    }
                }

                if (unit == null || unit.data == null || unit.data.Dead || unit.holdingHandler == null)
                {
                    SmoothStates.Remove(instId);
                    continue;
                }

                // These units are skipped but keep their state, so smoothing resumes if control
                // changes.
                if (PossessionSync.IsUnitPossessedByLocalPlayer(unit) || !unit.IsRemotelyControlled)
                {
                    continue;
                }

                // Culled units keep their state and are simply not moved this frame.
                if (!IsUnitInApplyRange(unit, cullCam))
                {
                    continue;
                }

                Transform refer = GetRefTransform(unit);
                if (refer == null)
                {
                    SmoothStates.Remove(instId);
                    continue;
                }

                HoldingHandler hh = unit.holdingHandler;
                // A held object whose parent unit is possessed by the local player is not driven
                // from here.
                bool hasRight = hh.rightObject != null && hh.rightObject.held && hh.rightObject.rig != null && !PossessionSync.IsUnitPossessedByLocalPlayer(hh.rightObject.GetComponentInParent<Unit>());
                bool hasLeft = hh.leftObject != null && hh.leftObject.held && hh.leftObject.rig != null && !PossessionSync.IsUnitPossessedByLocalPlayer(hh.leftObject.GetComponentInParent<Unit>());
                if (!hasRight && !hasLeft)
                {
                    SmoothStates.Remove(instId);
                    continue;
                }

                // 尚未收到过任何事件包、且正在观察被附身单位时，用本端持握数据推算基线姿态。
                if (!st.HasNetworkTarget && PossessionSync.IsObservingPossessedUnit(unit))
                {
                    SetGripPoseTargetLocal(unit);
                    // SetGripPoseTargetLocal may have replaced the entry or left it absent, so the
                    // state is read again.
                    if (!SmoothStates.TryGetValue(instId, out st))
                    {
                        continue;
                    }
                }

                // A hand is driven only if the last target included it and it is still held now.
                if ((st.Flags & 1) != 0 && hasRight)
                {
                    SmoothLocalPose(ref st.RightDisplayLocal, ref st.RightLocalVel, ref st.RightDisplayRot, st.RightTargetLocal, st.RightTargetRot, dt);
                    ApplyFollowRefer(hh.rightObject, refer, st.RightDisplayLocal, st.RightDisplayRot, unit.data.mainRig);
                }

                if ((st.Flags & 2) != 0 && hasLeft)
                {
                    SmoothLocalPose(ref st.LeftDisplayLocal, ref st.LeftLocalVel, ref st.LeftDisplayRot, st.LeftTargetLocal, st.LeftTargetRot, dt);
                    ApplyFollowRefer(hh.leftObject, refer, st.LeftDisplayLocal, st.LeftDisplayRot, unit.data.mainRig);
                }

                // Stores the advanced display pose and velocities.
                SmoothStates[instId] = st;
            }
        }

        /// <summary>
        /// Caches the camera per frame number, preferring the name plate's main camera and falling
        /// back to Camera.main.
        /// </summary>
        private static Camera GetApplyCam()
        {
            int fc = Time.frameCount;
            if (_applyCam != null && fc == _applyCamFrame)
            {
                return _applyCam;
            }
            _applyCamFrame = fc;
            _applyCam = PossessorNamePlate.GetMainCamStatic() ?? Camera.main;
            return _applyCam;
        }

        // 距相机超过 80m 或在视野外的单位跳过平滑应用，减少每帧的刚体操作。
        private static bool IsUnitInApplyRange(Unit unit, Camera cam)
        {
            // Without a camera or a main rig, nothing is culled.
            if (cam == null)
            {
                return true;
            }

            Rigidbody rig = unit.data != null ? unit.data.mainRig : null;
            if (rig == null)
            {
                return true;
            }

            Vector3 wp = rig.position;
            if ((wp - cam.transform.position).sqrMagnitude > ClientApplyMaxDistSqr)
            {
                return false;
            }

            Vector3 vp = cam.WorldToViewportPoint(wp);
            // The viewport bounds are widened by 0.2 on each side, and depth may reach 2 units
            // behind the camera, so units just off screen still receive poses.
            return vp.z > -2f && vp.x > -0.2f && vp.x < 1.2f && vp.y > -0.2f && vp.y < 1.2f;
        }

        /// <summary>
        /// Advances one hand's display pose toward its target in body space. Position uses
        /// SmoothDamp with a 0.06 s smooth time. Rotation uses an exponential factor: for example,
        /// dt 0.016 gives k = 1 − e^(−0.267) ≈ 0.23 of the remaining angle per frame.
        /// </summary>
        private static void SmoothLocalPose(ref Vector3 displayLocal, ref Vector3 localVel, ref Quaternion displayRot,
            Vector3 targetLocal, Quaternion targetRot, float dt)
        {
            // A gap of 1.5 m or more snaps instead of gliding and clears the velocity.
            if ((displayLocal - targetLocal).sqrMagnitude >= TeleportLocalSqr)
            {
                displayLocal = targetLocal;
                displayRot = targetRot;
                localVel = Vector3.zero;
                return;
            }

            displayLocal = Vector3.SmoothDamp(displayLocal, targetLocal, ref localVel, LocalPoseSmoothTime, float.PositiveInfinity, dt);
            float k = 1f - Mathf.Exp(-dt / Mathf.Max(0.0001f, LocalPoseSmoothTime));
            displayRot = Quaternion.Slerp(displayRot, targetRot, k);
        }

        /// <summary>
        /// Converts the smoothed body-space pose to world space and moves the weapon's rigidbody
        /// there through MovePosition and MoveRotation; exceptions are swallowed.
        /// </summary>
        private static void ApplyFollowRefer(Holdable holdable, Transform refer, Vector3 localPos, Quaternion localRot, Rigidbody mainRig)
        {
            if (holdable == null || !holdable.held || holdable.rig == null || refer == null)
            {
                return;
            }

            try
            {
                Rigidbody rig = holdable.rig;
                Vector3 world = refer.TransformPoint(localPos);
                Quaternion rotW = refer.rotation * localRot;
                rig.MovePosition(world);
                rig.MoveRotation(rotW);

                // The weapon then takes on the body's velocity, or zero without a main rig, so its
                // own leftover velocity does not carry it away from the applied pose.
                if (mainRig != null)
                {
                    rig.velocity = mainRig.velocity;
                    rig.angularVelocity = mainRig.angularVelocity;
                }
                else
                {
                    rig.velocity = Vector3.zero;
                    rig.angularVelocity = Vector3.zero;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Finds the NetworkUnit for a unit. It checks the cache first, using the entry only if it
        /// still points at the same unit, and otherwise scans Bolt entities for a matching packed
        /// network id. It returns null when the unit has no network id or nothing matches.
        /// </summary>
        private static NetworkUnit GetNetworkUnit(Unit unit)
        {
            if (unit == null)
            {
                return null;
            }

            if (NetworkUnitCache.TryGetValue(unit.InstanceId, out NetworkUnit cached) &&
                cached != null &&
                cached.Unit == unit)
            {
                return cached;
            }

            ulong netId = unit.NetworkId;
            if (netId == 0)
            {
                return null;
            }

            foreach (BoltEntity entity in BoltNetwork.Entities)
            {
                if (entity == null || !entity.StateIs<IUnitState>())
                {
                    continue;
                }

                if (entity.NetworkId.PackedValue != netId)
                {
                    continue;
                }

                NetworkUnit n = entity.GetComponent<NetworkUnit>();
                if (n != null)
                {
                    NetworkUnitCache[unit.InstanceId] = n;
                    return n;
                }
            }

            return null;
        }

        /// <summary>
        /// Drops every per-unit entry whose cached NetworkUnit, or that NetworkUnit's unit, is
        /// gone. Only keys present in NetworkUnitCache are pruned here.
        /// </summary>
        private static void CleanupCaches()
        {
            CleanupScratch.Clear();
            foreach (KeyValuePair<int, NetworkUnit> kv in NetworkUnitCache)
            {
                if (kv.Value == null || kv.Value.Unit == null)
                {
                    CleanupScratch.Add(kv.Key);
                }
            }

            // Removal happens after the scan, because a dictionary cannot change while it is being
            // enumerated.
            for (int i = 0; i < CleanupScratch.Count; i++)
            {
                int k = CleanupScratch[i];
                NetworkUnitCache.Remove(k);
                NextSendTime.Remove(k);
                NextHeartbeatTime.Remove(k);
                LastSentRightLocal.Remove(k);
                LastSentLeftLocal.Remove(k);
                LastSentRightRot.Remove(k);
                LastSentLeftRot.Remove(k);
                SmoothStates.Remove(k);
            }
        }

        /// <summary>
        /// Client smoothing state for one unit, all in main rig space: Target fields hold the last
        /// received or computed pose, Display fields the smoothed pose actually applied, and
        /// LocalVel fields the SmoothDamp velocities.
        /// </summary>
        private struct HoldSmoothState
        {
            public Unit Unit;
            /// <summary>
            /// Bit 1 is the right hand and bit 2 the left, as in the payload.
            /// </summary>
            public byte Flags;
            public Vector3 RightTargetLocal;
            public Vector3 LeftTargetLocal;
            public Quaternion RightTargetRot;
            public Quaternion LeftTargetRot;
            public Vector3 RightDisplayLocal;
            public Vector3 LeftDisplayLocal;
            public Quaternion RightDisplayRot;
            public Quaternion LeftDisplayRot;
            public Vector3 RightLocalVel;
            public Vector3 LeftLocalVel;
            /// <summary>
            /// Set only when a network event has arrived; a computed baseline leaves it false.
            /// </summary>
            public bool HasNetworkTarget;
            /// <summary>
            /// False until the first target arrives, which then snaps the display pose.
            /// </summary>
            public bool DisplayInitialized;
        }
    }

    /// <summary>
    /// Persistent MonoBehaviour whose LateUpdate calls WeaponHoldPositionSync.LateUpdate once per
    /// frame, after every Update.
    /// </summary>
    internal sealed class WeaponHoldPositionSyncRunner : MonoBehaviour
    {
        private static WeaponHoldPositionSyncRunner _instance;

        /// <summary>
        /// Creates the runner on the first call and returns the same instance afterwards; its
        /// object survives scene loads.
        /// </summary>
        public static WeaponHoldPositionSyncRunner Ensure()
        {
            if (_instance != null)
            {
                return _instance;
            }

            GameObject go = new GameObject("Caldalin_WeaponHoldPositionSyncRunner");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<WeaponHoldPositionSyncRunner>();
            return _instance;
        }

        private void LateUpdate()
        {
            WeaponHoldPositionSync.LateUpdate();
        }
    }
}
