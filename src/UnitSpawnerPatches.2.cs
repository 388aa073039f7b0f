/*
 * Harmony patches that give a Photon Bolt host all spawn authority over units and projectiles; a
 * running client suppresses its own spawns and rebuilds them from the host's spawn data. On the
 * client, TryHandleClientSpawnProjectile replays a SpawnProjectileEvent token, and
 * SpawnLocalCopyPostfix spawns a summoned unit from its UnitSpawnToken when the native copy left
 * the NetworkUnit empty. When a projectile spawn by prefab index yields nothing,
 * FindProjectilePrefab searches the owner's weapons and SpawnObject children for a prefab.
 * InitializeSpawnPostfix stores the last initialized SpawnObject in a static field, and the
 * three-argument SpawnProjectile prefix reads it to give that spawn an owner and the skill weapon
 * index. ApplyPatches must run before any of this takes effect.
 */
using Foreign_forces;
using HarmonyLib;
using Landfall.TABS;
using Photon.Bolt;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Caldalin
{
    /// <summary>
    /// Dynamic summons and projectiles: the host keeps spawn authority, clients skip unit/projectile
    /// spawns locally and rebuild them from the host's spawn events. Projectiles get their owner's team.
    /// </summary>
    internal static class UnitSpawnerPatches
    {
        /// <summary>Weapon index used for summon / dynamic projectile spawns.</summary>
        internal const byte SkillSpawnWeaponIndex = 15;

        /// <summary>
        /// Written by InitializeSpawnPostfix and read by SpawnProjectileSimplePrefix, which clears
        /// it only when the prefab matches. It holds just one SpawnObject, so a later
        /// InitializeSpawn replaces an earlier one that has not spawned yet, and a value that never
        /// matches stays set.
        /// </summary>
        private static SpawnObject PendingSpawnObject;

        /// <summary>
        /// Every target is looked up by name and parameter types with AccessTools, and all patches
        /// go through one Harmony instance. A lookup that returns null skips only that patch. Some
        /// skips log a warning or an error, and some log nothing.
        /// </summary>
        public static void ApplyPatches()
        {
            var harmony = new Harmony("Caldalin.UnitSpawnerPatches");

            // Prefix that stops UnitSpawner.Spawn from running on a running client.
            var spawnMethod = AccessTools.Method(typeof(Landfall.TABS.UnitSpawner), "Spawn");
            if (spawnMethod != null)
            {
                harmony.Patch(spawnMethod, prefix: new HarmonyMethod(typeof(UnitSpawnerPatches), nameof(UnitSpawnerSpawnPrefix)));
                Debug.Log("[Caldalin] Patched UnitSpawner.Spawn (客机仅本地权威可生成)");
            }
            else
            {
                Debug.LogWarning("[Caldalin] UnitSpawner.Spawn 未找到，跳过 UnitSpawner 联机补丁");
            }

            // The SpawnObject and UnitSpawner versions of IsAllowedToSpawnInMultiplayer both get
            // postfixes. The value the game finally sees is the one the role checks produce, not
            // the one the original method computed.
            var allowedUnitSpawnerMethod = AccessTools.Method(typeof(SpawnObject), "IsAllowedToSpawnInMultiplayer");
            if (allowedUnitSpawnerMethod != null)
            {
                var postfix = new HarmonyMethod(typeof(UnitSpawnerPatches), nameof(IsAllowedToSpawnInMultiplayerPostfix));
                harmony.Patch(allowedUnitSpawnerMethod, postfix: postfix);
                Debug.Log("[Caldalin] Patched SpawnObject.IsAllowedToSpawnInMultiplayer (Enforce server authority)");
            }

            var allowedMethod = AccessTools.Method(typeof(Landfall.TABS.UnitSpawner), "IsAllowedToSpawnInMultiplayer");
            if (allowedMethod != null)
            {
                harmony.Patch(allowedMethod, postfix: new HarmonyMethod(typeof(UnitSpawnerPatches), nameof(UnitSpawnerAllowedPostfix)));
            }

            // Postfix that marks SpawnObjects on NetworkUnits owned by another peer as remotely
            // controlled.
            var startMethod = AccessTools.Method(typeof(SpawnObject), "Start");
            if (startMethod != null)
            {
                var postfix = new HarmonyMethod(typeof(UnitSpawnerPatches), nameof(SpawnObjectStartPostfix));
                harmony.Patch(startMethod, postfix: postfix);
                Debug.Log("[Caldalin] Patched SpawnObject.Start (IsRemotelyControlled sync)");
            }

            // ProjectilesSpawnManager.SpawnManager.SpawnProjectile(..., Unit unit, byte weaponIndex, ...)
            var spawnProjectileMethod = AccessTools.Method(typeof(TFBGames.ProjectilesSpawnManager), "SpawnProjectile", new Type[] {
                typeof(GameObject), typeof(Vector3), typeof(Quaternion), typeof(Landfall.TABS.Unit), typeof(byte),
                typeof(Vector3), typeof(Vector3), typeof(Rigidbody), typeof(Vector3), typeof(TFBGames.Projectile).MakeByRefType(), typeof(bool), typeof(byte?)
            });
            // The exact parameter-type array, with a by-ref Projectile, selects the prefab-based
            // overload that returns a GameObject. Its postfix sets the spawned object's team. If
            // this overload is missing, an error is logged instead of a warning.
            if (spawnProjectileMethod != null)
            {
                var postfix = new HarmonyMethod(typeof(UnitSpawnerPatches), nameof(SpawnProjectilePostfix));
                harmony.Patch(spawnProjectileMethod, postfix: postfix);
                Debug.Log("[Caldalin] Patched ProjectilesSpawnManager.SpawnProjectile (Force set Team)");
            }
            else
            {
                Debug.LogError("[Caldalin] Failed to find ProjectilesSpawnManager.SpawnProjectile method!");
            }

            // Index-based overload. Its postfix retries with a prefab found on the owning unit
            // when the index lookup returns null.
            var spawnProjectileByIndexMethod = AccessTools.Method(typeof(TFBGames.ProjectilesSpawnManager), "SpawnProjectile", new Type[] {
                typeof(int), typeof(Vector3), typeof(Quaternion), typeof(Landfall.TABS.Unit), typeof(byte),
                typeof(Vector3), typeof(Vector3), typeof(Rigidbody), typeof(Vector3), typeof(byte?)
            });
            if (spawnProjectileByIndexMethod != null)
            {
                harmony.Patch(spawnProjectileByIndexMethod, postfix: new HarmonyMethod(typeof(UnitSpawnerPatches), nameof(SpawnProjectileByIndexPostfix)));
            }

            // Three-argument overload that takes only prefab, position and rotation. A prefix
            // reroutes it to the full overload when the prefab belongs to the pending SpawnObject.
            var spawnProjectileSimpleMethod = AccessTools.Method(typeof(TFBGames.ProjectilesSpawnManager), "SpawnProjectile", new Type[] {
                typeof(GameObject), typeof(Vector3), typeof(Quaternion)
            });
            if (spawnProjectileSimpleMethod != null)
            {
                harmony.Patch(spawnProjectileSimpleMethod, prefix: new HarmonyMethod(typeof(UnitSpawnerPatches), nameof(SpawnProjectileSimplePrefix)));
            }

            // Remember the current SpawnObject context after InitializeSpawn
            var initializeSpawnMethod = AccessTools.Method(typeof(SpawnObject), "InitializeSpawn");
            if (initializeSpawnMethod != null)
            {
                harmony.Patch(initializeSpawnMethod, postfix: new HarmonyMethod(typeof(UnitSpawnerPatches), nameof(InitializeSpawnPostfix)));
            }

            // Only the SpawnUnit(Vector3, Quaternion) overload is patched. Its prefix replaces the
            // coroutine it returns.
            var spawnObjectUnitMethod = AccessTools.Method(typeof(SpawnObject), "SpawnUnit", new Type[] { typeof(Vector3), typeof(Quaternion) });
            if (spawnObjectUnitMethod != null)
            {
                harmony.Patch(spawnObjectUnitMethod, prefix: new HarmonyMethod(typeof(UnitSpawnerPatches), nameof(SpawnObjectSpawnUnitPrefix)));
            }

            var upwardsTargetMethod = AccessTools.Method(typeof(SpawnObject), "SpawnUpwardsOnSpawnerTarget");
            if (upwardsTargetMethod != null)
            {
                harmony.Patch(upwardsTargetMethod, prefix: new HarmonyMethod(typeof(UnitSpawnerPatches), nameof(SpawnUpwardsOnSpawnerTargetPrefix)));
            }

            // Postfix that acts only when the native local copy left the NetworkUnit without a
            // Unit.
            var networkUnitSpawnMethod = AccessTools.Method(typeof(TFBGames.NetworkUnit), "SpawnLocalCopyOfRemoteUnit");
            if (networkUnitSpawnMethod != null)
            {
                harmony.Patch(networkUnitSpawnMethod, postfix: new HarmonyMethod(typeof(UnitSpawnerPatches), nameof(SpawnLocalCopyPostfix)));
            }
        }

        /// <summary>Client: apply SpawnProjectileEvent from the host.</summary>
        internal static bool TryHandleClientSpawnProjectile(TFBGames.NetworkProjectilesManager manager, SpawnProjectileEvent spawnEvent)
        {
            // Returns false only for null arguments, a token that is not a ProjectileSpawnToken,
            // or a missing spawn manager. Every other path returns true, including one that spawns
            // nothing or throws, so the event counts as handled.
            if (manager == null || spawnEvent == null) return false;

            var token = spawnEvent.SpawnToken as TFBGames.ProjectileSpawnToken;
            if (token == null) return false;

            try
            {
                TFBGames.ProjectilesSpawnManager spawnManager = null;
                TFBGames.INetworkUnitsManager networkUnits = null;
                // Each field is read in its own empty catch, so a failure reading one does not
                // stop the read of the other. Only a null spawn manager stops the method.
                try { spawnManager = manager.m_spawnManager; } catch { }
                try { networkUnits = manager.m_networkUnits; } catch { }
                if (spawnManager == null)
                {
                    return false;
                }

                // A small network id of 0 means no unit. For example, an owner id of 0 gives a
                // null unitOwner, and the projectile is spawned without an owner. Both lookups
                // also need networkUnits to be present.
                var unitOwner = token.UnitSmallNetworkId != default(uint) && networkUnits != null
                    ? networkUnits.GetUnitBySmallNetworkId(token.UnitSmallNetworkId)
                    : null;
                var target = token.TargetSmallNetworkId != default(uint) && networkUnits != null
                    ? networkUnits.GetUnitBySmallNetworkId(token.TargetSmallNetworkId)
                    : null;
                // The spawn call takes the target's main Rigidbody, while InitializeProjectile
                // further down takes the target Unit itself.
                var targetRig = target != null && target.data != null ? target.data.mainRig : null;

                // First attempt by the token's prefab index. This overload is postfixed by
                // SpawnProjectileByIndexPostfix, so a null result may already include that
                // postfix's fallback retry whenever an owner is known.
                var projectile = spawnManager.SpawnProjectile(
                    token.PrefabIndex,
                    token.SpawnPosition,
                    token.SpawnRotation,
                    unitOwner,
                    token.WeaponIndex,
                    token.SpawnDirection,
                    token.DirectionToTarget,
                    targetRig,
                    token.ShootPositionForward,
                    token.RandomSeed);

                // A second fallback that needs a known owner, because FindProjectilePrefab
                // searches that unit's weapons and SpawnObject children. It calls the prefab
                // overload, so SpawnProjectilePostfix also sets the team here.
                if (projectile == null && unitOwner != null)
                {
                    var prefab = FindProjectilePrefab(unitOwner, token.WeaponIndex);
                    if (prefab != null)
                    {
                        TFBGames.Projectile p;
                        spawnManager.SpawnProjectile(
                            prefab,
                            token.SpawnPosition,
                            token.SpawnRotation,
                            unitOwner,
                            token.WeaponIndex,
                            token.SpawnDirection,
                            token.DirectionToTarget,
                            targetRig,
                            token.ShootPositionForward,
                            out p,
                            true,
                            token.RandomSeed);
                        projectile = p;
                    }
                }

                // If neither path produced a projectile, nothing appears on the client, but the
                // event is still reported as handled.
                if (projectile == null)
                {
                    return true;
                }

                // The projectile is initialized with the original token, so the manager can
                // associate it with the host's spawn data.
                manager.InitializeProjectile(
                    projectile,
                    true,
                    unitOwner,
                    token.WeaponIndex,
                    token.SpawnDirection,
                    token.DirectionToTarget,
                    target,
                    token.ShootPositionForward,
                    token);

                return true;
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, and true is returned so the event is not
                // processed again through another path.
                Debug.LogWarning("[Caldalin] 客机生成弹药失败: " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Returning false skips the original method. It runs only when the root has a TeamHolder
        /// whose spawner's root Unit has data. If that chain is incomplete, SpawnUpwards is called
        /// instead. If any step throws, neither method runs.
        /// </summary>
        static bool SpawnUpwardsOnSpawnerTargetPrefix(SpawnObject __instance)
        {
            if (__instance == null) return false;

            try
            {
                var teamHolder = __instance.transform.root.GetComponent<TeamHolder>();
                if (teamHolder == null || teamHolder.spawner == null)
                {
                    __instance.SpawnUpwards();
                    return false;
                }

                var spawnerUnit = teamHolder.spawner.transform.root.GetComponent<Landfall.TABS.Unit>();
                if (spawnerUnit == null || spawnerUnit.data == null)
                {
                    __instance.SpawnUpwards();
                    return false;
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        static void SpawnLocalCopyPostfix(TFBGames.NetworkUnit __instance)
        {
            // Acts only on a running client, and only when the native method left the NetworkUnit
            // with no Unit. In every other case the native result stands.
            if (!BoltNetwork.IsClient || !BoltNetwork.IsRunning || __instance == null || __instance.Unit != null)
                return;

            // If native flow fails, we need the token to replay locally.
            var clientToken = default(TFBGames.UnitSpawnToken);
            // The token is read inside an empty catch. Without a token there is nothing to replay,
            // so the method returns.
            try { clientToken = __instance.m_spawnToken; } catch { }
            if (clientToken == null)
                return;

            try
            {
                // The blueprint is resolved from the token's mod id and unit id. If none is found,
                // nothing is spawned.
                var blueprint = UnitSyncFix.ResolveUnitBlueprint(
                    clientToken.UnitModId,
                    clientToken.UnitId);
                if (blueprint == null) return;

                Unit newUnit;
                // The unit is spawned at the NetworkUnit's own transform, with the token's team
                // converted through int to the game's Team enum. The new unit is then bound to the
                // NetworkUnit by Initialize.
                blueprint.Spawn(
                    __instance.transform.position,
                    __instance.transform.rotation,
                    (Landfall.TABS.Team)(int)clientToken.Team,
                    out newUnit);
                if (newUnit != null)
                    __instance.Initialize(newUnit, true);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Caldalin] 客机补生成召唤单位失败: " + ex.Message);
            }
        }

        static bool UnitSpawnerSpawnPrefix(Landfall.TABS.UnitSpawner __instance, ref bool __runOriginal)
        {
            // The host, or any peer with no running Bolt session, keeps the original behaviour.
            if (!(BoltNetwork.IsClient && BoltNetwork.IsRunning) || __instance == null)
                return true;

            // Setting __runOriginal to false and returning false both tell Harmony to skip
            // UnitSpawner.Spawn. The client then relies on the host's spawn events.
            __runOriginal = false;
            return false;
        }

        static void SpawnProjectilePostfix(GameObject __result, Landfall.TABS.Unit unit)
        {
            // __result is the spawned GameObject. Its TeamHolder, if it has one, takes the owner's
            // Team. Objects without a TeamHolder, or spawns with no owner, are left unchanged.
            if (__result != null && unit != null)
            {
                var teamHolder = __result.GetComponent<TeamHolder>();
                if (teamHolder != null)
                {
                    teamHolder.team = unit.Team;
                }
            }
        }

        static void SpawnProjectileByIndexPostfix(
            TFBGames.ProjectilesSpawnManager __instance,
            int prefabIndex,
            Vector3 position,
            Quaternion rotation,
            Landfall.TABS.Unit unit,
            byte weaponIndex,
            Vector3 spawnDirection,
            Vector3 directionToTarget,
            Rigidbody targetRigidbody,
            Vector3 shootPositionForward,
            byte? randomSeed,
            ref TFBGames.Projectile __result)
        {
            // Acts only when the index lookup returned null. A non-null result is left as it is.
            if (__result != null || __instance == null)
                return;

            var prefab = FindProjectilePrefab(unit, weaponIndex);
            if (prefab == null)
                return;

            try
            {
                TFBGames.Projectile projectile;
                // Retries with the same arguments through the prefab overload and writes the out
                // Projectile into __result. Because that overload is patched too,
                // SpawnProjectilePostfix sets the team on this retry as well.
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
                    out projectile,
                    true,
                    randomSeed);
                __result = projectile;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Caldalin] SpawnProjectile 回退生成失败: " + ex.Message);
            }
        }

        static void InitializeSpawnPostfix(SpawnObject __instance)
        {
            // Overwritten on every InitializeSpawn, whether or not the previous SpawnObject has
            // spawned anything.
            PendingSpawnObject = __instance;
        }

        static bool SpawnProjectileSimplePrefix(TFBGames.ProjectilesSpawnManager __instance, GameObject prefab, Vector3 position, Quaternion rotation, ref GameObject __result)
        {
            // Check if this is for a SpawnObject
            var so = PendingSpawnObject;
            // Matching uses the prefab reference, so only a spawn of the pending SpawnObject's own
            // objectToSpawn is rerouted. Clearing the field makes the reroute happen once. For
            // example, two calls with prefab P after one InitializeSpawn give one rerouted spawn,
            // then the original behaviour.
            if (so != null && prefab != null && so.objectToSpawn == prefab)
            {
                PendingSpawnObject = null;
                Landfall.TABS.Unit owner = null;
                // The owner is looked up in order: the SpawnObject's unit, then a Unit in its
                // parents, then the TeamHolder spawner's parent Unit or root Unit. Each step sits
                // in its own try, and the owner may still end up null.
                try { owner = so.unit; } catch { }
                if (owner == null)
                {
                    try { owner = so.GetComponentInParent<Landfall.TABS.Unit>(); } catch { }
                }
                if (owner == null)
                {
                    try
                    {
                        var holder = so.GetComponentInParent<TeamHolder>();
                        if (holder != null && holder.spawner != null)
                        {
                            owner = holder.spawner.GetComponentInParent<Landfall.TABS.Unit>()
                                    ?? holder.spawner.transform.root.GetComponent<Landfall.TABS.Unit>();
                        }
                    }
                    catch { }
                }
                try
                {
                    TFBGames.Projectile projectile;
                    // Spawns with the skill weapon index, zero vectors and no target Rigidbody,
                    // and returns false so the three-argument original is skipped. If this call
                    // throws, the method returns true and the original runs instead.
                    __result = __instance.SpawnProjectile(
                        prefab,
                        position,
                        rotation,
                        owner,
                        SkillSpawnWeaponIndex,
                        Vector3.zero,
                        Vector3.zero,
                        null,
                        Vector3.zero,
                        out projectile);
                }
                catch { return true; }
                return false;
            }
            return true;
        }

        static bool SpawnObjectSpawnUnitPrefix(SpawnObject __instance, ref IEnumerator __result)
        {
            // Only a running client with a non-null objectToSpawn is affected. Prefabs that
            // contain neither a Unit nor a Projectile still spawn locally.
            if (!(BoltNetwork.IsClient && BoltNetwork.IsRunning) || __instance == null)
                return true;

            var prefab = __instance.objectToSpawn;
            if (prefab == null)
                return true;

            bool hasUnit = prefab.GetComponent<Landfall.TABS.Unit>() != null
                || prefab.GetComponentInChildren<Landfall.TABS.Unit>() != null;
            bool hasProjectile = prefab.GetComponent<TFBGames.Projectile>() != null
                || prefab.GetComponentInChildren<TFBGames.Projectile>() != null;

            if (!hasUnit && !hasProjectile)
                return true;

            // Clients spawn no units or projectiles locally here.
            __result = SkipSpawnRoutine();
            return false;
        }

        /// <summary>
        /// Iterator that ends immediately. It stands in for the SpawnUnit coroutine on clients.
        /// </summary>
        private static IEnumerator SkipSpawnRoutine()
        {
            yield break;
        }

        /// <summary>
        /// For the skill index, a SpawnObject projectile prefab wins even when a weapon exists at
        /// that index. For any other index, such as 0, the weapon search runs first and SpawnObject
        /// children are only the last resort. For the skill index, that last call repeats the first
        /// search.
        /// </summary>
        private static GameObject FindProjectilePrefab(Landfall.TABS.Unit unit, byte weaponIndex)
        {
            // Tier 1: SpawnObject under the unit — the path for dynamic skill projectiles.
            // Checked BEFORE the weapon prefab for the skill spawn weapon index.
            if (weaponIndex == SkillSpawnWeaponIndex)
            {
                var spawnObjectPrefab = GetSpawnObjectPrefab(unit);
                if (spawnObjectPrefab != null)
                    return spawnObjectPrefab;
            }

            var weaponPrefab = GetWeaponObjectToSpawn(unit, weaponIndex);
            if (weaponPrefab != null)
                return weaponPrefab;

            return GetSpawnObjectPrefab(unit);
        }

        private static GameObject GetWeaponObjectToSpawn(Landfall.TABS.Unit unit, byte weaponIndex)
        {
            if (unit == null || unit.WeaponHandler == null)
                return null;

            // The search order is the weapon at the index, then the right weapon, then the left
            // weapon. Only RangeWeapons with a non-null ObjectToSpawn count.
            var weapon = unit.WeaponHandler.GetWeapon(weaponIndex) as RangeWeapon;
            if (weapon != null && weapon.ObjectToSpawn != null)
                return weapon.ObjectToSpawn;

            weapon = unit.WeaponHandler.rightWeapon as RangeWeapon;
            if (weapon != null && weapon.ObjectToSpawn != null)
                return weapon.ObjectToSpawn;

            weapon = unit.WeaponHandler.leftWeapon as RangeWeapon;
            if (weapon != null && weapon.ObjectToSpawn != null)
                return weapon.ObjectToSpawn;

            try
            {
                // Includes inactive children. Only a melee spawn whose prefab has a Projectile on
                // itself or a child counts. An exception during the search gives null.
                var meleeSpawns = unit.GetComponentsInChildren<MeleeWeaponSpawn>(true);
                if (meleeSpawns != null)
                {
                    for (int i = 0; i < meleeSpawns.Length; i++)
                    {
                        if (meleeSpawns[i] != null && meleeSpawns[i].objectToSpawn != null)
                        {
                            if (meleeSpawns[i].objectToSpawn.GetComponent<TFBGames.Projectile>() != null
                                || meleeSpawns[i].objectToSpawn.GetComponentInChildren<TFBGames.Projectile>() != null)
                            {
                                return meleeSpawns[i].objectToSpawn;
                            }
                        }
                    }
                }
            }
            catch { }

            return null;
        }

        private static GameObject GetSpawnObjectPrefab(Landfall.TABS.Unit unit)
        {
            if (unit == null)
                return null;

            try
            {
                // Includes inactive children. The first prefab with a Projectile wins. If there is
                // none, the first non-null prefab of any kind is returned, and it may be a unit.
                // For example, spawners [null, U, Q], where only Q has a Projectile, give Q, and
                // [U, V] gives U.
                var spawners = unit.GetComponentsInChildren<SpawnObject>(true);
                if (spawners == null) return null;

                GameObject firstFallback = null;
                for (int i = 0; i < spawners.Length; i++)
                {
                    if (spawners[i] == null || spawners[i].objectToSpawn == null) continue;
                    if (spawners[i].objectToSpawn.GetComponent<TFBGames.Projectile>() != null
                        || spawners[i].objectToSpawn.GetComponentInChildren<TFBGames.Projectile>() != null)
                    {
                        return spawners[i].objectToSpawn;
                    }
                    if (firstFallback == null)
                        firstFallback = spawners[i].objectToSpawn;
                }
                return firstFallback;
            }
            catch { return null; }
        }

        static void IsAllowedToSpawnInMultiplayerPostfix(SpawnObject __instance, ref bool __result)
        {
            // Outside a Bolt session, the original result stands.
            if (!BoltNetwork.IsRunning) 
                return;

            if (BoltNetwork.IsServer)
            {
                // Host (Master Client) should have the ultimate authority to spawn anything at any time
                __result = true;
                return;
            }

            // On a client, prefabs with a Unit or a Projectile are refused so the host's spawn
            // events supply them. Other prefabs keep the original result.
            if (BoltNetwork.IsClient && __instance != null && __instance.objectToSpawn != null)
            {
                bool hasUnit = __instance.objectToSpawn.GetComponent<Landfall.TABS.Unit>() != null
                    || __instance.objectToSpawn.GetComponentInChildren<Landfall.TABS.Unit>() != null;
                bool hasProjectile = __instance.objectToSpawn.GetComponent<TFBGames.Projectile>() != null
                    || __instance.objectToSpawn.GetComponentInChildren<TFBGames.Projectile>() != null;
                if (hasUnit || hasProjectile)
                {
                    __result = false;
                }
            }
        }

        static void UnitSpawnerAllowedPostfix(Landfall.TABS.UnitSpawner __instance, ref bool __result)
        {
            // On a running client, UnitSpawner is always refused, whatever the original method
            // returned.
            if (BoltNetwork.IsClient && BoltNetwork.IsRunning && __instance != null)
            {
                __result = false;
            }
        }

        static void SpawnObjectStartPostfix(SpawnObject __instance)
        {
            if (BoltNetwork.IsClient && BoltNetwork.IsRunning)
            {
                var networkUnit = __instance.GetComponentInParent<TFBGames.NetworkUnit>();
                // Only SpawnObjects under a NetworkUnit whose Bolt entity this peer does not own
                // are marked. Objects with no NetworkUnit parent are left unchanged.
                if (networkUnit != null && !networkUnit.entity.IsOwner)
                {
                    __instance.SetIsRemotelyControlled(true);
                }
            }
        }
    }
}
