/*
 * Installs Harmony patches on the game's holding and health code so that dead units stop holding
 * objects, and so that networked units whose hold pose comes from the network are not also moved
 * by the local PID step. ApplyPatches creates the shared Harmony instance and then installs each
 * patch through its helper. The Die postfix and the CheckHands prefix both lead into ForceDropAll,
 * which empties each hand through DropHand and DestroyHoldJointsOn. DoPIDPrefix asks
 * PossessionSync and WeaponHoldPositionSync whether the original DoPID should run.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using Photon.Bolt;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace Caldalin
{
    /// <summary>
    /// 修复远程同步漂移、死亡脱手异常等问题：
    /// - DoPID 跳过远程同步时由网络决定持有位置的 Holdable
    /// - CheckHands 跳过持有者已死亡的人形
    /// - Die 后强制释放手中所有 Holdable
    /// </summary>
    static class WeaponHoldFixPatches
    {
        /// <summary>
        /// Created in ApplyPatches and used by each Patch helper to install its prefix or postfix.
        /// </summary>
        private static HarmonyLib.Harmony _harmony;

        public static void ApplyPatches()
        {
            _harmony = new HarmonyLib.Harmony("Caldalin.WeaponHoldFix");

            PatchDoPID();
            PatchCheckHands();
            PatchHealthHandlerDie();

            Debug.Log("[Caldalin] WeaponHoldFixPatches 补丁应用完成");
        }

        private static void PatchDoPID()
        {
            // Tries the exact three-parameter overload first and falls back to a lookup by name
            // alone; if neither resolves, no patch is installed and nothing is logged.
            MethodInfo dpid = AccessTools.Method(typeof(HoldingHandler), "DoPID", new Type[] { typeof(PidDataInstance), typeof(HoldableDataInstance), typeof(float) });
            if (dpid == null)
                dpid = AccessTools.Method(typeof(HoldingHandler), "DoPID");
            if (dpid != null)
                _harmony.Patch(dpid, prefix: new HarmonyMethod(typeof(WeaponHoldFixPatches), nameof(DoPIDPrefix)));
        }

        private static void PatchCheckHands()
        {
            MethodInfo ch = AccessTools.Method(typeof(HoldingHandler), "CheckHands");
            if (ch != null)
                _harmony.Patch(ch, prefix: new HarmonyMethod(typeof(WeaponHoldFixPatches), nameof(CheckHandsPrefix)));
        }

        private static void PatchHealthHandlerDie()
        {
            MethodInfo dieMethod = AccessTools.Method(typeof(HealthHandler), "Die",
                new Type[] { typeof(Landfall.TABS.Unit) });
            if (dieMethod != null)
                _harmony.Patch(dieMethod, postfix: new HarmonyMethod(typeof(WeaponHoldFixPatches), nameof(DiePostfix)));
        }

        // ====================== 死亡脱手兜底 ======================
        //
        // 在 HealthHandler.Die 后强制遍历持有者所有 Holdable + HoldingHandler 关节，
        // 把两只手的 joint 摧毁、持有引用清空。

        /// <summary>释放该单位身上由已死亡（或无效）持有者持有的所有 Holdable。</summary>
        internal static void ReleaseIfHeldByDeadHolder(Unit unit)
        {
            if (unit == null) return;
            // The true argument includes holdables on inactive children.
            Holdable[] holdables = unit.GetComponentsInChildren<Holdable>(true);
            if (holdables == null || holdables.Length == 0) return;

            foreach (var holdable in holdables)
            {
                if (holdable == null) continue;

                HoldingHandler holder = holdable.holdingHandler;
                // When the holdable has no direct handler reference, the HoldingHandler is looked
                // up on the GameObject of holderData instead.
                if (holder == null && holdable.holderData != null)
                    holder = holdable.holderData.GetComponent<HoldingHandler>();

                Unit holderUnit = holder != null ? holder.GetComponentInParent<Unit>() : null;
                // Releases when the holder cannot be traced to a unit, when the holder is this
                // same unit, or when the holder's unit has no data or is dead; a holdable held by
                // a different living unit is left in place.
                if (holderUnit == null || holderUnit == unit || holderUnit.data == null || holderUnit.data.Dead)
                {
                    // Without a handler there are no hand fields to clear, so only the joints on
                    // the holdable itself are removed.
                    if (holder != null)
                        ForceDropAll(holder);
                    else
                        DestroyHoldJointsOn(holdable, null);
                }
            }
        }

        /// <summary>强制释放死亡单位手中所有 Holdable（同步销毁关节 + 清空引用）。</summary>
        internal static void ForceDropAll(HoldingHandler hh)
        {
            if (hh == null) return;
            DropHand(hh, true);
            DropHand(hh, false);
        }

        private static void DropHand(HoldingHandler hh, bool right)
        {
            Holdable holdable = right ? hh.rightObject : hh.leftObject;
            ConfigurableJoint hand = right ? hh.rightHandJoint : hh.leftHandJoint;

            if (holdable != null)
            {
                // Exceptions from WasDropped are swallowed so that the joint removal and reference
                // clearing below still run.
                try { holdable.WasDropped(); } catch { }

                // Made non-kinematic so the object falls under physics once its joints are gone.
                if (holdable.rig != null)
                    holdable.rig.isKinematic = false;

                DestroyHoldJointsOn(holdable, hh);
            }

            // 本地手关节直接销毁
            if (hand != null) UnityEngine.Object.Destroy(hand);

            // 清引用
            if (right)
            {
                // The fields are nulled here because Unity's Destroy only takes effect at the end
                // of the frame, and other code in the same frame must not keep using the joint or
                // the object.
                hh.rightHandJoint = null;
                hh.rightObject = null;
                hh.rightHandActivity = HoldingHandler.HandActivity.None;
            }
            else
            {
                hh.leftHandJoint = null;
                hh.leftObject = null;
                hh.leftHandActivity = HoldingHandler.HandActivity.None;
            }
        }

        /// <summary>销毁挂在 holdable 上的持有关节（连到其他存活角色的除外）。</summary>
        private static void DestroyHoldJointsOn(Holdable holdable, HoldingHandler hh)
        {
            if (holdable == null) return;
            // Only joints on the holdable's own GameObject are searched, not joints on its
            // children.
            ConfigurableJoint[] joints = holdable.GetComponents<ConfigurableJoint>();
            if (joints == null) return;

            // 取手部 Rigidbody
            Rigidbody rightHand = null, leftHand = null;
            // When hh is null, both hand bodies stay null, so the first test below only matches
            // joints that have no connected body.
            if (hh != null)
            {
                try
                {
                    HandRight hr = hh.GetComponentInChildren<HandRight>(true);
                    HandLeft  hl = hh.GetComponentInChildren<HandLeft>(true);
                    if (hr != null) rightHand = hr.GetComponent<Rigidbody>();
                    if (hl != null) leftHand  = hl.GetComponent<Rigidbody>();
                }
                catch { }
            }

            Unit holdableOwner = holdable.GetComponentInParent<Unit>();

            foreach (var joint in joints)
            {
                if (joint == null) continue;
                Rigidbody cb = joint.connectedBody;

                // 连到手部 Rigidbody（右手/左手）-> 剔除
                if (cb == null || cb == rightHand || cb == leftHand)
                {
                    UnityEngine.Object.Destroy(joint);
                    continue;
                }

                // 连到其他 Unit 的 Rigidbody：尝试判定目标单位
                Unit target = cb.GetComponentInParent<Unit>();
                // Joints to bodies outside any unit, or to the holdable's own unit, are kept.
                if (target == null || target == holdableOwner)
                    continue;

                // 目标单位已死（data 为 null 或 Dead）时销毁
                if (target.data == null || target.data.Dead) UnityEngine.Object.Destroy(joint);
            }

            // Repeated here so the path with no handler also leaves the object non-kinematic.
            if (holdable.rig != null) holdable.rig.isKinematic = false;
        }

        // ---------- Harmony Prefix ----------

        /// <summary>跳过持有者已死亡单位的手部持有处理，避免 Unity 报无效关节。</summary>
        private static bool CheckHandsPrefix(HoldingHandler __instance)
        {
            // Returning true runs the original CheckHands; returning false skips it.
            if (__instance == null) return true;

            DataHandler data = null;
            try { data = __instance.GetComponent<DataHandler>(); } catch { }

            if (data != null && data.Dead)
            {
                // Each later CheckHands call on a dead unit repeats the drop, which finds empty
                // hands and only resets the fields again.
                ForceDropAll(__instance);
                return false;
            }

            return true;
        }

        /// <summary>兜底：HealthHandler.Die 之后立刻释放所有持有。</summary>
        private static void DiePostfix(HealthHandler __instance)
        {
            // Runs after Die returns and acts only if the unit's data is marked Dead by then.
            if (__instance == null) return;
            try
            {
                DataHandler data = __instance.GetComponent<DataHandler>();
                if (data == null || !data.Dead) return;

                HoldingHandler hh = __instance.GetComponent<HoldingHandler>();
                // Falls back to a child handler when the HealthHandler's own GameObject has none;
                // ForceDropAll ignores a null result.
                if (hh == null) hh = __instance.GetComponentInChildren<HoldingHandler>();
                ForceDropAll(hh);
            }
            catch { /* never break Die() */ }
        }

        /// <summary>
        /// 联机时决定是否跳过 DoPID：
        /// - 手中持有物属于本地玩家附身的单位时跳过
        /// - 远程控制且未被本地附身、并且存在网络持有目标的单位跳过
        /// 其余情况照常执行。
        /// </summary>
        private static bool DoPIDPrefix(HoldingHandler __instance)
        {
            // Offline play always runs the original DoPID.
            if (__instance == null || !BoltNetwork.IsRunning)
                return true;

            Unit holderUnit = null;
            try { holderUnit = __instance.GetComponentInParent<Unit>(); } catch { }
            // Unresolved or dead holders fall through to the original method, leaving their
            // release to the CheckHands and Die patches.
            if (holderUnit == null || holderUnit.data == null || holderUnit.data.Dead)
                return true;

            // 两只手只要任意一件属于本地玩家附身的单位：跳过原方法
            if (HoldableIsLocallyPossessed(__instance))
                return false;

            // Units controlled on this machine, and remote units the local player possesses, run
            // the local PID as usual.
            if (!holderUnit.IsRemotelyControlled || PossessionSync.IsUnitPossessedByLocalPlayer(holderUnit))
                return true;

            // A remote unit that is not possessed locally skips the PID only when a network hold
            // target exists; without one, the local PID still keeps the object in hand.
            bool hasNetworkTarget = WeaponHoldPositionSync.HasNetworkHoldTarget(holderUnit);
            return !hasNetworkTarget;
        }

        /// <summary>左/右手的 Holdable 是否被本地玩家附身。</summary>
        private static bool HoldableIsLocallyPossessed(HoldingHandler hh)
        {
            // Checks the unit that owns the held object, found as a parent of the holdable, not
            // the holding unit; the right hand is tested before the left.
            if (hh.rightObject != null && PossessionSync.IsUnitPossessedByLocalPlayer(hh.rightObject.GetComponentInParent<Unit>()))
                return true;
            if (hh.leftObject != null && PossessionSync.IsUnitPossessedByLocalPlayer(hh.leftObject.GetComponentInParent<Unit>()))
                return true;
            return false;
        }
    }
}
