// Stand-in for the game's Assembly-CSharp (not the real game code), written for this project: only what the plug-in uses.
// Landfall.TABC camera, Landfall.TABS_Input actions, and the namespaces the plug-in imports without using a type from them.
using UnityEngine;

namespace Landfall.TABC
{
    public class MainCam : MonoBehaviour
    {
        public static MainCam instance;
        public Camera cam;
        public void Awake() { instance = this; cam = GetComponent<Camera>(); }
    }
}

namespace Landfall.TABS_Input
{
    public class PlayerAction
    {
        public bool WasPressed, IsPressed;
        public void ClearInputState() { WasPressed = IsPressed = false; }
    }

    public class PlayerActions
    {
        public static PlayerActions Instance = new PlayerActions();
        public PlayerAction m_possessAttack3 = new PlayerAction(), m_enterExitBattle = new PlayerAction();
    }
}

namespace Landfall.Abilities { internal class NamespaceAnchor { } }
namespace Landfall.Modding { internal class NamespaceAnchor { } }
namespace Landfall.Network { internal class NamespaceAnchor { } }
namespace Landfall.TABS.AI.Actions { internal class NamespaceAnchor { } }
namespace Landfall.TABS.MatchResults { internal class NamespaceAnchor { } }
namespace Landfall.TABS.Services { internal class NamespaceAnchor { } }
namespace Landfall.TABS.UnitEntity { internal class NamespaceAnchor { } }
namespace Landfall.TABS.WinConditions { internal class NamespaceAnchor { } }
