/*
 * Changes dodge behaviour for networked Photon Bolt matches, and every patch returns early when no
 * session is running. On the host, certain units get through the multiplayer permission check, run
 * DoMove locally and get a host dodge override sized by EstimateDodgeDuration. These are units
 * controlled or possessed from a client, player-steered mounts and host-linked extras. For those
 * units the host also performs projectile dodges itself and broadcasts them as a UnitAttackEvent
 * tagged with ProjectileDodgeForceWeapon. On a client, ApplyRemoteProjectileDodge replays such a
 * dodge for units the local player possesses, steers or drags. It aims the dodge at a shared dummy
 * transform placed at the sent position. ApplyPatches must run before any of this takes effect.
 */
using System.Collections.Generic;
using HarmonyLib;
using Landfall.TABS;
using Photon.Bolt;
using TFBGames;
using UnityEngine;

namespace Caldalin
{
    /// <summary>Harmony patches for DodgeMove in multiplayer.</summary>
    internal static class DodgeMovePatches
    {
        /// <summary>
        /// Written to UnitAttackEvent.ForceWeapon by BroadcastProjectileDodge to tag the event as a
        /// projectile dodge; internal so other code can compare against it.
        /// </summary>
        internal const int ProjectileDodgeForceWeapon = 129;
        private static Harmony _harmony;
        /// <summary>
        /// Created on first use by GetProjectileDummy and kept across scene loads.
        /// </summary>
        private static Transform _projectileDummy;
        /// <summary>
        /// Maps unit InstanceId to the Time.time of its last projectile-dodge broadcast, used to
        /// allow at most one send per 0.05 s per unit.
        /// </summary>
        private static readonly Dictionary<int, float> LastProjectileDodgeSend = new Dictionary<int, float>();

        public static void ApplyPatches()
        {
            _harmony = new Harmony("Caldalin.DodgeMovePatches");

            var dodgeType = typeof(DodgeMove);
            var allowed = AccessTools.Method(dodgeType, "IsAllowedToDoMoveInMultiplayer");
            if (allowed != null)
            {
                _harmony.Patch(allowed, postfix: new HarmonyMethod(typeof(DodgeMovePatches), nameof(IsAllowedToDoMoveInMultiplayerPostfix)));
            }

            // Matched on exact parameter types, so a different DoMove overload would leave this
            // unpatched.
            var doMove = AccessTools.Method(dodgeType, "DoMove", new[] { typeof(Rigidbody), typeof(Rigidbody), typeof(DataHandler) });
            if (doMove != null)
            {
                _harmony.Patch(doMove, prefix: new HarmonyMethod(typeof(DodgeMovePatches), nameof(DoMovePrefix)));
            }

            var checkConditions = AccessTools.Method(dodgeType, "CheckConditions");
            if (checkConditions != null)
            {
                _harmony.Patch(checkConditions, postfix: new HarmonyMethod(typeof(DodgeMovePatches), nameof(CheckConditionsPostfix)));
            }

            var projDodge = AccessTools.Method(typeof(ProjectileDodgeMove), "DoEffect", new[] { typeof(HitData), typeof(GameObject) });
            if (projDodge != null)
            {
                _harmony.Patch(projDodge,
                    prefix: new HarmonyMethod(typeof(DodgeMovePatches), nameof(ProjectileDodgeDoEffectPrefix)));
            }

            Debug.Log("[Caldalin] DodgeMovePatches: 主机本地模拟 DodgeMove，结束后位置以客机为准");
        }

        /// <summary>主机本地执行闪避；由客机控制或加挂的单位登记主机闪避覆盖时长。</summary>
        private static bool DoMovePrefix(DodgeMove __instance, ref Rigidbody enemyWeapon, ref Rigidbody enemyTorso)
        {
            // Returning true lets the original DoMove run, which every early exit here does.
            if (!BoltNetwork.IsRunning || __instance == null) return true;

            var unit = GetDodgeUnit(__instance);
            if (unit == null) return true;

            if (BoltNetwork.IsClient)
            {
                // For locally replayed units, a move with neither an enemy weapon nor a torso gets
                // a rigidbody from EnsureDodgeTarget before the original runs.
                if (ShouldClientReplayDodge(unit))
                    EnsureDodgeTarget(__instance, ref enemyWeapon, ref enemyTorso);
                return true;
            }

            if (!BoltNetwork.IsServer) return true;

            // 被凭依或远程控制的坦克：闪避不在主机本地执行。
            if (TankPossessionSync.IsTankUnit(unit))
            {
                // A tank that is possessed by anyone or remotely controlled does not dodge on the
                // host at all.
                if (PossessionSync.IsUnitPossessedByAnyone(unit) || unit.IsRemotelyControlled)
                    return false;
            }

            // 主机本地体坦克/炮塔、死条马、或客机凭依的单位执行同一 DoMove
            bool hostLinkedExtra = LinkedPossessionSync.IsHostLinkedExtra(unit);
            bool ownedMount = CavalryPossessionPatches.IsPlayerSteeredMount(unit);
            uint possessorNet = PossessionSync.GetPossessorConnectionId(unit);
            // A possessor id of uint.MaxValue or 0 is treated as no possessor, so only a real
            // connection id counts.
            bool possessedOnClient = unit.IsRemotelyControlled && possessorNet != uint.MaxValue && possessorNet != 0u;
            // Units matching none of the three cases run DoMove normally with no override
            // registered.
            if (!hostLinkedExtra && !ownedMount && !possessedOnClient) return true;

            // The override is registered before the original DoMove runs, lasting about as long as
            // EstimateDodgeDuration predicts.
            PossessionSync.BeginHostDodgeOverride(unit, EstimateDodgeDuration(__instance));
            return true;
        }

        /// <summary>重放主机技能或客机本地重放闪避时，让条件检查通过。</summary>
        private static void CheckConditionsPostfix(DodgeMove __instance, ref bool __result)
        {
            // Only widens the check: a true result is left alone, and false becomes true only for
            // host-skill or client replays.
            if (__result || !BoltNetwork.IsRunning || __instance == null) return;

            var unit = GetDodgeUnit(__instance);
            if (PossessedSkillSyncPatches.IsReplayingHostSkill(unit) || ShouldClientReplayDodge(unit))
                __result = true;
        }

        private static float EstimateDodgeDuration(DodgeMove dodge)
        {
            // Example: one move whose curve ends at 1.0 s with animationSpeed 2 gives 0.5;
            // max(0.35, 0.5) + 0.12 = 0.62, inside the 0.25–1.25 clamp. With no moves array the
            // result is 0.35, unclamped; with only empty curves it is 0.47.
            float max = 0.35f;
            if (dodge?.moves == null) return max;

            // The floor of 0.01 keeps a zero or negative speed from dividing by zero or flipping
            // the sign.
            float animSpeed = Mathf.Max(0.01f, dodge.animationSpeed);
            for (int i = 0; i < dodge.moves.Length; i++)
            {
                var move = dodge.moves[i];
                if (move?.forceCurve == null || move.forceCurve.length <= 0) continue;
                // The last keyframe's time, scaled by animation speed, is taken as how long that
                // move's force lasts.
                float t = move.forceCurve[move.forceCurve.length - 1].time / animSpeed;
                if (t > max) max = t;
            }

            return Mathf.Clamp(max + 0.12f, 0.25f, 1.25f);
        }

        /// <summary>主机/客机允许本地 DoMove 前置检查。</summary>
        private static void IsAllowedToDoMoveInMultiplayerPostfix(DodgeMove __instance, ref bool __result)
        {
            if (!BoltNetwork.IsRunning || __instance == null) return;

            var unit = GetDodgeUnit(__instance);
            if (unit == null) return;

            if (BoltNetwork.IsServer)
            {
                // The host turns false into true for units it runs dodges for; a true result from
                // the game is never reverted.
                if (!__result && (PossessionSync.IsHostDodgeOverride(unit) || ShouldHostJudgeDodge(unit) ||
                                  CavalryPossessionPatches.IsPlayerSteeredMount(unit) ||
                                  LinkedPossessionSync.IsHostLinkedExtra(unit)))
                    __result = true;
            }
            else if (BoltNetwork.IsClient && !__result)
            {
                // A client allows the move only for its own replays, so other remote units stay
                // blocked and are corrected by host sync.
                if (ShouldClientReplayDodge(unit) || PossessedSkillSyncPatches.IsReplayingHostSkill(unit))
                    __result = true;
            }
        }

        private static bool ShouldClientReplayDodge(Unit unit)
        {
            if (unit == null || !BoltNetwork.IsClient) return false;
            // 客机本地自己模拟「被凭依 / 自己拽着的加挂件」的闪避/击飞；
            // 其余远程单位闪避由主机权威 + UnitSync 矫正。
            return CavalryPossessionPatches.IsLocallyControlledMount(unit) ||
                   LinkedPossessionSync.IsClientDraggedExtra(unit) ||
                   PossessionSync.IsUnitPossessedByLocalPlayer(unit);
        }

        private static void EnsureDodgeTarget(DodgeMove dodge, ref Rigidbody enemyWeapon, ref Rigidbody enemyTorso)
        {
            // Fills in only when both references are null: the torso comes from the DataHandler's
            // targetMainRig, or its own mainRig if that is null, and the weapon stays null.
            if (enemyWeapon != null || enemyTorso != null) return;

            try
            {
                var dh = dodge != null ? dodge.transform.root.GetComponentInChildren<DataHandler>() : null;
                if (dh == null) return;

                if (dh.targetMainRig != null) enemyTorso = dh.targetMainRig;
                else if (dh.mainRig != null) enemyTorso = dh.mainRig;
            }
            catch { }
        }

        private static Unit GetDodgeUnit(DodgeMove dodge)
        {
            if (dodge == null) return null;
            try
            {
                // Prefers the unit from a DataHandler under the root, then any Unit component
                // there; an exception yields null, which makes the callers fall back to default
                // behaviour.
                var dh = dodge.transform.root.GetComponentInChildren<DataHandler>();
                if (dh != null && dh.unit != null) return dh.unit;
                return dodge.transform.root.GetComponentInChildren<Unit>();
            }
            catch { return null; }
        }

        internal static bool ShouldHostJudgeDodge(Unit unit)
        {
            // The host judges a dodge for linked extras, player-steered mounts, remotely
            // controlled units and units with a real possessor id.
            if (unit == null || !BoltNetwork.IsServer) return false;
            if (LinkedPossessionSync.IsHostLinkedExtra(unit) || CavalryPossessionPatches.IsPlayerSteeredMount(unit))
                return true;

            uint possessor = PossessionSync.GetPossessorConnectionId(unit);
            return unit.IsRemotelyControlled || (possessor != uint.MaxValue && possessor != 0u);
        }

        private static bool ProjectileDodgeDoEffectPrefix(ProjectileDodgeMove __instance, GameObject projectile, ref bool __result)
        {
            if (!BoltNetwork.IsRunning || __instance == null) return true;

            var unit = GetDodgeUnit(__instance.dodge);
            if (unit == null) return true;

            // On a client, replayed units skip the original projectile dodge but report success;
            // their dodge is left to ApplyRemoteProjectileDodge.
            if (BoltNetwork.IsClient && ShouldClientReplayDodge(unit))
            {
                __result = true;
                return false;
            }

            if (BoltNetwork.IsServer && ShouldHostJudgeDodge(unit))
            {
                // A projectile from the unit's own team is reported handled without any dodge.
                if (IsSameTeamProjectile(unit, projectile))
                {
                    __result = true;
                    return false;
                }

                // When TryBeginDodgeSkill refuses, the projectile is still reported handled, so
                // the original does not dodge either.
                if (!PossessedSkillSyncPatches.TryBeginDodgeSkill(unit, __instance.dodge))
                {
                    __result = true;
                    return false;
                }

                ExecuteHostProjectileDodge(__instance, unit, projectile);
                // The broadcast needs the projectile's position, so it is skipped without a
                // projectile, though the override and DoMove above still ran.
                if (projectile != null)
                    BroadcastProjectileDodge(unit, projectile.transform.position);
                __result = true;
                return false;
            }

            // Units the host does not judge keep the original DoEffect.
            return true;
        }

        private static bool IsSameTeamProjectile(Unit unit, GameObject projectile)
        {
            if (unit == null || projectile == null) return false;

            try
            {
                var th = projectile.GetComponent<TeamHolder>();
                return th != null && unit.Team == th.team;
            }
            catch { return false; }
        }

        private static void ExecuteHostProjectileDodge(ProjectileDodgeMove pdm, Unit unit, GameObject projectile)
        {
            if (pdm == null || unit == null) return;

            var dodge = pdm.dodge;
            if (dodge == null) return;

            // Pointing targetObject at the projectile makes the dodge react to it.
            if (projectile != null)
                dodge.targetObject = projectile.transform;

            // Kinematic rigs are released first so the forces DoMove applies can move the body;
            // the override is started before the move.
            UnfreezeForDodge(unit);
            PossessionSync.BeginHostDodgeOverride(unit, EstimateDodgeDuration(dodge));

            Rigidbody weapon = null;
            try
            {
                if (projectile != null)
                    weapon = projectile.GetComponent<Rigidbody>();
            }
            catch { }

            Rigidbody torso = null;
            DataHandler targetDh = null;
            try
            {
                if (unit.data != null)
                {
                    torso = unit.data.mainRig;
                    targetDh = unit.data.targetData;
                }
            }
            catch { }

            // Called directly, this DoMove call also passes through DoMovePrefix, which can extend
            // the override just registered.
            dodge.DoMove(weapon, torso, targetDh);
        }

        private static void UnfreezeForDodge(Unit unit)
        {
            if (unit?.data == null) return;
            try
            {
                // The main rig is released and woken, then every rig in allRigs gets the same
                // treatment.
                if (unit.data.mainRig != null && unit.data.mainRig.isKinematic)
                {
                    unit.data.mainRig.isKinematic = false;
                    unit.data.mainRig.WakeUp();
                }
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
            // Runs only on a client and only for units the local player replays; other units are
            // left to host sync.
            if (unit == null || !BoltNetwork.IsClient || !ShouldClientReplayDodge(unit)) return;

            // 用本地占位物体放在投射物位置，作为 DodgeMove.targetObject。
            var dummy = GetProjectileDummy();
            // One dummy is shared by all units, and each call moves it to the newest projectile
            // position.
            if (dummy != null) dummy.position = projectilePos;

            UnfreezeForDodge(unit);

            DodgeMove dodge = null;
            ProjectileDodgeMove[] pdms = null;
            try
            {
                pdms = unit.GetComponentsInChildren<ProjectileDodgeMove>();
            }
            catch { }
            // The first ProjectileDodgeMove that has a dodge wins; otherwise any DodgeMove under
            // the unit is used.
            if (pdms != null)
                for (int i = 0; i < pdms.Length; i++)
                    if (pdms[i] != null && pdms[i].dodge != null) { dodge = pdms[i].dodge; break; }
            if (dodge == null)
            {
                try { dodge = unit.GetComponentInChildren<DodgeMove>(); } catch { }
            }

            if (dodge != null)
            {
                if (dummy != null) dodge.targetObject = dummy;
                Rigidbody torso = null;
                DataHandler targetDh = null;
                try
                {
                    if (unit.data != null)
                    {
                        torso = unit.data.mainRig;
                        targetDh = unit.data.targetData;
                    }
                }
                catch { }
                // There is no projectile rigidbody on the client, so the weapon is null and the
                // dummy transform serves as the target.
                dodge.DoMove(null, torso, targetDh);
            }

            // A cooldown snapshot is applied only when the payload holds at least 9 bytes; null or
            // shorter data is ignored.
            if (cooldownData != null && cooldownData.Length >= 9)
                HostCombatAuthorityPatches.ApplyPossessedCooldownSnapshot(unit, cooldownData);
        }

        private static void BroadcastProjectileDodge(Unit unit, Vector3 projectilePos)
        {
            if (unit == null) return;

            int instanceId = unit.InstanceId;
            float now = Time.time;
            // Example: a send at 10.00 s blocks another at 10.03 s, while one at 10.06 s goes out.
            if (LastProjectileDodgeSend.TryGetValue(instanceId, out float last) && now - last < 0.05f)
                return;
            // The timestamp is stored before the network unit is checked, so a send that fails
            // below still starts the 0.05 s window.
            LastProjectileDodgeSend[instanceId] = now;

            NetworkUnit nu = null;
            try { if (unit.NetworkId != 0) nu = MultiplayerHelper.GetNetworkUnit(unit.NetworkId); }
            catch { }
            // Nothing is sent unless the Bolt entity exists, is attached and is not frozen.
            if (nu?.entity == null || !nu.entity.IsAttached || nu.entity.IsFrozen) return;

            try
            {
                var evt = UnitAttackEvent.Create(nu.entity);
                if (evt == null) return;
                evt.ForceWeapon = ProjectileDodgeForceWeapon;
                evt.Position = projectilePos;
                // Packs the unit's cooldown state into the event's binary payload.
                evt.BinaryData = HostCombatAuthorityPatches.PackPossessedCooldownSnapshot(unit);
                evt.Send();
            }
            catch { }
        }

        private static Transform GetProjectileDummy()
        {
            // Unity's null check also treats a destroyed object as null, so a dummy destroyed
            // elsewhere is created again.
            if (_projectileDummy != null) return _projectileDummy;
            try
            {
                var go = new GameObject("MP16_ProjectileDodgeDummy");
                // Kept across scene loads so the cached transform stays valid between matches.
                Object.DontDestroyOnLoad(go);
                _projectileDummy = go.transform;
            }
            catch { }
            return _projectileDummy;
        }
    }
}
