// Stand-in for the author's engine (PixelEngine): named inputs from keys and buttons, touches and
// the gestures made from them. Keys come from the host; no gamepad is attached.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace PixelEngine
{
    public enum PixInputKey
    {
        Left, Right, Up, Down, PageUp, PageDown,
        Shift, RightShift, Ctrl, CtrlRight,
        Space, Enter, Escape,
        C, E, F, H, O, R, X, Z,
    }

    public enum Buttons
    {
        A, X, Y, O, Start,
        DPadLeft, DPadRight, DPadUp, DPadDown,
        LeftShoulder, RightShoulder, LeftTrigger, RightTrigger,
    }

    public enum EGamePad
    {
        One,
        Two,
    }

    public enum EGamePadAxis
    {
        LeftStickX,
        LeftStickY,
    }

    /// <summary>Began, InProgress and Ended are other names of Pressed, Held and Released.</summary>
    public enum EPixTouchState
    {
        Pressed,
        Began = Pressed,
        Held,
        InProgress = Held,
        Released,
        Ended = Released,
        /// <summary>Sent by a platform for a touch that ended; handled as Released.</summary>
        Lost,
        Moved,
        Stationary,
    }

    public enum EPixGestureType
    {
        Click,
        Tap,
        FingerTap,
        Double,
        Hold,
        Drag,
        DragMove,
        DragEnd,
        OneFingerDrag,
        Move,
        Pinch,
    }

    public class PixTouch
    {
        public int TouchID { get; set; }
        public Vector2 Position { get; set; }
        public EPixTouchState TouchState { get; set; }
    }

    public class PixGesture
    {
        public EPixGestureType GestureType { get; internal set; }
        public int TouchID { get; internal set; }
        public Vector2 Position { get; internal set; }
        public Vector2 Delta { get; internal set; }

        /// <summary>The second finger of a pinch; a single touch makes none.</summary>
        public Vector2 Position2 { get; internal set; }
        public Vector2 Delta2 { get; internal set; }
    }

    public abstract class InputMapping
    {
        /// <summary>Keys from the host are down for one frame, so there is nothing to repeat.</summary>
        public bool DoRepeat { get; set; }

        internal abstract bool IsDown(HashSet<PixInputKey> keys);
    }

    /// <summary>
    /// Down while either key is down. With a Modifier it needs that key held too; without one it
    /// fires only while Ctrl is up.
    /// </summary>
    public class KeyMapping : InputMapping
    {
        private readonly PixInputKey key, key2;

        public KeyMapping(PixInputKey key)
            : this(key, key)
        {
        }

        public KeyMapping(PixInputKey key, PixInputKey key2)
        {
            this.key = key;
            this.key2 = key2;
        }

        public PixInputKey? Modifier { get; set; }

        internal override bool IsDown(HashSet<PixInputKey> keys)
        {
            if (!keys.Contains(key) && !keys.Contains(key2)) return false;
            if (Modifier.HasValue) return keys.Contains(Modifier.Value);
            return !keys.Contains(PixInputKey.Ctrl) && !keys.Contains(PixInputKey.CtrlRight);
        }
    }

    /// <summary>A gamepad button: no gamepad is attached, so it is never down.</summary>
    public class ButtonMapping : InputMapping
    {
        public ButtonMapping(Buttons button)
        {
        }

        public ButtonMapping(Buttons button, Buttons button2)
        {
        }

        internal override bool IsDown(HashSet<PixInputKey> keys)
        {
            return false;
        }
    }

    /// <summary>-1 while the negative name is down, +1 while the positive one is, only while the modifier name (if any) is down.</summary>
    public class InputAxis
    {
        private readonly string negative, positive, modifier;

        public InputAxis(string negative, string positive)
            : this(negative, positive, null)
        {
        }

        public InputAxis(string negative, string positive, string modifier)
        {
            this.negative = negative;
            this.positive = positive;
            this.modifier = modifier;
        }

        internal virtual float GetValue(PixInputManager input)
        {
            if (modifier != null && !input.IsDown(modifier)) return 0;
            return (input.IsDown(positive) ? 1 : 0) - (input.IsDown(negative) ? 1 : 0);
        }
    }

    /// <summary>A gamepad stick: no gamepad is attached, so it reads 0.</summary>
    public class GamePadAxis : InputAxis
    {
        public GamePadAxis(EGamePad gamePad, EGamePadAxis axis, bool invert)
            : base(null, null)
        {
        }

        internal override float GetValue(PixInputManager input)
        {
            return 0;
        }
    }

    public class PixInputManager
    {
        private const float DragDistance = 3f;
        private const float HoldSeconds = 0.5f;
        private const float DoubleTapSeconds = 0.4f;

        private readonly Dictionary<string, List<InputMapping>> mappings = new Dictionary<string, List<InputMapping>>();
        private readonly Dictionary<string, List<InputAxis>> axes = new Dictionary<string, List<InputAxis>>();
        private readonly Dictionary<string, List<string>> aliases = new Dictionary<string, List<string>>();

        private HashSet<PixInputKey> pendingKeys = new HashSet<PixInputKey>();
        private HashSet<PixInputKey> keys = new HashSet<PixInputKey>();
        private HashSet<PixInputKey> lastKeys = new HashSet<PixInputKey>();
        private HashSet<string> pendingClicks = new HashSet<string>();
        private HashSet<string> clicks = new HashSet<string>();
        private HashSet<string> pendingButtonPresses = new HashSet<string>();
        private HashSet<string> buttonPresses = new HashSet<string>();

        private readonly Dictionary<int, TouchTrack> touches = new Dictionary<int, TouchTrack>();
        private readonly Dictionary<int, UIElement> captures = new Dictionary<int, UIElement>();
        private readonly Dictionary<int, TouchButton> heldButtons = new Dictionary<int, TouchButton>();
        private float lastTapTime = -100;
        private Vector2 lastTapPosition;

        private class TouchTrack
        {
            public Vector2 Start, Last;
            public float StartTime;
            public bool Dragging, HoldDone;
        }

        /// <summary>The game time in seconds, advanced a frame at a time.</summary>
        internal float Time { get; private set; }

        public int TouchCount { get { return touches.Count; } }

        public void AddMapping(string name, InputMapping mapping)
        {
            GetList(mappings, name).Add(mapping);
        }

        public void AddAxis(string name, InputAxis axis)
        {
            GetList(axes, name).Add(axis);
        }

        public void AddMappingAlias(string alias, string name)
        {
            GetList(aliases, alias).Add(name);
        }

        private static List<T> GetList<T>(Dictionary<string, List<T>> lists, string name)
        {
            List<T> list;
            if (!lists.TryGetValue(name, out list)) lists[name] = list = new List<T>();
            return list;
        }

        public void AddDefaultMappings()
        {
            AddMapping("Continue", new KeyMapping(PixInputKey.Enter));
            AddMapping("MenuBack", new KeyMapping(PixInputKey.Escape));
        }

        /// <summary>The host's keys: down together for the next frame.</summary>
        public void PressKeys(IEnumerable<PixInputKey> pressed)
        {
            pendingKeys.UnionWith(pressed);
        }

        internal void BeginFrame(float seconds)
        {
            Time += seconds;
            lastKeys = keys;
            keys = pendingKeys;
            pendingKeys = new HashSet<PixInputKey>();
            clicks = pendingClicks;
            pendingClicks = new HashSet<string>();
            buttonPresses = pendingButtonPresses;
            pendingButtonPresses = new HashSet<string>();
        }

        /// <summary>The frame's clicks are over.</summary>
        internal void EndFrame()
        {
            clicks.Clear();
            buttonPresses.Clear();
        }

        /// <summary>Nothing reads as pressed or clicked for the rest of this frame.</summary>
        public void ClearPressed()
        {
            clicks.Clear();
            buttonPresses.Clear();
            lastKeys = new HashSet<PixInputKey>(keys);
        }

        private bool AnyName(string name, Func<string, bool> test, int depth = 0)
        {
            if (test(name)) return true;
            List<string> names;
            return depth < 8 && aliases.TryGetValue(name, out names) && names.Any(n => AnyName(n, test, depth + 1));
        }

        private bool MappingDown(string name, HashSet<PixInputKey> keySet)
        {
            List<InputMapping> list;
            return mappings.TryGetValue(name, out list) && list.Any(m => m.IsDown(keySet));
        }

        private bool KeyPressed(string name)
        {
            return MappingDown(name, keys) && !MappingDown(name, lastKeys);
        }

        public bool IsDown(string name)
        {
            return AnyName(name, n => MappingDown(n, keys) || heldButtons.Values.Any(b => b.Name == n));
        }

        /// <summary>Went down this frame.</summary>
        public bool WasPressed(string name)
        {
            return AnyName(name, n => KeyPressed(n) || buttonPresses.Contains(n));
        }

        /// <summary>Pressed this frame, or a button of that name clicked.</summary>
        public bool WasClicked(string name)
        {
            return AnyName(name, n => KeyPressed(n) || clicks.Contains(n));
        }

        /// <summary>The sum of the name's axes, from -1 to 1.</summary>
        public float GetAxis(string name)
        {
            List<InputAxis> list;
            if (!axes.TryGetValue(name, out list)) return 0;
            return PixUtil.Clamp(list.Sum(a => a.GetValue(this)), -1, 1);
        }

        internal void ButtonDown(TouchButton button, int touchId)
        {
            heldButtons[touchId] = button;
            if (button.Name != null) pendingButtonPresses.Add(button.Name);
        }

        internal void ButtonUp(TouchButton button, int touchId)
        {
            TouchButton held;
            if (heldButtons.TryGetValue(touchId, out held) && held == button) heldButtons.Remove(touchId);
        }

        /// <summary>A button click reads as clicked in the next frame's update.</summary>
        internal void RegisterClick(string name)
        {
            pendingClicks.Add(name);
        }

        internal void Capture(int touchId, UIElement element)
        {
            captures[touchId] = element;
        }

        internal void Release(int touchId, UIElement element)
        {
            UIElement holder;
            if (captures.TryGetValue(touchId, out holder) && holder == element) captures.Remove(touchId);
        }

        /// <summary>
        /// Routes one touch event, then the gestures it makes. A captured touch, and its gestures,
        /// go to the capturing element; otherwise the deepest visible element under the point that
        /// takes it, from the top popup (or the state's screen) down.
        /// </summary>
        public void HandleTouch(PixUserInterface ui, PixTouch touch)
        {
            var state = touch.TouchState == EPixTouchState.Lost ? EPixTouchState.Released : touch.TouchState;
            var current = new PixTouch { TouchID = touch.TouchID, Position = touch.Position, TouchState = state };
            int id = current.TouchID;

            TouchTrack track;
            if (state == EPixTouchState.Pressed || !touches.TryGetValue(id, out track))
            {
                track = new TouchTrack { Start = current.Position, Last = current.Position, StartTime = Time };
                touches[id] = track;
            }

            ui.LayoutIfNeeded(true);
            UIElement captured;
            captures.TryGetValue(id, out captured);
            UIElement target = captured;
            if (captured != null) captured.HandleTouch(current);
            else target = ui.RouteTouch(current);

            TouchButton held;
            if (heldButtons.TryGetValue(id, out held) && held != target) held.CancelTouch(id);

            foreach (var gesture in MakeGestures(track, current))
            {
                if (captured != null) captured.HandleGesture(gesture);
                else ui.RouteGesture(gesture);
            }

            if (state == EPixTouchState.Released)
            {
                touches.Remove(id);
                captures.Remove(id);
            }
        }

        private IEnumerable<PixGesture> MakeGestures(TouchTrack track, PixTouch touch)
        {
            var gestures = new List<PixGesture>();
            var position = touch.Position;
            var delta = position - track.Last;
            Action<EPixGestureType> add = type => gestures.Add(new PixGesture
            {
                GestureType = type, TouchID = touch.TouchID, Position = position, Delta = delta,
            });

            if (touch.TouchState == EPixTouchState.Held)
            {
                if (!track.Dragging && !track.HoldDone && Vector2.Distance(position, track.Start) > DragDistance)
                {
                    track.Dragging = true;
                }
                if (track.Dragging && delta != Vector2.Zero)
                {
                    add(EPixGestureType.Drag);
                    add(EPixGestureType.DragMove);
                    add(EPixGestureType.OneFingerDrag);
                }
                else if (!track.Dragging && !track.HoldDone && Time - track.StartTime >= HoldSeconds)
                {
                    track.HoldDone = true;
                    add(EPixGestureType.Hold);
                }
            }
            else if (touch.TouchState == EPixTouchState.Released)
            {
                if (track.Dragging)
                {
                    add(EPixGestureType.DragEnd);
                }
                else if (!track.HoldDone)
                {
                    add(EPixGestureType.Click);
                    add(EPixGestureType.Tap);
                    add(EPixGestureType.FingerTap);
                    if (Time - lastTapTime <= DoubleTapSeconds && Vector2.Distance(position, lastTapPosition) <= DragDistance)
                    {
                        add(EPixGestureType.Double);
                        lastTapTime = -100;
                    }
                    else
                    {
                        lastTapTime = Time;
                        lastTapPosition = position;
                    }
                }
            }
            track.Last = position;
            return gestures;
        }
    }
}
