/*
 * Runs the editor's host component without a Unity player and drives it from text commands. The
 * constructor prepares the screen size and data folder, creates the host, sends it Start and keeps
 * its mouse handler. Each Frame waits out the 1/30 s pacing, then sends Update to the host,
 * LateUpdate to the mouse handler and, if a mouse event is waiting, OnGUI. Mouse commands only
 * store an event in pendingEvent and then run frames, so the first of those frames delivers it.
 * Click and PrintScreen read PixGame's visible elements to find buttons and report their pixel
 * rectangles.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using PixelEngine;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Plays Unity's part for the editor: sets the screen and the save folder, adds the host
    /// component, sends it Start, then runs frames of 1/30 s in real time (Update, LateUpdate, then
    /// OnGUI with the pending mouse event), and carries out commands between them:
    /// tap|down|drag|up X Y (window pixels), click NAME, key K..., type TEXT, wait S, screen, quit.
    /// </summary>
    public class Player
    {
        private const double FrameSeconds = 1.0 / 30;
        private readonly TextWriter output;
        private readonly MonoBehaviour host;
        private readonly MonoBehaviour mouseHandler;
        private readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Stopwatch time in seconds at which the next frame may start; it starts at 0, so the
        /// first frame runs at once.
        /// </summary>
        private double nextFrame;
        /// <summary>
        /// Holds one event. Mouse always runs frames right after setting it, so each event reaches
        /// OnGUI before another replaces it.
        /// </summary>
        private Event pendingEvent;

        public Player(string dataPath, int width, int height, TextWriter output)
        {
            this.output = output;
            Directory.CreateDirectory(dataPath);
            // The screen size and data path are set before the component is created and sent
            // Start, so its start-up sees them.
            Application.persistentDataPath = Path.GetFullPath(dataPath);
            Screen.width = width;
            Screen.height = height;
            var unityHost = new GameObject("VoxelMaker").AddComponent<VoxelMakerUnityHost>();
            host = unityHost;
            host.SendMessage("Start");
            // Taken after Start has run; LateUpdate and OnGUI go to this component, not to the
            // host.
            mouseHandler = unityHost.MouseHander;
        }

        public void Frame()
        {
            double wait = nextFrame - clock.Elapsed.TotalSeconds;
            if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
            // Schedules the next frame one frame after the later of the old deadline and one frame
            // ago. This stops a late frame from causing a burst of catch-up frames. On time:
            // deadline 1.0 gives max(1.0, 0.967) + 0.033 = 1.033. Late at 2.0: max(1.0, 1.967) +
            // 0.033 = 2.0, so only the next frame skips its wait.
            nextFrame = Math.Max(nextFrame, clock.Elapsed.TotalSeconds - FrameSeconds) + FrameSeconds;

            host.SendMessage("Update");
            mouseHandler.SendMessage("LateUpdate");
            // The event is cleared as it is handed over, so OnGUI sees it in one frame only.
            if (pendingEvent != null)
            {
                Event.current = pendingEvent;
                pendingEvent = null;
                mouseHandler.SendMessage("OnGUI");
            }
        }

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++) Frame();
        }

        /// <summary>
        /// Any command that throws ends the script there.
        /// </summary>
        public void RunScript(TextReader reader)
        {
            string line;
            while ((line = reader.ReadLine()) != null) Run(line);
        }

        /// <summary>One command; blank lines and lines starting with # do nothing.</summary>
        public void Run(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) return;
            // The line is not empty after trimming, so words[0] always exists.
            var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (words[0])
            {
                case "tap":
                    // The down event goes out in the first of its 2 frames and the up event in the
                    // first of its 3; the other frames run with no event.
                    Mouse(EventType.MouseDown, words, 2);
                    Mouse(EventType.MouseUp, words, 3);
                    break;
                case "down":
                    Mouse(EventType.MouseDown, words, 2);
                    break;
                case "drag":
                    Mouse(EventType.MouseDrag, words, 2);
                    break;
                case "up":
                    Mouse(EventType.MouseUp, words, 3);
                    break;
                case "click":
                    // This takes the rest of the line rather than words[1], so a name may contain
                    // spaces. "click Save As" gives "Save As", and a bare "click" gives an empty
                    // name.
                    Click(line.Substring(5).Trim());
                    break;
                case "key":
                    // Key names are matched to PixInputKey without regard to case; an unknown name
                    // throws.
                    PixGame.InputManager.PressKeys(words.Skip(1).Select(k => (PixInputKey)Enum.Parse(typeof(PixInputKey), k, true)));
                    Frames(2);
                    break;
                case "type":
                    if (PixGame.Instance.KeyboardInputTitle == null) throw new InvalidOperationException("No text prompt is waiting: " + line);
                    // This keeps everything after "type ", inner spaces included. A bare "type"
                    // answers with an empty string, not null, so it does not cancel the prompt.
                    PixGame.Instance.AnswerKeyboardInput(line.Length > 4 ? line.Substring(5) : "");
                    Frames(1);
                    break;
                case "wait":
                    // Seconds are rounded to whole frames: 0.5 gives 15 frames, and 0.01 gives 0.
                    Frames((int)Math.Round(double.Parse(words[1], CultureInfo.InvariantCulture) / FrameSeconds));
                    break;
                case "screen":
                    PrintScreen();
                    break;
                case "quit":
                    // This only sends the message; later lines of the script still run.
                    host.SendMessage("OnApplicationQuit");
                    break;
                default:
                    throw new InvalidOperationException("Unknown command: " + line);
            }
        }

        /// <summary>Hands the mouse event to the next OnGUI, and runs the frames that deliver it.</summary>
        private void Mouse(EventType type, string[] words, int frames)
        {
            // Coordinates are parsed with the invariant culture, so "12.5" works in any locale. A
            // missing coordinate throws.
            Mouse(type, float.Parse(words[1], CultureInfo.InvariantCulture), float.Parse(words[2], CultureInfo.InvariantCulture), frames);
        }

        private void Mouse(EventType type, float x, float y, int frames)
        {
            pendingEvent = new Event { type = type, mousePosition = new UnityEngine.Vector2(x, y) };
            Frames(frames);
        }

        /// <summary>Taps the centre of the first visible button with that input name, text or image name.</summary>
        public void Click(string name)
        {
            // The first match in VisibleElements order wins. A button can match by its name, its
            // text or its image's name.
            var button = PixGame.Instance.UserInterface.VisibleElements().OfType<TouchButton>()
                .FirstOrDefault(b => b.Name == name || Text(b) == name || (b is ImageTouchButton && ((ImageTouchButton)b).Image.Name == name));
            if (button == null) throw new InvalidOperationException("No visible button " + name);
            var rect = Pixels(button.Layout);
            // The centre comes from the pixel rectangle: {100,40,80,20} gives x = 140, y = 50.
            float x = rect[0] + rect[2] / 2f, y = rect[1] + rect[3] / 2f;
            Mouse(EventType.MouseDown, x, y, 2);
            Mouse(EventType.MouseUp, x, y, 3);
        }

        private static string Text(UIElement element)
        {
            if (element is TextTouchButton) return ((TextTouchButton)element).Text;
            if (element is TextBlock) return ((TextBlock)element).Text;
            return null;
        }

        /// <summary>x, y, width and height in window pixels.</summary>
        private static int[] Pixels(UILayout layout)
        {
            // Layout values are in game units; multiplying by ScreenScale and truncating gives
            // pixels. An offset of 10.5 at scale 2 becomes 21.
            float scale = PixGame.ScreenScale;
            return new[] { (int)(layout.Offset.X * scale), (int)(layout.Offset.Y * scale), (int)(layout.Width * scale), (int)(layout.Height * scale) };
        }

        /// <summary>The visible buttons, texts and images with their pixel rectangles, popups first.</summary>
        public void PrintScreen()
        {
            if (PixGame.Instance.KeyboardInputTitle != null) output.WriteLine("prompt \"" + PixGame.Instance.KeyboardInputTitle + "\"");
            foreach (var element in PixGame.Instance.UserInterface.VisibleElements())
            {
                string line;
                var button = element as TouchButton;
                if (button != null)
                {
                    line = "button";
                    if (button.Name != null) line += " name=" + button.Name;
                    if (Text(button) != null) line += " text=\"" + Text(button) + "\"";
                    if (button is ImageTouchButton) line += " image=" + ((ImageTouchButton)button).Image.Name;
                    if (button.Pressed) line += " pressed";
                }
                else if (element is ImageElement)
                {
                    var image = ((ImageElement)element).Image;
                    // An image element with no image, or with an unnamed image, prints as a bare
                    // "image".
                    line = image != null && image.Name != null ? "image name=" + image.Name : "image";
                }
                else if (!string.IsNullOrEmpty(Text(element)))
                {
                    // Newlines are escaped so that each element stays on one output line. Elements
                    // with no text and no other type are skipped.
                    line = "text \"" + Text(element).Replace("\n", "\\n") + "\"";
                }
                else continue;
                output.WriteLine(line + " at " + string.Join(",", Pixels(element.Layout)));
            }
        }
    }
}
