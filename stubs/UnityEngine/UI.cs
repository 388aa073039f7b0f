// Stand-in for UnityEngine's UI, Events and SceneManagement modules, TextMesh Pro and Unity.Entities,
// written for this project: only what the plug-in uses (plain data holders).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveListener(UnityAction call) => listeners.Remove(call);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke() { foreach (var l in listeners.ToArray()) l(); }
    }
}

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour, IRectComponent
    {
        public class ButtonClickedEvent : UnityEngine.Events.UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        public bool interactable { get; set; } = true;
    }

    public class Text : MonoBehaviour, IRectComponent
    {
        public string text { get; set; } = "";
        public int fontSize { get; set; } = 14;
        public Color color { get; set; } = Color.white;
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public Font font { get; set; }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal Scene(string name) { this.name = name; }
        public string name { get; }
    }

    // LoadScene completes at once: in Single mode it destroys every root object not kept by
    // DontDestroyOnLoad, then raises sceneLoaded.
    public static class SceneManager
    {
        static Scene active = new Scene("Main");
        public static event UnityEngine.Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => active;
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            var scene = new Scene(sceneName);
            // Unity finishes a LoadScene call only in a later frame, but here the old roots are
            // gone, the active scene has changed and sceneLoaded has fired before the call
            // returns.
            if (mode == LoadSceneMode.Single) { EngineLoop.UnloadScene(); active = scene; }
            sceneLoaded?.Invoke(scene, mode);
        }
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.MonoBehaviour, UnityEngine.IRectComponent
    {
        public string text { get; set; } = "";
    }
}

namespace Unity.Entities
{
    public class GameObjectEntity : UnityEngine.MonoBehaviour { }
}
