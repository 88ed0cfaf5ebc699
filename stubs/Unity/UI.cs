// Stand-in for the Unity engine's assets, physics, particles, animator and UI types the mod
// touches (RectTransform, Image, Button, Slider, UnityEvent, EventSystem), TextMesh Pro's text
// and the game's GUI input field. No rendering: they hold the state a screen would show.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        /// <summary>
        /// These layout fields are independent here: changing anchoredPosition leaves offsetMin,
        /// offsetMax and localPosition unchanged, unlike Unity, where they are derived from one
        /// another.
        /// </summary>
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta = new Vector2(100f, 100f);
        public Vector2 offsetMin;
        public Vector2 offsetMax;
    }

    public sealed class Sprite : Object
    {
        public static Sprite Create(string name) => new Sprite { name = name };
    }

    /// <summary>A set of named assets. StandIn bundles register a factory by bundle name.</summary>
    public sealed class AssetBundle : Object
    {
        private static readonly Dictionary<string, Func<System.Reflection.Assembly, AssetBundle>> Known = new Dictionary<string, Func<System.Reflection.Assembly, AssetBundle>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        public static void Register(string bundleName, Func<System.Reflection.Assembly, AssetBundle> build) => Known[bundleName] = build;
        internal static AssetBundle Open(string bundleName, System.Reflection.Assembly owner)
            => Known.TryGetValue(bundleName, out var build) ? build(owner) : null;

        public void Add(string assetName, Object asset) => assets[assetName] = asset;
        public T LoadAsset<T>(string assetName) where T : Object
            => assets.TryGetValue(assetName, out Object found) ? found as T : null;
        public string[] GetAllAssetNames() => new List<string>(assets.Keys).ToArray();
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity;
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public class ParticleSystem : Component
    {
        public bool isPlaying;
        public int plays;
        public void Play(bool withChildren = true) { isPlaying = true; plays++; }
        /// <summary>
        /// Both arguments are ignored and isPlaying drops at once; in Unity, StopEmittingAndClear
        /// also removes live particles, and after StopEmitting the system keeps playing until those
        /// particles die.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior behavior) { isPlaying = false; }
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
        public bool GetBool(string name) => bools.TryGetValue(name, out bool v) && v;
        public void SetBool(string name, bool value) => bools[name] = value;
        /// <summary>
        /// Does nothing here, unlike Unity, which sets the trigger parameter for the controller.
        /// </summary>
        public void SetTrigger(string name) { }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public enum UnityEventCallState { Off, EditorAndRuntime, RuntimeOnly }

    /// <summary>Listeners in two lists: persistent ones (set up in the scene, kept by Instantiate)
    /// and runtime ones (added by code, not copied).</summary>
    public abstract class UnityEventBase : ICloneOnInstantiate
    {
        internal readonly List<(Delegate Call, UnityEventCallState State)> persistent = new List<(Delegate, UnityEventCallState)>();
        internal readonly List<Delegate> runtime = new List<Delegate>();

        public int GetPersistentEventCount() => persistent.Count;
        public void SetPersistentListenerState(int index, UnityEventCallState state) => persistent[index] = (persistent[index].Call, state);
        public void RemoveAllListeners() => runtime.Clear();

        protected void Fire(params object[] args)
        {
            // DynamicInvoke wraps a listener's exception in TargetInvocationException, unlike
            // Unity, whose events let the listener's own exception through.
            foreach (var (call, state) in persistent.ToArray()) if (state != UnityEventCallState.Off) call.DynamicInvoke(args);
            foreach (Delegate call in runtime.ToArray()) call.DynamicInvoke(args);
        }

        public object CloneForInstantiate()
        {
            UnityEventBase copy = (UnityEventBase)Activator.CreateInstance(GetType());
            copy.persistent.AddRange(persistent);
            return copy;
        }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => runtime.Add(call);
        /// <summary>Stand-in only: a listener as the scene would have wired it.</summary>
        public void AddPersistentListener(UnityAction call) => persistent.Add((call, UnityEventCallState.RuntimeOnly));
        public void Invoke() => Fire();
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => runtime.Add(call);
        public void AddPersistentListener(UnityAction<T0> call) => persistent.Add((call, UnityEventCallState.RuntimeOnly));
        public void Invoke(T0 arg) => Fire(arg);
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) { currentSelectedGameObject = selected; }
        private void Awake() { current = this; }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }

    public class Selectable : Behaviour
    {
        public bool interactable = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class Slider : Selectable
    {
        public float minValue;
        public float maxValue = 1f;
        /// <summary>
        /// A plain field with no clamping to minValue and maxValue and no change event, unlike
        /// Unity's Slider.value.
        /// </summary>
        public float value;
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center, Right }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
        public TextAlignmentOptions alignment;
        public bool enableAutoSizing;
        public float fontSizeMin;
        public float fontSizeMax;
    }

    public class TextMeshProUGUI : TMP_Text { }
}

namespace GUIFramework
{
    using TMPro;
    using UnityEngine;

    /// <summary>Stand-in for the game's text input field.</summary>
    public class GuiInputField : UnityEngine.UI.Selectable
    {
        public class TextEvent : UnityEvent<string> { }
        public TextEvent onValueChanged = new TextEvent();
        public TextEvent onEndEdit = new TextEvent();
        public TextEvent onSubmit = new TextEvent();
        public TextEvent onSelect = new TextEvent();
        public TextEvent onDeselect = new TextEvent();
        public UnityEngine.UI.Graphic placeholder;
        public TMP_Text textComponent;
        public string m_text = "";
        [System.NonSerialized] private bool focused;

        public string text
        {
            get => m_text;
            set { if (m_text == value) return; SetTextWithoutNotify(value); onValueChanged.Invoke(value); }
        }

        public void SetTextWithoutNotify(string value)
        {
            m_text = value ?? "";
            if (textComponent != null) textComponent.text = m_text;
        }

        public bool isFocused => focused;
        public void ActivateInputField() { focused = true; }
        public void DeactivateInputField() { focused = false; }
    }
}
