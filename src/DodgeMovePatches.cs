/*
 * Changes DodgeMove under Photon Bolt so that possessed, player-steered mounted and linked units
 * dodge with the host deciding and the controlling client replaying the motion locally. Two
 * postfixes only ever turn a false "allowed" or "conditions met" result into true for those units,
 * and a DoMove prefix fills in a missing target on clients and opens a dodge override window on
 * the host. For projectile dodges, the host ignores same-team projectiles, asks the skill sync to
 * start the dodge, runs it locally with the rigidbodies unfrozen, and sends a throttled
 * UnitAttackEvent marked with ProjectileDodgeForceWeapon. ApplyRemoteProjectileDodge does the
 * client side: it aims the dodge at a shared dummy transform placed at the sent position, then
 * applies the cooldown snapshot.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Landfall.TABS;
using TFBGames;
using Photon.Bolt;

namespace Caldalin
{
    /// <summary>
    /// 修复联机时闪避技能（DodgeMove / ProjectileDodgeMove）的同步问题
    /// 
    /// Patch 点：
    ///   1. DodgeMove.IsAllowedToDoMoveInMultiplayer — 主机对附体/骑乘/链路单位放行，客机对本地复现的单位放行
    ///   2. DodgeMove.DoMove — 客机复现时补全闪避目标；主机为附体/骑乘/链路单位开启闪避覆盖窗口
    ///   3. DodgeMove.CheckConditions — 复现主机技能或客机复现闪避时放行
    ///   4. ProjectileDodgeMove.DoEffect — 主机判定投射物闪避、本地执行并广播给客机
    /// </summary>
    internal static class DodgeMovePatches
    {
        // UnitAttackEvent 的 ForceWeapon 标记值，用于广播投射物命中发起的闪避。
        internal const int ProjectileDodgeForceWeapon = 129;
        /// <summary>
        /// The Harmony instance is kept in a static field so it stays reachable after ApplyPatches
        /// returns.
        /// </summary>
        private static Harmony _harmony;
        /// <summary>
        /// One lazily created transform shared by every unit stands in for the projectile when a
        /// client replays a dodge.
        /// </summary>
        private static Transform _projectileDummy;
        /// <summary>
        /// Maps Unit.InstanceId to the Time.time of that unit's last projectile-dodge broadcast,
        /// for the 0.05 s throttle.
        /// </summary>
        private static readonly Dictionary<int, float> LastProjectileDodgeSend = new Dictionary<int, float>();

        public static void ApplyPatches()
        {
            _harmony = new Harmony("Caldalin.DodgeMovePatches");

            var dodgeMover = typeof(DodgeMove);
            // The method is found by name alone, and the postfix is attached only if it was found.
            var method = AccessTools.Method(dodgeMover, "IsAllowedToDoMoveInMultiplayer");
            if (method != null)
            {
                // A postfix sees the original's verdict, and this one can only widen it: it sets
                // true and never sets false.
                _harmony.Patch(method, postfix: new HarmonyMethod(typeof(DodgeMovePatches),
                    nameof(IsAllowedToDoMoveInMultiplayerPostfix)));
            }

            // 拦截 DoMove(enemyWeapon, enemyTorso, targetContext)：
            // 客机复现闪避时补上缺失的目标；主机为附体/骑乘/链路单位开启闪避覆盖窗口。
            var domove = AccessTools.Method(dodgeMover, "DoMove",
                new Type[] { typeof(Rigidbody), typeof(Rigidbody), typeof(DataHandler) });
            if (domove != null)
            {
                _harmony.Patch(domove,
                    prefix: new HarmonyMethod(typeof(DodgeMovePatches), nameof(DoMovePrefix)));
            }

            // CheckConditions() → true 表示允许闪避执行
            var checkConditions = AccessTools.Method(dodgeMover, "CheckConditions");
            if (checkConditions != null)
            {
                _harmony.Patch(checkConditions, postfix: new HarmonyMethod(
                    typeof(DodgeMovePatches), nameof(CheckConditionsPostfix)));
            }

            // Only the (HitData, GameObject) overload of DoEffect is patched.
            var projectileDodgeDoEffect = AccessTools.Method(typeof(ProjectileDodgeMove), nameof(ProjectileDodgeMove.DoEffect),
                new Type[] { typeof(HitData), typeof(GameObject) });
            if (projectileDodgeDoEffect != null)
            {
                _harmony.Patch(projectileDodgeDoEffect,
                    prefix: new HarmonyMethod(typeof(DodgeMovePatches), nameof(ProjectileDodgeDoEffectPrefix)));
            }

            Debug.Log("[Caldalin] DodgeMovePatches: 主机本地模拟 DodgeMove，结束后位置以客机为准");
        }

        /// <summary>
        /// The ref parameters let the prefix replace the target bodies before the original DoMove
        /// runs.
        /// </summary>
        private static bool DoMovePrefix(DodgeMove __instance, ref Rigidbody enemyWeapon, ref Rigidbody enemyTorso)
        {
            // Offline play, or a dodge whose unit can't be found, leaves the original completely
            // unchanged.
            if (!BoltNetwork.IsRunning || __instance == null) return true;
            Unit unit = GetDodgeUnit(__instance);
            if (unit == null) return true;

            if (BoltNetwork.IsClient)
            {
                // On the client the targets are filled only for units this client replays, and
                // DoMove runs in every case.
                if (ShouldClientReplayDodge(unit)) EnsureDodgeTarget(__instance, ref enemyWeapon, ref enemyTorso);
                return true; // 客机自己本来就要执行 DoMove。
            }

            // A peer that is running but is neither server nor client runs the original unchanged.
            if (!BoltNetwork.IsServer) return true;

            // 被附体或远程控制的战车单位不在主机单独执行同一个 DodgeMove。
            if (TankPossessionSync.IsTankUnit(unit) &&
                (PossessionSync.IsUnitPossessedByAnyone(unit) || unit.IsRemotelyControlled))
                return false;

            // These three flags select the units the host treats as player-driven, and other units
            // just run the original.
            bool hostLinkedExtra = LinkedPossessionSync.IsHostLinkedExtra(unit);
            bool mount = CavalryPossessionPatches.IsPlayerSteeredMount(unit);
            uint possessor = PossessionSync.GetPossessorConnectionId(unit);
            // A possessor ID of uint.MaxValue or 0 is treated as no owning connection.
            bool clientPossessed = unit.IsRemotelyControlled &&
                                   possessor != uint.MaxValue && possessor != 0u;
            if (!hostLinkedExtra && !mount && !clientPossessed)
                return true;

            // The override window lasts about as long as the estimated dodge, and the original
            // DoMove still runs afterwards.
            PossessionSync.BeginHostDodgeOverride(unit, EstimateDodgeDuration(__instance));
            return true;
        }

        private static void CheckConditionsPostfix(DodgeMove __instance, ref bool __result)
        {
            // Nothing is done when the original already returned true, and the unit is looked up
            // only when a false result might be overridden.
            if (__result || !BoltNetwork.IsRunning || __instance == null) return;
            Unit unit = GetDodgeUnit(__instance);
            // On a client, both the host-skill replay and the local dodge replay count as
            // conditions met.
            if (PossessedSkillSyncPatches.IsReplayingHostSkill(unit) || ShouldClientReplayDodge(unit))
                __result = true;
        }

        /// <summary>
        /// The duration is the longest force-curve end time divided by animationSpeed, at least
        /// 0.35 s. For example, speed 2 with curves ending at 0.6 and 1.0 gives 0.5, plus 0.12
        /// gives 0.62; with no curves the result is 0.47.
        /// </summary>
        private static float EstimateDodgeDuration(DodgeMove dodge)
        {
            float duration = 0.35f;
            if (dodge?.moves == null) return duration;
            // The divisor has a floor of 0.01, so a zero or negative animationSpeed can't divide
            // by zero or flip the sign.
            float divisor = Mathf.Max(0.01f, dodge.animationSpeed);
            for (int i = 0; i < dodge.moves.Length; i++)
            {
                var move = dodge.moves[i];
                if (move?.forceCurve == null || move.forceCurve.length <= 0) continue;
                float d = move.forceCurve[move.forceCurve.length - 1].time / divisor;
                if (d > duration) duration = d;
            }
            // The 0.12 s margin is added before clamping into the range [0.25, 1.25].
            return Mathf.Clamp(duration + 0.12f, 0.25f, 1.25f);
        }

        /// <summary>DodgeMove.IsAllowedToDoMoveInMultiplayer Postfix — 决定是否允许闪避</summary>
        /// <remarks>
        /// 主机：处于闪避覆盖窗口、应由主机判定闪避、玩家操控的坐骑或链路附属段 → 放行（主机是权威）
        /// 客机：本地复现闪避的单位或正在复现主机技能 → 放行
        /// </remarks>
        private static void IsAllowedToDoMoveInMultiplayerPostfix(DodgeMove __instance, ref bool __result)
        {
            // Offline, or with no resolvable unit, the original verdict is left as it was.
            if (!BoltNetwork.IsRunning || __instance == null) return;

            Unit unit = GetDodgeUnit(__instance);
            if (unit == null) return;

            if (BoltNetwork.IsServer)
            {
                // Any one host-side reason is enough to allow the dodge, and a true from the
                // original is never changed.
                if (!__result && (PossessionSync.IsHostDodgeOverride(unit) || ShouldHostJudgeDodge(unit) ||
                                  CavalryPossessionPatches.IsPlayerSteeredMount(unit) ||
                                  LinkedPossessionSync.IsHostLinkedExtra(unit)))
                {
                    __result = true;
                }
            }
            else if (BoltNetwork.IsClient && !__result)
            {
                // 马匹 / 链路附属段 / 本地附体单位必须放行客机模拟。
                if (ShouldClientReplayDodge(unit) || PossessedSkillSyncPatches.IsReplayingHostSkill(unit))
                    __result = true;
            }
        }

        private static bool ShouldClientReplayDodge(Unit unit)
        {
            // A client replays dodges for three cases: the mount it steers, a linked extra it
            // drags, or a unit its local player possesses.
            if (unit == null || !BoltNetwork.IsClient) return false;
            return CavalryPossessionPatches.IsLocallyControlledMount(unit) ||
                   LinkedPossessionSync.IsClientDraggedExtra(unit) ||
                   PossessionSync.IsUnitPossessedByLocalPlayer(unit);
        }

        /// <summary>
        /// 给 DodgeMove.DoMove 补 target：调用方未指定 enemyWeapon/enemyTorso 时，
        /// 把 enemyTorso 设为本单位 DataHandler 的 targetMainRig（没有则用 mainRig）。
        /// </summary>
        private static void EnsureDodgeTarget(DodgeMove dodge, ref Rigidbody enemyWeapon, ref Rigidbody enemyTorso)
        {
            // A target passed in by the caller is never overwritten, and only the torso is filled,
            // never the weapon.
            if (enemyWeapon != null || enemyTorso != null) return; // 调用方已显式指定才不动
            try
            {
                // The DataHandler found here belongs to the dodging unit itself, so its
                // targetMainRig is that unit's current target.
                var dataHandler = dodge != null ? dodge.transform.root.GetComponentInChildren<DataHandler>() : null;
                if (dataHandler == null) return;
                // targetMainRig is preferred and mainRig is the fallback, and if both are null the
                // arguments stay null.
                if (dataHandler.targetMainRig != null) { enemyTorso = dataHandler.targetMainRig; return; }
                if (dataHandler.mainRig != null) { enemyTorso = dataHandler.mainRig; }
            }
            catch { }
        }

        /// <summary>从 DodgeMove 组件反查关联的 Unit。</summary>
        private static Unit GetDodgeUnit(DodgeMove dodge)
        {
            if (dodge == null) return null;
            try
            {
                // DataHandler.unit is preferred, then any Unit under the same root, and any
                // exception while searching returns null.
                var dataHandler = dodge.transform.root.GetComponentInChildren<DataHandler>();
                if (dataHandler != null && dataHandler.unit != null)
                    return dataHandler.unit;
                return dodge.transform.root.GetComponentInChildren<Unit>();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 主机是否应判定闪避
        /// 判定依据：
        ///   1. 主机侧的链路附属段
        ///   2. 玩家操控的坐骑
        ///   3. 远程控制或被某个连接附体的单位
        /// </summary>
        internal static bool ShouldHostJudgeDodge(Unit unit)
        {
            if (unit == null || !BoltNetwork.IsServer) return false;

            // A linked extra or a player-steered mount is judged by the host even when it isn't
            // remotely controlled.
            if (LinkedPossessionSync.IsHostLinkedExtra(unit)) return true;
            if (CavalryPossessionPatches.IsPlayerSteeredMount(unit)) return true;

            // Otherwise the host judges a unit only if it is remotely controlled or has a
            // possessor connection other than 0 or uint.MaxValue.
            uint possessor = PossessionSync.GetPossessorConnectionId(unit);
            return unit.IsRemotelyControlled ||
                   (possessor != uint.MaxValue && possessor != 0u);
        }

        /// <summary>
        /// 拦截 ProjectileDodgeMove.DoEffect
        /// 
        /// 客机：本地复现闪避的单位跳过原方法（闪避由主机广播触发）。
        /// 主机：应由主机判定的单位，忽略同队投射物；技能可用时本地执行闪避，
        ///       并把投射物位置广播给客机复现。
        /// </summary>
        private static bool ProjectileDodgeDoEffectPrefix(ProjectileDodgeMove __instance, GameObject projectile, ref bool __result)
        {
            // __result is the return value of DoEffect, and skipping the original with __result
            // true reports the effect as handled.
            if (!BoltNetwork.IsRunning || __instance == null) return true;

            // The unit is found through the DodgeMove that this projectile effect refers to.
            Unit unit = GetDodgeUnit(__instance.dodge);
            if (unit == null) return true;

            // A replaying client never starts projectile dodges itself, and its dodge arrives
            // through ApplyRemoteProjectileDodge instead.
            if (BoltNetwork.IsClient && ShouldClientReplayDodge(unit)) {
                __result = true; return false;
            }

            if (BoltNetwork.IsServer && ShouldHostJudgeDodge(unit))
            {
                // A same-team projectile is reported as handled without any dodge or broadcast.
                if (IsSameTeamProjectile(unit, projectile))
                {
                    __result = true;
                    return false;
                }

                // If the skill sync refuses to start the dodge, the effect still reports true, but
                // nothing is run or sent.
                if (!PossessedSkillSyncPatches.TryBeginDodgeSkill(unit, __instance.dodge))
                {
                    __result = true;
                    return false;
                }

                // The dodge runs on the host first, and clients are told only when the projectile
                // object exists to give a position.
                ExecuteHostProjectileDodge(__instance, unit, projectile);
                if (projectile != null)
                    BroadcastProjectileDodge(unit, projectile.transform.position);
                __result = true;
                return false;
            }
            // On the host, units it doesn't judge and all units of other peers run the original
            // DoEffect.
            return true;
        }

        private static bool IsSameTeamProjectile(Unit unit, GameObject projectile)
        {
            if (unit == null || projectile == null) return false;
            try
            {
                // A projectile without a TeamHolder, or any lookup exception, counts as not
                // same-team.
                var holder = projectile.GetComponent<TeamHolder>();
                return holder != null && unit.Team == holder.team;
            }
            catch { return false; }
        }

        private static void ExecuteHostProjectileDodge(ProjectileDodgeMove pdm, Unit unit, GameObject projectile)
        {
            if (pdm == null || unit == null) return;
            var dodge = pdm.dodge;
            if (dodge == null) return;
            // Setting targetObject to the projectile makes the dodge react to that projectile's
            // transform.
            if (projectile != null) dodge.targetObject = projectile.transform;
            // Unfreezing comes before DoMove so the dodge forces act on non-kinematic, awake
            // bodies.
            UnfreezeForDodge(unit);
            // The override window is opened here too, because this path calls DoMove directly.
            PossessionSync.BeginHostDodgeOverride(unit, EstimateDodgeDuration(dodge));
            Rigidbody projectileRigidbody = null;
            try { if (projectile != null) projectileRigidbody = projectile.GetComponent<Rigidbody>(); }
            catch { }
            Rigidbody enemyTorso = null;
            DataHandler contextData = null;
            try
            {
                if (unit.data != null)
                {
                    // enemyTorso is the unit's own mainRig and the context is its targetData, and
                    // both stay null if data is missing.
                    enemyTorso = unit.data.mainRig;
                    contextData = unit.data.targetData;
                }
            }
            catch { }
            ((Move)dodge).DoMove(projectileRigidbody, enemyTorso, contextData);
        }

        private static void UnfreezeForDodge(Unit unit)
        {
            if (unit?.data == null) return;
            try
            {
                // The main rig is turned non-kinematic and woken only if it was kinematic, while
                // every rig in AllRigs below is woken regardless.
                if (unit.data.mainRig != null && unit.data.mainRig.isKinematic)
                {
                    unit.data.mainRig.isKinematic = false;
                    unit.data.mainRig.WakeUp();
                }
                // Missing rig lists end the loop early, after the main rig has already been
                // handled.
                if (unit.data.allRigs == null || unit.data.allRigs.AllRigs == null) return;
                foreach (var rig in unit.data.allRigs.AllRigs)
                {
                    if (rig == null) continue;
                    if (rig.isKinematic) rig.isKinematic = false;
                    rig.WakeUp();
                }
            }
            catch { }
        }

        internal static void ApplyRemoteProjectileDodge(Unit unit, Vector3 projectilePos, byte[] cooldownData)
        {
            // The replay runs only on a client that replays this unit, so the host or other peers
            // receiving the call do nothing.
            if (unit == null || !BoltNetwork.IsClient || !ShouldClientReplayDodge(unit)) return;
            // Clients have no matching projectile object, so the shared dummy is moved to the
            // host's reported position and used as the dodge target.
            Transform dummy = GetProjectileDummy();
            if (dummy != null) dummy.position = projectilePos;
            UnfreezeForDodge(unit);
            DodgeMove dodge = null;
            ProjectileDodgeMove[] effects = null;
            try { effects = unit.GetComponentsInChildren<ProjectileDodgeMove>(); }
            catch { }
            // The DodgeMove that a ProjectileDodgeMove points to is preferred, and the first
            // DodgeMove in the children is the fallback.
            if (effects != null)
                for (int i = 0; i < effects.Length; i++)
                    if (effects[i] != null && effects[i].dodge != null) { dodge = effects[i].dodge; break; }
            if (dodge == null)
            {
                try { dodge = unit.GetComponentInChildren<DodgeMove>(); }
                catch { }
            }
            if (dodge != null)
            {
                // If the dummy couldn't be created, the dodge keeps whatever targetObject it
                // already had.
                if (dummy != null) dodge.targetObject = dummy;
                Rigidbody enemyTorso = null; DataHandler contextData = null;
                try { if (unit.data != null) { enemyTorso = unit.data.mainRig; contextData = unit.data.targetData; } }
                catch { }
                ((Move)dodge).DoMove(null, enemyTorso, contextData);
            }
            // The cooldown snapshot is applied only when at least 9 bytes arrived, and this
            // happens even when no DodgeMove was found.
            if (cooldownData != null && cooldownData.Length >= 9)
                HostCombatAuthorityPatches.ApplyPossessedCooldownSnapshot(unit, cooldownData);
        }

        /// <summary>把本地命中投射物判定的闪避发给远端客机复现。</summary>
        private static void BroadcastProjectileDodge(Unit unit, Vector3 projectilePos)
        {
            if (unit == null) return;
            // For example, hits at t = 10.00 and 10.03 send once, and a hit at 10.06 sends again.
            // The timestamp is stored before the entity checks, so a send that fails still starts
            // the throttle window.
            int unitId = unit.InstanceId;
            float now = Time.time;
            if (LastProjectileDodgeSend.TryGetValue(unitId, out float lastSent) && now - lastSent < 0.05f)
                return; // 节流合并短时间内命中多个碎片的情况
            LastProjectileDodgeSend[unitId] = now;

            NetworkUnit nu = null;
            try
            {
                // A NetworkId of 0 means there is no entity to look up, so nothing is sent.
                if (unit.NetworkId != 0UL)
                    nu = MultiplayerHelper.GetNetworkUnit(unit.NetworkId);
            }
            catch { }
            // The event can only be created on an attached, unfrozen Bolt entity.
            if (nu?.entity == null || !nu.entity.IsAttached || nu.entity.IsFrozen)
                return;

            try
            {
                var ev = UnitAttackEvent.Create(nu.entity);
                if (ev != null)
                {
                    // ProjectileDodgeForceWeapon marks this attack event as a projectile dodge
                    // rather than a weapon attack, and the receiving side must check for the same
                    // constant.
                    ev.ForceWeapon = ProjectileDodgeForceWeapon;
                    ev.Position = projectilePos;
                    // The packed cooldown snapshot travels with the event so the client can apply
                    // it in ApplyRemoteProjectileDodge.
                    ev.BinaryData = HostCombatAuthorityPatches.PackPossessedCooldownSnapshot(unit);
                    ev.Send();
                }
            }
            catch { }
        }

        private static Transform GetProjectileDummy()
        {
            // The dummy is created once and survives scene loads. If it is destroyed, Unity's null
            // check makes it get created again, and if creation fails, null is returned.
            if (_projectileDummy != null) return _projectileDummy;
            try
            {
                var go = new GameObject("MP16_ProjectileDodgeDummy");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _projectileDummy = go.transform;
            }
            catch { }
            return _projectileDummy;
        }

    }
}
