// Stand-in for Unity's UI: Canvas, CanvasGroup, the UnityEngine.UI components (Image, Button, CanvasScaler,
// GraphicRaycaster, Selectable and its Navigation), UnityEvent with its persistent and runtime listeners,
// and the EventSystem. Nothing is drawn or clicked by a pointer: these hold colours, settings and
// listeners. UI components require a RectTransform, which AddComponent puts in the Transform's place.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    /// <summary>Components the component needs on its GameObject; AddComponent adds them first, as in Unity.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        /// <summary>
        /// Only a one-type constructor and m_Type0 exist here; Unity's RequireComponent also takes
        /// two or three types, kept in m_Type1 and m_Type2.
        /// </summary>
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public Type m_Type0;
    }

    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public Canvas(IntPtr pointer) : base(pointer) { }
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public CanvasGroup(IntPtr pointer) : base(pointer) { }
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}

namespace UnityEngine.UI
{
    /// <summary>
    /// Unity's Graphic is abstract and also requires a CanvasRenderer; here it can be added as is,
    /// and only a RectTransform comes with it.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class Graphic : MonoBehaviour
    {
        public Graphic(IntPtr pointer) : base(pointer) { }
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class MaskableGraphic : Graphic
    {
        public MaskableGraphic(IntPtr pointer) : base(pointer) { }
    }

    public class Image : MaskableGraphic
    {
        public Image(IntPtr pointer) : base(pointer) { }
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
    }

    public class Selectable : MonoBehaviour
    {
        public Selectable(IntPtr pointer) : base(pointer) { }
        public bool interactable { get; set; } = true;
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
        public Graphic targetGraphic { get; set; }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public Button(IntPtr pointer) : base(pointer) { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1, ConstantPhysicalSize = 2 }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }

        public CanvasScaler(IntPtr pointer) : base(pointer) { }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public float referencePixelsPerUnit { get; set; } = 100f;
    }

    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : MonoBehaviour
    {
        public GraphicRaycaster(IntPtr pointer) : base(pointer) { }
    }
}

namespace UnityEngine.Events
{
    public enum UnityEventCallState { Off = 0, EditorAndRuntime = 1, RuntimeOnly = 2 }

    /// <summary>A delegate the interop layer wraps; made from a System.Action.</summary>
    public sealed class UnityAction : Il2CppSystem.Object
    {
        private readonly Action action;
        public UnityAction(Action action) { this.action = action; }
        public static implicit operator UnityAction(Action action) => action == null ? null : new UnityAction(action);
        public void Invoke() => action();
    }

    /// <summary>A listener saved with the scene: a method of an object, called by name.</summary>
    internal sealed class PersistentCall
    {
        public Object target;
        public string methodName;
        public UnityEventCallState callState = UnityEventCallState.RuntimeOnly;
    }

    public abstract class UnityEventBase : Il2CppSystem.Object
    {
        internal List<PersistentCall> m_PersistentCalls = new List<PersistentCall>();

        public int GetPersistentEventCount() => m_PersistentCalls.Count;
        public void SetPersistentListenerState(int index, UnityEventCallState state) => m_PersistentCalls[index].callState = state;

        /// <summary>Calls the persistent listeners that are on, by name on their target.</summary>
        protected void InvokePersistent()
        {
            foreach (PersistentCall call in m_PersistentCalls.ToArray())
            {
                if (call.callState == UnityEventCallState.Off || call.target == null) continue;
                // Only instance methods with no parameters are looked up; Unity's persistent calls
                // may also pass one int, float, string, bool or object argument.
                MethodInfo m = call.target.GetType().GetMethod(call.methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (m == null) throw new MissingMethodException(call.target.GetType().Name, call.methodName);
                m.Invoke(call.target, null);
            }
        }
    }

    public class UnityEvent : UnityEventBase
    {
        [NonSerialized] private readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveAllListeners() => listeners.Clear();

        /// <summary>Persistent listeners first, then the ones added at run time, as Unity calls them.</summary>
        public void Invoke()
        {
            InvokePersistent();
            foreach (UnityAction a in listeners.ToArray()) a.Invoke();
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        /// <summary>
        /// Unity also keeps enabled systems in a list whose first entry is current, but lets
        /// current be set, which moves that system to the front; this stub has no setter.
        /// </summary>
        private static readonly List<EventSystem> systems = new List<EventSystem>();

        public EventSystem(IntPtr pointer) : base(pointer) { }

        /// <summary>The first enabled event system.</summary>
        public static EventSystem current => systems.Count > 0 ? systems[0] : null;

        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;

        private void OnEnable() => systems.Add(this);
        private void OnDisable() => systems.Remove(this);
    }
}
