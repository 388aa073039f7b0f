// Stand-in for the game's Assembly-CSharp (not the real game code), written for this project: only what the plug-in uses.
// TFBGames online battle flow (phases, ready state, map/rule votes), settings, battle radial menu and battle UI.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using Landfall.TABS_Input;
using Photon.Bolt;
using UnityEngine;

namespace TFBGames
{
    /// <summary>
    /// Runs the online battle through Photon Bolt events. Once no connection is still loading the
    /// map, NetworkBattleController moves from None to ReadyForPlacement, and the server then sends
    /// StartPlacementEvent to everyone. Each player's ready flag sits in a two-slot array indexed
    /// by Team. When both Attacker and Defender are ready, the server sends StartBattleEvent and
    /// both sides enter the battle state. Every phase change also goes through NetworkPhaseCourier,
    /// which sends it to the other side and keeps the phase reported back. Map and rule requests
    /// are always accepted by the other peer. An accepted rule change caps the unit count at 100,
    /// writes the settings asset and reloads the map.
    /// </summary>
    public enum NetworkGamePhase
    {
        None, Waiting, Selection, EnteringPlacement, ReadyForPlacement, BattleStarting, Battle, Fight,
        BattleEnded, RequestBattleEnd, PrematurelyEndingBattle, Ended, Results,
    }

    public enum MenuState { Main, Settings }

    // Sends the local phase to the other side and keeps the phase the other side reported.
    public class NetworkPhaseCourier : GlobalEventListener
    {
        public NetworkGamePhase Phase { get; private set; }
        public NetworkGamePhase RemotePhase { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Start() { Phase = RemotePhase = NetworkGamePhase.None; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendGamePhaseEvent(NetworkGamePhase phase)
        {
            Phase = phase;
            if (!BoltNetwork.IsRunning) return;
            var e = GamePhaseEvent.Create(BoltNetwork.IsServer ? GlobalTargets.Others : GlobalTargets.OnlyServer);
            e.Phase = (int)phase;
            e.Send();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEvent(GamePhaseEvent phaseEvent)
        {
            if (!phaseEvent.FromSelf) SetRemotePhase((NetworkGamePhase)phaseEvent.Phase);
        }

        // The other side is gone once no connection is left.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Disconnected(BoltConnection connection)
        {
            if (!BoltNetwork.Connections.Any()) SetRemotePhase(NetworkGamePhase.None);
        }

        void SetRemotePhase(NetworkGamePhase phase) { RemotePhase = phase; }
    }

    // The online battle: both players load, place, get ready, and the server starts the battle.
    public class NetworkBattleController : GlobalEventListener
    {
        public delegate void PlayerIsReadyChangedEventHandler(Team team, bool oldReady, bool isReady);
        public event PlayerIsReadyChangedEventHandler PlayerIsReadyChanged;

        bool m_battleStarted;
        NetworkGamePhase m_phase;
        PlayerActions m_playerActions = PlayerActions.Instance;
        readonly bool[] m_teamIsReady = new bool[2];
        ProjectMarsGameSettingsAsset m_projectMarsGameSettings;
        int m_maxUnitsAllowed = 100;
        MultiplayerSettingsMenu m_settingsMenu;
        SettingsProfileManager m_settingsProfileManager;
        public bool blindMode;
        public int maxBudget;

        public NetworkGamePhase Phase => m_phase;
        public NetworkGamePhase RemotePhase => ServiceLocator.GetService<NetworkPhaseCourier>().RemotePhase;

        void Awake()
        {
            m_projectMarsGameSettings = ServiceLocator.GetService<ProjectMarsGameSettingsAsset>();
            m_settingsProfileManager = ServiceLocator.GetService<SettingsProfileManager>();
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += (scene, mode) => { if (scene.name == TABSSceneManager.GameScene) m_phase = NetworkGamePhase.None; };
        }

        // After a map load, the first placement begins once every peer is in the battle scene
        // (no connection is still loading the map).
        void Update()
        {
            if (!BoltNetwork.IsRunning || m_phase != NetworkGamePhase.None || !TABSSceneManager.IsInGameScene() || BoltNetwork.Connections.Any(c => c.IsLoadingMap)) return;
            SetPhase(NetworkGamePhase.ReadyForPlacement);
            OnBothPlayersInBattleScene();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void SetPhase(NetworkGamePhase phase)
        {
            m_phase = phase;
            ServiceLocator.GetService<NetworkPhaseCourier>().SendGamePhaseEvent(phase);
        }

        // The automatic return to placement after a battle.
        [MethodImpl(MethodImplOptions.NoInlining)]
        void SetReadyForPlacement()
        {
            SetPhase(NetworkGamePhase.ReadyForPlacement);
            if (!BoltNetwork.Connections.Any() || RemotePhase == NetworkGamePhase.ReadyForPlacement) OnBothPlayersInBattleScene();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnBothPlayersInBattleScene()
        {
            if (BoltNetwork.IsServer) ServerStartPlacement();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void ServerStartPlacement()
        {
            SetPhase(NetworkGamePhase.EnteringPlacement);
            StartPlacementEvent.Create(GlobalTargets.Everyone).Send();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEvent(StartPlacementEvent evnt)
        {
            m_battleStarted = false;
            Array.Clear(m_teamIsReady, 0, m_teamIsReady.Length);
            SetPhase(NetworkGamePhase.Waiting);
            ServiceLocator.GetService<GameStateManager>().EnterPlacementState();
        }

        public bool IsPlayerReady(Team team) => m_teamIsReady[(int)team];

        [MethodImpl(MethodImplOptions.NoInlining)]
        void SetTeamIsReady(Team team, bool isReady)
        {
            bool oldReady = m_teamIsReady[(int)team];
            m_teamIsReady[(int)team] = isReady;
            if (oldReady != isReady) PlayerIsReadyChanged?.Invoke(team, oldReady, isReady);
        }

        public void PlayerIsReady(Team team) => SendReady(team, true);
        public void PlayerIsNotReady(Team team) => SendReady(team, false);

        void SendReady(Team team, bool isReady)
        {
            SetTeamIsReady(team, isReady);
            if (BoltNetwork.IsServer) { ServerStartBattle(); return; }
            var e = PlayerReadyEvent.Create(GlobalTargets.OnlyServer);
            e.IsReady = isReady;
            e.Send();
        }

        // The server hears that the client's player is (not) ready.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEvent(PlayerReadyEvent playerReadyEvent)
        {
            if (!BoltNetwork.IsServer || playerReadyEvent.FromSelf) return;
            SetTeamIsReady(ServiceLocator.GetService<NetworkService>().RemotePlayerTeam, playerReadyEvent.IsReady);
            ServerStartBattle();
        }

        // Starts the battle on both sides once both players are ready.
        [MethodImpl(MethodImplOptions.NoInlining)]
        void ServerStartBattle()
        {
            if (!BoltNetwork.IsServer || m_battleStarted || !IsPlayerReady(Team.Attacker) || !IsPlayerReady(Team.Defender)) return;
            SetPhase(NetworkGamePhase.BattleStarting);
            StartBattleEvent.Create(GlobalTargets.Everyone).Send();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEvent(StartBattleEvent startBattleEvent) { StartBattle(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void StartBattle()
        {
            if (m_battleStarted) return;
            m_battleStarted = true;
            Array.Clear(m_teamIsReady, 0, m_teamIsReady.Length);
            m_playerActions.m_enterExitBattle.ClearInputState();
            SetPhase(NetworkGamePhase.Fight);
            ServiceLocator.GetService<GameStateManager>().EnterBattleState();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnLocalOrRemotePrematurelyEndedBattle()
        {
            m_battleStarted = false;
            SetPhase(NetworkGamePhase.PrematurelyEndingBattle);
            if (BoltNetwork.IsServer) ServerStartPlacement();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClearAllUnitsForTeam(Team team)
        {
            var e = RemoveAllUnitsEvent.Create(GlobalTargets.Everyone);
            e.Team = (int)team;
            e.Send();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEvent(RemoveAllUnitsEvent removeAllUnitsEvent)
        {
            var team = (Team)removeAllUnitsEvent.Team;
            ServiceLocator.GetService<GameModeService>().CurrentGameMode?.Brush?.ClearTeam(team);
            if (!BoltNetwork.IsServer || removeAllUnitsEvent.RaisedBy == null) return;
            var reply = ReplyToRemoveAllUnitsEvent.Create(removeAllUnitsEvent.RaisedBy);
            reply.Team = removeAllUnitsEvent.Team;
            reply.Send();
        }

        // The server has cleared the team: the placement UI shows the new count.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEvent(ReplyToRemoveAllUnitsEvent respondEvent)
        {
            UnityEngine.Object.FindObjectOfType<PlacementUI>()?.OnUnitCountChanged((Team)respondEvent.Team);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RequestChangeMap(MapAsset.MapType mapType, int mapIndex)
        {
            var e = RequestMapChange.Create(GlobalTargets.Others);
            e.MapType = (int)mapType;
            e.MapIndex = mapIndex;
            e.Send();
        }

        // The other player agrees to the proposed map.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEvent(RequestMapChange evnt)
        {
            if (evnt.RaisedBy == null) return;
            var reply = RespondMapChange.Create(evnt.RaisedBy);
            reply.Status = true;
            reply.MapType = evnt.MapType;
            reply.MapIndex = evnt.MapIndex;
            reply.Send();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEvent(RespondMapChange response)
        {
            if (!response.Status) return;
            MapAsset map = DM.ContentDatabase.Instance().GetMapAssetByTypeAndMapIndex((MapAsset.MapType)response.MapType, response.MapIndex);
            if (map != null) TABSSceneManager.LoadMap(map, true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RequestChangeRule(int maxUnits, int maxBudget, bool blindMode)
        {
            var e = RequestRulesChange.Create(GlobalTargets.Others);
            e.MaxUnits = maxUnits;
            e.MaxBudget = maxBudget;
            e.BlindMode = blindMode;
            e.Send();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEvent(RequestRulesChange evnt) { RespondToRuleChange(true, evnt.MaxUnits, evnt.MaxBudget, evnt.BlindMode); }

        public void RespondToRuleChange(bool status, int maxUnits, int maxBudget, bool blindMode)
        {
            var e = RespondRuleChange.Create(GlobalTargets.Everyone);
            e.Status = status;
            e.MaxUnits = maxUnits;
            e.MaxBudget = maxBudget;
            e.BlindMode = blindMode;
            e.Send();
        }

        // An accepted rule change: the settings take the new values and the map reloads with them.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEvent(RespondRuleChange response)
        {
            if (m_settingsMenu != null) m_settingsMenu.CloseWaitingForResponsePopup();
            if (!response.Status) return;
            var unitCap = m_projectMarsGameSettings.UnitCap;
            unitCap.current = Math.Min(response.MaxUnits, m_maxUnitsAllowed);
            m_projectMarsGameSettings.UnitCap = unitCap;
            var budget = m_projectMarsGameSettings.GameBudget;
            budget.current = response.MaxBudget;
            m_projectMarsGameSettings.GameBudget = budget;
            m_projectMarsGameSettings.ProjectMarsTurnStyle = response.BlindMode ? ProjectMarsGameSettingsAsset.TurnStyle.Blind : ProjectMarsGameSettingsAsset.TurnStyle.BuildAndBattle;
            blindMode = response.BlindMode;
            maxBudget = response.MaxBudget;
            ReloadMapAfterSettingsChange();
        }

        void ReloadMapAfterSettingsChange() => TABSSceneManager.ReloadMap();
    }

    // The battle HUD: one ready light per team, indexed by team.
    public class ProjectMarsBattleUserUIManager : MonoBehaviour
    {
        public readonly bool[] TeamReadyShown = new bool[2];

        void Start() { ServiceLocator.GetService<NetworkBattleController>().PlayerIsReadyChanged += OnPlayerIsReadyChanged; }

        public void OnPlayerIsReadyChanged(Team team, bool oldReady, bool isReady) { TeamReadyShown[(int)team] = isReady; }
    }

    public class SettingsProfile
    {
        public readonly Dictionary<string, int> Values = new Dictionary<string, int>();
        public int? MultiplayerMaxUnits, UserPlacementMaxUnits;
    }

    public class SettingsProfileManager
    {
        public SettingsProfile CurrentSettingsProfile { get; set; } = new SettingsProfile();
    }

    // One setting: its value, its slider and whether it can be changed; saved into the current profile.
    public class SettingsInstance
    {
        public string m_settingsKey;
        public int currentValue;
        public float currentSliderValue;
        public bool DisableChanges;

        public SettingsInstance(string key, int value) { m_settingsKey = key; currentValue = value; currentSliderValue = value; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SaveSettings()
        {
            SettingsProfile profile = ServiceLocator.GetService<SettingsProfileManager>().CurrentSettingsProfile;
            if (profile != null) profile.Values[m_settingsKey] = currentValue;
        }

        public void LoadSettings(SettingsProfile profile)
        {
            if (profile.Values.TryGetValue(m_settingsKey, out int value)) { currentValue = value; currentSliderValue = value; }
        }
    }

    public class BattleRadialButton : MonoBehaviour
    {
        public IDatabaseEntity CurrentData { get; set; }
        public bool Unlocked = true, CostShown = true;

        public void HideCostUI() => CostShown = false;
        public void SetUnlockedState(bool unlocked) => Unlocked = unlocked;

        // Shows the entry's cost; a secret unit is locked.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateData()
        {
            CostShown = CurrentData is UnitBlueprint;
            SetUnlockedState(!(CurrentData is UnitBlueprint blueprint && blueprint.IsSecret));
        }
    }

    // The in-battle radial menu of factions: one button per faction.
    public class BattleRadialMenu : MonoBehaviour
    {
        public List<IDatabaseEntity> factionCache = new List<IDatabaseEntity>();
        public List<IDatabaseEntity> addFactionsFactionCache = new List<IDatabaseEntity>();
        public readonly List<BattleRadialButton> Buttons = new List<BattleRadialButton>();
        public UnitBlueprint SelectedUnit;

        public void SetSelectedUnit(UnitBlueprint unit) => SelectedUnit = unit;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BuildCaches()
        {
            factionCache.Clear();
            addFactionsFactionCache.Clear();
            factionCache.AddRange(DM.ContentDatabase.Instance().GetAllFactions());
            PopulateFactionsMenu(factionCache);
        }

        // Online, only the game's own factions are offered.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PopulateFactionsMenu(List<IDatabaseEntity> factionCache)
        {
            factionCache.RemoveAll(e => e is Faction f && (f.IsCustom || f.IsModFaction));
            Initialize(factionCache);
        }

        public void SetUpFactionsForCampaign()
        {
            factionCache.Clear();
            TABSCampaignLevelAsset level = CampaignPlayerDataHolder.GetCurrentLevel();
            if (level != null) factionCache.AddRange(level.AllowedFactions);
            Initialize(factionCache);
        }

        public void Initialize(List<IDatabaseEntity> entities)
        {
            foreach (BattleRadialButton b in Buttons) if (b != null) Destroy(b.gameObject);
            Buttons.Clear();
            foreach (IDatabaseEntity entity in entities)
            {
                var button = new GameObject("RadialButton").AddComponent<BattleRadialButton>();
                button.transform.SetParent(transform, false);
                button.CurrentData = entity;
                button.UpdateData();
                Buttons.Add(button);
            }
        }
    }
}
