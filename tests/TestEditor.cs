using System;
using System.IO;
using BlockEdit;
using Example;
using Xunit;

// The engine and the editor keep their state in statics, so one program runs at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>The program started by the example's player on a save folder of its own.</summary>
    public sealed class TestEditor : IDisposable
    {
        private readonly bool ownsFolder;
        private readonly StringWriter output = new StringWriter();

        public TestEditor(string dataPath = null)
        {
            ownsFolder = dataPath == null;
            DataPath = dataPath ?? NewFolder();
            Player = new Player(DataPath, 960, 540, output);
        }

        public string DataPath { get; private set; }
        public Player Player { get; private set; }
        public static BlockEditor Editor { get { return BlockEditor.Instance; } }

        public static string NewFolder()
        {
            var path = Path.Combine(Path.GetTempPath(), "blockedit-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>Runs script lines and gives what they printed.</summary>
        public string Run(params string[] lines)
        {
            output.GetStringBuilder().Clear();
            foreach (var line in lines) Player.Run(line);
            return output.ToString();
        }

        public string Screen()
        {
            return Run("screen");
        }

        public string File(string path)
        {
            return Path.Combine(DataPath, path);
        }

        public void Dispose()
        {
            if (ownsFolder) Directory.Delete(DataPath, true);
        }
    }
}
