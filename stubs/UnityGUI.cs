// Stand-in for Unity's immediate-mode GUI, input system and JsonUtility (not Unity's). The GUI draws
// nothing: each repaint records the boxes, labels, buttons, sliders, windows and textures as text
// lines in Drawn. A click (by button text), a slider value or a mouse drag given by the example is
// handed in through one input pass before the next repaint, as Unity sends input events to OnGUI.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static Color color = Color.white;
        public static int depth;
        public static GUISkin skin { get; } = new();
        /// <summary>What the last repaint drew, one line per element; window contents are indented.</summary>
        public static readonly List<string> Drawn = new();
        static string click;
        static float? slide;
        static Vector2? dragFrom;
        static Vector2 dragBy;
        static bool repaint;
        static string indent = "";
        static int windowId;
        static readonly List<(int id, WindowFunction function)> windows = new();
        static readonly Dictionary<int, Vector2> moves = new();

        public static void Click(string text) => click = text;
        public static void Slide(float value) => slide = value;
        public static void Drag(Vector2 from, Vector2 by) { dragFrom = from; dragBy = by; }
        internal static bool HasInput => click != null || slide != null || dragFrom != null;

        /// <summary>Runs every OnGUI once, each window function after the OnGUI that opened it.</summary>
        internal static void Pass(bool repaintPass, MonoBehaviour[] behaviours)
        {
            repaint = repaintPass;
            if (repaint) Drawn.Clear();
            // Each pass sends one event, either Repaint or a single input event, unlike Unity,
            // which also calls OnGUI with a Layout event before each of the events it delivers.
            Event.current = new Event { type = repaint ? EventType.Repaint : dragFrom != null ? EventType.MouseDrag : EventType.MouseUp, mousePosition = dragFrom ?? Vector2.zero, delta = dragBy };
            foreach (MonoBehaviour behaviour in behaviours)
            {
                Engine.Send(behaviour, "OnGUI");
                foreach (var window in windows.ToArray())
                {
                    windowId = window.id; indent = "  ";
                    window.function(window.id);
                    indent = "";
                }
                windows.Clear();
            }
            if (!repaint) { click = null; slide = null; dragFrom = null; }
        }

        static void Record(string line) { if (repaint) Drawn.Add(indent + line); }

        public static void Box(Rect position, string text, GUIStyle style) => Record($"box \"{text}\"");
        public static void Label(Rect position, string text, GUIStyle style) => Record($"label \"{text}\"");
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Record($"button \"{text}\"");
            if (repaint || click != text) return false;
            click = null;
            return true;
        }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode = ScaleMode.StretchToFill) =>
            Record(FormattableString.Invariant($"texture {position.width:0}x{position.height:0} alpha {color.a:0.00}"));
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            if (!repaint && slide is float chosen) value = Mathf.Clamp(chosen, leftValue, rightValue);
            Record(FormattableString.Invariant($"slider {value:0.##} ({leftValue:0}-{rightValue:0})"));
            return value;
        }
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            if (moves.Remove(id, out Vector2 by)) { clientRect.x += by.x; clientRect.y += by.y; }
            Record(FormattableString.Invariant($"window \"{text}\" at {clientRect.x:0},{clientRect.y:0} size {clientRect.width:0}x{clientRect.height:0}"));
            windows.Add((id, func));
            return clientRect;
        }
        /// <summary>A drag that starts inside the handle moves the window from the next GUI pass.</summary>
        public static void DragWindow(Rect position)
        {
            if (Event.current.type != EventType.MouseDrag || !position.Contains(Event.current.mousePosition)) return;
            moves[windowId] = Event.current.delta;
            Event.current.Use();
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle box = new(), button = new(), label = new();
    }

    public sealed class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public GUIStyleState normal = new();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap; normal.textColor = other.normal.textColor; }
    }

    public sealed class GUIStyleState
    {
        public Color textColor;
    }

    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { MiddleCenter }
    public enum ScaleMode { StretchToFill, ScaleToFit }
    public enum EventType { MouseUp, MouseDrag, Repaint, Used }

    public sealed class Event
    {
        public static Event current { get; internal set; } = new();
        public EventType type;
        public Vector2 mousePosition, delta;
        public void Use() => type = EventType.Used;
    }

    /// <summary>Unity's JSON: public fields only, handed on to Newtonsoft.Json.</summary>
    public static class JsonUtility
    {
        static readonly JsonSerializerSettings settings = new() { ContractResolver = new PublicFields() };
        public static string ToJson(object obj) => JsonConvert.SerializeObject(obj, settings);
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, settings);

        sealed class PublicFields : DefaultContractResolver
        {
            /// <summary>
            /// Every public instance field is written and read in this stub, unlike Unity's
            /// JsonUtility, which leaves out public fields marked NonSerialized and includes
            /// private fields marked SerializeField.
            /// </summary>
            protected override List<MemberInfo> GetSerializableMembers(Type objectType) => objectType.GetFields(BindingFlags.Instance | BindingFlags.Public).Cast<MemberInfo>().ToList();
        }
    }
}

namespace UnityEngine.InputSystem
{
    public sealed class ButtonControl
    {
        internal static readonly List<ButtonControl> all = new();
        bool down;
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }
        public bool wasReleasedThisFrame { get; private set; }
        public ButtonControl() => all.Add(this);
        /// <summary>Sets the physical state; the frame after sees it, with its edge.</summary>
        public void Press(bool pressed) => down = pressed;
        internal void Advance()
        {
            wasPressedThisFrame = down && !isPressed;
            wasReleasedThisFrame = !down && isPressed;
            isPressed = down;
        }
    }

    public sealed class Keyboard
    {
        /// <summary>
        /// A keyboard is always present in this stub, unlike Unity's Input System, where
        /// Keyboard.current is null when no keyboard is connected.
        /// </summary>
        public static Keyboard current { get; } = new();
        public readonly ButtonControl fKey = new(), eKey = new(), escapeKey = new();
    }

    public sealed class Mouse
    {
        public static Mouse current { get; } = new();
        public readonly ButtonControl rightButton = new();
    }
}
