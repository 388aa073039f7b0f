// Stand-in for the game's Assembly-CSharp (not the real game code), written for this project: only what the plug-in uses.
// Landfall.TABS content assets (blueprints, factions, maps, campaigns) and campaign progress.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Landfall.TABS
{
    public struct DatabaseID
    {
        public const int _LANDFALL_CONTENT = 0;
        public const int _LOCAL_CONTENT = -1;
        public int m_modID, m_ID;
        public DatabaseID(int modID, int id) { m_modID = modID; m_ID = id; }
        public static bool operator ==(DatabaseID a, DatabaseID b) => a.m_modID == b.m_modID && a.m_ID == b.m_ID;
        public static bool operator !=(DatabaseID a, DatabaseID b) => !(a == b);
        public override bool Equals(object obj) => obj is DatabaseID other && this == other;
        public override int GetHashCode() => m_modID * 397 ^ m_ID;
        public override string ToString() => m_modID + ":" + m_ID;
    }

    public class DatabaseEntity
    {
        public DatabaseID GUID { get; set; }
        public string Name { get; set; }
        public string UnlockKey { get; set; }
        public Sprite LevelCellSpriteIcon { get; set; }
        public void GetSpriteIconAsync(System.Action<Sprite> onLoaded) { onLoaded?.Invoke(LevelCellSpriteIcon); }
    }

    public interface IDatabaseEntity { DatabaseEntity Entity { get; } }

    public class UnitBlueprint : Object, IDatabaseEntity
    {
        public DatabaseEntity Entity { get; set; } = new DatabaseEntity();
        public GameObject UnitBase { get; set; }
        public object projectMarsData = new object();
        public int Cost = 100;
        public bool IsSecret { get; set; }
        public bool Excluded;
        public bool ExcludeFromOnlineMultiplayer
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => Excluded;
        }
        public int GetUnitCost(bool includeRiders) => Cost;

        public Unit Spawn(Vector3 position, Quaternion rotation, Team team)
        {
            GameObject go = UnitBase != null ? Object.Instantiate(UnitBase) : new GameObject(Entity.Name ?? "Unit");
            Unit unit = go.GetComponent<Unit>() ?? go.AddComponent<Unit>();
            unit.data = unit.data ?? go.GetComponent<DataHandler>() ?? go.AddComponent<DataHandler>();
            unit.api = unit.api ?? go.GetComponent<AI.UnitAPI>() ?? go.AddComponent<AI.UnitAPI>();
            if (go.GetComponent<HealthHandler>() == null) go.AddComponent<HealthHandler>();
            unit.data.unit = unit;
            unit.api.m_unit = unit;
            unit.api.m_unitData = unit.data;
            unit.InstanceId = go.GetInstanceID();
            unit.unitBlueprint = this;
            unit.Team = team;
            unit.transform.position = position;
            unit.transform.rotation = rotation;
            return unit;
        }

        // The networked spawn: a unit spawned for a client's placed unit (hiddenSpawnUnitInstanceId) is handed to the server's network units.
        public void Spawn(Vector3 position, Quaternion rotation, Team team, out Unit unit, float spawnShield, bool maxUnitsSpawn, bool spawnSquadLeader, int hiddenSpawnUnitInstanceId)
        {
            unit = Spawn(position, rotation, team);
            unit.RemoteInstanceId = hiddenSpawnUnitInstanceId;
            if (Photon.Bolt.BoltNetwork.IsServer) global::ServiceLocator.GetService<TFBGames.NetworkUnitsManager>().OnSpawnedUnit(unit);
        }
    }

    public class Faction : IDatabaseEntity
    {
        public DatabaseEntity Entity { get; set; } = new DatabaseEntity();
        public UnitBlueprint[] Units = new UnitBlueprint[0];
        public bool IsCustom, IsModFaction, m_displayFaction = true;
        public bool ValidateFactionUnitPropsAndWeapons() => Units != null;
    }

    public class MapAsset : IDatabaseEntity
    {
        public enum MapType { Main, SimMap, Procedural, Custom }
        public DatabaseEntity Entity { get; set; } = new DatabaseEntity();
        public string MapName { get; set; }
        public MapType m_MapType;
        public int m_mapIndex;
    }

    public class TABSCampaignLevelAsset : IDatabaseEntity
    {
        public class TABSLayoutUnit : Workshop.TABSCampaignLevelAsset.TABSLayoutUnit { }
        public DatabaseEntity Entity { get; set; } = new DatabaseEntity();
        public MapAsset MapAsset;
        public Faction[] AllowedFactions = new Faction[0];
        public UnitBlueprint[] AllowedUnits = new UnitBlueprint[0];
        public int m_budget;
        public bool IsAllowed(UnitBlueprint unit) => AllowedUnits.Length == 0 || System.Array.IndexOf(AllowedUnits, unit) >= 0;
    }

    public class TABSCampaignAsset : IDatabaseEntity
    {
        public DatabaseEntity Entity { get; set; } = new DatabaseEntity();
        public TABSCampaignLevelAsset[] LevelsInCampaign = new TABSCampaignLevelAsset[0];
        public bool IsCustomCampaign, IsModCampaign;
    }

    public static class CampaignPlayerDataHolder
    {
        private static int _LevelIndex;
        public static TABSCampaignAsset SelectedCampaign { get; private set; }
        public static bool AutoLoadNextLevel { get; private set; }
        public static GameModeState CurrentGameModeState { get; private set; }

        public static void StartedPlayingOnlineMultiplayer() { CurrentGameModeState = GameModeState.OnlineMultiplayer; }

        public static TABSCampaignLevelAsset GetCurrentLevel()
        {
            TABSCampaignLevelAsset[] levels = SelectedCampaign?.LevelsInCampaign;
            return levels != null && _LevelIndex >= 0 && _LevelIndex < levels.Length ? levels[_LevelIndex] : null;
        }

        public static void CompletedCurrentLevel() { _LevelIndex++; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void StartedPlayingNewCampaign(TABSCampaignAsset newCampaign, int startIndex)
        {
            SelectedCampaign = newCampaign;
            _LevelIndex = startIndex;
            CurrentGameModeState = GameModeState.Campaign;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadCampaignLevelWithIndex(int index)
        {
            _LevelIndex = index;
            Workshop.CampaignHandler.LastLoadedLevel = GetCurrentLevel();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadNextCampaignLevel()
        {
            AutoLoadNextLevel = true;
            LoadCampaignLevelWithIndex(_LevelIndex + 1);
        }
    }
}

namespace Landfall.TABS.Workshop
{
    public static class CampaignHandler
    {
        public static Landfall.TABS.TABSCampaignLevelAsset LastLoadedLevel { get; set; }
        public static Sprite GetCampaignSprite(Landfall.TABS.TABSCampaignAsset campaign) => null;
    }
}

namespace Landfall.TABS.Workshop.TABSCampaignLevelAsset
{
    public class TABSLayoutUnit
    {
        public Landfall.TABS.UnitBlueprint m_unitBlueprint;
        public bool CampaignUnit;
        public Landfall.TABS.RuntimeReference Reference;
        public Vector3 Position;
    }
}
