// Stand-in for the game's Assembly-CSharp (not the real game code), written for this project: only what the plug-in uses.
// UI state machine (GamepadUI, UIStateManager), content database (DM), DLC flags and the namespaces the plug-in imports.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GamepadUI.StateManager.Core;
using Landfall.TABS;
using UnityEngine;

namespace GamepadUI.StateManager.Core
{
    public class CodeAnimation
    {
        public bool ShownIn;
        public void PlayIn() => ShownIn = true;
        public void PlayOut() => ShownIn = false;
    }

    // A screen of the menu UI; canvasToggle shows or hides its canvas.
    public class UIComponent : MonoBehaviour
    {
        public CanvasToggle canvasToggle;
        public bool IsActive, IsBackgrounded;
    }

    public class UIComponentMainMenu : UIComponent
    {
        public bool allowAnimation = true;
        public CodeAnimation stateCodeAnimation = new CodeAnimation();
    }
}

namespace UIStateManager
{
    // A stack of open UI screens.
    public class InterfaceStateManager : MonoBehaviour
    {
        public readonly List<UIComponent> Stack = new List<UIComponent>();

        public void OpenUIComponent(UIComponent component, bool addToStack)
        {
            component.IsActive = true;
            component.IsBackgrounded = false;
            component.canvasToggle?.TurnOn();
            if (addToStack) Stack.Add(component);
        }

        // When every screen is closed, the stack is emptied and the screen under it comes back.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PopStackOnAllComponentsClosed()
        {
            if (Stack.Any(c => c != null && c.IsActive)) return;
            UIComponent below = Stack.LastOrDefault(c => c != null && c.IsBackgrounded);
            Stack.Clear();
            if (below != null) OpenUIComponent(below, true);
        }
    }
}

namespace DM
{
    // The game's content: unit blueprints, factions, maps and campaigns.
    public class ContentDatabase
    {
        static readonly ContentDatabase instance = new ContentDatabase();
        public readonly List<UnitBlueprint> UnitBlueprints = new List<UnitBlueprint>();
        public readonly List<Faction> Factions = new List<Faction>();
        public readonly List<MapAsset> Maps = new List<MapAsset>();
        public readonly List<TABSCampaignAsset> Campaigns = new List<TABSCampaignAsset>();

        public static ContentDatabase Instance() => instance;

        // Blank placeholder content: the units the plug-in names (with their shop costs), one faction
        // holding them, three maps for each of the map picker's tabs and one campaign of two levels.
        ContentDatabase()
        {
            string[] units = { "UNIT_FARMER", "UNIT_SQUIRE", "UNIT_ARCHER", "UNIT_KNIGHT", "UNIT_JOUSTER", "UNIT_KING", "UNIT_TRIBAL_CLUB" };
            int[] costs = { 10, 20, 30, 50, 80, 150, 100 };
            for (int i = 0; i < units.Length; i++)
                UnitBlueprints.Add(new UnitBlueprint { Cost = costs[i], Entity = { GUID = new DatabaseID(DatabaseID._LANDFALL_CONTENT, 1 + i), Name = units[i] } });
            Factions.Add(new Faction { Units = UnitBlueprints.ToArray(), Entity = { GUID = new DatabaseID(DatabaseID._LANDFALL_CONTENT, 1), Name = "FACTION_PLACEHOLDER" } });
            foreach (MapAsset.MapType type in new[] { MapAsset.MapType.Main, MapAsset.MapType.SimMap })
                for (int i = 0; i < 3; i++)
                    Maps.Add(new MapAsset { MapName = type + "_" + i, m_MapType = type, m_mapIndex = i, Entity = { GUID = new DatabaseID(DatabaseID._LANDFALL_CONTENT, Maps.Count + 1), Name = type + " map " + (i + 1) } });
            TABSCampaignLevelAsset Level(int index) => new TABSCampaignLevelAsset
            {
                MapAsset = Maps[index], AllowedFactions = Factions.ToArray(), AllowedUnits = UnitBlueprints.ToArray(), m_budget = 500,
                Entity = { GUID = new DatabaseID(DatabaseID._LANDFALL_CONTENT, 1 + index), Name = "Level " + (index + 1) },
            };
            Campaigns.Add(new TABSCampaignAsset { LevelsInCampaign = new[] { Level(0), Level(1) }, Entity = { GUID = new DatabaseID(DatabaseID._LANDFALL_CONTENT, 1), Name = "CAMPAIGN_PLACEHOLDER" } });
        }

        public IEnumerable<UnitBlueprint> GetAllUnitBlueprints() => UnitBlueprints;
        public UnitBlueprint GetUnitBlueprint(DatabaseID id) => UnitBlueprints.FirstOrDefault(b => b.Entity.GUID == id);
        public UnitBlueprint GetLandfallUnitBlueprint(string name) =>
            UnitBlueprints.FirstOrDefault(b => b.Entity.GUID.m_modID == DatabaseID._LANDFALL_CONTENT && b.Entity.Name == name);
        public UnitBlueprint GetUserUnitBlueprintByExactName(string name) => UnitBlueprints.FirstOrDefault(b => b.Entity.Name == name);
        public IEnumerable<Faction> GetAllFactions() => Factions;
        public IEnumerable<Faction> GetUserFactions() => Factions.Where(f => f.IsCustom);
        public Faction GetFaction(DatabaseID id) => Factions.FirstOrDefault(f => f.Entity.GUID == id);
        public IEnumerable<TABSCampaignAsset> GetAllCampaigns() => Campaigns;
        public TABSCampaignAsset GetCampaign(DatabaseID id) => Campaigns.FirstOrDefault(c => c.Entity.GUID == id);
        public IEnumerable<MapAsset> GetAllMapAssetsOrdered() => Maps.OrderBy(m => m.m_MapType).ThenBy(m => m.m_mapIndex);
        public IEnumerable<MapAsset> GetMapAssetsByType(MapAsset.MapType mapType, bool ordered) =>
            ordered ? GetAllMapAssetsOrdered().Where(m => m.m_MapType == mapType) : Maps.Where(m => m.m_MapType == mapType);
        public MapAsset GetMapAssetByTypeAndMapIndex(MapAsset.MapType mapType, int mapIndex) =>
            Maps.FirstOrDefault(m => m.m_MapType == mapType && m.m_mapIndex == mapIndex);
    }
}

namespace TFBGames.Achievements
{
    public static class Bugs { public static bool _DLC_ACTIVATED; }
}

namespace TFBG { internal class NamespaceAnchor { } }
namespace TFBGames.Adventure { internal class NamespaceAnchor { } }
namespace TFBGames.Cosmetics { internal class NamespaceAnchor { } }
namespace I2.Loc { internal class NamespaceAnchor { } }
namespace InControl { internal class NamespaceAnchor { } }
