// Stand-in for the author's engine (PixelEngine): the game, its host, game states, storage, saved
// settings and the camera. It runs the frame and the states for real; nothing is drawn and sounds
// are names only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using UnityEngine;
using Random = System.Random;
using Vector3 = Microsoft.Xna.Framework.Vector3;

namespace PixelEngine
{
    public enum EAppStore
    {
        Android,
        Amazon,
        AmazonAppstore,
        BarnesAndNoble,
        GameStick,
        GooglePlay,
        iOS,
        Nintendo,
        Ouya,
        SamsungAppstore,
        Steam,
    }

    public static class AppStore
    {
        public static EAppStore StoreType { get; set; }
        public static string AppID { get; set; }
        public static string UpsellAppID { get; set; }
    }

    public static class AboutDialog
    {
        public static string GameNameAndVersion { get; set; }
    }

    /// <summary>A drawing layer; nothing is drawn here.</summary>
    public class PixPixelScene
    {
    }

    /// <summary>A 3D drawing layer; nothing is drawn here.</summary>
    public class Pix3DScene
    {
    }

    public class SaveDataHandle
    {
        public void Release()
        {
        }
    }

    public class PixGame
    {
        public static PixGame Instance { get; private set; }
        public static PixInputManager InputManager { get; private set; }
        public static int PixelScale { get; set; }
        public static float ScreenScale { get; private set; }
        public static Random Random { get; } = new Random();
        public static bool SupportsTouch { get; set; }
        public static bool IsTouchOnly { get; set; }
        public static string WebsiteURL { get; set; }

        private readonly int pixelWidth, pixelHeight;
        private readonly Dictionary<string, PopupGameState> states = new Dictionary<string, PopupGameState>();
        private readonly List<PopupGameState> stateStack = new List<PopupGameState>();
        private readonly Dictionary<string, Texture2D> images = new Dictionary<string, Texture2D>();
        private readonly Dictionary<string, PixFont> fonts = new Dictionary<string, PixFont>();
        private Action<string, object> keyboardCallback;
        private object keyboardUserData;

        public PixGame(int screenWidth, int screenHeight)
        {
            Instance = this;
            pixelWidth = screenWidth;
            pixelHeight = screenHeight;
            ScreenScale = 1;
            PixelScale = 1;
            InputManager = new PixInputManager();
            UserInterface = new PixUserInterface();
        }

        public UnityHost GameHost { get; internal set; }
        public PixUserInterface UserInterface { get; private set; }
        public SimpleStorageManager StorageManager { get; private set; }
        public PixFont DefaultFont { get; set; }
        public string DefaultImagePath { get { return "Images"; } }
        public float SecondsElapsed { get; private set; }

        /// <summary>The screen size in game units: pixels divided by ScreenScale.</summary>
        public int ScreenWidth { get { return (int)(pixelWidth / ScreenScale); } }
        public int ScreenHeight { get { return (int)(pixelHeight / ScreenScale); } }

        public PixImage SingleWhitePixelImage
        {
            get { return PixImage.FromColorData(new[] { PixColor.White }, 1, 1); }
        }

        internal PopupGameState CurrentState
        {
            get { return stateStack.Count > 0 ? stateStack[stateStack.Count - 1] : null; }
        }

        /// <summary>The title of the text prompt waiting for the host's answer, or null.</summary>
        public string KeyboardInputTitle { get; private set; }

        /// <summary>
        /// The scale is the whole number of times minHeight fits in the screen's pixel height, and
        /// at least minScale.
        /// </summary>
        public void SetScreenScale(int minHeight, int maxHeight, int marginX, int marginY, int minScale)
        {
            ScreenScale = Math.Max(minScale, pixelHeight / minHeight);
        }

        protected internal virtual void InitializeStorageManager()
        {
            StorageManager = new SimpleStorageManager(Application.persistentDataPath);
        }

        public virtual void LoadContent()
        {
        }

        public virtual void Exit()
        {
        }

        /// <summary>One frame: input, the current state's update, then the draw pass.</summary>
        internal void RunFrame(float seconds)
        {
            SecondsElapsed = seconds;
            InputManager.BeginFrame(seconds);
            if (CurrentState != null)
            {
                CurrentState.Update(seconds);
            }
            var state = CurrentState;
            if (state != null)
            {
                UserInterface.Draw(state);
                state.DrawImages();
            }
            InputManager.EndFrame();
        }

        public void AddGameState(string name, PopupGameState state)
        {
            states[name] = state;
        }

        public void SetGameState(string name)
        {
            while (stateStack.Count > 0)
            {
                var top = CurrentState;
                stateStack.RemoveAt(stateStack.Count - 1);
                top.Stop();
            }
            PushGameState(name);
        }

        public void PushGameState(string name)
        {
            if (CurrentState != null) CurrentState.Stop();
            stateStack.Add(states[name]);
            UserInterface.NeedLayoutUpdate = true;
            CurrentState.Start();
        }

        public void PopGameState()
        {
            var top = CurrentState;
            stateStack.RemoveAt(stateStack.Count - 1);
            top.Stop();
            UserInterface.NeedLayoutUpdate = true;
            if (CurrentState != null) CurrentState.Start();
        }

        public void PushScene(PixPixelScene scene)
        {
        }

        public void AddSound(string name)
        {
        }

        public void PlaySound(string name)
        {
        }

        protected void LoadImageManifest(ImageManifest manifest)
        {
            foreach (var entry in manifest.Images)
            {
                var texture = new Texture2D(entry.Width, entry.Height);
                texture.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), entry.Width * entry.Height).ToArray());
                images[entry.Name] = texture;
            }
        }

        /// <summary>A new image over the named texture; a name the manifest does not list throws.</summary>
        public PixImage GetImage(string name)
        {
            Texture2D texture;
            if (!images.TryGetValue(name, out texture))
            {
                throw new KeyNotFoundException("No image named " + name + " in the image manifest");
            }
            return new PixImage(texture) { Name = name };
        }

        protected void AddFont(string name, PixImage image)
        {
            fonts[name] = new PixFont(image, 1);
        }

        /// <summary>Adds the font and gives its line height.</summary>
        protected int AddScaledFont(string name, string imageName, float scale)
        {
            var font = new PixFont(GetImage(imageName), scale);
            fonts[name] = font;
            return font.GetGlyph(' ').Height * (int)scale;
        }

        public PixFont GetFont(string name)
        {
            return fonts[name];
        }

        /// <summary>Opens a file of the Content folder beside the running program.</summary>
        protected Stream OpenContentStream(string path)
        {
            return File.OpenRead(Path.Combine(AppContext.BaseDirectory, "Content", path));
        }

        public object DeserializeXml(string path, Type type)
        {
            using (var stream = OpenContentStream(path))
            {
                return new XmlSerializer(type).Deserialize(stream);
            }
        }

        protected Stream OpenSaveFile(string path, bool read, bool write)
        {
            return StorageManager.OpenSaveFile(path, read, write);
        }

        public object ReadSaveData(string path, Type type)
        {
            using (var stream = StorageManager.OpenSaveFile(path, true, false))
            {
                return new XmlSerializer(type).Deserialize(stream);
            }
        }

        public void WriteSaveData(string path, object data)
        {
            using (var stream = StorageManager.OpenSaveFile(path, false, true))
            {
                new XmlSerializer(data.GetType()).Serialize(stream, data);
            }
        }

        public SaveDataHandle ReserveSaveData(int bytes)
        {
            return new SaveDataHandle();
        }

        /// <summary>There is no share sheet here: the share is written to the console.</summary>
        public void ShareImage(string path, string mimeType, string text)
        {
            Console.WriteLine("Shared " + path + " (" + mimeType + "): " + text);
        }

        /// <summary>Keeps the request until the host answers it with AnswerKeyboardInput.</summary>
        public void GetKeyboardInput(string title, string description, string defaultText, Action<string, object> callback, object userData)
        {
            KeyboardInputTitle = title;
            keyboardCallback = callback;
            keyboardUserData = userData;
        }

        /// <summary>The host's answer to the waiting prompt; null cancels it.</summary>
        public void AnswerKeyboardInput(string text)
        {
            var callback = keyboardCallback;
            KeyboardInputTitle = null;
            keyboardCallback = null;
            if (callback != null) callback(text, keyboardUserData);
        }
    }

    public class PixGame3D : PixGame
    {
        public PixGame3D(int screenWidth, int screenHeight)
            : base(screenWidth, screenHeight)
        {
        }

        public static new PixGame3D Instance { get { return PixGame.Instance as PixGame3D; } }

        public IPixCamera Camera { get; set; }
    }

    /// <summary>
    /// The Unity component that runs the game: one frame of 1/30 s per Update.
    /// </summary>
    public class UnityHost : MonoBehaviour
    {
        private const float FrameSeconds = 1f / 30;
        private PixGame game;

        protected bool IsTrialMode { get; set; }

        public MonoBehaviour MouseHander { get; protected set; }

        /// <summary>The screen size in pixels.</summary>
        public int ScreenWidth { get { return Screen.width; } }
        public int ScreenHeight { get { return Screen.height; } }

        public int ProcessorCount { get { return Environment.ProcessorCount; } }

        public void SetProcessorAffinity(int thread)
        {
        }

        protected void StartGame(PixGame game)
        {
            this.game = game;
            game.GameHost = this;
            game.InitializeStorageManager();
            game.LoadContent();
        }

        void Update()
        {
            if (game != null) game.RunFrame(FrameSeconds);
        }

        void OnApplicationQuit()
        {
            if (game != null) game.Exit();
        }
    }

    /// <summary>Files and folders under a root folder; every path is relative to it.</summary>
    public class SimpleStorageManager
    {
        private readonly string root;

        public SimpleStorageManager(string root)
        {
            this.root = root;
        }

        private string FullPath(string path)
        {
            return Path.Combine(root, path);
        }

        public void CreateDirectory(string path)
        {
            Directory.CreateDirectory(FullPath(path));
        }

        /// <summary>Only an empty folder can be deleted.</summary>
        public void DeleteDirectory(string path)
        {
            Directory.Delete(FullPath(path));
        }

        public void DeleteFile(string path)
        {
            File.Delete(FullPath(path));
        }

        public bool DirectoryExists(string path)
        {
            return Directory.Exists(FullPath(path));
        }

        public bool FileExists(string path)
        {
            return File.Exists(FullPath(path));
        }

        public string[] GetDirectoryNames(string path)
        {
            return Names(Directory.GetDirectories(FullPath(path)));
        }

        public string[] GetFileNames(string path)
        {
            return Names(Directory.GetFiles(FullPath(path)));
        }

        public string[] GetFileNames(string path, string pattern)
        {
            return Names(Directory.GetFiles(FullPath(path), pattern));
        }

        private static string[] Names(string[] paths)
        {
            return paths.Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal).ToArray();
        }

        public Stream OpenSaveFile(string path, bool read, bool write)
        {
            if (!write) return File.Open(FullPath(path), FileMode.Open, FileAccess.Read);
            return File.Open(FullPath(path), read ? FileMode.OpenOrCreate : FileMode.Create,
                read ? FileAccess.ReadWrite : FileAccess.Write);
        }
    }

    /// <summary>Whole-number settings kept in the file SaveState.txt in storage, a "key=value" a line.</summary>
    public static class PixSaveState
    {
        private const string FileName = "SaveState.txt";
        private static readonly Dictionary<string, int> values = new Dictionary<string, int>();

        public static void Load()
        {
            values.Clear();
            var storage = PixGame.Instance.StorageManager;
            if (!storage.FileExists(FileName)) return;
            using (var reader = new StreamReader(storage.OpenSaveFile(FileName, true, false)))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var parts = line.Split('=');
                    int value;
                    if (parts.Length == 2 && int.TryParse(parts[1], out value)) values[parts[0]] = value;
                }
            }
        }

        public static void Save()
        {
            using (var writer = new StreamWriter(PixGame.Instance.StorageManager.OpenSaveFile(FileName, false, true)))
            {
                foreach (var pair in values) writer.WriteLine(pair.Key + "=" + pair.Value);
            }
        }

        public static bool HasKey(string key)
        {
            return values.ContainsKey(key);
        }

        public static void SetInt(string key, int value)
        {
            values[key] = value;
        }

        /// <summary>Leaves value as it is when the key is missing.</summary>
        public static bool TryGetInt(string key, ref int value)
        {
            int stored;
            if (!values.TryGetValue(key, out stored)) return false;
            value = stored;
            return true;
        }
    }

    public interface IPixCamera
    {
        Matrix GetViewMatrix();
        Matrix GetProjectionMatrix();
    }

    /// <summary>
    /// Looks along Forward at TargetPosition from Distance away, with a 45 degree perspective.
    /// </summary>
    public class BlockEntityCamera : IPixCamera
    {
        public BlockEntityCamera()
        {
            Forward = new Vector3(0, 0, 1);
            Up = Vector3.Up;
            ViewportWidth = ViewportHeight = 1;
        }

        public Vector3 TargetPosition { get; set; }
        public Vector3 Forward { get; set; }
        public Vector3 Up { get; set; }
        public float Distance { get; set; }

        /// <summary>The distance Update eases Distance toward.</summary>
        public float DesiredDistance { get; set; }

        public int ViewportWidth { get; set; }
        public int ViewportHeight { get; set; }

        /// <summary>Eases Distance toward DesiredDistance: 40% of the way in a 1/30 s frame, none in 0 s.</summary>
        public void Update(float secondsElapsed)
        {
            float amount = Math.Min(1f, secondsElapsed * 12f);
            Distance += (DesiredDistance - Distance) * amount;
        }

        public Matrix GetViewMatrix()
        {
            var eye = TargetPosition - Forward * Distance;
            return Matrix.CreateLookAt(eye, eye + Forward, Up);
        }

        public Matrix GetProjectionMatrix()
        {
            return Matrix.CreatePerspectiveFieldOfView(MathHelper.PiOver4,
                ViewportWidth / (float)ViewportHeight, 0.1f, 10000f);
        }
    }
}
