/*
 * Keeps per-unit motion-sync state for possessed units in dictionaries that all share the
 * ReceiverUnits lock. A receiver is a unit driven by a remote possessor: its rigidbody is made
 * kinematic and interpolated, and the original settings are saved under the unit id. A
 * host-possession observer is a client-side unit marked remotely controlled, deactivated and
 * stripped of input. On the server, a dodge records a deadline, makes the rigidbody dynamic, and
 * SendActiveDodgeSnaps then sends throttled UnitAttackEvent snaps carrying position, yaw and
 * remaining time.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Physics = UnityEngine.Physics;
using UnityEngine;
using BepInEx;
using HarmonyLib;
using Landfall.Abilities;
using Landfall.Modding;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components;
using Landfall.TABS.GameState;
using Landfall.TABS.UnitPlacement;
using Landfall.TABS.Workshop;
using TFBGames;
using UdpKit;
using Photon.Bolt;
using Photon.Bolt.Matchmaking;
using FourTeams.Utils;
using WeaponHandler = Landfall.TABS.WeaponHandler;

namespace Caldalin
{
    internal static partial class PossessionSync
    {
        private static partial class PossessedUnitTransformSync
        {
            // 受附身单位的平滑运动参数
            private const float MinMovementSpeedThreshold = 0.05f;
            private const float VelocitySmoothingFactor = 0.7f;
            private const float ClientTransformSmoothTime = 0.055f;
            /// <summary>
            /// Value written into ForceWeapon so the event carries a dodge snap rather than an
            /// ordinary attack payload.
            /// </summary>
            internal const int DodgeSnapForceWeapon = 125;
            /// <summary>
            /// Minimum gap in seconds between snaps for one unit, which allows at most about 33 per
            /// second.
            /// </summary>
            private const float DodgeSnapSendInterval = 0.03f;

            public static void AddHostPossessionObserver(Unit unit)
            {
                // Does nothing on a server that is not also a client. The unit id is recorded and
                // its last position, time and smoothed velocity are seeded before the unit itself
                // is touched.
                if (unit == null || (BoltNetwork.IsServer && !BoltNetwork.IsClient))
                    return;

                int unitInstanceId = unit.InstanceId;
                lock (ReceiverUnits)
                {
                    HostPossessedUnits.Add(unitInstanceId);
                    if (unit.data?.mainRig != null)
                        LastPositions[unitInstanceId] = unit.data.mainRig.position;
                    LastUpdateTimes[unitInstanceId] = Time.time;
                    SmoothedVelocities[unitInstanceId] = Vector3.zero;
                }

                try
                {
                    // The unit is marked remote and deactivated, and its input direction is
                    // zeroed. Exceptions here are swallowed after the bookkeeping above has
                    // already been stored.
                    unit.api?.SetIsRemotelyControlled(true);
                    unit.api?.SetActive(false, false);
                    var gi = unit.GetComponentInChildren<GeneralInput>();
                    if (gi != null)
                    {
                        gi.hasControl = false;
                        gi.inputDirection = Vector3.zero;
                    }
                }
                catch { }
            }

            public static void AddClientPossessionMotionObserver(Unit unit)
            {
                // Besides the unit itself, only the cluster member that is the unit's own mount
                // gets an observer; other cluster members are skipped.
                AddHostPossessionObserver(unit);
                List<Unit> chain = new List<Unit>(16);
                CavalryPossessionPatches.CollectCavalryCluster(unit, chain);
                Unit hostMount = CavalryPossessionPatches.GetMountUnitFromRider(unit);
                for (int i = 0; i < chain.Count; i++)
                {
                    Unit u = chain[i];
                    if (u == null || u == unit)
                        continue;
                    if (hostMount != null && u.InstanceId == hostMount.InstanceId)
                        AddHostPossessionObserver(u);
                }
            }

            public static void RemoveHostPossessionObserver(int unitInstanceId)
            {
                // Every per-unit cache is cleared under the lock, including the input and
                // animation caches. Ids that were never added leave the collections unchanged.
                lock (ReceiverUnits)
                {
                    HostPossessedUnits.Remove(unitInstanceId);
                    LastPositions.Remove(unitInstanceId);
                    LastUpdateTimes.Remove(unitInstanceId);
                    SmoothedVelocities.Remove(unitInstanceId);
                    HostInputCache.Remove(unitInstanceId);
                    HostAnimCache.Remove(unitInstanceId);
                }

                try
                {
                    // On a client, the unit is found by instance id or else by remote instance id,
                    // and its replica state is restored. Failures are swallowed.
                    if (BoltNetwork.IsClient)
                    {
                        INetworkUnitsManager um = ServiceLocator.GetService<INetworkUnitsManager>();
                        Unit unit = um?.GetUnitByInstanceId(unitInstanceId) ?? um?.GetUnitByRemoteInstanceId(unitInstanceId);
                        if (unit != null)
                            PossessionSync.RestoreClientReplicaAfterPossession(unit);
                    }
                }
                catch { }
            }

            public static void AddReceiver(Unit unit, BoltConnection possessorConnection)
            {
                // Needs a main rig, since the saved and overwritten settings live on it.
                // possessorConnection may be null, in which case TryGetReceiverConnection reports
                // no possessor.
                if (unit == null || unit.data?.mainRig == null) return;

                // 保存原始状态
                Rigidbody rigidbody = unit.data.mainRig;

                lock (ReceiverUnits)
                {
                    int unitInstanceId = unit.InstanceId;
                    ReceiverUnits[unitInstanceId] = possessorConnection;
                    LastUpdateTimes[unitInstanceId] = Time.time;
                    SmoothedVelocities[unitInstanceId] = Vector3.zero;

                    // 保存并修改 rigidbody 属性
                    OriginalIsKinematic[unitInstanceId] = rigidbody.isKinematic;
                    OriginalInterpolation[unitInstanceId] = rigidbody.interpolation;

                    // 受附身单位必须是 kinematic，避免物理系统干扰位置同步
                    // 只有这样才能完全以网络同步的速度、方向、位置来运动
                    rigidbody.isKinematic = true;

                    // 强制使用 Interpolate 模式，让 Unity 自动插值
                    rigidbody.interpolation = RigidbodyInterpolation.Interpolate;
                    
                    // 武器同样使用 Interpolate，并保存原始插值模式
                    WeaponHandler weaponHandler = unit.data?.weaponHandler;
                    if (weaponHandler != null)
                    {
                        List<(Rigidbody, RigidbodyInterpolation)> oldWeaponList = new List<(Rigidbody, RigidbodyInterpolation)>();

                        if (weaponHandler.rightWeapon?.rigidbody != null)
                        {
                            Rigidbody weaponRB = weaponHandler.rightWeapon.rigidbody;
                            oldWeaponList.Add((weaponRB, weaponRB.interpolation));
                            weaponRB.interpolation = RigidbodyInterpolation.Interpolate;
                        }

                        if (weaponHandler.leftWeapon?.rigidbody != null)
                        {
                            Rigidbody weaponRB = weaponHandler.leftWeapon.rigidbody;
                            oldWeaponList.Add((weaponRB, weaponRB.interpolation));
                            weaponRB.interpolation = RigidbodyInterpolation.Interpolate;
                        }

                        // The weapon list is stored only when at least one hand has a rigidbody.
                        if (oldWeaponList.Count > 0)
                            OriginalWeaponInterpolation[unitInstanceId] = oldWeaponList;
                    }
                }

                // 标记为远程控制并关闭本地输入
                try
                {
                    // Unlike AddHostPossessionObserver, the unit is not deactivated here; it is
                    // only marked remote and has its input cleared.
                    unit.api?.SetIsRemotelyControlled(true);

                    var gi = unit.GetComponentInChildren<GeneralInput>();
                    if (gi != null)
                    {
                        gi.hasControl = false;
                        gi.inputDirection = Vector3.zero;
                    }
                }
                catch { }
            }

            /// <summary>判断某个单位是否正在被额外同步基础导航数据</summary>
            public static bool IsObserving(int unitInstanceId)
            {
                lock (ReceiverUnits)
                {
                    // True for either kind of tracked unit: a receiver or a host-possession
                    // observer.
                    return ReceiverUnits.ContainsKey(unitInstanceId) || HostPossessedUnits.Contains(unitInstanceId);
                }
            }

            internal static bool IsHostDodgeActive(int unitInstanceId)
            {
                lock (ReceiverUnits)
                {
                    // Active only while the stored deadline is strictly later than the current
                    // time; an expired entry stays in the map but reads as inactive.
                    return HostDodgeUntil.TryGetValue(unitInstanceId, out float until)
                        && Time.time < until;
                }
            }

            internal static bool IsClientDodgeFollow(int unitInstanceId)
            {
                lock (ReceiverUnits)
                {
                    return ClientDodgeUntil.TryGetValue(unitInstanceId, out float until)
                        && Time.time < until;
                }
            }

            internal static void BeginHostDodge(Unit unit, float duration)
            {
                if (unit?.data?.mainRig == null || !BoltNetwork.IsServer) return;
                int id = unit.InstanceId;
                // Server only. The duration is clamped to 0.2–1.5 s; for example, at Time.time 10
                // a duration of 3 gives a deadline of 11.5. An existing later deadline is kept, so
                // a dodge is never shortened.
                float until = Time.time + Mathf.Clamp(duration, 0.2f, 1.5f);
                Rigidbody rb;
                lock (ReceiverUnits)
                {
                    if (HostDodgeUntil.TryGetValue(id, out float cur) && cur > until)
                        until = cur;
                    HostDodgeUntil[id] = until;
                }
                rb = unit.data.mainRig;
                // The rigidbody is made dynamic so physics can move the unit during the dodge.
                if (rb.isKinematic) rb.isKinematic = false;
            }

            internal static void ApplyClientDodgeSnap(
                Unit unit, Vector3 pos, Quaternion rot, float duration)
            {
            }

            private static void SendDodgeSnap(Unit unit, float remaining)
            {
                if (unit?.data?.mainRig == null) return;
                NetworkUnit nu = null;
                try
                {
                    // A NetworkId of 0 means no network unit is looked up. The event is sent only
                    // while the entity is attached and not frozen.
                    if (unit.NetworkId != 0) nu = MultiplayerHelper.GetNetworkUnit(unit.NetworkId);
                }
                catch { }
                if (nu?.entity == null || !nu.entity.IsAttached || nu.entity.IsFrozen) return;
                Rigidbody rb = unit.data.mainRig;
                try
                {
                    UnitAttackEvent evt = UnitAttackEvent.Create(nu.entity);
                    if (evt == null) return;
                    // Position = 当前位置；ForceDirection.x 朝向偏航，.y 剩余时长
                    evt.ForceWeapon = DodgeSnapForceWeapon;
                    evt.Position = rb.position;
                    // x carries the yaw in degrees, y the remaining seconds, and z is a constant
                    // 1.
                    evt.ForceDirection = new Vector3(
                        rb.rotation.eulerAngles.y, remaining, 1f);
                    evt.Send();
                }
                catch { }
            }

            private static void SendActiveDodgeSnaps(INetworkUnitsManager um)
            {
                if (um == null) return;
                // Ids with unexpired deadlines are copied into DodgeSnapWork under the lock, so
                // the per-unit sends run without holding it. Expired deadlines are not removed
                // here.
                DodgeSnapWork.Clear();
                float now = Time.time;
                lock (ReceiverUnits)
                {
                    foreach (var kv in HostDodgeUntil)
                        if (now < kv.Value) DodgeSnapWork.Add(kv.Key);
                }
                for (int i = 0; i < DodgeSnapWork.Count; i++)
                {
                    int id = DodgeSnapWork[i];
                    Unit unit = um.GetUnitByInstanceId(id);
                    if (unit?.data?.mainRig == null) continue;
                    // Linked extras, player-steered mounts and units that are not remotely
                    // controlled get no snap.
                    if (LinkedPossessionSync.IsHostLinkedExtra(unit)) continue;
                    if (CavalryPossessionPatches.IsPlayerSteeredMount(unit)) continue;
                    if (!unit.IsRemotelyControlled) continue;
                    float lastSend;
                    lock (ReceiverUnits)
                        HostDodgeLastSend.TryGetValue(id, out lastSend);
                    // An id with no previous send reads lastSend as 0, so its first snap goes out
                    // at once; later ones wait at least DodgeSnapSendInterval.
                    if (now - lastSend < DodgeSnapSendInterval) continue;
                    // 0.2 is used if the deadline has vanished between the two locks. Otherwise
                    // the time left is floored at 0.05; for example, a deadline of 11.5 at time
                    // 11.48 sends 0.05.
                    float remaining = 0.2f;
                    lock (ReceiverUnits)
                    {
                        if (HostDodgeUntil.TryGetValue(id, out float until))
                            remaining = Mathf.Max(0.05f, until - now);
                        HostDodgeLastSend[id] = now;
                    }
                    SendDodgeSnap(unit, remaining);
                }
            }

            private static void RestoreHostKinematicIfNeeded(Unit unit)
            {
                if (unit?.data?.mainRig == null) return;
                int id = unit.InstanceId;
                bool wasObserved;
                lock (ReceiverUnits)
                {
                    // Kinematic is forced back on when the unit is a receiver or its saved
                    // original was kinematic; otherwise the rigidbody is left unchanged.
                    wasObserved = ReceiverUnits.ContainsKey(id);
                    if (OriginalIsKinematic.TryGetValue(id, out bool orig))
                        wasObserved = wasObserved || orig;
                }

                if (wasObserved)
                    unit.data.mainRig.isKinematic = true;
            }

            /// <summary>
            /// 查询某个单位是否有附身者
            /// </summary>
            public static bool TryGetReceiverConnection(int unitInstanceId, out uint connectionId)
            {
                // Returns false, with id 0, both when the unit is not a receiver and when it was
                // registered with a null connection.
                connectionId = 0;
                lock (ReceiverUnits)
                {
                    if (ReceiverUnits.TryGetValue(unitInstanceId, out BoltConnection conn) && conn != null)
                    {
                        connectionId = conn.ConnectionId;
                        return true;
                    }
                }
                return false;
            }
        }
    }
}
