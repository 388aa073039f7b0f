/*
 * Caches the unit manager's four id lookups in dictionaries so repeated lookups skip the original
 * search. A prefix returns the cached unit when it is still alive and still carries the requested
 * id; otherwise the original runs and a postfix stores whatever it found. Spawned units are
 * registered at once, and destroyed units are unregistered before the original destroy handler
 * runs, while their ids can still be read. Entries left under stale keys are harmless, because the
 * key check in every prefix rejects them.
 */
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;
using TFBGames;
using Unit = Landfall.TABS.Unit;

using HarmonyLib;

namespace Caldalin
{
    internal static class UnitLookupCache
    {
        // 按 InstanceId、RemoteInstanceId、SmallNetworkId、NetworkId 缓存单位查找结果；
        // 缓存命中且单位仍存活、键仍一致时直接返回，跳过原方法的遍历。
        private static Harmony _harmony;

        public static void ApplyPatches()
        {
            _harmony = new Harmony("Caldalin.UnitLookupCache");

            var getByInstance = AccessTools.Method(typeof(NetworkUnitsManager), "GetUnitByInstanceId");
            if (getByInstance != null)
                _harmony.Patch(getByInstance,
                    prefix: new HarmonyMethod(typeof(UnitLookupCache), nameof(GetByInstancePrefix)),
                    postfix: new HarmonyMethod(typeof(UnitLookupCache), nameof(GetByInstancePostfix)));

            var getByRemote = AccessTools.Method(typeof(NetworkUnitsManager), "GetUnitByRemoteInstanceId");
            if (getByRemote != null)
                _harmony.Patch(getByRemote,
                    prefix: new HarmonyMethod(typeof(UnitLookupCache), nameof(GetByRemotePrefix)),
                    postfix: new HarmonyMethod(typeof(UnitLookupCache), nameof(GetByRemotePostfix)));

            var getBySmall = AccessTools.Method(typeof(NetworkUnitsManager), "GetUnitBySmallNetworkId");
            if (getBySmall != null)
                _harmony.Patch(getBySmall,
                    prefix: new HarmonyMethod(typeof(UnitLookupCache), nameof(GetBySmallPrefix)),
                    postfix: new HarmonyMethod(typeof(UnitLookupCache), nameof(GetBySmallPostfix)));

            // The ulong parameter list selects the GetUnit overload that looks units up by
            // NetworkId.
            var getByNetwork = AccessTools.Method(typeof(NetworkUnitsManager), "GetUnit", new System.Type[] { typeof(ulong) });
            if (getByNetwork != null)
                _harmony.Patch(getByNetwork,
                    prefix: new HarmonyMethod(typeof(UnitLookupCache), nameof(GetByNetworkPrefix)),
                    postfix: new HarmonyMethod(typeof(UnitLookupCache), nameof(GetByNetworkPostfix)));

            var onSpawned = AccessTools.Method(typeof(NetworkUnitsManager), "OnSpawnedUnit");
            if (onSpawned != null)
                _harmony.Patch(onSpawned, postfix: new HarmonyMethod(typeof(UnitLookupCache), nameof(OnSpawnedUnitPostfix)));

            var onDestroyed = AccessTools.Method(typeof(NetworkUnitsManager), "OnDestroyedUnit");
            if (onDestroyed != null)
                _harmony.Patch(onDestroyed, prefix: new HarmonyMethod(typeof(UnitLookupCache), nameof(OnDestroyedUnitPrefix)));

            Debug.Log("[Caldalin] UnitLookupCache 补丁应用完成");
        }

        /// <summary>
        /// A unit is stored under every non-zero id it has now; if an id changes later, the old
        /// entry stays until it is overwritten or rejected by a prefix key check.
        /// </summary>
        internal static void Register(Unit unit)
        {
            if (unit == null) return;
            int instance = unit.InstanceId;
            if (instance != 0) ByInstanceId[instance] = unit;
            int remote = unit.RemoteInstanceId;
            if (remote != 0) ByRemoteInstanceId[remote] = unit;
            int small = unit.SmallNetworkId;
            if (small > 0) BySmallNetworkId[small] = unit;
            ulong network = unit.NetworkId;
            if (network != 0) ByNetworkId[network] = unit;
        }

        /// <summary>
        /// Removes by the unit's current ids only, so entries under ids it held earlier are not
        /// removed here.
        /// </summary>
        internal static void Unregister(Unit unit)
        {
            if (unit == null) return;
            int instance = unit.InstanceId;
            if (instance != 0) ByInstanceId.Remove(instance);
            int remote = unit.RemoteInstanceId;
            if (remote != 0) ByRemoteInstanceId.Remove(remote);
            int small = unit.SmallNetworkId;
            if (small > 0) BySmallNetworkId.Remove(small);
            ulong network = unit.NetworkId;
            if (network != 0) ByNetworkId.Remove(network);
        }

        private static bool Alive(Unit unit)
        {
            // Uses Unity's overloaded null test, so a destroyed Unit counts as dead and forces a
            // fresh lookup.
            return unit != null;
        }

        private static bool GetByInstancePrefix(int instanceId, ref Unit __result)
        {
            // The id comparison catches units whose id has changed since caching, for example a
            // RemoteInstanceId written later by the server's event hook.
            if (instanceId != 0 && ByInstanceId.TryGetValue(instanceId, out var cached)
                && Alive(cached) && cached.InstanceId == instanceId)
            {
                __result = cached;
                return false;
            }
            return true;
        }

        private static void GetByInstancePostfix(int instanceId, Unit __result)
        {
            // A successful original lookup refreshes the cache for every id of the found unit, not
            // only the one searched.
            if (__result != null) Register(__result);
        }

        private static bool GetByRemotePrefix(int remoteInstanceId, ref Unit __result)
        {
            if (remoteInstanceId != 0 && ByRemoteInstanceId.TryGetValue(remoteInstanceId, out var cached)
                && Alive(cached) && cached.RemoteInstanceId == remoteInstanceId)
            {
                __result = cached;
                return false;
            }
            return true;
        }

        private static void GetByRemotePostfix(int remoteInstanceId, Unit __result)
        {
            if (__result != null) Register(__result);
        }

        private static bool GetBySmallPrefix(ushort smallNetworkId, ref Unit __result)
        {
            // The ushort argument widens to the int dictionary key.
            if (smallNetworkId != 0 && BySmallNetworkId.TryGetValue(smallNetworkId, out var cached)
                && Alive(cached) && cached.SmallNetworkId == smallNetworkId)
            {
                __result = cached;
                return false;
            }
            return true;
        }

        private static void GetBySmallPostfix(ushort smallNetworkId, Unit __result)
        {
            if (__result != null) Register(__result);
        }

        private static bool GetByNetworkPrefix(ulong networkId, ref Unit __result)
        {
            if (networkId != 0 && ByNetworkId.TryGetValue(networkId, out var cached)
                && Alive(cached) && cached.NetworkId == networkId)
            {
                __result = cached;
                return false;
            }
            return true;
        }

        private static void GetByNetworkPostfix(ulong networkId, Unit __result)
        {
            if (__result != null) Register(__result);
        }

        /// <summary>
        /// Registered after the original spawn handler, so the unit's ids are as that handler left
        /// them.
        /// </summary>
        private static void OnSpawnedUnitPostfix(Unit unit)
        {
            Register(unit);
        }

        private static void OnDestroyedUnitPrefix(Unit unit)
        {
            // Runs before the original destroy handler so the ids used to remove the entries are
            // still in place.
            Unregister(unit);
        }

        /// <summary>
        /// 256 is only the starting capacity; each dictionary grows as more units are registered.
        /// </summary>
        private static readonly Dictionary<int, Unit> ByInstanceId = new Dictionary<int, Unit>(256);
        private static readonly Dictionary<int, Unit> ByRemoteInstanceId = new Dictionary<int, Unit>(256);
        private static readonly Dictionary<int, Unit> BySmallNetworkId = new Dictionary<int, Unit>(256);
        private static readonly Dictionary<ulong, Unit> ByNetworkId = new Dictionary<ulong, Unit>(256);
    }
}
