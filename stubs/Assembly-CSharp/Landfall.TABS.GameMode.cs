// Stand-in for the game's Assembly-CSharp (not the real game code), written for this project: only what the plug-in uses.
// Landfall.TABS game modes, game state, budget, placement brush and placement UI.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Landfall.TABS.AI.Systems;
using Landfall.TABS.Budget;
using Landfall.TABS.Budget.Wallets;
using Landfall.TABS.GameState;
using Landfall.TABS.UnitPlacement;
using TFBGames;
using UnityEngine;
using UnityEngine.Events;
using LayoutUnit = Landfall.TABS.Workshop.TABSCampaignLevelAsset.TABSLayoutUnit;

namespace Landfall.TABS.GameState
{
    public enum GameState { NoneState, Selection, PlacementState, BattleState, Battle, Combat }

    public class GameStateManager
    {
        public GameState GameState { get; private set; }
        public GameState PreviousGameState { get; private set; }
        private void SetState(GameState state) { PreviousGameState = GameState; GameState = state; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnterPlacementState() { SetState(GameState.PlacementState); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnterBattleState() { SetState(GameState.BattleState); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnterNoneState() { SetState(GameState.NoneState); }
    }
}

namespace Landfall.TABS.GameMode
{
    public class GameModeService
    {
        public BaseGameMode CurrentGameMode { get; private set; }
        public void SetGameMode<T>() where T : BaseGameMode, new() { CurrentGameMode = new T(); }
        public bool RestrictedGameMode;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsGameModeRestricted() => RestrictedGameMode;
    }

    public class OnlineMultiplayerGameMode : BaseGameMode
    {
        public OnlineMultiplayerGameMode() { NewBrush(); }

        // The placement brush of the current scene.
        void NewBrush()
        {
            Brush = new GameObject("UnitPlacementBrush").AddComponent<UnitPlacementBrush>();
            var behaviour = new Landfall.TABS.UnitPlacement.BrushBehaviourOnlineMultiplayer();
            behaviour.SetBrush(Brush);
            Brush.BrushBehaviour = behaviour;
        }

        public bool TimePaused, Subscribed = true, BlindUnitsShown;
        public Team? Winner;
        public void Unsubscribe() { Subscribed = false; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RequestEndBattle() { MatchOver = true; ServiceLocator.GetService<GameStateManager>().EnterPlacementState(); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginEndingMatch(Team winningTeam) { Winner = winningTeam; MatchOver = true; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCountDownTimerEnded() { ServiceLocator.GetService<GameStateManager>().EnterBattleState(); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnterPlacementState() { base.OnEnterPlacementState(); SetTimeToPaused(false); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetTimeToPaused(bool paused) { TimePaused = paused; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEnterNewScene() { NewBrush(); TeamLayouts = new TeamLayouts(); ResetMatchVariables(); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowBlindPlacementUnits() { BlindUnitsShown = true; }
    }
}

namespace Landfall.TABS
{
    using Landfall.TABS.GameMode;

    public enum GameModeState { None, Sandbox, Campaign, OnlineMultiplayer }

    public static class ServiceLocator { public static T GetService<T>() => global::ServiceLocator.GetService<T>(); }

    public class TaskSequencer { public bool IsRunning; }
    public class CurtainController { public bool Open; public void OpenCurtains() { Open = true; } }

    public class BaseGameMode
    {
        public BattleBudget BattleBudget = new BattleBudget();
        public UnitPlacementBrush Brush { get; set; }
        public TeamLayouts TeamLayouts = new TeamLayouts();
        public TaskSequencer EnterPlacementStateSequencer = new TaskSequencer();
        public CurtainController CurtainController { get; } = new CurtainController();
        public bool MatchOver, DonePlacing;
        public Team? DecidedWinner;
        public List<Unit> SpawnedUnits = new List<Unit>();

        public void DecideWinner(Team winner, string description) { DecidedWinner = winner; MatchOver = true; }
        public void OnUnitSpawned(Unit unit, Team team) { SpawnedUnits.Add(unit); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnEnterPlacementState() { ResetMatchVariables(); BattleBudget.ResetBudgetAll(); Brush?.OnEnterPlacementState(); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ResetMatchVariables() { MatchOver = false; DecidedWinner = null; DonePlacing = false; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DonePlacingUnits() { DonePlacing = true; }
    }

    public class MainMenuGameMode : BaseGameMode { }

    public class TeamLayouts
    {
        public Dictionary<Team, List<LayoutUnit>> Layouts = new Dictionary<Team, List<LayoutUnit>>();
        public List<LayoutUnit> GetTeamLayout(Team team) => Layouts.TryGetValue(team, out List<LayoutUnit> l) ? l : (Layouts[team] = new List<LayoutUnit>());

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddUnitToLayout(Unit unit, bool campaignUnit)
        {
            if (unit.RuntimeReference == null) unit.RuntimeReference = new RuntimeReference();
            GetTeamLayout(unit.Team).Add(new LayoutUnit { m_unitBlueprint = unit.unitBlueprint, CampaignUnit = campaignUnit, Reference = unit.RuntimeReference, Position = unit.transform.position });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveUnitFromLayout(RuntimeReference reference)
        {
            foreach (List<LayoutUnit> l in Layouts.Values) l.RemoveAll(u => u.Reference == reference);
        }
    }

    public class LastTeamStandingWinCondition
    {
        public BaseGameMode GameMode;
        public TeamSystem TeamSystem;
        public string GetWinDescription() => "LAST_TEAM_STANDING";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUnitDied(Unit unit)
        {
            if (GameMode == null || TeamSystem == null || GameMode.MatchOver) return;
            bool redAlive = TeamSystem.GetWinConditionTeamUnits(Team.Red).Exists(IsAlive), blueAlive = TeamSystem.GetWinConditionTeamUnits(Team.Blue).Exists(IsAlive);
            if (redAlive != blueAlive) GameMode.DecideWinner(redAlive ? Team.Red : Team.Blue, GetWinDescription());
        }
        private static bool IsAlive(Unit u) => u != null && u.data != null && !u.data.Dead;
    }

    public class CountdownTimerService { public bool Subscribed = true; public void Unsubscribe() { Subscribed = false; } }

    public interface ITimeService { void SetState(float timeScale, float duration, bool force); void UnPause(); void Unlock(); }
    public interface INetworkQuitController { bool DidQuit { get; } void QuitMultiplayerGame(bool leaveGame); }
    public interface ISaveLoaderService { Faction[] GetFactionBar(); bool HasUnlockedSecret(string key); }
    // The player's save: the faction bar they keep and the secrets they have unlocked.
    public class SaveLoaderService : ISaveLoaderService
    {
        public Faction[] FactionBar = new Faction[0];
        public List<string> UnlockedSecrets = new List<string>();
        public Faction[] GetFactionBar() => FactionBar;
        public bool HasUnlockedSecret(string key) => UnlockedSecrets.Contains(key);
    }

    public class NetworkQuitController : MonoBehaviour, INetworkQuitController
    {
        public bool DidQuit { get; private set; }
        public bool OpponentQuit, WentToMainMenu;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Disconnected(Photon.Bolt.BoltConnection connection) { OpponentHasQuit(); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OpponentHasQuit() { OpponentQuit = true; HandlePlayerQuit(true); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandlePlayerQuit(bool loadMainMenu) { DidQuit = true; if (loadMainMenu) LoadMainMenu(); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadMainMenu() { WentToMainMenu = true; }
        public void QuitMultiplayerGame(bool leaveGame) { HandlePlayerQuit(leaveGame); }
    }

    public class EscapeMenuHandler : MonoBehaviour
    {
        public static bool InSettings;
        public bool InEscapeMenu;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GoToEscapeMenu() { InEscapeMenu = true; }
    }

    public class MainMenuStateHandler : MonoBehaviour
    {
        public static MainMenuStateHandler Instance;
        public MenuState m_CurrentMenuState;
        public void CloseSettingsUI() { m_CurrentMenuState = default; }
    }

    public class UIScreenInputBlocker
    {
        public static bool BlockInput;
        public static void DoBlockInput(bool block) { BlockInput = block; }
    }

    public class ModalPanel : MonoBehaviour
    {
        public GameObject m_PanelObject;
        public string LastPopUpText;
        public bool WaitPopupOpen, WaitingToShutdown;
        public UnityAction ChoiceYes, ChoiceNo;
        public int PopUpCount;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int PopUp(string popUptext, UnityAction okAction = null, string okText = "OK", float timer = 0f, bool closable = true, string[] formatArgs = null)
        {
            LastPopUpText = popUptext;
            if (m_PanelObject != null) m_PanelObject.SetActive(true);
            return ++PopUpCount;
        }

        public void Choice(string title, string text, UnityAction yes, UnityAction no, string[] buttonTexts) { LastPopUpText = text; ChoiceYes = yes; ChoiceNo = no; }
        public void SetForWaitingToShutdownPopup(bool waiting) { WaitingToShutdown = waiting; }
        public void WaitPopUpWithFocus(string text, bool focus) { LastPopUpText = text; WaitPopupOpen = true; }
        public void CloseWaitPopup(bool logoutDisconnect) { WaitPopupOpen = false; }
        public void ForcePopUpClose() { WaitPopupOpen = false; if (m_PanelObject != null) m_PanelObject.SetActive(false); }
    }

    public class MoneyUI : MonoBehaviour
    {
        public bool Shown = true;
        public void Show() { Shown = true; }
        public void Hide() { Shown = false; }
    }

    public class UnitButton : MonoBehaviour
    {
        public class UnitButtonData
        {
            public UnitBlueprint Unit; public PlacementUI PlacementUI; public bool Unlocked, Secret;
            public UnitButtonData(UnitBlueprint unit, PlacementUI placementUI, bool unlocked, bool secret) { Unit = unit; PlacementUI = placementUI; Unlocked = unlocked; Secret = secret; }
        }
    }

    public class UILayoutGroup : MonoBehaviour
    {
        public List<UnitButton.UnitButtonData> Elements = new List<UnitButton.UnitButtonData>();
        public void AddElement(UnitButton.UnitButtonData data) { Elements.Add(data); }
    }

    public class MaxUnitsController
    {
        public int? MaxUnits;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int? GetMaxUnits() => MaxUnits;
    }

    public class PlacementUI : MonoBehaviour
    {
        public MoneyUI redMoney, blueMoney;
        public GameObject m_ClearRedObject, m_ClearBlueObject;
        public UILayoutGroup unitLayoutGroup;
        public DM.ContentDatabase m_unitDatabase;
        public BattleRadialMenu m_RadialMenu;
        public UnitPlacementBrush m_unitPlacementBrush;
        public bool UIShown, OpposingTeamHidden;
        public Dictionary<Team, string> BudgetTexts = new Dictionary<Team, string>(), CountTexts = new Dictionary<Team, string>();

        void Awake() { MainMenuButtons.AddButton(transform, "StartBattleButton", "Start battle").onClick.AddListener(StartBattle); }

        public void SetBudgetText(Team team, int budget) { BudgetTexts[team] = budget.ToString(); }
        public void SetCountText(Team team, int count, int? max) { CountTexts[team] = max.HasValue ? count + "/" + max.Value : count.ToString(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnterPlacementState() { ShowUI(); AssignInitialUnitToBrush(); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowUI() { UIShown = true; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HideOpposingTeamUI() { OpposingTeamHidden = true; if (blueMoney != null) blueMoney.Hide(); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DrawFactionUnit(UnitBlueprint unit, bool secretUnlocked) { if (unitLayoutGroup != null) unitLayoutGroup.AddElement(new UnitButton.UnitButtonData(unit, this, true, !secretUnlocked)); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AssignInitialUnitToBrush() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClearTeam(Team team) { m_unitPlacementBrush?.ClearTeam(team); OnUnitCountChanged(team); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClearBlue() { ClearTeam(Team.Blue); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUnitCountChanged(Team team)
        {
            BaseGameMode mode = ServiceLocator.GetService<GameModeService>().CurrentGameMode;
            if (mode != null) SetCountText(team, mode.TeamLayouts.GetTeamLayout(team).Count, null);
        }

        // Online the placement button asks the network battle controller to toggle this player's ready state.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartBattle()
        {
            if (!Photon.Bolt.BoltNetwork.IsRunning) { ServiceLocator.GetService<GameStateManager>().EnterBattleState(); return; }
            NetworkBattleController controller = ServiceLocator.GetService<NetworkBattleController>();
            Team team = Photon.Bolt.BoltNetwork.IsServer ? Team.Red : Team.Blue;
            if (controller.IsPlayerReady(team)) controller.PlayerIsNotReady(team); else controller.PlayerIsReady(team);
        }
    }

    public class FactionButton : MonoBehaviour { public Faction Faction; public bool Unlocked = true; public void SetUnlocked(bool unlocked) { Unlocked = unlocked; } }

    public class PlacementFactionBar : MonoBehaviour
    {
        public List<FactionButton> factionButtons = new List<FactionButton>();
        public List<Faction> Factions = new List<Faction>();
        public bool ExpandButtonShown;
        public List<Faction> GetFactionsOnBar() => new List<Faction>(Factions);
        public void AddFactionShard(Faction faction) { Factions.Add(faction); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Spawn() { Spawn(Factions.ToArray(), false); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Spawn(Faction[] factions, bool allowEdit)
        {
            factionButtons = new List<FactionButton>();
            for (int i = 0; i < factions.Length; i++) { FactionButton b = SpawnFaction(factions[i], i); if (b != null) factionButtons.Add(b); }
            FixExpandButton(allowEdit);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public FactionButton SpawnFaction(Faction faction, int index)
        {
            FactionButton button = new GameObject("Faction" + index).AddComponent<FactionButton>();
            button.Faction = faction;
            return button;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FixExpandButton(bool show) { ExpandButtonShown = show || factionButtons.Count > 8; }
    }

    public class FactionGrid : MonoBehaviour
    {
        public List<Faction> Factions = new List<Faction>();
        public void SpawnFaction(Faction faction, ExpandedFactionUI ui) { Factions.Add(faction); }
        public void SetupFactions(Faction[] factions) { Factions = new List<Faction>(factions); }
    }

    public class ExpandedFactionUI : MonoBehaviour
    {
        public FactionGrid LandfallFactionsGrid, m_CustomFactionGrid;
        public Faction[] Factions = new Faction[0];
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PopulateFactions()
        {
            if (LandfallFactionsGrid == null) return;
            foreach (Faction f in Factions) if (!f.IsCustom && !f.IsModFaction) LandfallFactionsGrid.SpawnFaction(f, this);
        }
    }

    public class MultiplayerSettingsMenu : MonoBehaviour
    {
        public int ProposalsSent;
        public bool WaitingForResponse;
        public void CloseWaitingForResponsePopup() { WaitingForResponse = false; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendSettingsProposal() { ProposalsSent++; WaitingForResponse = true; }
    }

    public class SandboxPlacementCamera : MonoBehaviour
    {
        public bool m_isGoingToPos, m_inFreeLook;
        public Vector3 cameraPlacementStartPosition;
        public bool IsResettingRotation { get; private set; }
        public bool IsInFreeLook() => m_inFreeLook;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ExitFreeLook() { m_inFreeLook = false; m_isGoingToPos = true; IsResettingRotation = true; }
    }

    public class Paginator : MonoBehaviour { public int OpenPages; public void OpenPage() { OpenPages++; } }

    public class LevelSelector { public enum LevelType { Sandbox, Campaign } }

    public class LevelSelection : Paginator
    {
        public LevelSelector.LevelType levelType;
        public TABSCampaignAsset m_SelectedCampaignLevel;
        public int CellsSpawned, UnlockedCells;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetLevelGridForCurrentGameType()
        {
            m_SelectedCampaignLevel = CampaignPlayerDataHolder.SelectedCampaign;
            if (m_SelectedCampaignLevel == null) return;
            for (int i = 0; i < m_SelectedCampaignLevel.LevelsInCampaign.Length; i++) SpawnCampaignLevelCell(m_SelectedCampaignLevel.LevelsInCampaign[i], i, i == 0, false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnCampaignLevelCell(TABSCampaignLevelAsset level, int index, bool unlocked, bool newLevel)
        {
            CellsSpawned++;
            if (unlocked) UnlockedCells++;
        }
    }

    public class MapSelectionCanvas : MonoBehaviour
    {
        public GameObject SandboxUI, CampaignUI;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GetGameModeUI()
        {
            if (SandboxUI != null) SandboxUI.SetActive(true);
            if (CampaignUI != null) CampaignUI.SetActive(false);
        }
    }

    public class UIMapSelector : MonoBehaviour
    {
        public string Title;
        public List<string> MapButtons = new List<string>();
        public void ClearMaps() { MapButtons.Clear(); }
        public void ChangeName(string title) { Title = title; }
        public void AddMapButton(string name, UnityAction onClick, bool isCurrent) { MapButtons.Add(name); }
        public void SetUpExplicitVerticalNavigation() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start() { ChangeName("Maps"); }
    }

    public class PlayerCamerasManager
    {
        public int CamerasCount;
        public event Action FoundPlayerCameras;
        public void AddCamera() { CamerasCount++; FoundPlayerCameras?.Invoke(); }
    }

    public class ProjectMarsGameSettingsAsset : UnityEngine.Object
    {
        public enum TurnStyle { BuildAndBattle, Blind }
        public struct Setting { public float current; }
        public Setting UnitCap { get; set; }
        public Setting GameBudget { get; set; }
        public TurnStyle ProjectMarsTurnStyle { get; set; }
    }

    public class MultiplayerSessionMetadata
    {
        public const string HostPlayerDisplayNameKey = "HostPlayerDisplayName";
        public MapAsset.MapType RoomMapType { get; set; }
        public int RoomMapIndex { get; set; }
        public string HostPlayerDisplayName;
        public bool HostRoomIsPublic { get; set; } = true;
    }

    public class NetworkIDGenerator
    {
        public int Start, End, Next;
        public bool Reverse;
        public NetworkIDGenerator(int start, int end, bool reverse) { Start = start; End = end; Reverse = reverse; Next = reverse ? end : start; }
    }

    public class BrushBehaviourBase
    {
        protected UnitPlacementBrush m_unitPlacementBrush;
        public UnitPlacementBrush UnitPlacementBrush => m_unitPlacementBrush;
        public void SetBrush(UnitPlacementBrush brush) { m_unitPlacementBrush = brush; }
        // The team placement areas: Red holds the half x < 0, Blue the half x >= 0.
        public Team GetTeamAreaAtPosition(Vector3 position, out Quaternion rotation) { rotation = Quaternion.identity; return position.x < 0f ? Team.Red : Team.Blue; }
        public virtual void RemoveUnit(Unit unit, bool forRemotePlayer) { if (unit != null) Remove(unit, unit.Team); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Unit Place(UnitBlueprint blueprint, Team team, Vector3 position, Quaternion rotation, bool spawnRiders)
        {
            return m_unitPlacementBrush?.PlaceUnitInternal(blueprint, team, position, rotation, true, null, true, false, true, 0);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Remove(Unit unit, Team team) { m_unitPlacementBrush?.RemoveUnitInternal(unit, team); }
    }

    public class LocalMultiplayerWallet : BaseWallet
    {
        public int budget, originalBudget;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanAfford(int value) => IsInfinite() || budget >= value;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpendAmount(int value) { if (!IsInfinite()) budget -= value; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReturnAmount(int value) { if (!IsInfinite()) budget += value; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetBudget(int value) { budget = value; originalBudget = value; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetMaxBudget() => originalBudget;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ResetBudget() { budget = originalBudget; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsInfinite() => originalBudget <= 0;
    }
}

namespace Landfall.TABS.Budget.Wallets
{
    public class BaseWallet { protected Team m_team; public Team Team { get => m_team; set => m_team = value; } }
}

namespace Landfall.TABS.Budget
{
    public class BattleBudget
    {
        public Dictionary<Team, LocalMultiplayerWallet> m_teamBudgets = new Dictionary<Team, LocalMultiplayerWallet>();
        private LocalMultiplayerWallet Wallet(Team team)
        {
            if (!m_teamBudgets.TryGetValue(team, out LocalMultiplayerWallet w)) m_teamBudgets[team] = w = new LocalMultiplayerWallet { Team = team };
            return w;
        }
        public int GetBudget(Team team) => Wallet(team).budget;
        public int GetMaxBudget(Team team) => Wallet(team).GetMaxBudget();
        public void SpendAmount(Team team, int value) { Wallet(team).SpendAmount(value); }
        public void ReturnAmount(Team team, int value) { Wallet(team).ReturnAmount(value); }
        public void ResetBudget(Team team) { Wallet(team).ResetBudget(); }
        public void SetBudget(Team team, int value) { Wallet(team).SetBudget(value); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetBudget(int value) { SetBudget(Team.Red, value); SetBudget(Team.Blue, value); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ResetBudgetAll() { ResetBudget(Team.Red); ResetBudget(Team.Blue); }
    }
}

namespace Landfall.TABS.UnitPlacement
{
    public class UnitPlacementBrush : MonoBehaviour
    {
        public BrushBehaviourBase BrushBehaviour { get; set; }
        public DatabaseID BrushUnit;
        public bool InBattle;
        public void SetBrushUnit(DatabaseID unit) { BrushUnit = unit; }
        public List<Unit> PlacedUnits = new List<Unit>();

        private BaseGameMode Mode => ServiceLocator.GetService<Landfall.TABS.GameMode.GameModeService>().CurrentGameMode;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Unit PlaceUnitInternal(UnitBlueprint blueprint, Team team, Vector3 position, Quaternion rotation, bool addToLayout, RuntimeReference runtimeReference, bool costsBudget, bool campaignUnit, bool checkUserPlacementMaxUnits, int martianInstanceId)
        {
            if (blueprint == null) return null;
            BaseGameMode mode = Mode;
            int cost = blueprint.GetUnitCost(true);
            if (costsBudget && mode != null)
            {
                if (mode.BattleBudget.GetMaxBudget(team) > 0 && mode.BattleBudget.GetBudget(team) < cost) return null;
                mode.BattleBudget.SpendAmount(team, cost);
            }
            Unit unit = blueprint.Spawn(position, rotation, team);
            if (runtimeReference != null) unit.RuntimeReference = runtimeReference;
            PlacedUnits.Add(unit);
            if (addToLayout && mode != null) mode.TeamLayouts.AddUnitToLayout(unit, campaignUnit);
            // Online, a unit the host spawns gets its networked unit, whoever placed it.
            if (Photon.Bolt.BoltNetwork.IsServer) ServiceLocator.GetService<TFBGames.NetworkUnitsManager>().OnSpawnedUnit(unit);
            return unit;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveUnitInternal(Unit unit, Team team)
        {
            if (unit == null || !PlacedUnits.Remove(unit)) return;
            BaseGameMode mode = Mode;
            if (mode != null)
            {
                mode.BattleBudget.ReturnAmount(team, unit.unitBlueprint != null ? unit.unitBlueprint.GetUnitCost(true) : 0);
                if (unit.RuntimeReference != null) mode.TeamLayouts.RemoveUnitFromLayout(unit.RuntimeReference);
            }
            Destroy(unit.gameObject);
        }

        public void PlaceLayoutUnitInternal(LayoutUnit unit, Team team, bool addToLayout, Quaternion unitRotation, bool fromLayout)
        {
            PlaceUnitInternal(unit.m_unitBlueprint, team, unit.Position, unitRotation, addToLayout, unit.Reference, !fromLayout, unit.CampaignUnit, false, 0);
        }

        public void ClearTeam(Team team) { foreach (Unit u in PlacedUnits.ToArray()) if (u != null && u.Team == team) RemoveUnitInternal(u, team); }
        public void OnEnterPlacementState() { InBattle = false; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEnterBattleState() { InBattle = true; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update() { PlacedUnits.RemoveAll(u => u == null); }
    }

    public class BrushBehaviourOnlineMultiplayer : BrushBehaviourBase
    {
        public Team LocalTeam = Team.Red;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanPlayerPlaceUnits(Team team, bool forRemotePlayer) => forRemotePlayer || team == LocalTeam;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanPlace(UnitBlueprint unitToSpawn, Vector3 position, Quaternion rotation) => unitToSpawn != null && CanPlayerPlaceUnits(LocalTeam, false);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Unit PlaceUnit(UnitBlueprint blueprint, Team team, Vector3 worldPosition, Quaternion rotation, bool isCampaignUnit, bool forRemotePlayer, int martianInstanceId)
        {
            if (!CanPlayerPlaceUnits(team, forRemotePlayer)) return null;
            return m_unitPlacementBrush?.PlaceUnitInternal(blueprint, team, worldPosition, rotation, true, null, true, isCampaignUnit, true, martianInstanceId);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void RemoveUnit(Unit unit, bool forRemotePlayer)
        {
            if (unit != null && CanPlayerPlaceUnits(unit.Team, forRemotePlayer)) m_unitPlacementBrush?.RemoveUnitInternal(unit, unit.Team);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlaceLayoutUnit(TABSCampaignLevelAsset.TABSLayoutUnit unit, Team team, Quaternion unitRotation)
        {
            m_unitPlacementBrush?.PlaceLayoutUnitInternal(unit, team, false, unitRotation, !unit.CampaignUnit);
        }
    }
}
