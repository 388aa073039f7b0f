/*
 * Stops client-side copies of units controlled elsewhere from being pushed upward by ground
 * movement. Every hook first asks IsClientRemoteReplica and returns early for other units. The
 * DataHandler.BatchedUpdate postfix and the MovementHandler prefix flatten the grounded movement
 * direction. For the duration of BatchedFixedUpdate, a non-empty otherHolders list is moved into
 * StashedHolders under the handler's instance ID and restored by the postfix, which then zeroes
 * upward rigidbody speed. The WheelMovementHandler.Update postfix zeroes upward speed as well.
 */
using System.Collections.Generic;
using Landfall.TABS;
using Photon.Bolt;
using HarmonyLib;
using UnityEngine;

using BoltNetwork = Photon.Bolt.BoltNetwork;

namespace Caldalin
{
    /// <summary>
    /// 客机：远程副本单位的地面移动修正
    ///
    /// DataHandler.BatchedUpdate 之后把朝上的地面移动方向压平到水平面。
    /// MovementHandler.BatchedFixedUpdate 执行期间暂存并置空 otherHolders，结束后归位，
    /// 并把刚体向上的速度分量清零。WheelMovementHandler.Update 之后同样清零向上速度。
    /// </summary>
    internal static class ClientUphillSyncPatches
    {
        private static Harmony _harmony;

        public static void ApplyPatches()
        {
            _harmony = new Harmony("Caldalin.ClientUphillSync");

            var dataHaptchUpdate = AccessTools.Method(typeof(DataHandler), nameof(DataHandler.BatchedUpdate));
            if (dataHaptchUpdate != null)
                _harmony.Patch(dataHaptchUpdate, postfix: new HarmonyMethod(typeof(ClientUphillSyncPatches), nameof(DataHandlerBatchedUpdatePostfix)));

            var movementUpdatePrefix = AccessTools.Method(typeof(MovementHandler), nameof(MovementHandler.BatchedFixedUpdate));
            if (movementUpdatePrefix != null)
                _harmony.Patch(movementUpdatePrefix,
                    prefix: new HarmonyMethod(typeof(ClientUphillSyncPatches), nameof(MovementHandlerPrefix)),
                    postfix: new HarmonyMethod(typeof(ClientUphillSyncPatches), nameof(MovementHandlerPostfix)));

            var wheelUpdate = AccessTools.Method(typeof(WheelMovementHandler), "Update");
            if (wheelUpdate != null)
                _harmony.Patch(wheelUpdate, postfix: new HarmonyMethod(typeof(ClientUphillSyncPatches), nameof(WheelMovementPostfix)));

            Debug.Log("[Caldalin] ClientUphillSyncPatches: 已 Patch 客机多体单位不再锁相对位置");
        }

        // ----- 远程副本判定 -----

        internal static bool IsClientRemoteReplica(Unit unit)
        {
            // Only a running client has replicas. Dead units are excluded.
            if (unit == null || !BoltNetwork.IsRunning || !BoltNetwork.IsClient) return false;
            if (unit.data != null && unit.data.Dead) return false;

            // 本机控制的单位或坐骑不算远程副本
            if (PossessionSync.IsUnitPossessedByLocalPlayer(unit)) return false;
            if (LinkedPossessionSync.IsClientOwnedCombatUnit(unit)) return false;
            if (CavalryPossessionPatches.IsLocallyControlledMount(unit)) return false;

            // For a rider, the mount decides: a mount controlled on this machine excludes the
            // rider, and a remotely controlled mount makes the rider a replica even when the rider
            // itself is not flagged as remote.
            Unit mount = CavalryPossessionPatches.GetMountUnitFromRider(unit);
            if (mount != null)
            {
                if (PossessionSync.IsUnitPossessedByLocalPlayer(mount)) return false;
                if (CavalryPossessionPatches.IsLocallyControlledMount(mount)) return false;
                if (mount.IsRemotelyControlled) return true;
            }

            return unit.IsRemotelyControlled;
        }

        // ----- 内部工具 -----

        internal static void FlattenGroundDir(DataHandler data)
        {
            Transform t = data?.groundedMovementDirectionObject;
            if (t == null) return;
            Vector3 f = t.forward;
            // Only forward vectors that point upward are changed. Example: (0, 0.6, 0.8) becomes
            // (0, 0, 0.8) and then looks along (0, 0, 1). A nearly vertical forward, whose
            // horizontal length is under 0.01, is left as is.
            if (f.y <= 1e-4f) return;
            f.y = 0f;
            if (f.sqrMagnitude < 1e-4f) return;
            t.rotation = Quaternion.LookRotation(f.normalized);
        }

        private static void ClampOwnUpwardVelocity(Unit unit)
        {
            if (unit?.data == null) return;
            // Vehicle cluster members other than the seed are left untouched, and the seed clamps
            // only its main rigidbody.
            if (LinkedPossessionSync.IsVehicleClusterMember(unit) && !LinkedPossessionSync.IsVehicleClusterSeed(unit))
                return;

            ClampRigUpward(unit.data.mainRig);
            // 车辆 seed 只处理主刚体
            if (LinkedPossessionSync.IsVehicleClusterSeed(unit)) return;
            if (unit.data.allRigs == null || unit.data.allRigs.AllRigs == null) return;

            foreach (var rig in unit.data.allRigs.AllRigs)
                ClampRigUpward(rig);
        }

        private static void ClampRigUpward(Rigidbody rig)
        {
            if (rig == null || rig.isKinematic) return;
            Vector3 v = rig.velocity;
            // Speeds at or below 0.05 upward, and all downward speeds, are kept. Example: (1, 2,
            // 3) becomes (1, 0, 3).
            if (v.y <= 0.05f) return;
            rig.velocity = new Vector3(v.x, 0f, v.z);
        }

        // ----- Patches -----

        private static void DataHandlerBatchedUpdatePostfix(DataHandler __instance)
        {
            if (__instance == null || __instance.Dead) return;
            if (!IsClientRemoteReplica(__instance.unit)) return;
            FlattenGroundDir(__instance);
        }

        // 暂存 otherHolders，原方法执行期间置空，postfix 里归位
        private static void MovementHandlerPrefix(MovementHandler __instance)
        {
            if (__instance?.data == null || __instance.data.Dead) return;
            if (!IsClientRemoteReplica(__instance.data.unit)) return;

            FlattenGroundDir(__instance.data);

            if (__instance.otherHolders == null || __instance.otherHolders.Count == 0) return;
            // Keyed by the handler's Unity instance ID. Only non-empty lists are stashed.
            int key = __instance.GetInstanceID();
            StashedHolders[key] = __instance.otherHolders;
            __instance.otherHolders = null;
        }

        private static void MovementHandlerPostfix(MovementHandler __instance)
        {
            if (__instance == null) return;

            // The list is restored before the dead and replica checks, so a list stashed in the
            // prefix comes back even if the unit died or stopped being a replica during the
            // original call.
            int key = __instance.GetInstanceID();
            if (StashedHolders.TryGetValue(key, out var holders))
            {
                __instance.otherHolders = holders;
                StashedHolders.Remove(key);
            }

            if (__instance.data == null || __instance.data.Dead) return;
            Unit unit = __instance.data.unit;
            if (!IsClientRemoteReplica(unit)) return;
            ClampOwnUpwardVelocity(unit);
        }

        private static void WheelMovementPostfix(WheelMovementHandler __instance)
        {
            if (__instance == null) return;
            // Reads the DataHandler on the same GameObject as the wheel handler.
            DataHandler data = __instance.GetComponent<DataHandler>();
            if (data == null || data.Dead) return;
            Unit unit = data.unit;
            if (!IsClientRemoteReplica(unit)) return;
            ClampOwnUpwardVelocity(unit);
        }

        // ----- 状态 -----

        private static readonly Dictionary<int, List<RigidbodyHolder>> StashedHolders =
            new Dictionary<int, List<RigidbodyHolder>>();
    }
}
