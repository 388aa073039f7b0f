/*
 * Lets whoever locally possesses a tank-like unit turn its turret rigidbody toward the horizontal
 * camera direction, and applies directions received from others to this machine's copy of their
 * turrets. Tick runs each frame during a Bolt session. TickPossessor drives the local possessed
 * tank and sends its look at a throttled rate inside a UnitAttackEvent. TickObservers re-applies
 * every look stored by SetObserverLook and drops units that are gone or dead. Two Harmony prefixes
 * stop NetworkUnit.UpdateLookDirection for tanks and stop DodgeMove.DoMove on controlled turrets
 * so neither fights the driving. Per-unit state sits in four dictionaries keyed by unit
 * InstanceId, and Clear removes an id from all of them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using Photon.Bolt;
using TFBGames;
using UnityEngine;

namespace Caldalin
{
    /// <summary>
    /// 受附身坦克的炮塔归占有者独立控制。
    ///
    /// 占有者按摄像机水平朝向驱动自己的炮塔刚体，并节流地把朝向发给其他玩家；
    /// 旁观者把收到的朝向作用到自己那份炮塔上。
    /// 坦克身体的视觉照常走原版，这里只管炮塔。炮塔刚体由 FindTurretRig 确定：
    /// 名为 Top 的刚体，或由 angularYMotion = Free 的关节连在 mainRig 上的那一段。
    /// </summary>
    internal static class TankPossessionSync
    {
        /// <summary>
        /// Minimum gap in seconds between look packets for one unit; 0.05 s allows at most 20 sends
        /// per second.
        /// </summary>
        private const float SendInterval = 0.05f;
        /// <summary>
        /// Time constant of the exponential smoothing in DriveTurret; the worked numbers are at the
        /// smoothing step.
        /// </summary>
        private const float LookSmoothTime = 0.08f;

        /// <summary>
        /// Turret rigidbody per unit InstanceId, written only by FindTurretRig and only on a
        /// successful lookup.
        /// </summary>
        private static readonly Dictionary<int, Rigidbody> TurretRigs = new Dictionary<int, Rigidbody>();
        /// <summary>
        /// Latest normalized horizontal look per remote-controlled unit; while a key is present,
        /// TickObservers keeps driving that unit every frame.
        /// </summary>
        private static readonly Dictionary<int, Vector3> ObserverLook = new Dictionary<int, Vector3>();
        /// <summary>
        /// Time.time of the last packet actually sent per unit, read by the interval throttle.
        /// </summary>
        private static readonly Dictionary<int, float> LastSend = new Dictionary<int, float>();
        /// <summary>
        /// Direction of the last packet actually sent per unit, read by the 2° change throttle.
        /// </summary>
        private static readonly Dictionary<int, Vector3> LastSentLook = new Dictionary<int, Vector3>();
        /// <summary>
        /// Reused scratch list: TickObservers collects dead keys here and removes them after the
        /// loop, because removing from a Dictionary while enumerating it throws
        /// InvalidOperationException.
        /// </summary>
        private static readonly List<int> DeadKeys = new List<int>(8);

        private static Harmony _harmony;

        public static void ApplyPatches()
        {
            _harmony = new Harmony("Caldalin.TankPossession");

            // 1) 坦克单位跳过 NetworkUnit.UpdateLookDirection，朝向由本类驱动。
            System.Reflection.MethodInfo lookMethod = AccessTools.Method(typeof(NetworkUnit), "UpdateLookDirection");
            // AccessTools.Method returns null when the method is missing, so patching is skipped
            // instead of failing.
            if (lookMethod != null)
            {
                _harmony.Patch(lookMethod, prefix: new HarmonyMethod(typeof(TankPossessionSync), nameof(UpdateLookDirectionPrefix)));
            }

            // 2) 被占有或被围观的坦克炮塔跳过 DodgeMove.DoMove，避免和朝向控制对抗。
            System.Reflection.MethodInfo dodgeMethod = AccessTools.Method(typeof(DodgeMove), "DoMove", new Type[] { typeof(Rigidbody), typeof(Rigidbody), typeof(DataHandler) });
            // The lookup needs the exact parameter list (Rigidbody, Rigidbody, DataHandler) to
            // pick this overload.
            if (dodgeMethod != null)
            {
                _harmony.Patch(dodgeMethod, prefix: new HarmonyMethod(typeof(TankPossessionSync), nameof(PossessedTurretDodgePrefix)));
            }
        }

        /// <summary>坦克：有炮塔刚体，且按移动方向转向或名字里含 "tank"。</summary>
        internal static bool IsTankUnit(Unit unit)
        {
            // A missing unit, data or mainRig means not a tank.
            if (unit?.data?.mainRig == null)
            {
                return false;
            }

            // The turret check comes first, and it also fills the TurretRigs cache when it
            // succeeds.
            if (FindTurretRig(unit) == null)
            {
                return false;
            }

            RotationHandler rotationHandler = unit.GetComponentInChildren<RotationHandler>();
            if (rotationHandler != null && rotationHandler.rotateTowardsMovement)
            {
                return true;
            }

            // Fallback name test, case-insensitive: "Tank(Clone)" matches, and a null name becomes
            // "" and does not match.
            return (unit.name ?? "").IndexOf("tank", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>逐帧调用；联机运行时才做事。</summary>
        internal static void Tick()
        {
            // Offline nothing runs, and ObserverLook is not drained either.
            if (!BoltNetwork.IsRunning)
            {
                return;
            }

            Unit localUnit = PossessionSync.GetCachedLocalPossessedUnit();
            // The cached unit is driven only while it is still possessed locally and still
            // qualifies as a tank.
            if (localUnit != null && PossessionSync.IsUnitPossessedByLocalPlayer(localUnit) && IsTankUnit(localUnit))
            {
                TickPossessor(localUnit);
            }

            // Observers run every frame after the possessor, whether or not a local unit exists.
            TickObservers();
        }

        /// <summary>旁观者：把收到的朝向作用到自己那份炮塔和身体上。</summary>
        internal static void SetObserverLook(Unit unit, Vector3 look)
        {
            if (unit == null)
            {
                return;
            }

            look.y = 0f;
            // A look with no horizontal part, such as straight up, is dropped and nothing is
            // stored.
            if (look.sqrMagnitude < 0.0001f)
            {
                return;
            }

            ObserverLook[unit.InstanceId] = look.normalized;

            // Unlike SnapTurretToLook there is no IsTankUnit check; without a turret rig
            // DriveTurret just returns, but ApplyNormalUnitLook still runs.
            StopTurretDodge(unit);
            // The server snaps the turret to each received look, while clients smooth toward it.
            DriveTurret(unit, look, smooth: !BoltNetwork.IsServer);
            ApplyNormalUnitLook(unit, look);
        }

        /// <summary>把坦克炮塔立刻对齐到给定朝向。</summary>
        internal static void SnapTurretToLook(Unit unit, Vector3 look)
        {
            // Non-tanks are rejected here, unlike in SetObserverLook.
            if (unit == null || !IsTankUnit(unit))
            {
                return;
            }

            StopTurretDodge(unit);
            DriveTurret(unit, look, smooth: false);
        }

        /// <summary>
        /// Removes one unit from all four dictionaries; an id absent from any of them is simply
        /// skipped.
        /// </summary>
        internal static void Clear(int unitId)
        {
            TurretRigs.Remove(unitId);
            ObserverLook.Remove(unitId);
            LastSend.Remove(unitId);
            LastSentLook.Remove(unitId);
        }

        private static bool UpdateLookDirectionPrefix(NetworkUnit __instance)
        {
            Unit unit = __instance != null ? __instance.Unit : null;
            // A Harmony prefix returning false skips the original, so tank units never run
            // UpdateLookDirection; a null instance or unit lets it run.
            return unit == null || !IsTankUnit(unit);
        }

        private static bool PossessedTurretDodgePrefix(DodgeMove __instance)
        {
            if (__instance == null)
            {
                return true;
            }

            // The owning unit is taken from the parents of the DodgeMove component.
            Unit unit = __instance.GetComponentInParent<Unit>();
            if (unit == null || !IsTankUnit(unit))
            {
                return true;
            }

            if (PossessionSync.IsUnitPossessedByLocalPlayer(unit))
            {
                // 本地占有者：放行主体的闪避，只拦炮塔自己的那份。
                Rigidbody turret = FindTurretRig(unit);
                if (turret == null)
                {
                    return true;
                }

                // For the local possessor, only the DodgeMove on the turret's own transform is
                // skipped; DodgeMoves elsewhere on the body still run.
                return __instance.transform != turret.transform;
            }

            // A tank that nobody possesses and that is not being observed runs DodgeMove normally;
            // a tank possessed remotely or being observed has every DodgeMove on it skipped.
            if (!PossessionSync.IsUnitPossessedByAnyone(unit) && !PossessionSync.IsObservingOthersPossessedUnit(unit))
            {
                return true;
            }

            return false;
        }

        private static void TickPossessor(Unit unit)
        {
            // With no usable camera direction, nothing is driven or sent this frame.
            if (!TryGetCameraLook(out Vector3 look))
            {
                return;
            }

            // Dodge coroutines are stopped before driving so they cannot rotate the turret again
            // in the same frame.
            StopTurretDodge(unit);
            DriveTurret(unit, look, smooth: true);
            ApplyNormalUnitLook(unit, look);

            if (!BoltNetwork.IsRunning)
            {
                return;
            }

            float now = Time.time;
            int unitId = unit.InstanceId;

            // 节流：每 50ms 最多一次，且朝向变化不足 2° 不发。
            if (LastSend.TryGetValue(unitId, out float lastSent) && now - lastSent < SendInterval)
            {
                return;
            }

            // At t=1.06, a look only 1.5° from the last sent one is still dropped, and because
            // LastSend is not updated, the next frame checks again. A unit's first send goes out
            // at once, since neither dictionary has an entry.
            if (LastSentLook.TryGetValue(unitId, out Vector3 previousLook) && Vector3.Angle(previousLook, look) < 2f)
            {
                return;
            }

            // Both records are updated only when a packet actually goes out.
            LastSend[unitId] = now;
            LastSentLook[unitId] = look;
            SendLook(unit, look);
        }

        private static void TickObservers()
        {
            // Fast path when no remote looks are held.
            if (ObserverLook.Count == 0)
            {
                return;
            }

            DeadKeys.Clear();
            foreach (KeyValuePair<int, Vector3> kvp in ObserverLook)
            {
                Unit unit = FindUnit(kvp.Key);
                // Units that cannot be found, have no data or are dead are collected for removal.
                if (unit == null || unit.data == null || unit.data.Dead)
                {
                    DeadKeys.Add(kvp.Key);
                    continue;
                }

                // A locally possessed unit is driven by TickPossessor instead, so a stored look
                // would fight the camera.
                if (PossessionSync.IsUnitPossessedByLocalPlayer(unit))
                {
                    // 自己占有的单位由 TickPossessor 驱动。
                    continue;
                }

                StopTurretDodge(unit);
                DriveTurret(unit, kvp.Value, smooth: !BoltNetwork.IsServer);
                ApplyNormalUnitLook(unit, kvp.Value);
            }

            for (int i = 0; i < DeadKeys.Count; i++)
            {
                // Clear drops the id from all four dictionaries, not only ObserverLook.
                Clear(DeadKeys[i]);
            }
        }

        /// <summary>
        /// 把单位 API、DataHandler.lookDirectionIntent 和 GeneralInput 的朝向一律设为给定的水平朝向。
        /// </summary>
        private static void ApplyNormalUnitLook(Unit unit, Vector3 look)
        {
            // Callers pass raw vectors, so the look is flattened and normalized again here.
            look.y = 0f;
            if (look.sqrMagnitude < 0.0001f)
            {
                return;
            }

            look.Normalize();

            try
            {
                // An exception from SetLookDirection is swallowed so that the data and input steps
                // below still run.
                unit.api?.SetLookDirection(look, true);
            }
            catch
            {
                // 朝向同步只是增强，单个组件出错不打断后续设置。
            }

            if (unit.data != null)
            {
                unit.data.lookDirectionIntent = look;
            }

            GeneralInput generalInput = unit.GetComponentInChildren<GeneralInput>();
            if (generalInput != null)
            {
                // The forward vector is horizontal, so LookRotation yields a yaw-only rotation.
                generalInput.SetRotation(Quaternion.LookRotation(look));
            }
        }

        private static void StopTurretDodge(Unit unit)
        {
            Rigidbody turret = FindTurretRig(unit);
            if (turret == null)
            {
                return;
            }

            DodgeMove dodge = turret.GetComponent<DodgeMove>();
            if (dodge != null)
            {
                // StopAllCoroutines ends every coroutine on this DodgeMove, not only the dodge in
                // progress.
                dodge.StopAllCoroutines();
            }
        }

        /// <summary>
        /// 把炮塔刚体的水平朝向对齐到目标：清零角速度后用 MoveRotation 转过去，
        /// smooth 时按 LookSmoothTime 指数平滑。
        /// </summary>
        private static void DriveTurret(Unit unit, Vector3 look, bool smooth)
        {
            Rigidbody turret = FindTurretRig(unit);
            if (turret == null)
            {
                return;
            }

            look.y = 0f;
            if (look.sqrMagnitude < 0.0001f)
            {
                return;
            }

            look.Normalize();

            // The turret's current heading is flattened the same way as the target, so only yaw is
            // compared.
            Vector3 current = turret.transform.forward;
            current.y = 0f;
            if (current.sqrMagnitude < 0.0001f)
            {
                return; // 炮塔竖直朝向时没有水平朝向
            }

            current.Normalize();

            Quaternion target = turret.rotation;
            float dot = Vector3.Dot(current, look);
            // Example: current (1,0,0) and look (-1,0,0) give dot -1. FromToRotation has no unique
            // axis for opposite vectors, so an explicit 180° turn about world up is used; the
            // threshold covers about 177.4° and beyond.
            if (dot < -0.999f)
            {
                target = Quaternion.AngleAxis(180f, Vector3.up) * turret.rotation;
            }
            else if (dot < 0.9999f)
            {
                // Both vectors are horizontal, so the axis is vertical; premultiplying applies the
                // turn in world space and keeps any tilt the turret has.
                target = Quaternion.FromToRotation(current, look) * turret.rotation;
            }

            if (turret.isKinematic)
            {
                // The turret is switched to non-kinematic here, and the flag is not restored
                // afterwards.
                turret.isKinematic = false;
            }

            // Angular velocity is cleared so that spin left from physics or joints does not add to
            // the MoveRotation step.
            turret.angularVelocity = Vector3.zero;

            if (smooth)
            {
                // t = 1 - exp(-dt/0.08). At dt=0.016, 0.2 gives exp ≈ 0.819 and t ≈ 0.18, so about
                // 18% of the remaining angle per frame, independent of frame rate. dt is clamped
                // to 0.1 s, which caps t at about 0.71; dt 0 gives t 0.
                float t = 1f - Mathf.Exp(-Mathf.Clamp(Time.deltaTime, 0f, 0.1f) / LookSmoothTime);
                turret.MoveRotation(Quaternion.Slerp(turret.rotation, target, t));
                return;
            }

            // Unsmoothed path: jump straight to the target.
            turret.MoveRotation(target);
        }

        /// <summary>
        /// 炮塔旋转段刚体。先按名字 "Top" 找，再按关节（连着 mainRig、angularYMotion == Free）兜底。
        /// 只缓存找到的结果，绝不缓存未找到。
        /// </summary>
        private static Rigidbody FindTurretRig(Unit unit)
        {
            if (unit?.data?.mainRig == null)
            {
                return null;
            }

            int id = unit.InstanceId;
            // A destroyed cached rigidbody compares equal to null under Unity, so it fails this
            // test and is removed below before a fresh search.
            if (TurretRigs.TryGetValue(id, out Rigidbody cached) && cached != null)
            {
                return cached;
            }

            TurretRigs.Remove(id);

            Transform top = FindNamed(unit.transform, "Top");
            Rigidbody found = top != null ? top.GetComponent<Rigidbody>() : null;
            // A "Top" with no Rigidbody, or one that is mainRig itself, falls back to the joint
            // search.
            if (found == null || found == unit.data.mainRig)
            {
                found = FindJointedTurret(unit);
            }

            // Misses are not cached, so every call for a non-tank redoes the hierarchy searches;
            // the patch prefixes call this through IsTankUnit.
            if (found != null)
            {
                TurretRigs[id] = found;
            }

            return found;
        }

        private static Rigidbody FindJointedTurret(Unit unit)
        {
            Rigidbody main = unit.data.mainRig;
            // true includes inactive children.
            ConfigurableJoint[] joints = unit.GetComponentsInChildren<ConfigurableJoint>(true);
            if (joints == null)
            {
                return null;
            }

            for (int i = 0; i < joints.Length; i++)
            {
                ConfigurableJoint joint = joints[i];
                // Only joints whose connected body is mainRig are considered; the first match in
                // hierarchy order wins.
                if (joint == null || joint.connectedBody != main)
                {
                    continue;
                }

                // 只认绕 Y 轴自由转动的关节。
                if (joint.angularYMotion != ConfigurableJointMotion.Free)
                {
                    continue;
                }

                Rigidbody candidate = joint.GetComponent<Rigidbody>();
                if (candidate != null && candidate != main)
                {
                    return candidate;
                }
            }

            return null;
        }

        private static Transform FindNamed(Transform root, string name)
        {
            if (root == null)
            {
                return null;
            }

            // Depth-first search in pre-order: the root is tested first, the name must match
            // exactly and case-sensitively, and the first hit is returned.
            if (root.name == name)
            {
                return root;
            }

            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = FindNamed(root.GetChild(i), name);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        private static bool TryGetCameraLook(out Vector3 look)
        {
            look = Vector3.zero;
            try
            {
                // MainCam is preferred and Camera.main is the fallback; an exception leaves look
                // at zero, and the method then returns false.
                if (MainCam.instance != null)
                {
                    look = MainCam.instance.transform.forward;
                }
                else if (Camera.main != null)
                {
                    look = Camera.main.transform.forward;
                }
            }
            catch
            {
            }

            look.y = 0f;
            if (look.sqrMagnitude < 0.0001f)
            {
                return false;
            }

            look.Normalize();
            return true;
        }

        private static void SendLook(Unit unit, Vector3 look)
        {
            // A NetworkId of 0 sends nothing.
            if (unit.NetworkId == 0)
            {
                return;
            }

            NetworkUnit networkUnit = MultiplayerHelper.GetNetworkUnit(unit.NetworkId);
            // No entity, a detached entity or a frozen entity means no packet.
            if (networkUnit?.entity == null || !networkUnit.entity.IsAttached || networkUnit.entity.IsFrozen)
            {
                return;
            }

            try
            {
                // 只携带方向：Position 置零。
                UnitAttackEvent attack = UnitAttackEvent.Create(networkUnit.entity);
                // A UnitAttackEvent is reused as the carrier: the look goes in ForceDirection,
                // with ForceWeapon set to 128 and Position zeroed.
                if (attack != null)
                {
                    attack.ForceWeapon = 128;
                    attack.Position = Vector3.zero;
                    attack.ForceDirection = look;
                    attack.Send();
                }
            }
            catch
            {
                // 实体可能已被销毁，这次朝向包直接跳过即可。
            }
        }

        private static Unit FindUnit(int instanceId)
        {
            try
            {
                INetworkUnitsManager manager = ServiceLocator.GetService<INetworkUnitsManager>();
                // Tries the local instance id first, then the remote one; any exception yields
                // null, which TickObservers treats as a gone unit.
                return manager?.GetUnitByInstanceId(instanceId) ?? manager?.GetUnitByRemoteInstanceId(instanceId);
            }
            catch
            {
                return null;
            }
        }
    }
}
