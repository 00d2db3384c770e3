// Stand-in for the author's engine (PixelEngine): the UI tree, its layout, touch and gesture
// routing, and buttons. Layout is real; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace PixelEngine
{
    public enum EHorizontalAlignment
    {
        Left,
        Center,
        Middle,
        Right,
        Stretch,
        StretchMiddle,
    }

    public enum EVerticalAlignment
    {
        Top,
        Center,
        Middle,
        Bottom,
        Stretch,
    }

    public enum SpriteEffects
    {
        None,
        FlipVertically,
    }

    public static class PixUI
    {
        public static PixImage DefaultPressedNinePatch { get; set; }
        public static PixImage DefaultUnpressedNinePatch { get; set; }
    }

    /// <summary>A rectangle in game units.</summary>
    public class UILayout
    {
        public Vector2 Offset { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    /// <summary>
    /// An element's size is its Width/Height when set, else its content's, plus its padding on
    /// each side. It places itself in the slot its parent gives it by its alignment (Left/Top by
    /// default; Stretch fills the slot). A plain element lays its children out as a Dock does.
    /// A Dock is as large as its first child: the children after it lie over it (a frame, or a
    /// cursor placed by its padding) and do not change its size.
    /// </summary>
    public class UIElement
    {
        private readonly List<UIElement> children = new List<UIElement>();

        public UIElement()
        {
            Visible = true;
            ContentLayout = new UILayout();
            Layout = new UILayout();
        }

        public virtual List<UIElement> Children { get { return children; } }

        /// <summary>The children as the engine walks the tree, whatever Children a subclass shows.</summary>
        internal List<UIElement> OwnChildren { get { return children; } }

        public int Width { get; set; }
        public int Height { get; set; }
        public EHorizontalAlignment HorizontalAlignment { get; set; }
        public EVerticalAlignment VerticalAlignment { get; set; }
        public float HorizontalPadding { get; set; }
        public float VerticalPadding { get; set; }
        public bool Visible { get; set; }
        public PixColor? BackgroundColor { get; set; }
        public bool AbsorbAllInput { get; set; }
        public bool Greedy { get; set; }
        public Action<UIElement> ClickAction { get; set; }

        /// <summary>The rectangle inside the padding.</summary>
        public UILayout ContentLayout { get; private set; }

        /// <summary>The whole rectangle, padding included.</summary>
        public UILayout Layout { get; private set; }

        internal PopupGameState PopupOwner { get; set; }
        internal Vector2 DesiredSize { get; private set; }

        internal IEnumerable<UIElement> VisibleChildren
        {
            get { return children.Where(c => c.Visible); }
        }

        internal void Measure()
        {
            foreach (var child in VisibleChildren) child.Measure();
            var content = MeasureContent();
            DesiredSize = new Vector2(
                (Width > 0 ? Width : content.X) + 2 * HorizontalPadding,
                (Height > 0 ? Height : content.Y) + 2 * VerticalPadding);
        }

        internal virtual Vector2 MeasureContent()
        {
            var size = Vector2.Zero;
            foreach (var child in VisibleChildren) size = Vector2.Max(size, child.DesiredSize);
            return size;
        }

        /// <summary>Places the element in a slot; fill ignores the alignment.</summary>
        internal void Arrange(float x, float y, float width, float height, bool fill)
        {
            float w = DesiredSize.X, h = DesiredSize.Y;
            if (fill || HorizontalAlignment == EHorizontalAlignment.Stretch || HorizontalAlignment == EHorizontalAlignment.StretchMiddle)
                w = Math.Max(w, width);
            else if (HorizontalAlignment == EHorizontalAlignment.Right)
                x += width - w;
            else if (HorizontalAlignment != EHorizontalAlignment.Left)
                x += (width - w) / 2;

            if (fill || VerticalAlignment == EVerticalAlignment.Stretch)
                h = Math.Max(h, height);
            else if (VerticalAlignment == EVerticalAlignment.Bottom)
                y += height - h;
            else if (VerticalAlignment != EVerticalAlignment.Top)
                y += (height - h) / 2;

            Layout = new UILayout { Offset = new Vector2(x, y), Width = (int)Math.Round(w), Height = (int)Math.Round(h) };
            SetLayout(new UILayout
            {
                Offset = new Vector2(x + HorizontalPadding, y + VerticalPadding),
                Width = (int)Math.Round(w - 2 * HorizontalPadding),
                Height = (int)Math.Round(h - 2 * VerticalPadding),
            });
        }

        public virtual void SetLayout(UILayout layout)
        {
            ContentLayout = layout;
            ArrangeChildren(layout);
        }

        internal virtual void ArrangeChildren(UILayout content)
        {
            foreach (var child in VisibleChildren)
                child.Arrange(content.Offset.X, content.Offset.Y, content.Width, content.Height, false);
        }

        public void UpdateContentLayout()
        {
            PixGame.Instance.UserInterface.NeedLayoutUpdate = true;
        }

        internal bool Contains(Vector2 point)
        {
            return point.X >= Layout.Offset.X && point.Y >= Layout.Offset.Y &&
                point.X < Layout.Offset.X + Layout.Width && point.Y < Layout.Offset.Y + Layout.Height;
        }

        protected internal virtual void DrawContents()
        {
        }

        /// <summary>An element with a ClickAction takes its touches.</summary>
        public virtual bool HandleTouch(PixTouch touch)
        {
            return ClickAction != null;
        }

        /// <summary>An element with a ClickAction takes its gestures and calls it on a tap.</summary>
        public virtual bool HandleGesture(PixGesture gesture)
        {
            if (ClickAction == null) return false;
            if (gesture.GestureType == EPixGestureType.Tap) ClickAction(this);
            return true;
        }

        public virtual void HandleInput(PixInputManager inputManager)
        {
        }

        protected void CaptureTouch(int touchId)
        {
            PixGame.InputManager.Capture(touchId, this);
        }

        protected void ReleaseTouch(int touchId)
        {
            PixGame.InputManager.Release(touchId, this);
        }
    }

    public class Dock : UIElement
    {
        internal override Vector2 MeasureContent()
        {
            var first = VisibleChildren.FirstOrDefault();
            return first == null ? Vector2.Zero : first.DesiredSize;
        }
    }

    public class UIElementWrapper : UIElement
    {
        public UIElement Child
        {
            get { return OwnChildren.FirstOrDefault(); }
            set
            {
                OwnChildren.Clear();
                if (value != null) OwnChildren.Add(value);
            }
        }
    }

    /// <summary>A frame drawn from an image around its child; here only the child is laid out.</summary>
    public class NinePatch : UIElementWrapper
    {
        public NinePatch(PixImage image)
            : this(image, true)
        {
        }

        /// <summary>Nothing is drawn, so neither the image nor the centre fill is kept.</summary>
        public NinePatch(PixImage image, bool fillCenter)
        {
        }
    }

    /// <summary>Children one under another, ChildSpacing apart; Greedy children share the room left.</summary>
    public class VerticalStack : UIElement
    {
        public float ChildSpacing { get; set; }

        internal override Vector2 MeasureContent()
        {
            var shown = VisibleChildren.ToList();
            return new Vector2(shown.Count == 0 ? 0 : shown.Max(c => c.DesiredSize.X),
                shown.Sum(c => c.DesiredSize.Y) + ChildSpacing * Math.Max(0, shown.Count - 1));
        }

        internal override void ArrangeChildren(UILayout content)
        {
            var shown = VisibleChildren.ToList();
            int greedy = shown.Count(c => c.Greedy);
            float extra = greedy == 0 ? 0 : Math.Max(0, content.Height - MeasureContent().Y) / greedy;
            float y = content.Offset.Y;
            foreach (var child in shown)
            {
                float h = child.DesiredSize.Y + (child.Greedy ? extra : 0);
                child.Arrange(content.Offset.X, y, content.Width, h, false);
                y += h + ChildSpacing;
            }
        }
    }

    /// <summary>Children side by side, ChildSpacing apart; Greedy children share the room left.</summary>
    public class HorizontalStack : UIElement
    {
        public float ChildSpacing { get; set; }

        internal override Vector2 MeasureContent()
        {
            var shown = VisibleChildren.ToList();
            return new Vector2(shown.Sum(c => c.DesiredSize.X) + ChildSpacing * Math.Max(0, shown.Count - 1),
                shown.Count == 0 ? 0 : shown.Max(c => c.DesiredSize.Y));
        }

        internal override void ArrangeChildren(UILayout content)
        {
            var shown = VisibleChildren.ToList();
            int greedy = shown.Count(c => c.Greedy);
            float extra = greedy == 0 ? 0 : Math.Max(0, content.Width - MeasureContent().X) / greedy;
            float x = content.Offset.X;
            foreach (var child in shown)
            {
                float w = child.DesiredSize.X + (child.Greedy ? extra : 0);
                child.Arrange(x, content.Offset.Y, w, content.Height, false);
                x += w + ChildSpacing;
            }
        }
    }

    /// <summary>An image at its Width x Height times Scale.</summary>
    public class ImageElement : UIElement
    {
        public ImageElement()
        {
            Scale = 1;
            Color = PixColor.White;
        }

        public ImageElement(PixImage image)
            : this()
        {
            Image = image;
        }

        public ImageElement(string imageName)
            : this(PixGame.Instance.GetImage(imageName))
        {
        }

        public PixImage Image { get; set; }
        public PixColor Color { get; set; }
        public float Scale { get; set; }
        public SpriteEffects SpriteEffects { get; set; }

        internal override Vector2 MeasureContent()
        {
            return Image == null ? Vector2.Zero : new Vector2(Image.Width * Scale, Image.Height * Scale);
        }
    }

    internal static class TextMeasure
    {
        public static Vector2 Size(string text)
        {
            var font = PixGame.Instance.DefaultFont;
            return font == null ? Vector2.Zero : font.MeasureString(text);
        }
    }

    public class TextBlock : UIElement
    {
        public TextBlock()
        {
            TextColor = PixColor.White;
        }

        public TextBlock(string text)
            : this()
        {
            Text = text;
        }

        public string Text { get; set; }
        public PixColor TextColor { get; set; }

        internal override Vector2 MeasureContent()
        {
            return TextMeasure.Size(Text);
        }
    }

    /// <summary>
    /// Pressed while a touch is down on it, and its name then reads as down. A release on it is a
    /// click: the name reads as clicked in the next frame's update, and WasClicked() runs. A toggle
    /// button instead flips Pressed on a click, and a toggle group keeps one of its buttons pressed.
    /// DoRepeat clicks again every 0.1 s once held for half a second.
    /// </summary>
    public class TouchButton : UIElement
    {
        private const float RepeatDelay = 0.5f, RepeatInterval = 0.1f;
        private int touchId = -1;
        private float pressTime, lastRepeat;
        private string toggleGroup;

        public TouchButton(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
        public bool Pressed { get; private set; }
        public bool IsToggleButton { get; set; }
        public bool DoRepeat { get; set; }

        public string ToggleGroup
        {
            get { return toggleGroup; }
            set
            {
                toggleGroup = value;
                PixGame.Instance.UserInterface.AddToToggleGroup(value, this);
            }
        }

        public void SetPressed(bool pressed)
        {
            Pressed = pressed;
            if (pressed && toggleGroup != null)
            {
                foreach (var other in PixGame.Instance.UserInterface.ToggleGroupMembers(toggleGroup))
                    if (other != this) other.Pressed = false;
            }
        }

        protected virtual void WasClicked()
        {
        }

        public override bool HandleTouch(PixTouch touch)
        {
            var input = PixGame.InputManager;
            switch (touch.TouchState)
            {
                case EPixTouchState.Pressed:
                    touchId = touch.TouchID;
                    pressTime = lastRepeat = input.Time;
                    if (!IsToggleButton) Pressed = true;
                    input.ButtonDown(this, touchId);
                    break;
                case EPixTouchState.Held:
                    if (touchId == touch.TouchID && DoRepeat && input.Time - pressTime >= RepeatDelay &&
                        input.Time - lastRepeat >= RepeatInterval)
                    {
                        lastRepeat = input.Time;
                        Click();
                    }
                    break;
                case EPixTouchState.Released:
                    if (touchId == touch.TouchID)
                    {
                        CancelTouch(touchId);
                        Click();
                    }
                    break;
            }
            return true;
        }

        public override bool HandleGesture(PixGesture gesture)
        {
            return true;
        }

        /// <summary>The touch left the button or ended.</summary>
        internal void CancelTouch(int id)
        {
            if (touchId != id) return;
            PixGame.InputManager.ButtonUp(this, id);
            touchId = -1;
            if (!IsToggleButton) Pressed = false;
        }

        private void Click()
        {
            if (IsToggleButton) SetPressed(toggleGroup != null || !Pressed);
            if (Name != null) PixGame.InputManager.RegisterClick(Name);
            WasClicked();
        }
    }

    public class TextTouchButton : TouchButton
    {
        public static float DefaultTextHorizontalPadding { get; set; }
        public static float DefaultTextVerticalPadding { get; set; }

        public TextTouchButton(string name, string text)
            : base(name)
        {
            Text = text;
            HorizontalPadding = DefaultTextHorizontalPadding;
            VerticalPadding = DefaultTextVerticalPadding;
        }

        public string Text { get; set; }

        internal override Vector2 MeasureContent()
        {
            return TextMeasure.Size(Text);
        }
    }

    public class DialogButton : TextTouchButton
    {
        public DialogButton(string name, string text)
            : base(name, text)
        {
        }
    }

    public class ImageTouchButton : TouchButton
    {
        public static float DefaultImageHorizontalPadding { get; set; }
        public static float DefaultImageVerticalPadding { get; set; }

        public ImageTouchButton(string name, string imageName)
            : base(name)
        {
            Image = PixGame.Instance.GetImage(imageName);
            HorizontalPadding = DefaultImageHorizontalPadding;
            VerticalPadding = DefaultImageVerticalPadding;
        }

        public PixImage Image { get; set; }

        internal override Vector2 MeasureContent()
        {
            return Image == null ? Vector2.Zero : new Vector2(Image.Width, Image.Height);
        }
    }

    /// <summary>
    /// The current state's screen and popups: layout, the draw pass and touch routing. Layout is
    /// redone when NeedLayoutUpdate is set and before any touch is routed.
    /// </summary>
    public class PixUserInterface
    {
        private readonly Dictionary<string, List<TouchButton>> toggleGroups = new Dictionary<string, List<TouchButton>>();

        public PixUserInterface()
        {
            NeedLayoutUpdate = true;
        }

        public bool NeedLayoutUpdate { get; set; }

        internal void AddToToggleGroup(string group, TouchButton button)
        {
            List<TouchButton> members;
            if (!toggleGroups.TryGetValue(group, out members)) toggleGroups[group] = members = new List<TouchButton>();
            members.Add(button);
        }

        internal IEnumerable<TouchButton> ToggleGroupMembers(string group)
        {
            return toggleGroups[group];
        }

        private static PopupGameState State { get { return PixGame.Instance.CurrentState; } }

        /// <summary>Top popup first, then the state's screen.</summary>
        private static IEnumerable<UIElement> Roots
        {
            get
            {
                var state = State;
                if (state == null) yield break;
                for (int i = state.Popups.Count - 1; i >= 0; i--) yield return state.Popups[i];
                if (state.Element != null) yield return state.Element;
            }
        }

        /// <summary>The screen fills the game screen; each popup is centred on it.</summary>
        internal void LayoutIfNeeded(bool always)
        {
            if (!always && !NeedLayoutUpdate) return;
            NeedLayoutUpdate = false;
            int width = PixGame.Instance.ScreenWidth, height = PixGame.Instance.ScreenHeight;
            foreach (var root in Roots)
            {
                root.Measure();
                if (root == State.Element)
                {
                    root.Arrange(0, 0, width, height, true);
                }
                else
                {
                    var size = root.DesiredSize;
                    root.Arrange((width - size.X) / 2, (height - size.Y) / 2, size.X, size.Y, true);
                }
            }
        }

        /// <summary>DrawContents of every visible element of the screen and its popups.</summary>
        internal void Draw(PopupGameState state)
        {
            LayoutIfNeeded(false);
            if (state.Element != null) Draw(state.Element);
            foreach (var popup in state.Popups.ToList()) Draw(popup);
        }

        private static void Draw(UIElement element)
        {
            if (!element.Visible) return;
            element.DrawContents();
            foreach (var child in element.OwnChildren.ToList()) Draw(child);
        }

        private static UIElement Root
        {
            get { return Roots.FirstOrDefault(); }
        }

        internal UIElement RouteTouch(PixTouch touch)
        {
            return Route(Root, touch.Position, e => e.HandleTouch(touch));
        }

        internal void RouteGesture(PixGesture gesture)
        {
            Route(Root, gesture.Position, e => e.HandleGesture(gesture));
        }

        private static UIElement Route(UIElement element, Vector2 point, Func<UIElement, bool> handle)
        {
            if (element == null || !element.Visible || !element.Contains(point)) return null;
            for (int i = element.OwnChildren.Count - 1; i >= 0; i--)
            {
                var taken = Route(element.OwnChildren[i], point, handle);
                if (taken != null) return taken;
            }
            return handle(element) || element.AbsorbAllInput ? element : null;
        }

        /// <summary>The visible elements, top popup first, each before its children.</summary>
        public IEnumerable<UIElement> VisibleElements()
        {
            LayoutIfNeeded(false);
            return Roots.SelectMany(Walk);
        }

        private static IEnumerable<UIElement> Walk(UIElement element)
        {
            if (!element.Visible) yield break;
            yield return element;
            foreach (var child in element.OwnChildren)
                foreach (var e in Walk(child)) yield return e;
        }
    }
}
