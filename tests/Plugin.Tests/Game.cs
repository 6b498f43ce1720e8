using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace SkinCollection.Tests
{
    /// <summary>
    /// A game folder of one test: the world file, the game's data (with BepInEx's config) and the plugins folder
    /// holding the plugin. Run starts the host program on it, types the commands and returns all it printed.
    /// </summary>
    public sealed class Game
    {
        private static readonly string Bin = Path.GetDirectoryName(typeof(Game).Assembly.Location);
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "skin-tests", Guid.NewGuid().ToString("N"));

        public Game(string world = null)
        {
            Directory.CreateDirectory(Path.Combine(Folder, "plugins"));
            File.Copy(Path.Combine(Bin, "SkinCollection.Plugin.dll"), Path.Combine(Folder, "plugins", "SkinCollection.Plugin.dll"));
            File.WriteAllText(WorldFile, world ?? File.ReadAllText(Path.Combine(Bin, "sample-world.txt")));
        }

        public string WorldFile => Path.Combine(Folder, "world.txt");
        public string Data => Path.Combine(Folder, "data");
        public string ConfigFile => Path.Combine(Data, "BepInEx", "config", Plugin.PluginGuid + ".cfg");

        public string Run(params string[] commands)
        {
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(Bin, "Host.exe")}\" \"{WorldFile}\" \"{Data}\" \"{Path.Combine(Folder, "plugins")}\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (Process host = Process.Start(start))
            {
                var error = host.StandardError.ReadToEndAsync();
                foreach (string command in commands.Concat(new[] { "quit" })) host.StandardInput.WriteLine(command);
                host.StandardInput.Close();
                string output = host.StandardOutput.ReadToEnd();
                if (!host.WaitForExit(60000)) host.Kill();
                return output + error.Result;
            }
        }

        /// <summary>The lines that the last `show` of a run printed.</summary>
        public static string[] LastShow(string output)
        {
            string[] lines = output.Split('\n');
            int start = Array.FindLastIndex(lines, l => l.StartsWith("> show")) + 1;
            return lines.Skip(start).TakeWhile(l => !l.StartsWith("> ")).ToArray();
        }
    }
}
