/*
 * Installs Harmony patches that stop a networked guest from spawning units or projectiles on its
 * own, leaving spawning to the server and the local owner. Guests instead rebuild what the server
 * reports: TryHandleClientSpawnProjectile recreates projectiles from a received spawn event, and
 * SpawnLocalCopyPostfix builds a missing unit from its spawn token. When a prefab index does not
 * resolve, a fallback chain picks a prefab from the unit's weapons or its SpawnObject children.
 * InitializeSpawnPostfix and SpawnProjectileSimplePrefix share the static PendingSpawnObject, so a
 * SpawnObject's projectile spawn is routed through the full SpawnProjectile overload with the
 * owning unit and a marker weapon index.
 */
using HarmonyLib;
using Landfall.TABS;
using Photon.Bolt;
using System;
using System.Collections;
using System.Reflection;
using TFBGames;
using UnityEngine;

namespace Caldalin;

/// <summary>
/// ApplyPatches must run before any of these prefixes or postfixes take effect; the other members
/// are either Harmony callbacks or helpers they share.
/// </summary>
internal static class UnitSpawnerPatches
{
    /// <summary>
    /// Each FieldRef is a delegate that reads a non-public field by its name, so the patches can
    /// reach data the game types do not expose; callers wrap reads in try blocks and treat a
    /// failure as null.
    /// </summary>
    private static readonly AccessTools.FieldRef<SpawnObject, Unit> SpawnObjectUnit = AccessTools.FieldRefAccess<SpawnObject, Unit>("unit");

    private static readonly AccessTools.FieldRef<NetworkProjectilesManager, ProjectilesSpawnManager> NetworkProjectileSpawnManager =
        AccessTools.FieldRefAccess<NetworkProjectilesManager, ProjectilesSpawnManager>("m_spawnManager");

    private static readonly AccessTools.FieldRef<NetworkProjectilesManager, INetworkUnitsManager> NetworkProjectileUnits =
        AccessTools.FieldRefAccess<NetworkProjectilesManager, INetworkUnitsManager>("m_networkUnits");

    /// <summary>
    /// Looked up once by name; it can be null, and TryHandleClientSpawnProjectile then skips
    /// initialisation rather than failing.
    /// </summary>
    private static readonly MethodInfo InitializeProjectileMethod =
        AccessTools.Method(typeof(NetworkProjectilesManager), "InitializeProjectile");

    private static readonly AccessTools.FieldRef<NetworkUnit, UnitSpawnToken> NetworkUnitSpawnToken =
        AccessTools.FieldRefAccess<NetworkUnit, UnitSpawnToken>("m_spawnToken");

    /// <summary>
    /// Marker weapon index passed by SpawnProjectileSimplePrefix; FindProjectilePrefab checks for
    /// it so such projectiles resolve to a SpawnObject prefab before any weapon prefab.
    /// </summary>
    internal const byte SkillSpawnWeaponIndex = 15;
    /// <summary>
    /// Holds the last SpawnObject whose InitializeSpawn ran; only one is held, so a later
    /// InitializeSpawn replaces an earlier one not yet consumed by SpawnProjectileSimplePrefix.
    /// </summary>
    private static SpawnObject PendingSpawnObject;

    /// <summary>
    /// Each target method is looked up by name and patched only if found, so a missing target skips
    /// just that patch and the rest are still applied.
    /// </summary>
    public static void ApplyPatches()
    {
        Harmony harmony = new("Caldalin.UnitSpawnerPatches");

        MethodInfo unitSpawnerSpawn = AccessTools.Method(typeof(UnitSpawner), "Spawn");
        if (unitSpawnerSpawn != null)
        {
            harmony.Patch(unitSpawnerSpawn, prefix: new HarmonyMethod(typeof(UnitSpawnerPatches), "UnitSpawnerSpawnPrefix"));
            Debug.Log("[Caldalin] Patched UnitSpawner.Spawn (客机仅本地权威可生成)");
        }
        else
        {
            Debug.LogWarning("[Caldalin] UnitSpawner.Spawn 未找到，跳过 UnitSpawner 联机补丁");
        }

        // The postfix overrides the game's answer: the server is always allowed, while a guest is
        // refused for unit and projectile prefabs.
        MethodInfo isAllowedToSpawnInMultiplayer = AccessTools.Method(typeof(SpawnObject), "IsAllowedToSpawnInMultiplayer");
        if (isAllowedToSpawnInMultiplayer != null)
        {
            HarmonyMethod isAllowedToSpawnInMultiplayerPostfix = new(typeof(UnitSpawnerPatches), "IsAllowedToSpawnInMultiplayerPostfix");
            harmony.Patch(isAllowedToSpawnInMultiplayer, postfix: isAllowedToSpawnInMultiplayerPostfix);
            Debug.Log("[Caldalin] Patched SpawnObject.IsAllowedToSpawnInMultiplayer (Enforce server authority)");
        }

        MethodInfo unitSpawnerAllowedToSpawn = AccessTools.Method(typeof(UnitSpawner), "IsAllowedToSpawnInMultiplayer");
        if (unitSpawnerAllowedToSpawn != null)
        {
            harmony.Patch(unitSpawnerAllowedToSpawn, postfix: new HarmonyMethod(typeof(UnitSpawnerPatches), "UnitSpawnerAllowedPostfix"));
        }

        MethodInfo spawnObjectStart = AccessTools.Method(typeof(SpawnObject), "Start");
        if (spawnObjectStart != null)
        {
            HarmonyMethod spawnObjectStartPostfix = new(typeof(UnitSpawnerPatches), "SpawnObjectStartPostfix");
            harmony.Patch(spawnObjectStart, postfix: spawnObjectStartPostfix);
            Debug.Log("[Caldalin] Patched SpawnObject.Start (IsRemotelyControlled sync)");
        }

        // Exact signature of the 12-parameter overload; MakeByRefType matches its out Projectile
        // parameter.
        MethodInfo spawnProjectile = AccessTools.Method(
            typeof(ProjectilesSpawnManager),
            "SpawnProjectile",
            new Type[]
            {
                typeof(GameObject),
                typeof(Vector3),
                typeof(Quaternion),
                typeof(Unit),
                typeof(byte),
                typeof(Vector3),
                typeof(Vector3),
                typeof(Rigidbody),
                typeof(Vector3),
                typeof(Projectile).MakeByRefType(),
                typeof(bool),
                typeof(byte?)
            });

        // If the exact signature does not match, the first public instance overload with 12
        // parameters whose first is a GameObject is taken instead.
        if (spawnProjectile == null)
        {
            foreach (MethodInfo method in typeof(ProjectilesSpawnManager).GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                if (method.Name == "SpawnProjectile")
                {
                    ParameterInfo[] pms = method.GetParameters();
                    if (pms.Length == 12 && pms[0].ParameterType == typeof(GameObject))
                    {
                        spawnProjectile = method;
                        Debug.Log("[Caldalin] Found SpawnProjectile by parameter count");
                        break;
                    }
                }
            }
        }

        if (spawnProjectile != null)
        {
            HarmonyMethod postfix = new(typeof(UnitSpawnerPatches), "SpawnProjectilePostfix");
            harmony.Patch(spawnProjectile, postfix: postfix);
            Debug.Log("[Caldalin] Patched ProjectilesSpawnManager.SpawnProjectile (Force set Team)");
        }
        else
        {
            Debug.LogError("[Caldalin] Failed to find ProjectilesSpawnManager.SpawnProjectile method!");
        }

        // The prefab-index overload used on guests; its postfix falls back to a prefab lookup when
        // the index yields no projectile.
        MethodInfo spawnProjectileByIndex = AccessTools.Method(
            typeof(ProjectilesSpawnManager),
            "SpawnProjectile",
            new Type[]
            {
                typeof(int),
                typeof(Vector3),
                typeof(Quaternion),
                typeof(Unit),
                typeof(byte),
                typeof(Vector3),
                typeof(Vector3),
                typeof(Rigidbody),
                typeof(Vector3),
                typeof(byte?)
            });

        if (spawnProjectileByIndex != null)
        {
            HarmonyMethod spawnProjectileByIndexPostfix = new(typeof(UnitSpawnerPatches), "SpawnProjectileByIndexPostfix");
            harmony.Patch(spawnProjectileByIndex, postfix: spawnProjectileByIndexPostfix);
        }

        // Three-parameter overload used by SpawnObject; its prefix reroutes the call through the
        // full overload so the owning unit and team are known.
        MethodInfo spawnProjectileSimple = AccessTools.Method(
            typeof(ProjectilesSpawnManager),
            "SpawnProjectile",
            new Type[]
            {
                typeof(GameObject),
                typeof(Vector3),
                typeof(Quaternion)
            });

        if (spawnProjectileSimple != null)
        {
            HarmonyMethod spawnProjectileSimplePrefix = new(typeof(UnitSpawnerPatches), "SpawnProjectileSimplePrefix");
            harmony.Patch(spawnProjectileSimple, prefix: spawnProjectileSimplePrefix);
        }

        // Patching InitializeSpawn records the SpawnObject just before it spawns, which is what
        // lets the simple SpawnProjectile prefix identify its caller.
        MethodInfo initializeSpawn = AccessTools.Method(typeof(SpawnObject), "InitializeSpawn");
        if (initializeSpawn != null)
        {
            HarmonyMethod initializeSpawnPostfix = new(typeof(UnitSpawnerPatches), "InitializeSpawnPostfix");
            harmony.Patch(initializeSpawn, postfix: initializeSpawnPostfix);
        }

        MethodInfo spawnObjectSpawnUnit = AccessTools.Method(typeof(SpawnObject), "SpawnUnit", new Type[] { typeof(Vector3), typeof(Quaternion) });
        if (spawnObjectSpawnUnit != null)
        {
            HarmonyMethod spawnObjectSpawnUnitPrefix = new(typeof(UnitSpawnerPatches), "SpawnObjectSpawnUnitPrefix");
            harmony.Patch(spawnObjectSpawnUnit, prefix: spawnObjectSpawnUnitPrefix);
        }

        MethodInfo spawnUpwardsOnSpawnerTarget = AccessTools.Method(typeof(SpawnObject), "SpawnUpwardsOnSpawnerTarget");
        if (spawnUpwardsOnSpawnerTarget != null)
        {
            HarmonyMethod spawnUpwardsOnSpawnerTargetPrefix = new(typeof(UnitSpawnerPatches), "SpawnUpwardsOnSpawnerTargetPrefix");
            harmony.Patch(spawnUpwardsOnSpawnerTarget, prefix: spawnUpwardsOnSpawnerTargetPrefix);
        }

        // Patched with a postfix so it runs after the game's own attempt and fills in only units
        // the game left missing.
        MethodInfo spawnLocalCopy = AccessTools.Method(typeof(NetworkUnit), "SpawnLocalCopyOfRemoteUnit");
        if (spawnLocalCopy != null)
        {
            HarmonyMethod spawnLocalCopyPostfix = new(typeof(UnitSpawnerPatches), "SpawnLocalCopyPostfix");
            harmony.Patch(spawnLocalCopy, postfix: spawnLocalCopyPostfix);
        }
    }

    /// <summary>
    /// Returns false only when the inputs, token or spawn manager are missing; once spawning has
    /// been attempted it returns true even if nothing was spawned or an exception was caught.
    /// </summary>
    internal static bool TryHandleClientSpawnProjectile(NetworkProjectilesManager manager, SpawnProjectileEvent spawnEvent)
    {
        if (manager == null || spawnEvent == null)
        {
            return false;
        }

        // A token of another type means this event cannot be handled here.
        ProjectileSpawnToken token = spawnEvent.SpawnToken as ProjectileSpawnToken;
        if (token == null)
        {
            return false;
        }

        try
        {
            ProjectilesSpawnManager spawnManager = null;
            INetworkUnitsManager networkUnits = null;
            // A failing field read leaves the value null; a missing spawn manager stops the
            // handling, while missing unit lookup just leaves the units null.
            try { spawnManager = NetworkProjectileSpawnManager(manager); } catch { }
            try { networkUnits = NetworkProjectileUnits(manager); } catch { }
            if (spawnManager == null)
            {
                return false;
            }

            // A small network id of 0 is treated as no unit, so the projectile is spawned without
            // a shooter or target.
            Unit unit = (token.UnitSmallNetworkId != 0 && networkUnits != null)
                ? networkUnits.GetUnitBySmallNetworkId(token.UnitSmallNetworkId)
                : null;

            Unit targetUnit = (token.TargetSmallNetworkId != 0 && networkUnits != null)
                ? networkUnits.GetUnitBySmallNetworkId(token.TargetSmallNetworkId)
                : null;
            // The target is passed on as its main rigidbody, or null when the target or its data
            // is missing.
            Rigidbody targetRigidbody = (targetUnit != null && targetUnit.data != null) ? targetUnit.data.mainRig : null;

            // This overload is also patched by SpawnProjectileByIndexPostfix, which may already
            // replace a null result with a prefab-based spawn.
            Projectile spawned = spawnManager.SpawnProjectile(
                token.PrefabIndex,
                token.SpawnPosition,
                token.SpawnRotation,
                unit,
                token.WeaponIndex,
                token.SpawnDirection,
                token.DirectionToTarget,
                targetRigidbody,
                token.ShootPositionForward,
                token.RandomSeed);

            // A still-null result triggers the same prefab lookup here, calling the GameObject
            // overload with its flag argument set to true.
            if (spawned == null)
            {
                GameObject projectilePrefab = FindProjectilePrefab(unit, token.WeaponIndex);
                if (projectilePrefab != null)
                {
                    spawnManager.SpawnProjectile(
                        projectilePrefab,
                        token.SpawnPosition,
                        token.SpawnRotation,
                        unit,
                        token.WeaponIndex,
                        token.SpawnDirection,
                        token.DirectionToTarget,
                        targetRigidbody,
                        token.ShootPositionForward,
                        out spawned,
                        true,
                        token.RandomSeed);
                }
            }

            // Nothing could be spawned, but the event counts as handled so it returns true.
            if (spawned == null)
            {
                return true;
            }

            // Invoked by reflection with nine arguments in the target method's parameter order;
            // the weapon index is widened to int and the original token is passed last.
            if (InitializeProjectileMethod != null)
            {
                InitializeProjectileMethod.Invoke(manager, new object[]
                {
                    spawned,
                    true,
                    unit,
                    (int)token.WeaponIndex,
                    token.SpawnDirection,
                    token.DirectionToTarget,
                    targetUnit,
                    token.ShootPositionForward,
                    token
                });
            }

            return true;
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[Caldalin] 客机生成弹药失败: {e.Message}");
            return true;
        }
    }

    /// <summary>
    /// Runs the original only when the SpawnObject's root TeamHolder leads to a spawner whose root
    /// has a Unit with data; in every other case it calls SpawnUpwards or does nothing and skips
    /// the original.
    /// </summary>
    private static bool SpawnUpwardsOnSpawnerTargetPrefix(SpawnObject __instance)
    {
        if (__instance == null)
        {
            return false;
        }

        try
        {
            TeamHolder teamHolder = __instance.transform.root.GetComponent<TeamHolder>();
            if (teamHolder == null || teamHolder.spawner == null)
            {
                __instance.SpawnUpwards();
                return false;
            }

            Unit spawnerUnit = teamHolder.spawner.transform.root.GetComponent<Unit>();
            if (spawnerUnit == null || spawnerUnit.data == null)
            {
                __instance.SpawnUpwards();
                return false;
            }
        }
        catch
        {
            // Any exception while resolving the spawner skips the original without spawning
            // anything.
            return false;
        }

        return true;
    }

    /// <summary>
    /// Only acts on a running guest whose NetworkUnit still has no Unit after the game's local-copy
    /// spawn.
    /// </summary>
    private static void SpawnLocalCopyPostfix(NetworkUnit __instance)
    {
        if (!BoltNetwork.IsClient || !BoltNetwork.IsRunning || __instance == null || __instance.Unit != null)
        {
            return;
        }

        UnitSpawnToken token = null;
        try { token = NetworkUnitSpawnToken(__instance); } catch { }

        if (token == null)
        {
            return;
        }

        try
        {
            // The blueprint comes from the mod id and unit id stored in the spawn token; no
            // blueprint means nothing is spawned.
            object blueprint = UnitSyncFix.ResolveUnitBlueprint(token.UnitModId, token.UnitId);
            if (blueprint == null)
            {
                return;
            }

            MethodInfo spawnMethod = null;
            // The Spawn overload is chosen by shape: at least seven parameters with the fourth
            // passed by reference, which receives the spawned unit.
            foreach (MethodInfo m in blueprint.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                if (m.Name != "Spawn")
                {
                    continue;
                }

                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length >= 7 && ps[3].ParameterType.IsByRef)
                {
                    spawnMethod = m;
                    break;
                }
            }

            if (spawnMethod == null)
            {
                return;
            }

            ParameterInfo[] parameters = spawnMethod.GetParameters();
            // The first seven arguments are position, rotation, the token's team, the by-ref slot,
            // a float of 1 and two false flags, in that order.
            object[] args = new object[parameters.Length];
            args[0] = __instance.transform.position;
            args[1] = __instance.transform.rotation;
            args[2] = (Team)token.Team;
            args[3] = null;
            args[4] = 1f;
            args[5] = false;
            args[6] = false;

            // Remaining parameters get their declared default, or default(T) for value types and
            // null otherwise; for example an int with no default becomes 0.
            for (int i = 7; i < parameters.Length; i++)
            {
                args[i] = parameters[i].HasDefaultValue
                    ? parameters[i].DefaultValue
                    : (parameters[i].ParameterType.IsValueType ? Activator.CreateInstance(parameters[i].ParameterType) : null);
            }

            spawnMethod.Invoke(blueprint, args);
            // After Invoke, reflection writes the by-ref result back into args[3], which is why
            // the unit is read from the array.
            Unit unit = args[3] as Unit;
            if (unit != null)
            {
                __instance.Initialize(unit, true);
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[Caldalin] 客机补生成召唤单位失败: {e.Message}");
        }
    }

    /// <summary>
    /// Returns false, so the original stays skipped for guests.
    /// </summary>
    private static bool UnitSpawnerSpawnPrefix(UnitSpawner __instance, bool __runOriginal)
    {
        // Hosts, offline play and a null spawner let the original run.
        if (!BoltNetwork.IsClient || !BoltNetwork.IsRunning || __instance == null)
        {
            return true;
        }

        __runOriginal = false;
        return false;
    }

    /// <summary>
    /// Postfix on the 12-parameter overload: the spawned object's TeamHolder takes the shooting
    /// unit's team; nothing changes when either is null or the object has no TeamHolder.
    /// </summary>
    private static void SpawnProjectilePostfix(GameObject __result, Unit unit)
    {
        if (__result != null && unit != null)
        {
            TeamHolder teamHolder = __result.GetComponent<TeamHolder>();
            if (teamHolder != null)
            {
                teamHolder.team = unit.Team;
            }
        }
    }

    /// <summary>
    /// Only steps in when the index-based spawn returned null; it then spawns from a looked-up
    /// prefab and writes that projectile into the result.
    /// </summary>
    private static void SpawnProjectileByIndexPostfix(
        ProjectilesSpawnManager __instance,
        int prefabIndex,
        Vector3 position,
        Quaternion rotation,
        Unit unit,
        byte weaponIndex,
        Vector3 spawnDirection,
        Vector3 directionToTarget,
        Rigidbody targetRigidbody,
        Vector3 shootPositionForward,
        byte? randomSeed,
        ref Projectile __result)
    {
        if (__result != null || __instance == null)
        {
            return;
        }

        GameObject prefab = FindProjectilePrefab(unit, weaponIndex);
        if (prefab == null)
        {
            return;
        }

        try
        {
            __instance.SpawnProjectile(
                prefab,
                position,
                rotation,
                unit,
                weaponIndex,
                spawnDirection,
                directionToTarget,
                targetRigidbody,
                shootPositionForward,
                out Projectile spawned,
                true,
                randomSeed);
            __result = spawned;
        }
        catch (Exception e)
        {
            // A failure here is logged and the result stays null.
            Debug.LogWarning($"[Caldalin] SpawnProjectile 回退生成失败: {e.Message}");
        }
    }

    /// <summary>
    /// Stores the instance for SpawnProjectileSimplePrefix.
    /// </summary>
    private static void InitializeSpawnPostfix(SpawnObject __instance)
    {
        PendingSpawnObject = __instance;
    }

    /// <summary>
    /// Handles only the pending SpawnObject's own prefab; it consumes PendingSpawnObject and calls
    /// the full overload instead, which also lets SpawnProjectilePostfix set the team.
    /// </summary>
    private static bool SpawnProjectileSimplePrefix(ProjectilesSpawnManager __instance, GameObject prefab, Vector3 position, Quaternion rotation, ref GameObject __result)
    {
        SpawnObject spawnObject = PendingSpawnObject;
        // A different prefab, or no pending SpawnObject, leaves the original untouched and the
        // pending object in place.
        if (spawnObject == null || prefab == null || spawnObject.objectToSpawn != prefab)
        {
            return true;
        }

        // Cleared before spawning so the same SpawnObject is not matched again by a later call.
        PendingSpawnObject = null;

        // The owner is searched in order: the SpawnObject's own unit field, a Unit in its parents,
        // then the unit behind its TeamHolder's spawner.
        Unit unit = null;
        try { unit = SpawnObjectUnit(spawnObject); } catch { }
        if (unit == null)
        {
            try { unit = spawnObject.GetComponentInParent<Unit>(); } catch { }
        }

        if (unit == null)
        {
            try
            {
                TeamHolder th = spawnObject.GetComponentInParent<TeamHolder>();
                if (th != null && th.spawner != null)
                {
                    unit = th.spawner.GetComponentInParent<Unit>() ?? th.spawner.transform.root.GetComponent<Unit>();
                }
            }
            catch { }
        }

        try
        {
            // Zero vectors and no target rigidbody are passed; the marker weapon index tags this
            // as a SpawnObject spawn, and the original is skipped only when this call does not
            // throw.
            __result = __instance.SpawnProjectile(prefab, position, rotation, unit, SkillSpawnWeaponIndex, Vector3.zero, Vector3.zero, null, Vector3.zero, out _);
        }
        catch
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// On a running guest, a SpawnObject whose prefab contains a Unit or Projectile gets an empty
    /// coroutine in place of SpawnUnit, so nothing is spawned locally; other prefabs spawn as
    /// usual.
    /// </summary>
    private static bool SpawnObjectSpawnUnitPrefix(SpawnObject __instance, ref IEnumerator __result)
    {
        if (!BoltNetwork.IsClient || !BoltNetwork.IsRunning || __instance == null)
        {
            return true;
        }

        GameObject prefab = __instance.objectToSpawn;
        if (prefab == null)
        {
            return true;
        }

        bool isUnitPrefab = prefab.GetComponent<Unit>() != null || prefab.GetComponentInChildren<Unit>() != null;
        bool isProjectilePrefab = prefab.GetComponent<Projectile>() != null || prefab.GetComponentInChildren<Projectile>() != null;
        if (!isUnitPrefab && !isProjectilePrefab)
        {
            return true;
        }

        __result = SkipSpawnRoutine();
        return false;
    }

    /// <summary>
    /// Ends at once, giving callers a valid enumerator that does nothing.
    /// </summary>
    private static IEnumerator SkipSpawnRoutine()
    {
        yield break;
    }

    /// <summary>
    /// Order of the search: for the marker index a SpawnObject prefab first, then weapon prefabs,
    /// then a SpawnObject prefab again. For example, weapon index 0 with a ranged right weapon
    /// holding a prefab returns that prefab.
    /// </summary>
    private static GameObject FindProjectilePrefab(Unit unit, byte weaponIndex)
    {
        if (weaponIndex == SkillSpawnWeaponIndex)
        {
            GameObject skillPrefab = GetSpawnObjectPrefab(unit);
            if (skillPrefab != null)
            {
                return skillPrefab;
            }
        }

        GameObject prefab = GetWeaponObjectToSpawn(unit, weaponIndex);
        if (prefab != null)
        {
            return prefab;
        }

        return GetSpawnObjectPrefab(unit);
    }

    /// <summary>
    /// Search order: the weapon at the given index, the right weapon, the left weapon, then the
    /// first melee spawn (inactive children included) whose prefab contains a Projectile; null if
    /// none match or the melee search throws.
    /// </summary>
    private static GameObject GetWeaponObjectToSpawn(Unit unit, byte weaponIndex)
    {
        if (unit == null || unit.WeaponHandler == null)
        {
            return null;
        }

        RangeWeapon weapon = unit.WeaponHandler.GetWeapon(weaponIndex) as RangeWeapon;
        if (weapon != null && weapon.ObjectToSpawn != null)
        {
            return weapon.ObjectToSpawn;
        }

        weapon = unit.WeaponHandler.rightWeapon as RangeWeapon;
        if (weapon != null && weapon.ObjectToSpawn != null)
        {
            return weapon.ObjectToSpawn;
        }

        weapon = unit.WeaponHandler.leftWeapon as RangeWeapon;
        if (weapon != null && weapon.ObjectToSpawn != null)
        {
            return weapon.ObjectToSpawn;
        }

        try
        {
            MeleeWeaponSpawn[] meleeSpawns = unit.GetComponentsInChildren<MeleeWeaponSpawn>(true);
            if (meleeSpawns != null)
            {
                for (int i = 0; i < meleeSpawns.Length; i++)
                {
                    if (meleeSpawns[i] != null && meleeSpawns[i].objectToSpawn != null)
                    {
                        if (meleeSpawns[i].objectToSpawn.GetComponent<Projectile>() != null ||
                            meleeSpawns[i].objectToSpawn.GetComponentInChildren<Projectile>() != null)
                        {
                            return meleeSpawns[i].objectToSpawn;
                        }
                    }
                }
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Prefers the first SpawnObject child, inactive ones included, whose prefab contains a
    /// Projectile; otherwise returns the first non-null prefab seen, and null on no unit or an
    /// exception.
    /// </summary>
    private static GameObject GetSpawnObjectPrefab(Unit unit)
    {
        if (unit == null)
        {
            return null;
        }

        try
        {
            SpawnObject[] spawns = unit.GetComponentsInChildren<SpawnObject>(true);
            if (spawns == null)
            {
                return null;
            }

            GameObject fallback = null;
            for (int i = 0; i < spawns.Length; i++)
            {
                if (spawns[i] == null || spawns[i].objectToSpawn == null)
                {
                    continue;
                }

                if (spawns[i].objectToSpawn.GetComponent<Projectile>() != null ||
                    spawns[i].objectToSpawn.GetComponentInChildren<Projectile>() != null)
                {
                    return spawns[i].objectToSpawn;
                }

                if (fallback == null)
                {
                    fallback = spawns[i].objectToSpawn;
                }
            }

            return fallback;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Offline the game's answer is kept; on a guest, prefabs without a Unit or Projectile also
    /// keep it.
    /// </summary>
    private static void IsAllowedToSpawnInMultiplayerPostfix(SpawnObject __instance, ref bool __result)
    {
        if (!BoltNetwork.IsRunning)
        {
            return;
        }

        if (BoltNetwork.IsServer)
        {
            __result = true;
            return;
        }

        if (BoltNetwork.IsClient && __instance != null && __instance.objectToSpawn != null)
        {
            bool isUnitPrefab = __instance.objectToSpawn.GetComponent<Unit>() != null ||
                                __instance.objectToSpawn.GetComponentInChildren<Unit>() != null;
            bool isProjectilePrefab = __instance.objectToSpawn.GetComponent<Projectile>() != null ||
                                      __instance.objectToSpawn.GetComponentInChildren<Projectile>() != null;
            if (isUnitPrefab || isProjectilePrefab)
            {
                __result = false;
            }
        }
    }

    /// <summary>
    /// A running guest is never allowed to spawn from a UnitSpawner; hosts and offline play keep
    /// the game's answer.
    /// </summary>
    private static void UnitSpawnerAllowedPostfix(UnitSpawner __instance, ref bool __result)
    {
        if (BoltNetwork.IsClient && BoltNetwork.IsRunning && __instance != null)
        {
            __result = false;
        }
    }

    /// <summary>
    /// On a guest, a SpawnObject under a NetworkUnit this machine does not own is marked remotely
    /// controlled, matching the owner's side.
    /// </summary>
    private static void SpawnObjectStartPostfix(SpawnObject __instance)
    {
        if (BoltNetwork.IsClient && BoltNetwork.IsRunning)
        {
            NetworkUnit netUnit = __instance.GetComponentInParent<NetworkUnit>();
            if (netUnit != null && !netUnit.entity.IsOwner)
            {
                __instance.SetIsRemotelyControlled(true);
            }
        }
    }
}
