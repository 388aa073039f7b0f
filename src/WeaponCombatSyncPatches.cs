/*
 * Keeps unit target locks and ranged-weapon ammo in step across a Photon Bolt session by patching
 * the game's NetworkUnit and RangeWeapon methods with Harmony. Target changes caught after
 * OnAttackTargetSet, and shots caught after RangeWeapon.Attack, become UnitAttackEvents tagged
 * with ForceWeapon 127. Sends are throttled per unit through last-sent dictionaries keyed by
 * Unit.InstanceId. A prefix on NetworkUnit.OnEvent keeps tagged events away from the game's own
 * handler and passes them to ApplyTargetLock, which writes the target fields and unpacks ammo. A
 * persistent runner calls LateUpdate each frame to flush batched ammo, send a client's possessed
 * aim to the host, reapply host-side locks and prune caches.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Bolt;
using TFBGames;
using Landfall.TABS;
using UnityEngine;

namespace Caldalin
{
    internal static class WeaponCombatSyncPatches
    {
        /// <summary>
        /// Assigned only in ApplyPatches; every patch is registered under this one Harmony id.
        /// </summary>
        private static Harmony _harmony = null!;

        /// <summary>
        /// Marker value written into UnitAttackEvent.ForceWeapon on every event sent here; the
        /// OnEvent prefix treats any event carrying it as a target-lock or ammo packet rather than
        /// a real attack.
        /// </summary>
        private const int TargetLockForceWeapon = 127;

        /// <summary>
        /// Maps Unit.InstanceId to its NetworkUnit so GetNetworkUnit can skip scanning every Bolt
        /// entity; entries are checked against the unit on read and pruned by CleanupCaches.
        /// </summary>
        private static readonly Dictionary<int, TFBGames.NetworkUnit> NetworkUnitCache = new Dictionary<int, TFBGames.NetworkUnit>();
        /// <summary>
        /// These four dictionaries hold the last target id, target position, throttle deadline and
        /// packed ammo sent for each unit, keyed by Unit.InstanceId; TrySendTargetLock and
        /// TrySendTargetLockToHost share the first three.
        /// </summary>
        private static readonly Dictionary<int, int> LastSentTargetId = new Dictionary<int, int>();
        private static readonly Dictionary<int, Vector3> LastSentTargetPos = new Dictionary<int, Vector3>();
        private static readonly Dictionary<int, float> NextTargetSendTime = new Dictionary<int, float>();
        private static readonly Dictionary<int, int> LastSentAmmoKey = new Dictionary<int, int>();
        /// <summary>
        /// Compared against unscaled time, so the five-second cleanup still runs while the game's
        /// time scale is zero.
        /// </summary>
        private static float _nextCacheCleanupTime;

        /// <summary>
        /// Target lock received or remembered for each unit, keyed by Unit.InstanceId;
        /// TryGetLockedTargetRig reads it and the server's refresh pass reapplies it every frame.
        /// </summary>
        private static readonly Dictionary<int, int> HostLockedTargetId = new Dictionary<int, int>();
        /// <summary>
        /// Reused list of keys, so entries can be removed from HostLockedTargetId while its keys
        /// are walked.
        /// </summary>
        private static readonly List<int> HostLockRefreshBuffer = new List<int>(16);
        /// <summary>
        /// A set, so a weapon that fires several times in one frame is queued for a single ammo
        /// send.
        /// </summary>
        private static readonly HashSet<RangeWeapon> DirtyAmmoWeapons = new HashSet<RangeWeapon>();
        private static readonly List<RangeWeapon> DirtyAmmoBuffer = new List<RangeWeapon>(16);

        /// <summary>
        /// Minimum seconds between sends for a unit whose target id is unchanged but whose target
        /// has moved; a new target id is sent at once.
        /// </summary>
        private const float TargetSendInterval = 0.15f;
        /// <summary>
        /// Squared distance, so a move must cover at least 1 world unit to count as a position
        /// change.
        /// </summary>
        private const float TargetMoveSqr = 1f;

        /// <summary>
        /// Installs the three patches and starts the runner; a method that AccessTools cannot find
        /// is skipped, so the remaining patches still install.
        /// </summary>
        public static void ApplyPatches()
        {
            _harmony = new Harmony("Caldalin.WeaponCombatSync");

            MethodInfo postfix = AccessTools.Method(
                typeof(WeaponCombatSyncPatches),
                nameof(OnAttackTargetSetPostfix));

            MethodInfo setAttackTarget = AccessTools.Method(
                typeof(NetworkUnit),
                "OnAttackTargetSet");
            if (setAttackTarget != null)
            {
                _harmony.Patch(setAttackTarget, postfix: new HarmonyMethod(postfix));
            }

            // The overload taking a UnitAttackEvent is picked by its parameter list, because
            // OnEvent may have other overloads.
            MethodInfo onUnitAttackEvent = AccessTools.Method(
                typeof(NetworkUnit),
                "OnEvent",
                new Type[] { typeof(UnitAttackEvent) });
            if (onUnitAttackEvent != null)
            {
                _harmony.Patch(
                    onUnitAttackEvent,
                    prefix: new HarmonyMethod(typeof(WeaponCombatSyncPatches), nameof(OnUnitAttackEventPrefix)));
            }

            // Only this four-parameter Attack overload is patched, so shots through other
            // overloads do not mark ammo dirty.
            MethodInfo rangeWeaponAttack = AccessTools.Method(
                typeof(RangeWeapon),
                nameof(RangeWeapon.Attack),
                new Type[] { typeof(Vector3), typeof(Rigidbody), typeof(Vector3), typeof(bool) });
            if (rangeWeaponAttack != null)
            {
                _harmony.Patch(
                    rangeWeaponAttack,
                    postfix: new HarmonyMethod(typeof(WeaponCombatSyncPatches), nameof(RangeWeaponAttackPostfix)));
            }

            // Without the runner nothing calls LateUpdate, so queued ammo would never be sent and
            // host locks would never be refreshed.
            WeaponCombatSyncRunner.Ensure();
            UnityEngine.Debug.Log("[Caldalin] WeaponCombatSyncPatches 补丁应用完成");
        }

        /// <summary>
        /// Per-frame driver called by WeaponCombatSyncRunner; does nothing unless a Bolt session is
        /// running.
        /// </summary>
        internal static void LateUpdate()
        {
            if (!BoltNetwork.IsRunning)
            {
                return;
            }

            float now = Time.unscaledTime;
            if (now >= _nextCacheCleanupTime)
            {
                _nextCacheCleanupTime = now + 5f;
                CleanupCaches();
            }

            // 网络层只在 LateUpdate 合并弹药同步，避免每颗子弹发一次重复事件。
            if (DirtyAmmoWeapons.Count > 0)
            {
                // Copies the set into a buffer and clears it before sending, so weapons queued
                // during the sends go into the set for the next frame instead of changing the
                // collection being walked.
                DirtyAmmoBuffer.Clear();
                DirtyAmmoBuffer.AddRange(DirtyAmmoWeapons);
                DirtyAmmoWeapons.Clear();

                for (int i = 0; i < DirtyAmmoBuffer.Count; i++)
                {
                    RangeWeapon weapon = DirtyAmmoBuffer[i];
                    if (weapon != null)
                    {
                        SendAmmoIfChanged(weapon);
                    }
                }
            }

            // 非主机玩家附身的单位需要把锁定目标发给主机。
            if (BoltNetwork.IsClient && !BoltNetwork.IsServer)
            {
                // Only a pure client does this; a client that is also the server skips it and
                // instead runs the refresh below.
                SendLocalPossessedTargetLocks();
            }

            if (BoltNetwork.IsServer)
            {
                RefreshHostPossessedTargetLocks();
            }
        }

        /// <summary>
        /// Runs after the game picks a target for a unit. A client's own possessed unit sends its
        /// lock to the host only; a unit this peer owns or controls writes the Bolt state and
        /// caches its NetworkUnit; losing the target is broadcast with id 0.
        /// </summary>
        private static void OnAttackTargetSetPostfix(
            NetworkUnit __instance,
            Unit unit,
            Vector3 targetPosition,
            DataHandler targetDataHandler)
        {
            if (!BoltNetwork.IsRunning || __instance == null || unit == null)
            {
                return;
            }

            bool isLocallyPossessed = PossessionSync.IsUnitPossessedByLocalPlayer(unit);
            // A unit driven from another machine is skipped unless the local player possesses it,
            // so each target choice is reported only by the peer that made it.
            if (unit.IsRemotelyControlled && !isLocallyPossessed)
            {
                return;
            }

            BoltEntity entity = __instance.entity;
            if (entity == null || !entity.IsAttached || entity.IsFrozen)
            {
                return;
            }

            int targetId = 0;
            // An id of 0 means no target and later travels as the clear-lock signal.
            if (targetDataHandler != null && targetDataHandler.unit != null)
            {
                targetId = targetDataHandler.unit.SmallNetworkId;
            }

            // A possessed unit on a client reports only real targets here; clearing its lock comes
            // from SendLocalPossessedTargetLocks when the camera has no target.
            if (isLocallyPossessed && BoltNetwork.IsClient)
            {
                if (targetId > 0)
                {
                    TrySendTargetLockToHost(__instance, unit, targetId, targetPosition);
                }
                return;
            }

            if (entity.IsOwner && targetId > 0)
            {
                TryWriteTargetState(entity, targetId);
            }

            // No event goes out here when the target is valid; the Bolt state written above
            // carries it, and the ammo events from SendAmmoIfChanged also carry the current
            // target.
            if (targetId <= 0)
            {
                TrySendTargetLock(__instance, unit, 0, targetPosition);
                return;
            }

            CacheNetworkUnit(unit, __instance);
        }

        /// <summary>
        /// Harmony prefix: returning true lets the game's OnEvent run, false skips it. Untagged
        /// events always pass through; tagged events never reach the game's handler.
        /// </summary>
        private static bool OnUnitAttackEventPrefix(NetworkUnit __instance, UnitAttackEvent attackEvent)
        {
            if (attackEvent == null || attackEvent.ForceWeapon != TargetLockForceWeapon)
            {
                return true;
            }

            // Events echoed back to their sender are swallowed without being applied, because the
            // sending peer already holds the target it chose.
            if (__instance == null || __instance.Unit == null || attackEvent.FromSelf)
            {
                return false;
            }

            ApplyTargetLock(__instance, attackEvent);
            return false;
        }

        /// <summary>
        /// Only records that the weapon fired; the ammo send happens in LateUpdate, so one send
        /// covers all shots of a frame.
        /// </summary>
        private static void RangeWeaponAttackPostfix(RangeWeapon __instance)
        {
            if (!BoltNetwork.IsRunning || __instance == null)
            {
                return;
            }
            DirtyAmmoWeapons.Add(__instance);
        }

        /// <summary>
        /// Writes the target into the replicated unit state only when it differs, which avoids
        /// marking the property dirty on every call.
        /// </summary>
        private static void TryWriteTargetState(BoltEntity entity, int targetId)
        {
            try
            {
                if (entity.StateIs<IUnitState>())
                {
                    IUnitState state = entity.GetState<IUnitState>();
                    if (state != null && state.TargetShortNetworkId != targetId)
                    {
                        state.TargetShortNetworkId = targetId;
                    }
                }
            }
            catch
            {
                // The transient event still covers networking paths where the state
                // binding is not available yet.
            }
        }

        /// <summary>
        /// Same throttle as TrySendTargetLock, but the event is created without an explicit target
        /// list and no ammo is packed into ForceDirection. The last-sent values are stored before
        /// the entity is checked.
        /// </summary>
        private static void TrySendTargetLockToHost(
            NetworkUnit networkUnit,
            Unit unit,
            int targetId,
            Vector3 targetPosition)
        {
            int instanceId = unit.InstanceId;
            float now = Time.time;
            bool targetChanged = !LastSentTargetId.TryGetValue(instanceId, out int last) || last != targetId;
            bool posChanged = !LastSentTargetPos.TryGetValue(instanceId, out Vector3 lastPos)
                || (lastPos - targetPosition).sqrMagnitude >= TargetMoveSqr;

            // Example: target 5 sent at (0,0,0) at t=10 sets a deadline of 10.15. A call with
            // target 5 at (0.5,0,0) is dropped because the move is under 1 unit.
            if (!targetChanged && !posChanged)
            {
                return;
            }
            // Continuing the example: target 5 at (2,0,0) at t=10.05 is held back until t=10.15,
            // while a switch to target 7 at t=10.05 is sent at once.
            if (!targetChanged && NextTargetSendTime.TryGetValue(instanceId, out float blockedUntil) && now < blockedUntil)
            {
                return;
            }

            LastSentTargetId[instanceId] = targetId;
            LastSentTargetPos[instanceId] = targetPosition;
            NextTargetSendTime[instanceId] = now + TargetSendInterval;

            BoltEntity entity = networkUnit != null ? networkUnit.entity : null;
            if (entity == null || !entity.IsAttached || entity.IsFrozen)
            {
                return;
            }

            try
            {
                UnitAttackEvent evnt = UnitAttackEvent.Create(entity);
                if (evnt != null)
                {
                    evnt.TargetUnitSmallNetworkId = targetId;
                    evnt.Position = targetPosition;
                    // The marker routes the event through OnUnitAttackEventPrefix on the host.
                    evnt.ForceWeapon = TargetLockForceWeapon;
                    evnt.Send();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Throttles and then broadcasts a target lock; in this file it is only used for clearing
        /// (id 0), which sends once and then stays quiet until the target or position changes.
        /// </summary>
        private static void TrySendTargetLock(
            NetworkUnit networkUnit,
            Unit unit,
            int targetId,
            Vector3 targetPosition)
        {
            int instanceId = unit.InstanceId;
            float now = Time.time;
            bool targetChanged = !LastSentTargetId.TryGetValue(instanceId, out int last)
                || last != targetId;
            bool posChanged = !LastSentTargetPos.TryGetValue(instanceId, out Vector3 lastPos)
                || (lastPos - targetPosition).sqrMagnitude >= TargetMoveSqr;

            if (!targetChanged && !posChanged)
            {
                return;
            }

            if (!targetChanged && NextTargetSendTime.TryGetValue(instanceId, out float blockedUntil) && now < blockedUntil)
            {
                return;
            }

            LastSentTargetId[instanceId] = targetId;
            LastSentTargetPos[instanceId] = targetPosition;
            NextTargetSendTime[instanceId] = now + TargetSendInterval;

            SendCombatEvent(networkUnit, unit, targetId, targetPosition);
        }

        /// <summary>
        /// Sends a unit's packed ammo plus its current target, but only for locally controlled
        /// units with a network id, and only when the ammo pair differs from the last one sent.
        /// </summary>
        private static void SendAmmoIfChanged(RangeWeapon weapon)
        {
            Unit unit = weapon.connectedData != null ? weapon.connectedData.unit : null;
            if (unit == null || unit.IsRemotelyControlled || unit.SmallNetworkId <= 0)
            {
                return;
            }

            NetworkUnit networkUnit = GetNetworkUnit(unit);
            if (networkUnit == null)
            {
                return;
            }

            GetWeaponAmmo(unit, out int left, out int right);
            // Packs both counts into one int for comparison: left 3, right 10 gives 3<<8 | 10 =
            // 778; a missing left weapon (-1) with right 10 gives -256 | 10 = -246.
            int ammoKey = (left << 8) | (right & 0xFF);
            if (LastSentAmmoKey.TryGetValue(unit.InstanceId, out int lastAmmoKey) && lastAmmoKey == ammoKey)
            {
                return;
            }

            LastSentAmmoKey[unit.InstanceId] = ammoKey;

            // With no current target the event carries id 0 and a zero position, which makes the
            // receivers' ApplyTargetLock clear their lock for this unit.
            int targetId = 0;
            Vector3 targetPosition = Vector3.zero;
            if (unit.data != null && unit.data.targetData != null && unit.data.targetData.unit != null)
            {
                targetId = unit.data.targetData.unit.SmallNetworkId;
                if (unit.data.targetMainRig != null)
                {
                    targetPosition = unit.data.targetMainRig.position;
                }
            }

            // Ammo is passed explicitly so SendCombatEvent does not read the weapons a second
            // time.
            SendCombatEvent(networkUnit, unit, targetId, targetPosition, left, right);
        }

        /// <summary>
        /// Broadcasts a tagged event to every peer. When either ammo value is negative, both are
        /// read again from the weapons, and a hand without a range weapon stays at -1.
        /// </summary>
        private static void SendCombatEvent(
            NetworkUnit networkUnit,
            Unit unit,
            int targetId,
            Vector3 targetPosition,
            int leftAmmo = -1,
            int rightAmmo = -1)
        {
            BoltEntity entity = networkUnit.entity;
            if (entity == null || !entity.IsAttached || entity.IsFrozen)
            {
                return;
            }

            if (leftAmmo < 0 || rightAmmo < 0)
            {
                GetWeaponAmmo(unit, out leftAmmo, out rightAmmo);
            }

            try
            {
                // EntityTargets.Everyone means the sender also receives it, and that copy is
                // dropped by the FromSelf check in the prefix.
                UnitAttackEvent evnt = UnitAttackEvent.Create(entity, EntityTargets.Everyone);
                if (evnt != null)
                {
                    evnt.TargetUnitSmallNetworkId = targetId;
                    evnt.Position = targetPosition;
                    // Ammo is shifted by +1 so that -1 (no range weapon) becomes 0, and z=1 flags
                    // that ammo is present. Example: left 3, right -1 gives (4, 0, 1); the
                    // receiver sets the left weapon to 3 and leaves the right weapon untouched.
                    evnt.ForceDirection = new Vector3(leftAmmo + 1f, rightAmmo + 1f, 1f);
                    evnt.ForceWeapon = TargetLockForceWeapon;
                    evnt.Send();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Applies a received lock: id 0 or below clears the target fields, a positive id records
        /// and applies it, the entity owner also writes Bolt state, and ammo is unpacked when the
        /// event carries it.
        /// </summary>
        internal static void ApplyTargetLock(NetworkUnit networkUnit, UnitAttackEvent attackEvent)
        {
            Unit unit = networkUnit != null ? networkUnit.Unit : null;
            if (unit?.data == null)
            {
                return;
            }

            // Units the local player possesses keep their locally chosen target and ammo, and
            // incoming events for them are ignored.
            if (PossessionSync.IsUnitPossessedByLocalPlayer(unit))
            {
                return;
            }

            int targetId = attackEvent?.TargetUnitSmallNetworkId ?? 0;
            if (targetId <= 0)
            {
                HostLockedTargetId.Remove(unit.InstanceId);
                unit.data.targetMainRig = null;
                unit.data.targetData = null;
                unit.data.distanceToTarget = float.PositiveInfinity;
                unit.data.inRange = false;
            }
            else
            {
                HostLockedTargetId[unit.InstanceId] = targetId;
                ApplyTargetFields(unit, targetId);
            }

            // Writes the Bolt state only on the entity owner, so the target replicates from there
            // to the other peers.
            if (networkUnit.entity != null && networkUnit.entity.IsOwner && targetId > 0)
            {
                TryWriteTargetState(networkUnit.entity, targetId);
            }

            if (attackEvent is null)
            {
                return;
            }

            Vector3 packedAmmo = attackEvent.ForceDirection;
            // Events without the z flag, such as those from TrySendTargetLockToHost, leave ammo
            // alone.
            if (packedAmmo.z < 0.5f)
            {
                return;
            }

            // RoundToInt guards against float drift; a decoded -1 is ignored by ApplyAmmo, so a
            // hand without a range weapon is never written.
            ApplyAmmo(unit.WeaponHandler != null ? unit.WeaponHandler.leftWeapon as RangeWeapon : null, Mathf.RoundToInt(packedAmmo.x) - 1);
            ApplyAmmo(unit.WeaponHandler != null ? unit.WeaponHandler.rightWeapon as RangeWeapon : null, Mathf.RoundToInt(packedAmmo.y) - 1);
        }

        /// <summary>
        /// Returns the unit's current target rig if it has one. Otherwise it rebuilds the fields
        /// from the recorded lock and returns false when there is no lock or the target cannot be
        /// resolved.
        /// </summary>
        internal static bool TryGetLockedTargetRig(Unit unit, out Rigidbody rig)
        {
            rig = null;
            if (unit?.data == null)
            {
                return false;
            }

            if (unit.data.targetMainRig != null)
            {
                rig = unit.data.targetMainRig;
                return true;
            }

            if (!HostLockedTargetId.TryGetValue(unit.InstanceId, out int targetId) || targetId <= 0)
            {
                return false;
            }

            ApplyTargetFields(unit, targetId);
            rig = unit.data.targetMainRig;
            return rig != null;
        }

        /// <summary>
        /// Lets other code record a lock directly; ids of 0 or below are ignored and do not clear
        /// anything.
        /// </summary>
        internal static void RememberLockedTarget(Unit unit, int targetId)
        {
            if (unit?.data == null || targetId <= 0)
            {
                return;
            }

            HostLockedTargetId[unit.InstanceId] = targetId;
            ApplyTargetFields(unit, targetId);
        }

        /// <summary>
        /// Drops the recorded lock and resets the target fields to the same "no target" values that
        /// ApplyTargetLock uses for id 0.
        /// </summary>
        internal static void ClearLockedTarget(Unit unit)
        {
            if (unit?.data == null)
            {
                return;
            }

            HostLockedTargetId.Remove(unit.InstanceId);
            unit.data.targetMainRig = null;
            unit.data.targetData = null;
            unit.data.distanceToTarget = float.PositiveInfinity;
            unit.data.inRange = false;
        }

        /// <summary>
        /// Resolves the target by small network id and fills the unit's target fields with the
        /// target's rig, data and straight-line distance.
        /// </summary>
        private static void ApplyTargetFields(Unit unit, int targetId)
        {
            if (unit?.data == null || targetId <= 0)
            {
                return;
            }

            Unit target = null;
            try
            {
                var manager = ServiceLocator.GetService<INetworkUnitsManager>();
                if (manager != null)
                {
                    // The id is narrowed to ushort, because that is the lookup's key type.
                    target = manager.GetUnitBySmallNetworkId((ushort)targetId);
                }
            }
            catch
            {
                // 查不到目标时不清字段；ApplyTargetLock 收到空目标 id 才会清空。
            }

            // An unresolved target leaves the existing fields as they are.
            if (target?.data == null)
            {
                return;
            }

            Rigidbody rig = target.data.mainRig;
            // Falls back to transform positions when a main rig is missing, so the distance is
            // still defined.
            Vector3 origin = unit.data.mainRig != null ? unit.data.mainRig.position : unit.transform.position;
            float distance = ((rig != null ? rig.position : target.data.transform.position) - origin).magnitude;

            unit.data.targetMainRig = rig;
            unit.data.targetData = target.data;
            unit.data.distanceToTarget = distance;
            // A non-positive attack distance counts as always in range. Example: with an attack
            // distance of 10, a distance of 7 is in range and 12 is not.
            unit.data.inRange = unit.m_AttackDistance <= 0f || distance <= unit.m_AttackDistance;
            unit.data.angleToTarget = 0f;
        }

        /// <summary>主机：刷新仍被玩家附身的受控单位的目标字段。</summary>
        private static void RefreshHostPossessedTargetLocks()
        {
            // Snapshots the keys into HostLockRefreshBuffer, because entries are removed inside
            // the loop and a Dictionary cannot change while it is enumerated.
            if (HostLockedTargetId.Count == 0)
            {
                return;
            }

            HostLockRefreshBuffer.Clear();
            foreach (KeyValuePair<int, int> kv in HostLockedTargetId)
            {
                HostLockRefreshBuffer.Add(kv.Key);
            }

            // If the units manager cannot be obtained, every unit lookup below is null and all
            // recorded locks are dropped this frame.
            INetworkUnitsManager manager = null;
            try
            {
                manager = ServiceLocator.GetService<INetworkUnitsManager>();
            }
            catch
            {
            }

            for (int i = 0; i < HostLockRefreshBuffer.Count; i++)
            {
                int instanceId = HostLockRefreshBuffer[i];
                if (!HostLockedTargetId.TryGetValue(instanceId, out int targetId) || targetId <= 0)
                {
                    HostLockedTargetId.Remove(instanceId);
                    continue;
                }

                // Keeps a lock only for live units possessed by a remote player; dead, unpossessed
                // or host-possessed units lose their entry for good.
                Unit unit = manager?.GetUnitByInstanceId(instanceId);
                if (unit == null || unit.data == null || unit.data.Dead
                    || !PossessionSync.IsUnitPossessedByAnyone(unit)
                    || PossessionSync.IsUnitPossessedByLocalPlayer(unit))
                {
                    HostLockedTargetId.Remove(instanceId);
                    continue;
                }

                // Runs every frame, so the fields keep pointing at the client's chosen target with
                // a fresh distance and range check.
                ApplyTargetFields(unit, targetId);
            }
        }

        /// <summary>附身客户端：把自己控制的单位当前瞄准的目标发给主机，之后主机侧会持续重灌。</summary>
        private static void SendLocalPossessedTargetLocks()
        {
            // Uses the possession cache first and falls back to the camera's possess ability.
            Unit unit = PossessionSync.GetCachedLocalPossessedUnit();
            if (unit == null && !TryGetLocalPossessedUnit(out unit))
            {
                return;
            }

            if (unit?.data == null)
            {
                return;
            }

            int targetId = 0;
            Vector3 targetPos = Vector3.zero;
            // No readable camera target counts as target 0, which the host treats as a clear; the
            // throttle sends that only once until the aim changes.
            if (!TryReadPossessCameraTarget(unit, out targetId, out targetPos))
            {
                targetId = 0;
                targetPos = Vector3.zero;
            }

            NetworkUnit networkUnit = GetNetworkUnit(unit);
            if (networkUnit == null)
            {
                return;
            }

            TrySendTargetLockToHost(networkUnit, unit, targetId, targetPos);
        }

        /// <summary>
        /// Finds the unit currently possessed through the camera's CameraAbilityPossess. Any
        /// exception counts as "no unit".
        /// </summary>
        private static bool TryGetLocalPossessedUnit(out Unit unit)
        {
            unit = null;
            try
            {
                if (MainCam.instance == null)
                {
                    return false;
                }
                CameraAbilityPossess possess = MainCam.instance.GetComponentInParent<CameraAbilityPossess>();
                if (possess == null)
                {
                    return false;
                }
                unit = possess.currentUnit;
                return unit != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the unit under the possess camera's aim. It fails when there is no rig, the rig
        /// belongs to the possessed unit itself, or the target has no network id.
        /// </summary>
        private static bool TryReadPossessCameraTarget(Unit self, out int targetId, out Vector3 targetPos)
        {
            targetId = 0;
            targetPos = Vector3.zero;
            try
            {
                if (MainCam.instance == null)
                {
                    return false;
                }
                CameraAbilityPossess possess = MainCam.instance.GetComponentInParent<CameraAbilityPossess>();
                if (possess == null)
                {
                    return false;
                }
                Rigidbody rig = possess.targetRig;
                if (rig == null)
                {
                    return false;
                }
                Unit targetUnit = rig.GetComponentInParent<Unit>();
                if (targetUnit == null || targetUnit == self)
                {
                    return false;
                }
                targetId = targetUnit.SmallNetworkId;
                targetPos = rig.position;
                return targetId > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes ammo directly; a null weapon or a negative value (the "no weapon" marker) is
        /// ignored.
        /// </summary>
        private static void ApplyAmmo(RangeWeapon weapon, int ammo)
        {
            if (weapon == null || ammo < 0)
            {
                return;
            }

            weapon.ammo = ammo;
        }

        /// <summary>
        /// Reports -1 for each hand that is empty or holds something other than a RangeWeapon.
        /// </summary>
        private static void GetWeaponAmmo(Unit unit, out int left, out int right)
        {
            left = -1;
            right = -1;
            if (unit == null || unit.WeaponHandler == null)
            {
                return;
            }

            RangeWeapon lw = unit.WeaponHandler.leftWeapon as RangeWeapon;
            if (lw != null)
            {
                left = lw.GetAmmo();
            }

            RangeWeapon rw = unit.WeaponHandler.rightWeapon as RangeWeapon;
            if (rw != null)
            {
                right = rw.GetAmmo();
            }
        }

        /// <summary>
        /// Filled from OnAttackTargetSetPostfix and from the lookups in GetNetworkUnit.
        /// </summary>
        private static void CacheNetworkUnit(Unit unit, NetworkUnit networkUnit)
        {
            if (unit != null && networkUnit != null)
            {
                NetworkUnitCache[unit.InstanceId] = networkUnit;
            }
        }

        /// <summary>
        /// Looks up the cache first, then searches Bolt entities with unit state by packed network
        /// id, then by the NetworkUnit's Unit reference; any hit is cached and null means no match.
        /// </summary>
        private static NetworkUnit GetNetworkUnit(Unit unit)
        {
            if (unit == null)
            {
                return null;
            }

            // A cached entry is trusted only while it still points at this same unit.
            if (NetworkUnitCache.TryGetValue(unit.InstanceId, out NetworkUnit cached) && cached != null && cached.Unit == unit)
            {
                return cached;
            }

            ulong networkId = unit.NetworkId;
            if (networkId != 0UL)
            {
                foreach (BoltEntity entity in BoltNetwork.Entities)
                {
                    if (entity == null || !entity.StateIs<IUnitState>())
                    {
                        continue;
                    }

                    if (entity.NetworkId.PackedValue == networkId)
                    {
                        NetworkUnit nu = entity.GetComponent<NetworkUnit>();
                        if (nu != null)
                        {
                            NetworkUnitCache[unit.InstanceId] = nu;
                            return nu;
                        }
                    }
                }
            }

            // Second linear pass for units whose network id is 0 or did not match any entity.
            foreach (BoltEntity entity in BoltNetwork.Entities)
            {
                if (entity == null || !entity.StateIs<IUnitState>())
                {
                    continue;
                }

                NetworkUnit nu = entity.GetComponent<NetworkUnit>();
                if (nu != null && nu.Unit == unit)
                {
                    NetworkUnitCache[unit.InstanceId] = nu;
                    return nu;
                }
            }

            return null;
        }

        /// <summary>
        /// Drops every per-unit record whose cached NetworkUnit has been destroyed or lost its
        /// Unit. Only keys present in NetworkUnitCache are examined; the other dictionaries are
        /// pruned by the same keys.
        /// </summary>
        private static void CleanupCaches()
        {
            if (NetworkUnitCache.Count <= 0)
            {
                return;
            }

            // The key list is borrowed from ListPool and returned after use, which avoids a new
            // allocation every five seconds.
            List<int> staleKeys = ListPool.Rent();
            foreach (KeyValuePair<int, NetworkUnit> kv in NetworkUnitCache)
            {
                if (kv.Value == null || kv.Value.Unit == null)
                {
                    staleKeys.Add(kv.Key);
                }
            }

            for (int i = 0; i < staleKeys.Count; i++)
            {
                NetworkUnitCache.Remove(staleKeys[i]);
                LastSentTargetId.Remove(staleKeys[i]);
                LastSentTargetPos.Remove(staleKeys[i]);
                NextTargetSendTime.Remove(staleKeys[i]);
                LastSentAmmoKey.Remove(staleKeys[i]);
                HostLockedTargetId.Remove(staleKeys[i]);
            }
            ListPool.Return(staleKeys);
        }

        /// <summary>
        /// Stack of reusable int lists; Rent makes a new one with capacity 32 when the pool is
        /// empty, and Return clears a list before storing it.
        /// </summary>
        private static class ListPool
        {
            private static readonly Stack<List<int>> Pool = new Stack<List<int>>();
            public static List<int> Rent()
            {
                if (Pool.Count <= 0)
                {
                    return new List<int>(32);
                }

                return Pool.Pop();
            }
            public static void Return(List<int> list)
            {
                list.Clear();
                Pool.Push(list);
            }
        }
    }

    /// <summary>
    /// Hidden MonoBehaviour that exists only so the static LateUpdate gets a Unity frame callback.
    /// </summary>
    internal sealed class WeaponCombatSyncRunner : MonoBehaviour
    {
        private static WeaponCombatSyncRunner _instance;

        /// <summary>
        /// Creates the runner once; later calls return the same instance while its component is
        /// alive.
        /// </summary>
        public static WeaponCombatSyncRunner Ensure()
        {
            if (_instance != null)
            {
                return _instance;
            }

            GameObject go = new GameObject("Caldalin_WeaponCombatSyncRunner");
            // Keeps the runner alive across scene loads, so syncing continues after a map change.
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<WeaponCombatSyncRunner>();
            return _instance;
        }

        private void LateUpdate()
        {
            WeaponCombatSyncPatches.LateUpdate();
        }
    }
}
