// Stand-in for UnityEngine.UIElements (not Unity): a real element tree with classes, inline
// styles, callbacks, values and a scheduler. Stylesheets are kept, not applied: there is no
// styling or layout engine, so layout and contentRect are whatever the host sets.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.EditorCoroutines.Editor;

namespace UnityEngine.UIElements
{
    public enum DisplayStyle { Flex, None }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround }
    public enum Position { Relative, Absolute }
    public enum Overflow { Visible, Hidden }
    public enum WhiteSpace { Normal, NoWrap }
    public enum PickingMode { Position, Ignore }
    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }
    public enum ScrollerVisibility { Auto, AlwaysVisible, Hidden }
    public enum SliderDirection { Horizontal, Vertical }
    public enum LineCap { Butt, Round }

    public struct Length
    {
        public float value;
        public bool percent, auto;
        public static Length Percent(float value) => new Length { value = value, percent = true };
        public static Length Auto() => new Length { auto = true };
        public override string ToString() => auto ? "auto" : percent ? $"{value}%" : $"{value}px";
    }

    public struct StyleLength
    {
        public Length value;
        public static implicit operator StyleLength(float pixels) => new StyleLength { value = new Length { value = pixels } };
        public static implicit operator StyleLength(Length length) => new StyleLength { value = length };
    }

    public struct StyleColor
    {
        public Color value;
        public StyleColor(Color color) { value = color; }
        public static implicit operator StyleColor(Color color) => new StyleColor(color);
    }

    /// <summary>The inline style: keeps what is set.</summary>
    public class InlineStyle
    {
        public DisplayStyle display { get; set; }
        public FlexDirection flexDirection { get; set; }
        public Align alignItems { get; set; }
        public Justify justifyContent { get; set; }
        public Position position { get; set; }
        public Overflow overflow { get; set; }
        public WhiteSpace whiteSpace { get; set; }
        public FontStyle unityFontStyleAndWeight { get; set; }
        public StyleLength width { get; set; }
        public StyleLength height { get; set; }
        public StyleLength left { get; set; }
        public StyleLength top { get; set; }
        public StyleLength flexBasis { get; set; }
        public StyleLength fontSize { get; set; }
        public StyleLength marginLeft { get; set; }
        public StyleLength marginRight { get; set; }
        public StyleLength marginTop { get; set; }
        public StyleLength marginBottom { get; set; }
        public float flexGrow { get; set; }
        public float flexShrink { get; set; }
        public float opacity { get; set; } = 1;
        public StyleColor color { get; set; }
        public StyleColor backgroundColor { get; set; }
    }

    public class StyleSheet : Object
    {
        public string text;
    }

    public class VisualElementStyleSheetSet
    {
        readonly List<StyleSheet> sheets = new List<StyleSheet>();
        public void Add(StyleSheet styleSheet) => sheets.Add(styleSheet ?? throw new ArgumentNullException(nameof(styleSheet)));
    }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public class EventBase
    {
        public bool isPropagationStopped { get; private set; }
        public void StopPropagation() => isPropagationStopped = true;
    }

    public class ChangeEvent<T> : EventBase
    {
        public T previousValue { get; set; }
        public T newValue { get; set; }
    }

    public class ClickEvent : EventBase { }
    public class GeometryChangedEvent : EventBase { }
    public class DetachFromPanelEvent : EventBase { }
    public class MouseEnterEvent : EventBase { }
    public class MouseLeaveEvent : EventBase { }

    public class MouseEventBase : EventBase
    {
        public int button { get; set; }
        public Vector2 mousePosition { get; set; }
    }

    public class MouseDownEvent : MouseEventBase { }
    public class MouseUpEvent : MouseEventBase { }
    public class MouseMoveEvent : MouseEventBase { }

    public class WheelEvent : MouseEventBase
    {
        public Vector3 delta { get; set; }
    }

    public interface IVisualElementScheduledItem
    {
        IVisualElementScheduledItem Every(long intervalMs);
        void Pause();
        void Resume();
    }

    /// <summary>Runs from the editor loop while its element is in a window.</summary>
    internal class ScheduledItem : IVisualElementScheduledItem
    {
        readonly VisualElement element;
        readonly Action action;
        long interval = -1;
        DateTime due = DateTime.UtcNow;

        public ScheduledItem(VisualElement element, Action action) { this.element = element; this.action = action; }
        public IVisualElementScheduledItem Every(long intervalMs) { interval = intervalMs; return this; }
        public void Pause() => EditorLoop.scheduled.Remove(this);
        public void Resume() { if (!EditorLoop.scheduled.Contains(this)) EditorLoop.scheduled.Add(this); }

        internal void Tick()
        {
            if (DateTime.UtcNow < due || !element.isInWindow) return;
            if (interval < 0) Pause();
            else due = DateTime.UtcNow.AddMilliseconds(interval);
            action();
        }
    }

    public class VisualElementScheduler
    {
        readonly VisualElement element;
        internal VisualElementScheduler(VisualElement element) { this.element = element; }

        public IVisualElementScheduledItem Execute(Action timerUpdateEvent)
        {
            var item = new ScheduledItem(element, timerUpdateEvent);
            item.Resume();
            return item;
        }
    }

    public class Painter2D
    {
        /// <summary>The recorded path: each command with its points.</summary>
        public readonly List<(string command, Vector2[] points)> path = new List<(string, Vector2[])>();
        public Color strokeColor { get; set; }
        public float lineWidth { get; set; }
        public LineCap lineCap { get; set; }
        public void BeginPath() => path.Add(("BeginPath", Array.Empty<Vector2>()));
        public void MoveTo(Vector2 point) => path.Add(("MoveTo", new[] { point }));
        public void LineTo(Vector2 point) => path.Add(("LineTo", new[] { point }));
        public void BezierCurveTo(Vector2 p1, Vector2 p2, Vector2 p3) => path.Add(("BezierCurveTo", new[] { p1, p2, p3 }));
        public void Stroke() => path.Add(("Stroke", Array.Empty<Vector2>()));
    }

    public class MeshGenerationContext
    {
        public Painter2D painter2D { get; } = new Painter2D();
    }

    public class VisualElement
    {
        readonly List<VisualElement> children = new List<VisualElement>();
        private protected List<VisualElement> hierarchy => children;
        readonly HashSet<string> classes = new HashSet<string>();
        readonly Dictionary<Type, List<Delegate>> callbacks = new Dictionary<Type, List<Delegate>>();
        Rect _layout;
        Rect? _contentRect;
        internal bool isPanelRoot;

        public string name { get; set; }
        public InlineStyle style { get; } = new InlineStyle();
        public VisualElementStyleSheetSet styleSheets { get; } = new VisualElementStyleSheetSet();
        public VisualElementScheduler schedule { get; }
        public PickingMode pickingMode { get; set; }
        public VisualElement parent { get; internal set; }
        public virtual VisualElement contentContainer => this;
        public Action<MeshGenerationContext> generateVisualContent;

        public VisualElement() { schedule = new VisualElementScheduler(this); }

        /// <summary>Set by the host (there is no layout engine); raises GeometryChangedEvent.</summary>
        public Rect layout
        {
            get => _layout;
            // In this stub, GeometryChangedEvent is raised on every set, even when the rect is
            // unchanged; Unity raises it only when the geometry actually changes.
            set { _layout = value; SendEvent(new GeometryChangedEvent()); }
        }

        public Rect contentRect
        {
            // Unless the host sets a content rect, this stub gives the full layout size with its
            // origin at 0,0; Unity's content rect leaves out padding and border.
            get => _contentRect ?? new Rect(0, 0, _layout.width, _layout.height);
            set => _contentRect = value;
        }

        internal bool isInWindow => isPanelRoot || (parent?.isInWindow ?? false);

        public void Add(VisualElement child)
        {
            child.RemoveFromHierarchy();
            child.parent = contentContainer;
            contentContainer.children.Add(child);
        }

        public void Clear()
        {
            foreach (var child in contentContainer.children) child.parent = null;
            contentContainer.children.Clear();
        }

        public void RemoveFromHierarchy()
        {
            parent?.children.Remove(this);
            parent = null;
        }

        /// <summary>The element's own children, in order (content containers included).</summary>
        public IEnumerable<VisualElement> hierarchyChildren => children;
        public IEnumerable<VisualElement> Children() => contentContainer.children;

        public void AddToClassList(string className) => classes.Add(className);
        public void RemoveFromClassList(string className) => classes.Remove(className);
        public bool ClassListContains(string className) => classes.Contains(className);
        public IEnumerable<string> GetClasses() => classes;

        public T Q<T>(string name = null) where T : VisualElement
        {
            if (this is T self && (name == null || self.name == name)) return self;
            return children.Select(child => child.Q<T>(name)).FirstOrDefault(found => found != null);
        }

        public void RegisterCallback<T>(EventCallback<T> callback) where T : EventBase
        {
            if (!callbacks.TryGetValue(typeof(T), out var list)) callbacks[typeof(T)] = list = new List<Delegate>();
            list.Add(callback);
        }

        public void SendEvent(EventBase e)
        {
            // In this stub, only callbacks registered on this element for the event's exact type
            // run, right away, and the event never reaches parents; Unity queues the event and
            // lets it trickle down and bubble up through the tree.
            if (!callbacks.TryGetValue(e.GetType(), out var list)) return;
            EditorLoop.Run(() =>
            {
                foreach (var callback in list.ToArray()) callback.DynamicInvoke(e);
            });
        }

        /// <summary>
        /// In this stub, generateVisualContent runs at once with a fresh context; Unity only marks
        /// the element and draws it on a later repaint.
        /// </summary>
        public void MarkDirtyRepaint() => generateVisualContent?.Invoke(new MeshGenerationContext());
    }

    public class TextElement : VisualElement
    {
        public string text { get; set; }
    }

    public class Label : TextElement
    {
        public Label() { }
        public Label(string text) { this.text = text; }
    }

    public class Button : TextElement
    {
        public event Action clicked;
        public Button() { RegisterCallback<ClickEvent>(e => clicked?.Invoke()); }
    }

    public class Image : VisualElement
    {
        public Texture image { get; set; }
    }

    public class IMGUIContainer : VisualElement
    {
        [ThreadStatic] static IMGUIContainer drawing;
        public Action onGUIHandler { get; set; }
        /// <summary>What the handler drew the last time the host drew this container.</summary>
        public List<string> drawn { get; private set; } = new List<string>();

        /// <summary>Runs onGUIHandler, recording what it draws; the host calls it.</summary>
        public void Draw()
        {
            drawn = new List<string>();
            drawing = this;
            try { EditorLoop.Run(() => onGUIHandler?.Invoke()); }
            finally { drawing = null; }
        }

        internal static void Record(string item) => drawing?.drawn.Add(item);
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            ((VisualElement)control).RegisterCallback(callback);
            return true;
        }
    }

    /// <summary>Raises ChangeEvent whenever the value changes, also when a callback sets it again.</summary>
    public class BaseField<T> : VisualElement, INotifyValueChanged<T>
    {
        T _value;
        public string label { get; set; }

        public BaseField(string label) { this.label = label; }

        public virtual T value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                var previous = _value;
                _value = value;
                SendEvent(new ChangeEvent<T> { previousValue = previous, newValue = value });
            }
        }
    }

    public class TextField : BaseField<string>
    {
        public bool isPasswordField { get; set; }
        public bool multiline { get; set; }
        public TextField() : this(null) { }
        public TextField(string label) : base(label) { value = ""; }
    }

    public class IntegerField : BaseField<int>
    {
        public bool isDelayed { get; set; }
        /// <summary>
        /// In this stub, maxLength is ignored, so the typed length is not limited as it is in
        /// Unity.
        /// </summary>
        public IntegerField(string label, int maxLength = -1) : base(label) { }
    }

    public class DropdownField : BaseField<string>
    {
        public List<string> choices { get; set; }
        public DropdownField(string label, List<string> choices, int defaultIndex) : base(label)
        {
            this.choices = choices;
            value = choices[defaultIndex];
        }
    }

    /// <summary>Keeps its value within lowValue..highValue.</summary>
    public class BaseSlider<T> : BaseField<T> where T : IComparable<T>
    {
        public T lowValue { get; set; }
        public T highValue { get; set; }
        public bool showInputField { get; set; }

        public BaseSlider(T start, T end) : base(null) { lowValue = start; highValue = end; }

        public override T value
        {
            get => base.value;
            set => base.value = value.CompareTo(lowValue) < 0 ? lowValue : value.CompareTo(highValue) > 0 ? highValue : value;
        }
    }

    public class SliderInt : BaseSlider<int>
    {
        public SliderInt(int start, int end, SliderDirection direction = SliderDirection.Horizontal) : base(start, end) { }
    }

    public class Slider : BaseSlider<float>
    {
        /// <summary>
        /// In this stub, direction is ignored here and in SliderInt, so it does not set the
        /// slider's orientation as it does in Unity.
        /// </summary>
        public Slider(float start, float end, SliderDirection direction = SliderDirection.Horizontal) : base(start, end) { }
    }

    /// <summary>Raises ChangeEvent&lt;float&gt; whenever it is scrolled, that is whenever value is set.</summary>
    public class Scroller : VisualElement
    {
        float _value;
        public float value
        {
            get => _value;
            set
            {
                var previous = _value;
                _value = value;
                SendEvent(new ChangeEvent<float> { previousValue = previous, newValue = value });
            }
        }
    }

    public class ScrollView : VisualElement
    {
        readonly VisualElement content = new VisualElement();
        public override VisualElement contentContainer => content;
        public Scroller verticalScroller { get; } = new Scroller();
        /// <summary>
        /// In this stub, scrollOffset only stores the value and does not move verticalScroller; in
        /// Unity, setting it moves the scrollers.
        /// </summary>
        public Vector2 scrollOffset { get; set; }
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
        public ScrollViewMode mode { get; }

        public ScrollView() : this(ScrollViewMode.Vertical) { }

        public ScrollView(ScrollViewMode mode)
        {
            this.mode = mode;
            content.parent = this;
            hierarchy.Add(content);
        }
    }
}
