// Stand-in for the game's Assembly-CSharp (not the real game code), written for this project: only what the plug-in uses.
// Global-namespace game types: service locator, scene manager, menus, settings, input, possession camera, localisation.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GamepadUI.StateManager.Core;
using Landfall.TABS;
using Landfall.TABS.AI.Systems;
using Landfall.TABS.GameMode;
using TFBGames;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

// Creates each service once on first request: a component on its own kept GameObject, or a plain object.
// An interface or abstract type resolves to the first concrete type in this assembly that implements it.
public static class ServiceLocator
{
    static readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

    public static T GetService<T>()
    {
        Type type = typeof(T);
        if (type.IsInterface || type.IsAbstract)
            type = typeof(ServiceLocator).Assembly.GetTypes().FirstOrDefault(t => !t.IsAbstract && !t.IsInterface && typeof(T).IsAssignableFrom(t));
        if (type == null) return default;
        if (services.TryGetValue(type, out object s) && !(s is UnityEngine.Object o && o == null)) return (T)s;
        if (typeof(Component).IsAssignableFrom(type))
        {
            var go = new GameObject(type.Name);
            UnityEngine.Object.DontDestroyOnLoad(go);
            s = go.AddComponent(type);
        }
        else s = Activator.CreateInstance(type, true);
        services[type] = s;
        return (T)s;
    }
}

// Scenes: the main menu, a map scene with the GameScene loaded additively on top.
public static class TABSSceneManager
{
    public const string MainMenuScene = "MainMenu", GameScene = "GameScene";
    static bool inMainMenu = true, inGameScene;
    public static MapAsset CurrentLoadedMap { get; private set; }
    public static bool IsLoading { get; private set; }

    static TABSSceneManager() { SceneManager.sceneLoaded += OnSceneLoaded; }

    public static bool IsInMainMenuScene() => inMainMenu;
    public static bool IsInGameScene() => inGameScene;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LoadMap(MapAsset map, bool invokeExistingDismissActionOfPopupPanel = false)
    {
        IsLoading = true;
        CurrentLoadedMap = map;
        SceneManager.LoadScene(map != null && !string.IsNullOrEmpty(map.MapName) ? map.MapName : "Map", LoadSceneMode.Single);
        SceneManager.LoadScene(GameScene, LoadSceneMode.Additive);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LoadCampaign(TABSCampaignLevelAsset level) => LoadMap(level?.MapAsset, false);

    public static void ReloadMap() => LoadMap(CurrentLoadedMap, false);

    public static void LoadMainMenu()
    {
        IsLoading = true;
        CurrentLoadedMap = null;
        SceneManager.LoadScene(MainMenuScene, LoadSceneMode.Single);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (mode == LoadSceneMode.Single) { inMainMenu = scene.name == MainMenuScene; inGameScene = false; }
        if (mode == LoadSceneMode.Additive || inMainMenu) IsLoading = false;
        if (scene.name != GameScene) return;
        // The battle scene: the game starts it in no state and the online game mode enters it; it holds
        // the placement screen, the online battle controller, the player's camera (found by the camera
        // manager) and, online, the possession controller.
        inGameScene = true;
        ServiceLocator.GetService<Landfall.TABS.GameState.GameStateManager>().EnterNoneState();
        (ServiceLocator.GetService<GameModeService>().CurrentGameMode as OnlineMultiplayerGameMode)?.OnEnterNewScene();
        new GameObject("PlacementUI").AddComponent<PlacementUI>();
        ServiceLocator.GetService<NetworkBattleController>();
        var camera = new GameObject("Main Camera");
        camera.AddComponent<Camera>();
        camera.AddComponent<MainCam>();
        camera.AddComponent<CameraAbilityPossess>();
        if (Photon.Bolt.BoltNetwork.IsRunning) new GameObject("PossessedNetworkUnitController").AddComponent<PossessedNetworkUnitController>();
        ServiceLocator.GetService<PlayerCamerasManager>().AddCamera();
    }
}

// The game camera under its global name; instance is the same camera as Landfall.TABC.MainCam.instance.
public class MainCam : Landfall.TABC.MainCam { }

public class CanvasToggle : MonoBehaviour
{
    public bool IsOn = true;
    public void TurnOn() => IsOn = true;
    public void TurnOff() => IsOn = false;
}

public class LocalizeText : MonoBehaviour
{
    public bool Localized = true;
    public string LocaleID;
}

public class Localizer
{
    public enum Language { English, French, Italian, German, Spanish, Portuguese, Russian, Chinese, Japanese }
    public static Language m_locale;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetLanguage(Language language) { m_locale = language; }
}

public class MenuFadeEffects { public float fadeValue; }
public class MenuPostEffects { public float dofAmount; }

// The main menu's button column. Start builds the buttons under m_ButtonsContainer.
public class MainMenuButtons : UIComponentMainMenu
{
    public static MainMenuButtons Instance;
    public Transform m_ButtonsContainer;
    public Button m_ProjectMarsButton, m_MultiplayerButton;
    public MenuFadeEffects m_FadeEffects = new MenuFadeEffects();
    public MenuPostEffects m_PostEffects = new MenuPostEffects();
    public List<Button> NavigationOrder = new List<Button>();

    void Awake() { Instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        if (m_ButtonsContainer == null) m_ButtonsContainer = new GameObject("Buttons").transform;
        m_ButtonsContainer.SetParent(transform, false);
        m_ProjectMarsButton = AddButton("ProjectMarsButton", "Online");
        m_MultiplayerButton = AddButton("MultiplayerButton", "Local multiplayer");
        RebuildNavigation();
    }

    Button AddButton(string objectName, string label) => AddButton(m_ButtonsContainer, objectName, label);

    // A uGUI button under the parent, with its label as a LocalizeText.
    public static Button AddButton(Transform parent, string objectName, string label)
    {
        var go = new GameObject(objectName);
        go.transform.SetParent(parent, false);
        var text = new GameObject("Text").AddComponent<LocalizeText>();
        text.transform.SetParent(go.transform, false);
        text.LocaleID = label;
        return go.AddComponent<Button>();
    }

    void RebuildNavigation()
    {
        NavigationOrder.Clear();
        foreach (Transform child in m_ButtonsContainer)
        {
            var b = child.GetComponent<Button>();
            if (b != null && child.gameObject.activeSelf) NavigationOrder.Add(b);
        }
    }

    void SetButtonsInteractive(bool interactive)
    {
        foreach (var b in m_ButtonsContainer.GetComponentsInChildren<Button>(true)) b.interactable = interactive;
    }
}

public class EscapeMenuComponent : UIComponent
{
    public int? m_waitForMultiplayerToEndOpenPanelId;
    public bool BlurShown;

    public void ShowBackgroundBlur(bool show) { BlurShown = show; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnClose() { IsActive = false; }

    // Leaves the online game and waits (behind a popup) until the network has shut down.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QuitMultiplayerAndWaitForItToEnd()
    {
        m_waitForMultiplayerToEndOpenPanelId = ServiceLocator.GetService<ModalPanel>().PopUp("Waiting for the game to end", null, "OK", 0f, false, null);
        ServiceLocator.GetService<Landfall.TABS.INetworkQuitController>().QuitMultiplayerGame(true);
        ServiceLocator.GetService<INetworkService>().ShutdownAsync(e => { m_waitForMultiplayerToEndOpenPanelId = null; TABSSceneManager.LoadMainMenu(); });
    }
}

public class SettingsHandler : UIComponent
{
    public const int BugsTab = 4;
    public int CurrentTab = -1;
    public bool CenterMessageShown;
    public string CenterMessage;

    public void ShowCenterMessage(bool show, string message) { CenterMessageShown = show; CenterMessage = message; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public SettingsInstance[] GetSettingsForTab(int tabID)
    {
        var global = ServiceLocator.GetService<GlobalSettingsHandler>();
        return tabID == BugsTab && (Photon.Bolt.BoltNetwork.IsRunning || !TFBGames.Achievements.Bugs._DLC_ACTIVATED)
            ? new SettingsInstance[0]
            : global.SettingsForTab(tabID);
    }

    // The bugs tab is not available in online games: a centre message says so.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenSettingsMenu(int tabID)
    {
        CurrentTab = tabID;
        IsActive = true;
        bool empty = GetSettingsForTab(tabID).Length == 0;
        ShowCenterMessage(tabID == BugsTab && empty, tabID == BugsTab && empty ? "Bugs are not available here" : null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OkGoBack() { foreach (var s in GetSettingsForTab(CurrentTab)) s.SaveSettings(); OnClose(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnClose() { IsActive = false; CurrentTab = -1; }
}

public class GlobalSettingsHandler
{
    public SettingsInstance[] GameplaySettings =
    {
        new SettingsInstance("GAMEPLAY_RESTRICT_UNITS", 0), new SettingsInstance("GAMEPLAY_OVERRIDE_PLACEMENT_LIMIT", 0),
        new SettingsInstance("GAMEPLAY_HEALTHBAR_SIZE", 1),
    };
    public SettingsInstance[] BugsSettings = { new SettingsInstance("BUG_NO_GRAVITY", 0), new SettingsInstance("BUG_BIG_HEADS", 0) };

    public SettingsInstance[] SettingsForTab(int tabID) => tabID == SettingsHandler.BugsTab ? BugsSettings : GameplaySettings;
    public SettingsInstance GetSettingsInstance(string key) => GameplaySettings.Concat(BugsSettings).FirstOrDefault(s => s.m_settingsKey == key);
}

// Input of one unit: the keyboard while the player controls it, the network while it is remotely controlled.
public class GeneralInput : MonoBehaviour, IRemotelyControllable
{
    public Vector3 inputDirection;
    public bool hasControl;
    public bool AllowRotationChange = true;
    public Transform Direction;

    public bool IsRemotelyControlled
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get;
        private set;
    }

    public void SetIsRemotelyControlled(bool isRemotelyControlled) { IsRemotelyControlled = isRemotelyControlled; }

    public void SetRotation(Quaternion rotation)
    {
        if (AllowRotationChange && Direction != null) Direction.rotation = rotation;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (!hasControl || IsRemotelyControlled) return;
        inputDirection = new Vector3(Axis(KeyCode.D, KeyCode.A), 0f, Axis(KeyCode.W, KeyCode.S));
    }

    static float Axis(KeyCode plus, KeyCode minus) => (Input.GetKey(plus) ? 1f : 0f) - (Input.GetKey(minus) ? 1f : 0f);
}

public class SetAnimationByInput : MonoBehaviour
{
    public AnimationHandler anim;
}

public class RuntimeReferenceService
{
    public readonly Dictionary<RuntimeReference, object> References = new Dictionary<RuntimeReference, object>();

    public RuntimeReference CreateReference<T>(T target)
    {
        var reference = new RuntimeReference();
        References[reference] = target;
        return reference;
    }
}

// The camera's possession ability: enters the unit it aims at and hands it to the player.
public class CameraAbilityPossess : MonoBehaviour
{
    public Unit currentUnit;
    public Rigidbody targetRig;
    public Team MyTeam;
    public event Action UnitEntered, UnitExited;

    // The rig of the own-team unit closest to where the camera looks.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Rigidbody FindTargetRig()
    {
        List<Unit> allUnits = ServiceLocator.GetService<TeamSystem>().GetTeamUnits(MyTeam);
        Unit best = null;
        float bestDot = -2f;
        foreach (Unit unit in allUnits)
        {
            if (unit == null || unit.data == null || unit.data.mainRig == null) continue;
            float dot = Vector3.Dot(transform.forward, (unit.data.mainRig.position - transform.position).normalized);
            if (dot > bestDot) { bestDot = dot; best = unit; }
        }
        targetRig = best != null ? best.data.mainRig : null;
        return targetRig;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnterUnit(Unit unitAPI)
    {
        if (unitAPI == null) return;
        if (currentUnit != null) ExitUnit();
        currentUnit = unitAPI;
        var input = unitAPI.GetComponentInChildren<GeneralInput>();
        if (input != null) input.hasControl = true;
        if (unitAPI.api != null) unitAPI.api.IsPossessed = true;
        UnitEntered?.Invoke();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExitUnit()
    {
        Unit unit = currentUnit;
        if (unit == null) return;
        currentUnit = null;
        var input = unit.GetComponentInChildren<GeneralInput>();
        if (input != null) input.hasControl = false;
        if (unit.api != null) unit.api.IsPossessed = false;
        UnitExited?.Invoke();
    }
}
