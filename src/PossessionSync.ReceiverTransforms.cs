/*
 * Keeps units that remote players possess moving and facing plausibly on machines that do not
 * control them. Every frame, Update copies the registered receiver units under a lock, reads each
 * target pose from the possessed-unit network state tied to that unit's connection, and pushes it
 * into the main rigidbody through ApplyTransformToUnit. ApplyPatches hooks Update onto the
 * runner's update event. The distance a target moves between calls becomes a smoothed velocity,
 * which drives walk input, movement speed and facing. On the host, units in HostPossessedUnits
 * have their unit API deactivated and their gait inferred from their own motion. All per-unit
 * dictionaries share the ReceiverUnits lock, and RemoveReceiver clears them and restores the saved
 * rigidbody settings.
 */
using System;
using System.Collections.Generic;
using FourTeams;
using HarmonyLib;
using Landfall.TABS;
using Photon.Bolt;
using TFBGames;
using UnityEngine;

namespace Caldalin
{
	internal static partial class PossessionSync
	{
		private static partial class PossessedUnitTransformSync
		{
			/// <summary>
			/// Maps a unit instance id to the connection whose possessed network unit supplies its
			/// pose. This dictionary is also the lock object for every per-unit collection below.
			/// </summary>
			private static readonly Dictionary<int, BoltConnection> ReceiverUnits = new Dictionary<int, BoltConnection>();

			/// <summary>
			/// Host-side ids whose gait is inferred from their own movement. If this set is not
			/// empty, Update keeps running even when there are no receivers.
			/// </summary>
			private static readonly HashSet<int> HostPossessedUnits = new HashSet<int>();

			/// <summary>
			/// Last sampled position per unit, paired with LastUpdateTimes to turn consecutive
			/// samples into a velocity. A missing entry marks the unit's first observation.
			/// </summary>
			private static readonly Dictionary<int, Vector3> LastPositions = new Dictionary<int, Vector3>();

			private static readonly Dictionary<int, float> LastUpdateTimes = new Dictionary<int, float>();

			/// <summary>
			/// Velocity after blending, carried into the next sample and used by ApplyObservedLook
			/// as a fallback facing.
			/// </summary>
			private static readonly Dictionary<int, Vector3> SmoothedVelocities = new Dictionary<int, Vector3>();

			/// <summary>
			/// Each name is resolved by GetBodyPartTransform, and a name outside its switch yields
			/// null and is skipped.
			/// </summary>
			private static readonly string[] BodyPartsToSync = new string[9] { "torso", "head", "hip", "legLeft", "legRight", "footLeft", "footRight", "leftHand", "rightHand" };

			/// <summary>
			/// Saved main-rig isKinematic per unit. RemoveReceiver restores it only when an
			/// interpolation entry exists as well.
			/// </summary>
			private static readonly Dictionary<int, bool> OriginalIsKinematic = new Dictionary<int, bool>();

			private static readonly Dictionary<int, RigidbodyInterpolation> OriginalInterpolation = new Dictionary<int, RigidbodyInterpolation>();

			/// <summary>
			/// Weapon rigidbodies with their saved interpolation, restored one by one in
			/// RemoveReceiver.
			/// </summary>
			private static readonly Dictionary<int, List<(Rigidbody rb, RigidbodyInterpolation interp)>> OriginalWeaponInterpolation = new Dictionary<int, List<(Rigidbody, RigidbodyInterpolation)>>();

			/// <summary>
			/// Time.time at which a host dodge ends. Once that time passes, Update removes the
			/// entry together with its HostDodgeLastSend entry and restores kinematic state.
			/// </summary>
			private static readonly Dictionary<int, float> HostDodgeUntil = new Dictionary<int, float>();

			private static readonly Dictionary<int, float> HostDodgeLastSend = new Dictionary<int, float>();

			/// <summary>客户端本地翻滚保护：覆盖 AI/网络调度对双足的 isKinematic</summary>
			private static readonly Dictionary<int, float> ClientDodgeUntil = new Dictionary<int, float>();

			private static readonly List<int> DodgeSnapWork = new List<int>(8);

			// ── Update 路径复用的快照 List，避免逐帧 GC 分配 ──
			private static readonly List<KeyValuePair<int, BoltConnection>> ReceiverSnap = new List<KeyValuePair<int, BoltConnection>>(16);

			private static readonly List<int> HostSnap = new List<int>(16);

			/// <summary>
			/// Ids collected under the lock by ExpireClientDodgeFollow, so the rigs can be changed
			/// after the lock is released.
			/// </summary>
			private static readonly List<int> ClientDodgeSnap = new List<int>(8);

			/// <summary>主机动画：缓存 GeneralInput / AnimationHandler，避免逐帧 GetComponentInChildren</summary>
			private static readonly Dictionary<int, GeneralInput> HostInputCache = new Dictionary<int, GeneralInput>();

			private static readonly Dictionary<int, AnimationHandler> HostAnimCache = new Dictionary<int, AnimationHandler>();

			/// <summary>
			/// Drops every piece of per-unit state for the id, then restores the saved main-rig and
			/// weapon rigidbody settings. An id that was never registered finds nothing to restore.
			/// </summary>
			public static void RemoveReceiver(int unitInstanceId)
			{
				bool origKinematic = false;
				RigidbodyInterpolation origInterp = RigidbodyInterpolation.None;
				bool hasMainRigOrig = false;
				List<(Rigidbody, RigidbodyInterpolation)> savedWeapons = null;
				lock (ReceiverUnits)
				{
					ReceiverUnits.Remove(unitInstanceId);
					HostPossessedUnits.Remove(unitInstanceId);
					LastPositions.Remove(unitInstanceId);
					LastUpdateTimes.Remove(unitInstanceId);
					SmoothedVelocities.Remove(unitInstanceId);
					HostInputCache.Remove(unitInstanceId);
					HostAnimCache.Remove(unitInstanceId);
					// Both originals must be present. If only one was stored, neither is removed
					// or restored.
					hasMainRigOrig = OriginalIsKinematic.TryGetValue(unitInstanceId, out origKinematic) && OriginalInterpolation.TryGetValue(unitInstanceId, out origInterp);
					if (hasMainRigOrig)
					{
						OriginalIsKinematic.Remove(unitInstanceId);
						OriginalInterpolation.Remove(unitInstanceId);
					}
					if (OriginalWeaponInterpolation.TryGetValue(unitInstanceId, out savedWeapons))
					{
						OriginalWeaponInterpolation.Remove(unitInstanceId);
					}
				}
				// Restoring runs outside the lock, so the unit lookup and Unity calls do not hold
				// it. If the unit is already gone, the main rig is left untouched.
				if (hasMainRigOrig)
				{
					try
					{
						INetworkUnitsManager service = ServiceLocator.GetService<INetworkUnitsManager>();
						Unit unit = service?.GetUnitByInstanceId(unitInstanceId);
						if (unit?.data?.mainRig != null)
						{
							unit.data.mainRig.isKinematic = origKinematic;
							unit.data.mainRig.interpolation = origInterp;
						}
					}
					catch
					{
					}
				}
				if (savedWeapons == null)
				{
					return;
				}
				foreach (var (weaponRb, weaponInterp) in savedWeapons)
				{
					try
					{
						// A destroyed weapon rigidbody compares equal to null under Unity's rules
						// and is skipped.
						if (weaponRb != null)
						{
							weaponRb.interpolation = weaponInterp;
						}
					}
					catch
					{
					}
				}
			}

			/// <summary>
			/// On a client, finds dodge windows whose end time has passed, drops them, and clears
			/// isKinematic on units the local player still possesses. Expired ids are gathered
			/// first because a Dictionary cannot be changed while it is enumerated.
			/// </summary>
			private static void ExpireClientDodgeFollow(INetworkUnitsManager um)
			{
				if (!BoltNetwork.IsClient || um == null)
				{
					return;
				}
				ClientDodgeSnap.Clear();
				lock (ReceiverUnits)
				{
					foreach (KeyValuePair<int, float> item in ClientDodgeUntil)
					{
						if (Time.time >= item.Value)
						{
							ClientDodgeSnap.Add(item.Key);
						}
					}
					for (int i = 0; i < ClientDodgeSnap.Count; i++)
					{
						ClientDodgeUntil.Remove(ClientDodgeSnap[i]);
					}
				}
				for (int j = 0; j < ClientDodgeSnap.Count; j++)
				{
					// Ids may be stored as either local or remote instance ids, so both lookups
					// are tried.
					Unit unit = um.GetUnitByInstanceId(ClientDodgeSnap[j]) ?? um.GetUnitByRemoteInstanceId(ClientDodgeSnap[j]);
					if (unit?.data?.mainRig != null && PossessionSync.IsUnitPossessedByLocalPlayer(unit))
					{
						unit.data.mainRig.isKinematic = false;
					}
				}
			}

			public static void Update()
			{
				if (!BoltNetwork.IsRunning)
				{
					return;
				}
				INetworkUnitsManager service = ServiceLocator.GetService<INetworkUnitsManager>();
				if (service == null)
				{
					return;
				}
				// Dodge expiry runs before the early return below, so expired windows are cleared
				// even when nothing else is registered.
				ExpireClientDodgeFollow(service);
				// 快照复用顶部静态 List（Clear + Add 不触发 GC）
				ReceiverSnap.Clear();
				bool hasHostPossess;
				lock (ReceiverUnits)
				{
					hasHostPossess = HostPossessedUnits.Count > 0;
					if (ReceiverUnits.Count == 0 && !hasHostPossess)
					{
						return;
					}
					// The pairs are copied under the lock because RemoveReceiver, called from the
					// loop below, locks and edits ReceiverUnits itself.
					foreach (KeyValuePair<int, BoltConnection> item in ReceiverUnits)
					{
						ReceiverSnap.Add(item);
					}
				}
				for (int i = 0; i < ReceiverSnap.Count; i++)
				{
					KeyValuePair<int, BoltConnection> pair = ReceiverSnap[i];
					Unit unit = service.GetUnitByInstanceId(pair.Key);
					if (unit == null || unit.data == null)
					{
						RemoveReceiver(pair.Key);
						continue;
					}
					if (unit.data.Dead)
					{
						// A dead unit gives up its linked-cluster membership before it is
						// unregistered.
						LinkedPossessionSync.ReleaseDeadClusterMember(unit);
						RemoveReceiver(pair.Key);
						continue;
					}
					// Only remotely controlled units are driven here. Client cavalry observers,
					// mounted override riders and player-steered mounts are skipped.
					if (!unit.IsRemotelyControlled || CavalryPossessionPatches.IsClientCavalryObserver(pair.Key) || CavalryPossessionPatches.IsMountedOverrideRider(unit) || CavalryPossessionPatches.IsPlayerSteeredMount(unit))
					{
						continue;
					}
					// While a host dodge is active, non-tank units are not pulled toward the
					// network pose.
					if (IsHostDodgeActive(pair.Key) && !TankPossessionSync.IsTankUnit(unit))
					{
						continue;
					}
					bool hostDodgeExpired = false;
					lock (ReceiverUnits)
					{
						// Expiry is checked and cleared inside the lock, and kinematic state is
						// restored after the lock is released.
						if (HostDodgeUntil.TryGetValue(pair.Key, out var dodgeUntil) && Time.time >= dodgeUntil)
						{
							HostDodgeUntil.Remove(pair.Key);
							HostDodgeLastSend.Remove(pair.Key);
							hostDodgeExpired = true;
						}
					}
					if (hostDodgeExpired)
					{
						RestoreHostKinematicIfNeeded(unit);
					}
					// Without a possessed network unit for this connection, or without an
					// IPossessedUnitState on its entity, the unit is left where it is.
					PossessedNetworkUnit possessedNetworkUnit = PossessionSync.FindPossessedNetworkUnitByConnection(pair.Value);
					if (possessedNetworkUnit == null)
					{
						continue;
					}
					BoltEntity entity = possessedNetworkUnit.GetComponent<BoltEntity>();
					if (entity == null || !entity.StateIs<IPossessedUnitState>())
					{
						continue;
					}
					IPossessedUnitState state = entity.GetState<IPossessedUnitState>();
					if (state != null && state.MainTransform != null)
					{
						Vector3 targetPos;
						Quaternion targetRot;
						// Prefers the live transform on the state and falls back to its stored
						// Position and Rotation.
						if (state.MainTransform.Transform != null)
						{
							targetPos = state.MainTransform.Transform.position;
							targetRot = state.MainTransform.Transform.rotation;
						}
						else
						{
							targetPos = state.MainTransform.Position;
							targetRot = state.MainTransform.Rotation;
						}
						// A target within 0.1 units of the origin (squared magnitude under 0.01)
						// counts as not yet synced. A unit the local player possesses is never
						// overwritten.
						if (!(targetPos.sqrMagnitude < 0.01f) && !PossessionSync.IsUnitPossessedByLocalPlayer(unit))
						{
							ApplyTransformToUnit(unit, targetPos, targetRot);
						}
					}
				}
				// hasHostPossess was read inside the same lock as the snapshot, so a set emptied
				// since then is rechecked inside the call.
				if (hasHostPossess)
				{
					UpdateHostPossessedAnimations(service);
				}
			}

			/// <summary>主机端：被联机玩家附身的双足，靠移速推断观感步伐；使用缓存组件与复用快照 List。</summary>
			private static void UpdateHostPossessedAnimations(INetworkUnitsManager um)
			{
				// 快照：复用静态 List，避免每帧分配
				HostSnap.Clear();
				lock (ReceiverUnits)
				{
					if (HostPossessedUnits.Count == 0)
					{
						return;
					}
					foreach (int id in HostPossessedUnits)
					{
						HostSnap.Add(id);
					}
				}
				for (int i = 0; i < HostSnap.Count; i++)
				{
					int obsId = HostSnap[i];
					Unit unit = um.GetUnitByInstanceId(obsId);
					if (unit == null || unit.data?.mainRig == null)
					{
						// A missing unit or main rig removes the id from host observation.
						RemoveHostPossessionObserver(obsId);
						continue;
					}
					if (unit.data.Dead)
					{
						LinkedPossessionSync.ReleaseDeadClusterMember(unit);
						RemoveHostPossessionObserver(obsId);
						continue;
					}
					if (PossessionSync.IsUnitPossessedByLocalPlayer(unit))
					{
						continue;
					}
					try
					{
						// These settings are reapplied on every frame for as long as the unit
						// stays observed, not just once.
						unit.api?.SetActive(false, false);
						GeneralInput input = GetCachedHostInput(unit);
						if (input != null)
						{
							input.hasControl = false;
						}
						// Gait is inferred first. That call also refreshes SmoothedVelocities,
						// which ApplyObservedLook may use as its fallback direction.
						ApplyHostPossessionIdleOrWalk(unit);
						if (!LinkedPossessionSync.ShouldPreserveVehicleLook(unit))
						{
							ApplyObservedLook(unit);
						}
					}
					catch
					{
					}
				}
			}

			/// <summary>主机动画缓存：取 GeneralInput，未命中则单次 GetComponentInChildren 后缓存。</summary>
			private static GeneralInput GetCachedHostInput(Unit unit)
			{
				int id = unit.InstanceId;
				// Only non-null components are cached, so a failed lookup is retried on the next
				// call. A cached component that has since been destroyed compares null and is
				// looked up again.
				if (HostInputCache.TryGetValue(id, out GeneralInput cached) && cached != null)
				{
					return cached;
				}
				GeneralInput fresh = unit.GetComponentInChildren<GeneralInput>();
				if (fresh != null)
				{
					HostInputCache[id] = fresh;
				}
				return fresh;
			}

			/// <summary>主机动画缓存：取 AnimationHandler，未命中则单次 GetComponentInChildren 后缓存。</summary>
			private static AnimationHandler GetCachedHostAnim(Unit unit)
			{
				int id = unit.InstanceId;
				if (HostAnimCache.TryGetValue(id, out AnimationHandler cached) && cached != null)
				{
					return cached;
				}
				AnimationHandler fresh = unit.GetComponentInChildren<AnimationHandler>();
				if (fresh != null)
				{
					HostAnimCache[id] = fresh;
				}
				return fresh;
			}

			/// <summary>
			/// Derives the unit's speed from its own rigidbody between calls and feeds it to
			/// GeneralInput so the animation walks or idles. The first call only seeds state and
			/// zeroes input. Example: moving 0.2 units in 0.05 s gives a raw 4 units/s, which
			/// blends from an old 0 to 2.8 and yields an input magnitude of 0.28.
			/// </summary>
			private static void ApplyHostPossessionIdleOrWalk(Unit unit)
			{
				Rigidbody rb = unit.data.mainRig;
				int instanceId = unit.InstanceId;
				Vector3 now = rb.position;
				float t = Time.time;
				Vector3 lastPos;
				float lastT;
				Vector3 oldVel;
				lock (ReceiverUnits)
				{
					if (!LastPositions.TryGetValue(instanceId, out lastPos))
					{
						LastPositions[instanceId] = now;
						LastUpdateTimes[instanceId] = t;
						SmoothedVelocities[instanceId] = Vector3.zero;
						GeneralInput fresh = GetCachedHostInput(unit);
						if (fresh != null)
						{
							fresh.inputDirection = Vector3.zero;
						}
						return;
					}
					if (!LastUpdateTimes.TryGetValue(instanceId, out lastT))
					{
						lastT = t;
					}
					if (!SmoothedVelocities.TryGetValue(instanceId, out oldVel))
					{
						oldVel = Vector3.zero;
					}
				}
				// A long gap of 2 s is treated as 0.1 s, so the velocity is overstated rather than
				// diluted. A zero gap cannot cause a division by zero.
				float dt = Mathf.Clamp(t - lastT, 0.0001f, 0.1f);
				Vector3 vel = (now - lastPos) / dt;
				oldVel = Vector3.Lerp(oldVel, vel, 0.7f);
				Vector3 horizonVel = new Vector3(oldVel.x, 0f, oldVel.z);
				float speed = horizonVel.magnitude;
				GeneralInput input = GetCachedHostInput(unit);
				AnimationHandler anim = GetCachedHostAnim(unit);
				// Horizontal speed under 0.05 units/s counts as stopped. The unit goes Idle, and
				// its smoothed velocity is stored as zero so it does not linger.
				bool stop = speed < 0.05f;
				if (input != null)
				{
					if (stop)
					{
						input.inputDirection = Vector3.zero;
						if (anim != null)
						{
							anim.currentState = Landfall.TABS.AnimationState.Idle;
						}
					}
					else
					{
						// The direction is expressed in the forward object's local space when one
						// exists, and stays in world space otherwise.
						Vector3 local = ((unit.data.characterForwardObject != null) ? unit.data.characterForwardObject.InverseTransformDirection(horizonVel.normalized) : horizonVel.normalized);
						// Speeds of 10 or more give full input, and a speed of 3 gives 0.3.
						float gain = Mathf.Clamp01(speed / 10f);
						input.inputDirection = new Vector3(local.x * gain, 0f, local.z * gain);
					}
				}
				lock (ReceiverUnits)
				{
					LastPositions[instanceId] = now;
					LastUpdateTimes[instanceId] = t;
					SmoothedVelocities[instanceId] = (stop ? Vector3.zero : oldVel);
				}
			}

			/// <summary>
			/// Picks a horizontal facing in order of preference. For possessed units and client
			/// cavalry observers it uses the cavalry look when one is available. For other units it
			/// aims at the current target's main rig. Failing those, it uses the smoothed velocity,
			/// and then the rig's forward.
			/// </summary>
			private static void ApplyObservedLook(Unit unit)
			{
				if (unit?.data == null || PossessionSync.IsUnitPossessedByLocalPlayer(unit) || LinkedPossessionSync.ShouldPreserveVehicleLook(unit))
				{
					return;
				}
				Vector3 dir = Vector3.zero;
				if (PossessionSync.IsUnitPossessedByAnyone(unit) || CavalryPossessionPatches.IsClientCavalryObserver(unit.InstanceId))
				{
					// Only a pure client clears these target references. A host keeps them.
					if (BoltNetwork.IsClient && !BoltNetwork.IsServer)
					{
						unit.data.targetMainRig = null;
						unit.data.targetData = null;
					}
					if (CavalryPossessionPatches.TryGetObservedCavalryLook(unit, out dir))
					{
						ApplyObservedLookDir(unit, dir);
						return;
					}
				}
				else
				{
					Vector3 unitPos = (unit.data.mainRig == null ? unit.transform.position : unit.data.mainRig.position);
					Rigidbody targetRb = unit.data.targetMainRig;
					// Falls back to targetData's main rig when targetMainRig is unset.
					if (targetRb == null && unit.data.targetData != null)
					{
						targetRb = unit.data.targetData.mainRig;
					}
					if (targetRb != null)
					{
						dir = targetRb.position - unitPos;
					}
				}
				if (dir.sqrMagnitude < 0.0001f)
				{
					int instanceId = unit.InstanceId;
					Vector3 smoothed = Vector3.zero;
					lock (ReceiverUnits)
					{
						SmoothedVelocities.TryGetValue(instanceId, out smoothed);
					}
					smoothed.y = 0f;
					// 0.0025 is 0.05 squared, so the smoothed velocity is used only above the same
					// 0.05 units/s stop threshold used for gait.
					if (smoothed.sqrMagnitude > 0.0025000002f)
					{
						dir = smoothed;
					}
				}
				// The rig's forward is the last resort. A forward that is nearly vertical is still
				// dropped by ApplyObservedLookDir after flattening.
				if (dir.sqrMagnitude < 0.0001f && unit.data.mainRig != null)
				{
					dir = unit.data.mainRig.transform.forward;
				}
				ApplyObservedLookDir(unit, dir);
			}

			/// <summary>外显 body 方向对齐；被 possessedBy 时 firearm 子弹/枪口用 targetPoint − gunBarrel.position，须同步 Direction.rotation。</summary>
			private static void ApplyObservedLookDir(Unit unit, Vector3 dir)
			{
				// The direction is flattened to horizontal first. A zero or near-vertical
				// direction returns without changing anything.
				dir.y = 0f;
				if (dir.sqrMagnitude < 0.0001f)
				{
					return;
				}
				dir.Normalize();
				// The look intent, the input Direction transform and the unit API are all given
				// the same normalized direction.
				unit.data.lookDirectionIntent = dir;
				if (unit.data.input != null && unit.data.input.Direction != null)
				{
					unit.data.input.Direction.rotation = Quaternion.LookRotation(dir);
				}
				try
				{
					unit.api?.SetLookDirection(dir, true);
				}
				catch
				{
				}
			}

			private static Unit FindPossessorUnit(BoltConnection connection, int remoteUnitId)
			{
				return null;
			}

			/// <summary>
			/// Moves a receiver unit's main rigidbody toward the networked pose. It also derives
			/// walk input, movement speed and rigidbody velocity from how far the target moved
			/// since the previous call. Tanks on the server snap to the pose; clients and tanks or
			/// preserved-vehicle units elsewhere are eased toward it; everything else snaps.
			/// Velocity comes from consecutive targets, not from the rig's actual position.
			/// </summary>
			private static void ApplyTransformToUnit(Unit unit, Vector3 targetPos, Quaternion targetRot, Unit possessorUnit = null)
			{
				if (unit?.data?.mainRig == null || unit.data.Dead)
				{
					return;
				}
				try
				{
					Rigidbody mainRig = unit.data.mainRig;
					Vector3 currentPos = mainRig.position;
					int instanceId = unit.InstanceId;
					// This is the same near-origin guard as in Update. The warning is logged only
					// before the unit's first observation.
					if (targetPos.sqrMagnitude < 0.01f)
					{
						if (!LastPositions.ContainsKey(instanceId))
						{
							UnityEngine.Debug.LogWarning(string.Format("[Caldalin] PossessedUnitTransformSync: PNU 位置无效 (0,0,0)，跳过同步 unit={0}，等待网络同步开始", instanceId));
						}
						return;
					}
					float distance = Vector3.Distance(currentPos, targetPos);
					// A jump of more than 1000 units is rejected without updating state, so the
					// next accepted sample is measured from the older last position.
					if (distance > 1000f)
					{
						UnityEngine.Debug.LogWarning(string.Format("[Caldalin] PossessedUnitTransformSync: 位置距离异常 unit={0} current={1} target={2} distance={3}", instanceId, currentPos, targetPos, distance));
						return;
					}
					float t = Time.time;
					bool firstObservation = false;
					Vector3 lastPos;
					float lastUpdateTime;
					Vector3 oldVelocity;
					lock (ReceiverUnits)
					{
						if (!LastPositions.TryGetValue(instanceId, out lastPos))
						{
							lastPos = targetPos;
							LastPositions[instanceId] = targetPos;
							firstObservation = true;
						}
						if (!LastUpdateTimes.TryGetValue(instanceId, out lastUpdateTime))
						{
							lastUpdateTime = t;
							LastUpdateTimes[instanceId] = t;
							firstObservation = true;
						}
						if (!SmoothedVelocities.TryGetValue(instanceId, out oldVelocity))
						{
							oldVelocity = Vector3.zero;
							SmoothedVelocities[instanceId] = Vector3.zero;
						}
					}
					// On the first observation lastPos equals targetPos, so the delta and the raw
					// velocity are zero whatever dt is.
					float dt = (firstObservation ? Time.deltaTime : Mathf.Max(t - lastUpdateTime, 0.0001f));
					dt = Mathf.Clamp(dt, 0.0001f, 0.1f);
					Vector3 snapshotDelta = targetPos - lastPos;
					Vector3 v = snapshotDelta / dt;
					// Example: a target moving 0.3 units in 0.1 s gives 3 units/s, and a previous
					// smoothed speed of 1 blends to 1 + 0.7 × (3 − 1) = 2.4.
					oldVelocity = Vector3.Lerp(oldVelocity, v, 0.7f);
					Vector3 horizonVel = new Vector3(oldVelocity.x, 0f, oldVelocity.z);
					float horizonSpeed = horizonVel.magnitude;
					bool preserveMountLook = CavalryPossessionPatches.ShouldPreserveMountLook(unit);
					bool isClientReceiver = BoltNetwork.IsClient && !BoltNetwork.IsServer;
					bool tank = TankPossessionSync.IsTankUnit(unit);
					bool preserveVehicleLook = LinkedPossessionSync.ShouldPreserveVehicleLook(unit);
					// Tanks and preserved-vehicle units are made kinematic and interpolated before
					// the MovePosition calls below.
					if (tank || preserveVehicleLook)
					{
						if (!mainRig.isKinematic)
						{
							mainRig.isKinematic = true;
						}
						if (mainRig.interpolation != RigidbodyInterpolation.Interpolate)
						{
							mainRig.interpolation = RigidbodyInterpolation.Interpolate;
						}
					}
					if (tank && BoltNetwork.IsServer)
					{
						mainRig.MovePosition(targetPos);
						mainRig.MoveRotation(targetRot);
					}
					else if (isClientReceiver || preserveVehicleLook || tank)
					{
						float smoothTime = ClientTransformSmoothTime;
						if (preserveVehicleLook && !tank)
						{
							smoothTime = 0.08f;
						}
						// The easing does not depend on frame rate: each frame covers 1 −
						// e^(−dt/smoothTime) of the remaining gap. With dt 0.016 and smoothTime
						// 0.08, that is about 0.18 of the gap.
						float interpolationAmount = 1f - Mathf.Exp(-Mathf.Clamp(Time.deltaTime, 0f, 0.1f) / smoothTime);
						Vector3 smoothedPos = Vector3.Lerp(currentPos, targetPos, interpolationAmount);
						Quaternion smoothedRot = Quaternion.Slerp(mainRig.rotation, targetRot, interpolationAmount);
						mainRig.MovePosition(smoothedPos);
						mainRig.MoveRotation(smoothedRot);
					}
					else
					{
						mainRig.MovePosition(targetPos);
						mainRig.MoveRotation(targetRot);
					}
					// The forward object follows the rig's rotation, or only its flattened forward
					// when vehicle look is preserved. Mount-look units and tanks are left alone.
					if (unit.data.characterForwardObject != null && !preserveMountLook && !tank)
					{
						if (preserveVehicleLook)
						{
							Vector3 vehFwd = mainRig.transform.forward;
							vehFwd.y = 0f;
							if (vehFwd.sqrMagnitude > 0.0001f)
							{
								unit.data.characterForwardObject.rotation = Quaternion.LookRotation(vehFwd.normalized);
							}
						}
						else
						{
							unit.data.characterForwardObject.rotation = mainRig.rotation;
						}
					}
					if (possessorUnit != null && possessorUnit.data != null)
					{
						SyncBodyParts(unit, possessorUnit);
					}
					GeneralInput input = unit.GetComponentInChildren<GeneralInput>();
					if (input != null && !preserveMountLook && !tank)
					{
						// The raw snapshot speed uses the full delta, including vertical movement,
						// while horizonSpeed is horizontal only.
						float snapSpeed = snapshotDelta.magnitude / dt;
						// Only when both the smoothed speed and the raw snapshot speed are tiny does
						// the unit count as stopped; leftover smoothed velocity decays on frames
						// without a new snapshot.
						if (horizonSpeed < 0.05f && snapSpeed < 0.05f)
						{
							input.inputDirection = Vector3.zero;
							// Vertical velocity is kept, so falling continues while horizontal
							// drift stops.
							mainRig.velocity = new Vector3(0f, mainRig.velocity.y, 0f);
							if (unit.api != null)
							{
								unit.api.SetMovementSpeed(0f, true);
							}
							lock (ReceiverUnits)
							{
								SmoothedVelocities[instanceId] = Vector3.zero;
							}
						}
						else
						{
							Vector3 localDir = ((unit.data.characterForwardObject != null) ? unit.data.characterForwardObject.InverseTransformDirection(horizonVel.normalized) : horizonVel.normalized);
							float inputGain = Mathf.Clamp01(horizonSpeed / 10f);
							input.inputDirection = new Vector3(localDir.x * inputGain, 0f, localDir.z * inputGain);
							if (unit.api != null)
							{
								unit.api.SetMovementSpeed(horizonSpeed, true);
							}
							Vector3 horiz = mainRig.velocity;
							// Horizontal rig velocity is set to the smoothed value, and vertical
							// velocity is kept.
							mainRig.velocity = new Vector3(horizonVel.x, horiz.y, horizonVel.z);
							lock (ReceiverUnits)
							{
								SmoothedVelocities[instanceId] = oldVelocity;
							}
						}
					}
					// Last position and time are updated even for tanks or units without input, so
					// the next delta spans exactly one call.
					lock (ReceiverUnits)
					{
						LastPositions[instanceId] = targetPos;
						LastUpdateTimes[instanceId] = t;
					}
					// ApplyObservedLook would also return for preserved vehicle look; the check
					// here just skips the call.
					if (!preserveVehicleLook)
					{
						ApplyObservedLook(unit);
					}
				}
				catch (Exception ex)
				{
					UnityEngine.Debug.LogWarning("[Caldalin] PossessedUnitTransformSync: " + ex.Message);
				}
			}

			/// <summary>同步关联身体部位（头、身体、手臂、腿）</summary>
			private static void SyncBodyParts(Unit localUnit, Unit possessorUnit)
			{
				if (localUnit?.data == null || possessorUnit?.data == null)
				{
					return;
				}
				try
				{
					// A part missing on either unit is skipped, and the remaining parts are still
					// copied.
					foreach (string partName in BodyPartsToSync)
					{
						Transform localPart = GetBodyPartTransform(localUnit.data, partName);
						Transform possessorPart = GetBodyPartTransform(possessorUnit.data, partName);
						if (localPart != null && possessorPart != null)
						{
							Rigidbody partRb = localPart.GetComponent<Rigidbody>();
							if (partRb != null)
							{
								// Parts with a rigidbody move through MovePosition and
								// MoveRotation. Parts without one have their transform set
								// directly.
								partRb.MovePosition(possessorPart.position);
								partRb.MoveRotation(possessorPart.rotation);
							}
							else
							{
								localPart.position = possessorPart.position;
								localPart.rotation = possessorPart.rotation;
							}
						}
					}
				}
				catch (Exception ex)
				{
					UnityEngine.Debug.LogWarning("[Caldalin] SyncBodyParts 异常: " + ex.Message);
				}
			}

			/// <summary>获取身体部位 Transform</summary>
			private static Transform GetBodyPartTransform(DataHandler data, string partName)
			{
				if (data == null)
				{
					return null;
				}
				// The hip is read through its transform, so a missing hip yields null.
				return partName switch
				{
					"torso" => data.torso, 
					"head" => data.head, 
					"hip" => data.hip?.transform, 
					"legLeft" => data.legLeft, 
					"legRight" => data.legRight, 
					"footLeft" => data.footLeft, 
					"footRight" => data.footRight, 
					"leftHand" => data.leftHand, 
					"rightHand" => data.rightHand, 
					_ => null, 
				};
			}
		}

		private static partial class PossessionNameOverhead
		{
			private static GUIStyle _fallbackStyle;

			private const float RefDistance = 12f;

			private const float BaseRectW = 100f;

			private const float BaseRectH = 16f;

			private const int BaseFontSize = 10;

			/// <summary>
			/// Subscribes this file's Update and LinkedPossessionSync.Update to the runner's
			/// per-frame event, and the fallback drawing to its GUI event. If no runner can be
			/// ensured, nothing is hooked. Each call adds the handlers again.
			/// </summary>
			public static void ApplyPatches(Harmony h)
			{
				PossessionOverheadRunner possessionOverheadRunner = RunnerHolder.Ensure();
				if (possessionOverheadRunner != null)
				{
					possessionOverheadRunner.OnUpdate += PossessedUnitTransformSync.Update;
					possessionOverheadRunner.OnUpdate += LinkedPossessionSync.Update;
					possessionOverheadRunner.OnGui += DrawOverheadsFallback;
					UnityEngine.Debug.Log("[Caldalin] PossessionSync: 头顶名牌(血条式) + OnGUI备用 + 接收端 Transform 同步已挂载");
				}
			}
		}
	}
}
