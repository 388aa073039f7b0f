/*
 * Keeps tank turrets in step across a Bolt session by patching two game methods and doing
 * per-frame work in Tick. Harmony prefixes skip NetworkUnit.UpdateLookDirection for tank units,
 * and block DodgeMove.DoMove on turret rigs that this class drives. On each Tick, the locally
 * possessed tank turns its turret toward the flattened camera forward and sends that direction in
 * a UnitAttackEvent. A send happens at most once per SendInterval and only after a turn of at
 * least 2 degrees. Looks received from the network are stored per unit by SetObserverLook and
 * re-applied on every tick by TickObservers. Four dictionaries keyed by unit InstanceId hold the
 * cached turret rig, the last received look and the send throttle state, and Clear drops a unit
 * from all four.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Bolt;
using Photon.Bolt.Matchmaking;
using TFBGames;
using UnityEngine;
using Landfall.TABS;

namespace Caldalin
{
    /// <summary>
    /// Vehicle units can rotate the turret independently from the body.
    ///
    /// The normal network look update turns the whole unit, so it is skipped
    /// for tanks. Tanks handle turret rotation in a separate lane: the
    /// possessing client drives its turret from the camera direction and
    /// streams the look direction, while observers apply the last received
    /// look. Humanoids keep using the normal response.
    /// </summary>
    internal static class TankPossessionSync
    {
        /// <summary>
        /// Compared in TickPossessor against Time.time minus the unit's LastSend entry, so a send
        /// at 1.00 s blocks further sends until 1.05 s.
        /// </summary>
        private const float SendInterval = 0.05f;     // 20Hz turret owner updates.
        /// <summary>
        /// Time constant for the exponential smoothing in DriveTurret. With a 16 ms frame the
        /// turret covers 1 - exp(-0.016/0.08), about 18% of the remaining angle, in that frame.
        /// </summary>
        private const float LookSmoothTime = 0.08f;

        /// <summary>
        /// Set by ApplyPatches and held as the owner of the two patches.
        /// </summary>
        private static Harmony _harmony;

        /// <summary>
        /// Turret rigidbody cache filled by FindTurretRig. Destroyed rigs compare equal to null
        /// under Unity's overloaded ==, so they are found again rather than returned.
        /// </summary>
        private static readonly Dictionary<int, Rigidbody> TurretRigs =
            new Dictionary<int, Rigidbody>();
        /// <summary>
        /// Last look received for each remotely controlled tank, flattened and normalized by
        /// SetObserverLook. TickObservers re-applies each entry until the unit dies or can no
        /// longer be found.
        /// </summary>
        private static readonly Dictionary<int, Vector3> ObserverLook =
            new Dictionary<int, Vector3>();
        /// <summary>
        /// Time.time of the last look send per unit, used with SendInterval for rate limiting.
        /// </summary>
        private static readonly Dictionary<int, float> LastSend =
            new Dictionary<int, float>();
        /// <summary>
        /// Look last sent per unit; a new look within 2 degrees of it is not sent.
        /// </summary>
        private static readonly Dictionary<int, Vector3> LastSentLook =
            new Dictionary<int, Vector3>();
        /// <summary>
        /// Reused buffer of keys to remove, because ObserverLook cannot be changed while
        /// TickObservers enumerates it.
        /// </summary>
        private static readonly List<int> DeadKeys = new List<int>(8);

        public static void ApplyPatches()
        {
            // Both targets are looked up by name, and a patch whose target is not found is skipped
            // without an error.
            _harmony = new Harmony("Caldalin.TankPossession");

            MethodInfo updateLook = AccessTools.Method(
                typeof(NetworkUnit), "UpdateLookDirection");
            if (updateLook != null)
            {
                _harmony.Patch(updateLook,
                    prefix: new HarmonyMethod(typeof(TankPossessionSync),
                        nameof(UpdateLookDirectionPrefix)));
            }

            // Matched by its exact parameter list of two rigidbodies and a DataHandler.
            MethodInfo dodgeMove = AccessTools.Method(typeof(DodgeMove),
                "DoMove",
                new Type[] { typeof(Rigidbody), typeof(Rigidbody), typeof(DataHandler) });
            if (dodgeMove != null)
            {
                _harmony.Patch(dodgeMove,
                    prefix: new HarmonyMethod(typeof(TankPossessionSync),
                        nameof(PossessedTurretDodgePrefix)));
            }
        }

        /// <summary>
        /// A unit counts as a tank only if it has a main rig and a separate turret rig. After that,
        /// either a RotationHandler set to rotate towards movement or a name containing "tank" in
        /// any letter case confirms it. For example, a unit named "HeavyTank(Clone)" with a jointed
        /// turret and no RotationHandler returns true.
        /// </summary>
        internal static bool IsTankUnit(Unit unit)
        {
            if (unit?.data?.mainRig == null)
            {
                return false;
            }

            if (FindTurretRig(unit) == null)
            {
                return false;
            }

            RotationHandler rotation =
                unit.GetComponentInChildren<RotationHandler>();
            if (rotation != null && rotation.rotateTowardsMovement)
            {
                return true;
            }

            // A null name becomes empty, so IndexOf is never called on null.
            string name = unit.name ?? "";
            return name.IndexOf("tank", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal static void Tick()
        {
            // Without a running Bolt session neither lane runs, and stored observer looks are kept
            // until networking runs again.
            if (!BoltNetwork.IsRunning)
            {
                return;
            }

            // The possessor lane runs only for the cached possessed unit, and only if the local
            // player still owns it and it qualifies as a tank. Observers are ticked afterwards in
            // every case.
            Unit possessed = PossessionSync.GetCachedLocalPossessedUnit();
            if (possessed != null &&
                PossessionSync.IsUnitPossessedByLocalPlayer(possessed) &&
                IsTankUnit(possessed))
            {
                TickPossessor(possessed);
            }

            TickObservers();
        }

        /// <summary>
        /// Entry point for a received look. A horizontal vector with squared length under 0.0001,
        /// that is shorter than 0.01, is dropped. Any other look is stored normalized, applied at
        /// once, and then re-applied on each tick by TickObservers.
        /// </summary>
        internal static void SetObserverLook(Unit unit, Vector3 look)
        {
            if (unit == null)
            {
                return;
            }

            look.y = 0f;
            if (look.sqrMagnitude < 0.0001f)
            {
                return;
            }

            // The normalized copy is stored, but the raw flattened vector is passed on below;
            // DriveTurret and ApplyNormalUnitLook each normalize their own copy.
            ObserverLook[unit.InstanceId] = look.normalized;
            // Dodge coroutines on the turret are stopped first, so they do not add their own
            // rotation to the driven one.
            StopTurretDodge(unit);
            // Clients smooth toward the received look; the host applies it directly.
            DriveTurret(unit, look, !BoltNetwork.IsServer);
            ApplyNormalUnitLook(unit, look);
        }

        /// <summary>
        /// Turns a tank's turret instantly with no smoothing. Unlike SetObserverLook it stores
        /// nothing, so a stored observer look can turn the turret back on the next tick.
        /// </summary>
        internal static void SnapTurretToLook(Unit unit, Vector3 look)
        {
            if (unit == null || !IsTankUnit(unit))
            {
                return;
            }

            StopTurretDodge(unit);
            DriveTurret(unit, look, false);
        }

        /// <summary>
        /// Drops all per-unit state. TickObservers calls it for dead or missing units, and later
        /// calls to FindTurretRig or the send path rebuild the entries.
        /// </summary>
        internal static void Clear(int unitId)
        {
            TurretRigs.Remove(unitId);
            ObserverLook.Remove(unitId);
            LastSend.Remove(unitId);
            LastSentLook.Remove(unitId);
        }

        /// <summary>
        /// Returning false skips the game's look update for tanks, which would turn the whole unit.
        /// Non-tanks and a NetworkUnit with no unit run the original.
        /// </summary>
        private static bool UpdateLookDirectionPrefix(NetworkUnit __instance)
        {
            Unit unit = __instance != null ? __instance.Unit : null;
            return unit == null || !IsTankUnit(unit);
        }

        /// <summary>
        /// Decides for each rig whether the game's dodge runs: true runs it and false blocks it.
        /// </summary>
        private static bool PossessedTurretDodgePrefix(DodgeMove __instance)
        {
            if (__instance == null)
            {
                return true;
            }

            // Found by walking up from the dodge component, so this prefix covers dodges on any
            // rig inside a unit.
            Unit unit = __instance.GetComponentInParent<Unit>();
            if (unit == null || !IsTankUnit(unit))
            {
                return true;
            }

            if (PossessionSync.IsUnitPossessedByLocalPlayer(unit))
            {
                // The possessed turret rig is driven from the camera, so block
                // its dodge; other rigs of the unit keep their normal dodge.
                Rigidbody turret = FindTurretRig(unit);
                if (turret == null)
                {
                    return true;
                }

                // Only the turret's own transform is blocked. A dodge on the hull rig, for
                // example, returns true and still runs.
                return __instance.transform != turret.transform;
            }

            if (!PossessionSync.IsUnitPossessedByAnyone(unit) &&
                !PossessionSync.IsObservingOthersPossessedUnit(unit))
            {
                // Wild bots: original dodge behaviour is fine.
                return true;
            }

            // Units possessed by someone else follow the network-applied look.
            // Suppress the local dodge so it does not add its own rotation.
            return false;
        }

        /// <summary>
        /// Applies the camera look locally on every tick, but sends it only when both the time
        /// throttle and the angle filter allow it.
        /// </summary>
        private static void TickPossessor(Unit unit)
        {
            if (!TryGetCameraLook(out Vector3 look))
            {
                return;
            }

            StopTurretDodge(unit);
            DriveTurret(unit, look, true);
            ApplyNormalUnitLook(unit, look);

            // The local turret control above still applies without a session; only the send is
            // skipped.
            if (!BoltNetwork.IsRunning)
            {
                return;
            }

            float now = Time.time;
            int id = unit.InstanceId;
            // Example: the last send was at 2.00 s and now is 2.03 s; 0.03 is less than 0.05, so
            // nothing is sent on this tick.
            if (LastSend.TryGetValue(id, out float last) &&
                now - last < SendInterval)
            {
                return;
            }

            // The first send for a unit has no stored look, so it passes this check. After that, a
            // turn of 1.5 degrees is not sent, and the stamps below are not updated, so the next
            // tick tries again.
            if (LastSentLook.TryGetValue(id, out Vector3 prev) &&
                Vector3.Angle(prev, look) < 2f)
            {
                return;
            }

            // The stamps are written before sending, so a send that returns early inside SendLook
            // still counts toward the throttle.
            LastSend[id] = now;
            LastSentLook[id] = look;
            SendLook(unit, look);
        }

        private static void TickObservers()
        {
            if (ObserverLook.Count == 0)
            {
                return;
            }

            DeadKeys.Clear();
            foreach (KeyValuePair<int, Vector3> kv in ObserverLook)
            {
                // The key may be a local or a remote instance id, and FindUnit tries both.
                Unit unit = FindUnit(kv.Key);
                if (unit == null || unit.data == null || unit.data.Dead)
                {
                    DeadKeys.Add(kv.Key);
                    continue;
                }

                // TickPossessor drives the local possessor's own tank from the camera, so any
                // stored look for that tank is skipped here.
                if (PossessionSync.IsUnitPossessedByLocalPlayer(unit))
                {
                    continue;
                }

                StopTurretDodge(unit);
                // Clients smooth toward the last received look; the host
                // applies it directly.
                DriveTurret(unit, kv.Value, !BoltNetwork.IsServer);
                ApplyNormalUnitLook(unit, kv.Value);
            }

            // Clearing after the loop keeps the dictionary unchanged during enumeration. Clear
            // also drops the turret cache and send state for those ids.
            for (int i = 0; i < DeadKeys.Count; i++)
            {
                Clear(DeadKeys[i]);
            }
        }

        /// <summary>
        /// Points the unit's ordinary look systems at the flattened look: the api look direction,
        /// the look intent and the GeneralInput rotation.
        /// </summary>
        private static void ApplyNormalUnitLook(Unit unit, Vector3 look)
        {
            look.y = 0f;
            if (look.sqrMagnitude < 0.0001f)
            {
                return;
            }
            look.Normalize();

            // Exceptions from SetLookDirection are swallowed, so the intent and GeneralInput
            // updates below still happen.
            try { unit.api?.SetLookDirection(look, true); } catch { }
            if (unit.data != null)
            {
                unit.data.lookDirectionIntent = look;
            }

            GeneralInput general = unit.GetComponentInChildren<GeneralInput>();
            if (general != null)
            {
                general.SetRotation(Quaternion.LookRotation(look));
            }
        }

        /// <summary>
        /// StopAllCoroutines ends any running dodge, and also any other coroutine started by that
        /// DodgeMove component.
        /// </summary>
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
                dodge.StopAllCoroutines();
            }
        }

        /// <summary>
        /// Turns the turret only about the world vertical. Both the wanted and current forward
        /// vectors are flattened, and the rotation between them is multiplied in front of the
        /// current rotation, which keeps the turret's existing tilt.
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

            Vector3 current = turret.transform.forward;
            current.y = 0f;
            if (current.sqrMagnitude < 0.0001f)
            {
                return;
            }
            current.Normalize();

            Quaternion target = turret.rotation;
            float dot = Vector3.Dot(current, look);
            // For nearly opposite vectors (dot below -0.999, about 177 degrees apart) the
            // FromToRotation axis is not well defined, so a fixed 180 degree turn about up is used
            // instead.
            if (dot < -0.999f)
            {
                target = Quaternion.AngleAxis(180f, Vector3.up) * turret.rotation;
            }
            else if (dot < 0.9999f)
            {
                // Within about 0.8 degrees (dot 0.9999 or more) the target stays the current
                // rotation, so the turret is held where it is.
                target = Quaternion.FromToRotation(current, look) * turret.rotation;
            }

            // The turret is left non-kinematic after being driven, and nothing here restores the
            // flag.
            if (turret.isKinematic)
            {
                turret.isKinematic = false;
            }

            // Leftover spin is cleared so physics does not keep turning the turret away from the
            // target after MoveRotation.
            turret.angularVelocity = Vector3.zero;
            if (smooth)
            {
                // deltaTime is capped at 0.1 s, so even a long frame moves at most 1 - exp(-1.25),
                // about 71% of the way.
                float t = 1f - Mathf.Exp(-Mathf.Clamp(Time.deltaTime, 0f, 0.1f) / LookSmoothTime);
                turret.MoveRotation(Quaternion.Slerp(turret.rotation, target, t));
            }
            else
            {
                turret.MoveRotation(target);
            }
        }

        /// <summary>
        /// Finds the turret rig for a unit and caches it. It first tries a child named exactly
        /// "Top" that has its own rigidbody, then a body jointed to the main rig with free yaw. A
        /// failed search is not cached, so it runs again on the next call.
        /// </summary>
        private static Rigidbody FindTurretRig(Unit unit)
        {
            if (unit?.data?.mainRig == null)
            {
                return null;
            }

            int unitId = unit.InstanceId;
            if (TurretRigs.TryGetValue(unitId, out Rigidbody cached) &&
                cached != null)
            {
                return cached;
            }
            // Removes a destroyed cached rig so that a failed search below leaves no stale entry.
            TurretRigs.Remove(unitId);

            Transform top = FindNamed(unit.transform, "Top");
            Rigidbody rig = top != null ? top.GetComponent<Rigidbody>() : null;
            if (rig == null || rig == unit.data.mainRig)
            {
                // A turret always has a physically separate rigid body. Never
                // fall back to the main rig; look for a freely rotating body
                // jointed to it instead.
                rig = FindJointedTurret(unit);
            }

            if (rig != null)
            {
                TurretRigs[unitId] = rig;
            }

            return rig;
        }

        /// <summary>
        /// Returns the body of the first ConfigurableJoint, inactive ones included, that connects
        /// to the main rig with free Y rotation. The order follows GetComponentsInChildren.
        /// </summary>
        private static Rigidbody FindJointedTurret(Unit unit)
        {
            Rigidbody main = unit.data.mainRig;
            ConfigurableJoint[] joints =
                unit.GetComponentsInChildren<ConfigurableJoint>(true);
            if (joints == null)
            {
                return null;
            }

            foreach (ConfigurableJoint j in joints)
            {
                if (j == null || j.connectedBody != main ||
                    j.angularYMotion != ConfigurableJointMotion.Free)
                {
                    continue;
                }

                Rigidbody rig = j.GetComponent<Rigidbody>();
                if (rig != null && rig != main)
                {
                    return rig;
                }
            }

            return null;
        }

        /// <summary>
        /// Depth-first, pre-order search that returns the first transform whose name matches
        /// exactly, starting with the root itself.
        /// </summary>
        private static Transform FindNamed(Transform root, string name)
        {
            if (root == null)
            {
                return null;
            }
            if (root.name == name)
            {
                return root;
            }
            for (int i = 0; i < root.childCount; i++)
            {
                Transform hit = FindNamed(root.GetChild(i), name);
                if (hit != null)
                {
                    return hit;
                }
            }
            return null;
        }

        /// <summary>
        /// Prefers the game's MainCam over Camera.main, then flattens and normalizes the forward
        /// vector. It returns false when there is no camera, or when the camera looks straight down
        /// and leaves nothing after flattening.
        /// </summary>
        private static bool TryGetCameraLook(out Vector3 look)
        {
            look = Vector3.zero;
            try
            {
                if (MainCam.instance != null)
                {
                    look = MainCam.instance.transform.forward;
                }
                else if (UnityEngine.Camera.main != null)
                {
                    look = UnityEngine.Camera.main.transform.forward;
                }
            }
            catch { }

            look.y = 0f;
            if (look.sqrMagnitude < 0.0001f)
            {
                return false;
            }
            look.Normalize();
            return true;
        }

        /// <summary>
        /// Sends the look as a UnitAttackEvent: ForceWeapon is set to the value
        /// LinkedPossessionSync exposes, Position is zero, and ForceDirection holds the look.
        /// Nothing is sent for NetworkId 0, or when the entity is missing, detached or frozen.
        /// </summary>
        private static void SendLook(Unit unit, Vector3 look)
        {
            if (unit.NetworkId == 0)
            {
                return;
            }

            NetworkUnit nu = MultiplayerHelper.GetNetworkUnit(unit.NetworkId);
            if (nu?.entity == null || !nu.entity.IsAttached || nu.entity.IsFrozen)
            {
                return;
            }

            try
            {
                UnitAttackEvent e = UnitAttackEvent.Create(nu.entity);
                if (e != null)
                {
                    e.ForceWeapon = LinkedPossessionSync.LinkedTransformForceWeapon;
                    e.Position = Vector3.zero;
                    e.ForceDirection = look;
                    e.Send();
                }
            }
            catch { }
        }

        /// <summary>
        /// Looks up the id first as a local instance id and then as a remote one. A missing service
        /// or any exception yields null, which TickObservers treats as a unit that is gone.
        /// </summary>
        private static Unit FindUnit(int instanceId)
        {
            try
            {
                var svc = ServiceLocator.GetService<INetworkUnitsManager>();
                Unit unit = svc?.GetUnitByInstanceId(instanceId);
                if (unit == null)
                {
                    unit = svc?.GetUnitByRemoteInstanceId(instanceId);
                }
                return unit;
            }
            catch
            {
                return null;
            }
        }
    }
}
