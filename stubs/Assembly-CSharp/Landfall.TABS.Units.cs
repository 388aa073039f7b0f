// Stand-in for the game's Assembly-CSharp (not the real game code), written for this project: only what the plug-in uses.
// Landfall.TABS: units, their parts, weapons, movement, mounts, abilities.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Landfall.TABS.AI;
using UnityEngine;

namespace Landfall.TABS
{
    /// <summary>
    /// Units, weapons, movement, mounts, held objects and conditional events are kept as plain
    /// fields changed by short methods. Attacks reset a weapon's cooldown counter and count swings
    /// or shots. Damage lowers DataHandler.health until Dead is set, and movement pushes the
    /// transform along groundedMovementDirectionObject. WeaponHandler.Attack fires each weapon that
    /// is off cooldown and allowed by ForceWeapon, then calls OnAttackStarted on the
    /// TFBGames.NetworkUnit whose Unit is the owner. ConditionalEvent turns an instance on and runs
    /// its moves only when every one of its conditions holds. The remote-control flag set through
    /// IRemotelyControllable makes DelayShoot, DodgeMove and SpawnObject skip their work.
    /// </summary>
    public enum Team { Red = 0, Blue = 1, Green = 2, Yellow = 3, Zero = 4, One, Two, Three, Four, Five, Six, Seven, Eight, Nine, Ten, Eleven, Attacker = Red, Defender = Blue }
    public enum DamageType { Default }
    public enum AnimationState { Idle }

    public interface IRemotelyControllable { void SetIsRemotelyControlled(bool isRemotelyControlled); }

    public class RuntimeReference { public System.Guid Guid = System.Guid.NewGuid(); }
    public struct UnitPoolInfo
    {
        public int PoolIndex; public short PoolId; public bool InPool;
        public UnitPoolInfo(int poolIndex, short poolId, bool inPool) { PoolIndex = poolIndex; PoolId = poolId; InPool = inPool; }
    }
    public class PlacementSquare { public Vector3 Size = Vector3.one, Offset; }

    public class Unit : MonoBehaviour
    {
        public DataHandler data;
        public UnitAPI api;
        public HoldingHandler holdingHandler;
        public UnitBlueprint unitBlueprint;
        public GameObject[] spawnedObjects = new GameObject[0];
        public float m_AttackDistance = 2f;
        public Team Team;
        public int InstanceId, RemoteInstanceId;
        public ulong NetworkId;
        public ushort SmallNetworkId;
        public bool IsInPool, IsLocalCopyOfRemoteUnit, IsRider, IsSpawnedInBlindPlacement, OriginatesFromClient, RenderersShown = true, SyncTransforms = true;
        public PlacementSquare PlacementSquare = new PlacementSquare();
        public Transform SpawnEffects;
        public Transform GetNetworkSyncedTransform() => data != null && data.mainRig != null ? data.mainRig.transform : transform;
        public RuntimeReference RuntimeReference { get; set; }
        public WeaponHandler WeaponHandler => GetComponentInChildren<WeaponHandler>();
        public bool IsRemotelyControlled => api != null && api.IsRemotelyControlled;

        public void GetAllRenderers() { }
        public void ShowRenderers(bool show) { RenderersShown = show; }
        public void SetEnableSyncTransforms(bool enable) { SyncTransforms = enable; }
        public void UnfreezeBody() { if (data != null && data.mainRig != null) data.mainRig.isKinematic = false; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Attack(Vector3 position, Rigidbody targetRig, Vector3 forceDirection) { WeaponHandler?.Attack(position, targetRig, forceDirection, WeaponHandler.ForceWeapon.None); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DestroyUnit() { Destroy(gameObject); }
    }

    public class DataHandler : MonoBehaviour
    {
        public Unit unit;
        public DataHandler targetData;
        public Unit unitToInheritDirectionFrom;
        public Rigidbody targetMainRig;
        public WeaponHandler weaponHandler;
        public GeneralInput input;
        public RigidbodyHolder allRigs;
        public Rigidbody mainRig;
        public Transform characterForwardObject, groundedMovementDirectionObject, head, torso, hip, legLeft, legRight, footLeft, footRight, leftHand, rightHand;
        public Vector3 groundNormal = Vector3.up, lookDirectionIntent;
        public float health = 100f, maxHealth = 100f, distanceToTarget, angleToTarget, muscleControl = 1f;
        public bool Dead, inRange, setMainRigKinematic;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BatchedUpdate()
        {
            if (targetData != null && targetData.transform != null) distanceToTarget = (targetData.transform.position - transform.position).magnitude;
            inRange = unit != null && distanceToTarget <= unit.m_AttackDistance;
        }
    }

    public class HealthHandler : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(float damage, Vector3 direction, Unit damager = null, DamageType damageType = DamageType.Default)
        {
            DataHandler data = GetComponent<DataHandler>();
            if (data == null || data.Dead) return;
            data.health -= damage;
            if (data.health <= 0f) Die(damager);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Die(Unit damager = null)
        {
            DataHandler data = GetComponent<DataHandler>();
            if (data == null || data.Dead) return;
            data.health = 0f;
            data.Dead = true;
        }
    }

    public class Weapon : MonoBehaviour
    {
        public float internalCounter, cooldown = 1f;
        public bool randomCooldown;
        public Rigidbody rigidbody => GetComponent<Rigidbody>();
        public DataHandler connectedData;
        public bool IsOnCooldown() => internalCounter > 0f;
        public virtual void Attack(Vector3 targetPosition, Rigidbody targetRig, Vector3 forceDirection, bool isAirAttack = false) { internalCounter = cooldown; }
    }

    public class RangeWeapon : Weapon
    {
        public GameObject ObjectToSpawn;
        public Transform shootPosition;
        public int ammo = 1;
        public int shotsFired;
        public int GetAmmo() => ammo;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Attack(Vector3 targetPosition, Rigidbody targetRig, Vector3 forceDirection, bool isAirAttack = false)
        {
            internalCounter = cooldown;
            DelayShoot(GetSpawnDirection(targetPosition - transform.position, targetRig, forceDirection));
        }

        // Plain method (not an iterator) so its own IL reads GeneralInput.IsRemotelyControlled.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DelayShoot(Vector3 direction)
        {
            GeneralInput input = connectedData != null ? connectedData.input : null;
            bool remote = input != null && input.IsRemotelyControlled;
            if (remote) return;
            shotsFired++;
            if (ammo > 0) ammo--;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Vector3 GetSpawnDirection(Vector3 directionToTarget, Rigidbody targetRig, Vector3 forcedDirection)
        {
            return forcedDirection != Vector3.zero ? forcedDirection : directionToTarget;
        }
    }

    public class MeleeWeapon : Weapon
    {
        public int swings;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Attack(Vector3 targetPosition, Rigidbody targetRig, Vector3 forceDirection, bool isAirAttack = false) { internalCounter = cooldown; swings++; }
    }

    public class MeleeWeaponSpawn : MonoBehaviour { public GameObject objectToSpawn; }

    public class CollisionWeapon : MonoBehaviour
    {
        public Unit ownUnit;
        public float damage = 10f;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCollisionEnter(Collision collision)
        {
            HealthHandler target = collision != null && collision.transform != null ? collision.transform.GetComponentInParent<HealthHandler>() : null;
            if (target != null) target.TakeDamage(damage, transform.forward, ownUnit);
        }
    }

    public class WeaponHandler : MonoBehaviour
    {
        public enum ForceWeapon { None = 0, LeftWeapon = 1, RightWeapon = 2 }
        public Unit unit;
        public Weapon leftWeapon, rightWeapon;
        public float stopAttacksFor;
        public void StopAttacksFor(float seconds) { stopAttacksFor = seconds; }
        public Weapon GetWeapon(int index) => index == 0 ? leftWeapon : rightWeapon;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Attack(Vector3 position, Rigidbody targetRig, Vector3 forceDirection, ForceWeapon forceWeapon)
        {
            if (stopAttacksFor > 0f) return;
            bool attacked = false;
            if (forceWeapon != ForceWeapon.RightWeapon && leftWeapon != null && !leftWeapon.IsOnCooldown()) { leftWeapon.Attack(position, targetRig, forceDirection); attacked = true; }
            if (forceWeapon != ForceWeapon.LeftWeapon && rightWeapon != null && !rightWeapon.IsOnCooldown()) { rightWeapon.Attack(position, targetRig, forceDirection); attacked = true; }
            // The unit's networked entity hears of the attack (its owner tells the remote copies).
            Unit owner = unit != null ? unit : GetComponentInParent<Unit>();
            if (!attacked || owner == null) return;
            foreach (TFBGames.NetworkUnit n in FindObjectsOfType<TFBGames.NetworkUnit>())
                if (n.Unit == owner) { n.OnAttackStarted(owner, position, targetRig, forceDirection, forceWeapon); break; }
        }
    }

    public class RigidbodyHolder : MonoBehaviour
    {
        public DataHandler data;
        public Rigidbody[] AllRigs = new Rigidbody[0];
    }

    public class MovementHandler : MonoBehaviour
    {
        public DataHandler data;
        public List<RigidbodyHolder> otherHolders = new List<RigidbodyHolder>();
        public float speed = 1f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BatchedFixedUpdate()
        {
            if (data == null || data.Dead || data.groundedMovementDirectionObject == null) return;
            transform.position += data.groundedMovementDirectionObject.forward * speed * Time.deltaTime;
        }
    }

    public class WheelMovementHandler : MonoBehaviour
    {
        public DataHandler data;
        public float speed = 1f;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            if (data == null || data.Dead || data.groundedMovementDirectionObject == null) return;
            transform.position += data.groundedMovementDirectionObject.forward * speed * Time.deltaTime;
        }
    }

    public class RotationHandler : MonoBehaviour { public bool rotateTowardsMovement = true; }
    public class DirectionObject : MonoBehaviour { }
    public class AnimationHandler : MonoBehaviour { public AnimationState currentState; }
    public class PossesionCamera : MonoBehaviour { }
    public class KillAfterSeconds : MonoBehaviour { }
    public class ShowProjectile : MonoBehaviour { public bool IsInBlindGame; }
    public class TeamHolder : MonoBehaviour { public Team team; public GameObject spawner; }
    public class SpawnerBlueprintHolder : MonoBehaviour { public UnitBlueprint unitBlueprint; }

    public class MountPos : MonoBehaviour { public float breakForce = float.PositiveInfinity; public bool overrideInputDirection, overrideInputFull; }

    public class Mount : MonoBehaviour
    {
        public DataHandler OtherData;
        public UnitAPI o_unitApi;
        public MovementHandler mountMove;
        public RigidbodyHolder rigHolder;
        public MountPos myMountPos;
        public ConfigurableJoint[] joints = new ConfigurableJoint[0];
        public int SitId;
        public bool IsMounted, inputChanged;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnterMount(UnitBlueprint mountBlueprint, Unit mountUnit, int sitId)
        {
            SitId = sitId;
            OtherData = mountUnit != null ? mountUnit.data : null;
            o_unitApi = mountUnit != null ? mountUnit.api : null;
            mountMove = mountUnit != null ? mountUnit.GetComponent<MovementHandler>() : null;
            IsMounted = OtherData != null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            if (IsMounted && OtherData != null && OtherData.Dead) Fall();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Fall()
        {
            IsMounted = false;
            Unit rider = GetComponent<Unit>();
            if (rider != null) rider.IsRider = false;
        }
    }

    public class RiderHolder : MonoBehaviour { public List<GameObject> riders = new List<GameObject>(); }

    public class HandLeft : MonoBehaviour { }
    public class HandRight : MonoBehaviour { }
    public class PidDataInstance { }
    public class HoldableDataInstance { public Vector3 relativePosition, forwardRotation = Vector3.forward, upRotation = Vector3.up; }

    public class Holdable : MonoBehaviour
    {
        public bool held;
        public Rigidbody rig;
        public HoldableDataInstance holdableData = new HoldableDataInstance();
        public DataHandler holderData;
        public HoldingHandler holdingHandler;
        public void WasDropped() { held = false; holderData = null; holdingHandler = null; }
    }

    public class HoldingHandler : MonoBehaviour
    {
        public enum HandActivity { None, HoldingLeftObject, HoldingRightObject }
        public Holdable leftObject, rightObject;
        public ConfigurableJoint leftHandJoint, rightHandJoint;
        public HandActivity leftHandActivity, rightHandActivity;
        public int pidSteps;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoPID(PidDataInstance pidData, HoldableDataInstance holdableData, float deltaTime) { pidSteps++; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CheckHands()
        {
            if (leftObject != null && !leftObject.held) { leftObject = null; leftHandActivity = HandActivity.None; }
            if (rightObject != null && !rightObject.held) { rightObject = null; rightHandActivity = HandActivity.None; }
        }
    }

    public class HitData { }

    public class EventCondition
    {
        public enum ConditionType { EveryFrame, Cooldown, UnitCooldown, OnDealDamage, OnUnitDamaged, OnUnitAttacked, OnUnitAttack }
        public enum WhichRange { WeaponRange, ExtendedRange, ExtendedRangeOrWeaponRange }
        public ConditionType conditionType;
        public WhichRange whichRange;
        public float cooldownRange = 10f, counter, value = 1f, extraRandomCooldown;
        public bool onlyCountWhenUnitInRange;
    }

    public class Move : MonoBehaviour
    {
        public int timesDone;
        public virtual void DoMove(Rigidbody enemyWeapon, Rigidbody enemyTorso, DataHandler targetData) { timesDone++; }
    }

    public class ConditionalEventInstance
    {
        public int NetworkId;
        public EventCondition[] conditions = new EventCondition[0];
        public Move[] moves = new Move[0];
        public float stopWeaponAttacksFor, stunAllEventsFor;
        public bool isOn;
    }

    public class ConditionalEvent : MonoBehaviour
    {
        public delegate void TurnedConditionalEventOnEventHandler(ConditionalEvent conditionalEvent, int instanceEventId);
        public delegate void TurnedConditionalEventOffEventHandler(ConditionalEvent conditionalEvent, int instanceEventId);
        public event TurnedConditionalEventOnEventHandler TurnedConditionalEventOn;
        public event TurnedConditionalEventOffEventHandler TurnedConditionalEventOff;

        public int NetworkId;
        public DataHandler data;
        public ConditionalEventInstance[] events = new ConditionalEventInstance[0];
        public bool controllableByPlayer, ignorePossession;
        public float isStunnedFor, extraRange, failChancePer100Hp;
        public Rigidbody cachedEnemyWeapon;
        public int movesDone;

        public void StunAllOfMyMovesFor(float seconds) { isStunnedFor = seconds; }
        public void TurnOnEvent(int instanceEventId) { TurnedConditionalEventOn?.Invoke(this, instanceEventId); DoMovesAndContinuousEvent(instanceEventId); }
        public void TurnOffEvent(int instanceEventId) { TurnedConditionalEventOff?.Invoke(this, instanceEventId); }

        public void DoMovesAndContinuousEvent(int instanceEventId)
        {
            if (instanceEventId < 0 || instanceEventId >= events.Length) return;
            foreach (Move move in events[instanceEventId].moves) if (move != null) { move.DoMove(cachedEnemyWeapon, null, data != null ? data.targetData : null); movesDone++; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            if (isStunnedFor > 0f) { isStunnedFor -= Time.deltaTime; return; }
            IncrementCounters();
            CheckConditionsUpdate(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void IncrementCounters()
        {
            foreach (ConditionalEventInstance e in events) foreach (EventCondition c in e.conditions) if (c != null) c.counter += Time.deltaTime;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CheckConditionsUpdate(bool forceFail)
        {
            foreach (ConditionalEventInstance e in events) CheckConditions(e, EventCondition.ConditionType.EveryFrame, false, forceFail);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CheckConditions(ConditionalEventInstance eventToCheck, EventCondition.ConditionType conditionCall, bool justCheck, bool forceFail)
        {
            if (forceFail || eventToCheck == null) return false;
            // A cooldown condition holds once its counter reaches its value; the others hold on their own call.
            foreach (EventCondition c in eventToCheck.conditions)
                if (c == null || (c.conditionType == EventCondition.ConditionType.Cooldown ? c.counter < c.value : c.conditionType != conditionCall)) return false;
            if (justCheck) return true;
            foreach (EventCondition c in eventToCheck.conditions) if (c.conditionType == EventCondition.ConditionType.Cooldown) c.counter = 0f;
            TurnOnEvent(System.Array.IndexOf(events, eventToCheck));
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator DelayTurnOnEvent(ConditionalEventInstance eventToCheck)
        {
            yield return null;
            TurnOnEvent(System.Array.IndexOf(events, eventToCheck));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator DelayMovesAndContinuousEvent(ConditionalEventInstance eventToCheck, float delay)
        {
            yield return new WaitForSeconds(delay);
            DoMovesAndContinuousEvent(System.Array.IndexOf(events, eventToCheck));
        }

        private void RunPassive(EventCondition.ConditionType type) { foreach (ConditionalEventInstance e in events) CheckConditions(e, type, false, false); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnDealDamage() { RunPassive(EventCondition.ConditionType.OnDealDamage); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnUnitDamaged() { RunPassive(EventCondition.ConditionType.OnUnitDamaged); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnUnitAttacked(Rigidbody enemyWeapon) { cachedEnemyWeapon = enemyWeapon; RunPassive(EventCondition.ConditionType.OnUnitAttacked); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnUnitAttack() { RunPassive(EventCondition.ConditionType.OnUnitAttack); }
    }

    public class DodgeMove : Move, IRemotelyControllable
    {
        public class MoveForce { public AnimationCurve forceCurve; }
        public MoveForce[] moves = new MoveForce[0];
        public float animationSpeed = 1f;
        public Transform targetObject;
        public bool isRemotelyControlled;
        public void SetIsRemotelyControlled(bool isRemotelyControlled) { this.isRemotelyControlled = isRemotelyControlled; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsAllowedToDoMoveInMultiplayer() => !isRemotelyControlled;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CheckConditions() => IsAllowedToDoMoveInMultiplayer();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void DoMove(Rigidbody enemyWeapon, Rigidbody enemyTorso, DataHandler targetData)
        {
            if (!CheckConditions()) return;
            if (enemyTorso != null) targetObject = enemyTorso.transform;
            timesDone++;
        }
    }

    public class ProjectileDodgeMove : MonoBehaviour
    {
        public DodgeMove dodge;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool DoEffect(HitData hit, GameObject projectile)
        {
            if (dodge == null) return false;
            if (projectile != null) dodge.targetObject = projectile.transform;
            dodge.DoMove(null, null, null);
            return true;
        }
    }

    public class CopySelf : MonoBehaviour
    {
        public GameObject copy;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoEffect() { copy = Instantiate(transform.root.gameObject); }
    }

    public class DestroyRootObject : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DestroyRoot() { Destroy(transform.root.gameObject); }
    }

    public class SpawnObject : MonoBehaviour, IRemotelyControllable
    {
        public GameObject objectToSpawn;
        public Unit unit;
        public bool isRemotelyControlled, spawnOnStart;
        public List<GameObject> spawned = new List<GameObject>();
        public void SetIsRemotelyControlled(bool isRemotelyControlled) { this.isRemotelyControlled = isRemotelyControlled; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start() { InitializeSpawn(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitializeSpawn() { unit = GetComponentInParent<Unit>(); if (spawnOnStart) SpawnUpwardsOnSpawnerTarget(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsAllowedToSpawnInMultiplayer() => !isRemotelyControlled;

        public void SpawnUpwards() { StartCoroutine(SpawnUnit(transform.position, Quaternion.identity)); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnUpwardsOnSpawnerTarget() { SpawnUpwards(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator SpawnUnit(Vector3 position, Quaternion rotation)
        {
            if (objectToSpawn != null && IsAllowedToSpawnInMultiplayer())
            {
                GameObject go = Instantiate(objectToSpawn);
                go.transform.position = position;
                go.transform.rotation = rotation;
                spawned.Add(go);
            }
            yield break;
        }
    }

    public class UnitSpawner : MonoBehaviour
    {
        public UnitBlueprint unitBlueprint;
        public bool useRootWeapon, useSpawnerBlueprint;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsAllowedToSpawnInMultiplayer() => true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Unit Spawn()
        {
            if (unitBlueprint == null || !IsAllowedToSpawnInMultiplayer()) return null;
            Unit parent = GetComponentInParent<Unit>();
            return unitBlueprint.Spawn(transform.position, transform.rotation, parent != null ? parent.Team : Team.Red);
        }
    }

    public class UnitECSToMonoSyncSystem
    {
        // Keeps the IL shape the plug-in looks for: get_IsRemotelyControlled shortly before SetAttackTarget.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUpdate()
        {
            foreach (UnitAPI api in Object.FindObjectsOfType<UnitAPI>())
            {
                DataHandler target = api.m_unitData != null ? api.m_unitData.targetData : null;
                if (target == null) continue;
                if (!api.IsRemotelyControlled)
                    api.SetAttackTarget(target.transform.position, target.mainRig, target, default, true);
            }
        }
    }
}

namespace Landfall.TABS.AI.Components
{
    public struct TargetData { }
}

namespace Landfall.TABS.AI
{
    using Landfall.TABS;
    using Landfall.TABS.AI.Components;

    public class UnitAPI : MonoBehaviour, IRemotelyControllable
    {
        public Unit m_unit;
        public DataHandler m_unitData;
        public GeneralInput m_input;
        public bool IsPossessed, IsActive = true;
        public float MovementSpeed;
        public Vector3 LookDirection;
        public bool IsRemotelyControlled { get; private set; }
        public void SetIsRemotelyControlled(bool isRemotelyControlled) { IsRemotelyControlled = isRemotelyControlled; }
        public void SetActive(bool active, bool force) { IsActive = active; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetLookDirection(Vector3 localDirection, bool forceSet)
        {
            LookDirection = localDirection;
            if (m_unitData != null) m_unitData.lookDirectionIntent = localDirection;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetMovementSpeed(float speed, bool forceSet) { MovementSpeed = speed; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetAttackTarget(Vector3 targetPosition, Rigidbody targetMainRigidbody, DataHandler targetDataHandler, TargetData targetData, bool canSeeTarget)
        {
            if (m_unitData != null) m_unitData.targetData = targetDataHandler;
        }
    }
}

namespace Landfall.TABS.AI.Systems
{
    using Landfall.TABS;

    public class TeamSystem : MonoBehaviour
    {
        public Dictionary<Team, List<Unit>> m_winConditionUnits = new Dictionary<Team, List<Unit>>();

        public List<Unit> GetAllUnits()
        {
            List<Unit> all = new List<Unit>();
            foreach (Unit u in Object.FindObjectsOfType<Unit>()) if (u.data == null || !u.data.Dead) all.Add(u);
            return all;
        }

        public List<Unit> GetTeamUnits(Team team) => GetAllUnits().FindAll(u => u.Team == team);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<Unit> GetWinConditionTeamUnits(Team team) => m_winConditionUnits.TryGetValue(team, out List<Unit> units) ? units : null;
    }
}
