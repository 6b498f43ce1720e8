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
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "skin-tests", Guid.NewGuid().ToString("N"));

        public Game(string world = null)
        {
            Directory.CreateDirectory(Path.Combine(Folder, "plugins"));
            File.Copy(Path.Combine(Bin, "SkinCollection.Plugin.dll"), Path.Combine(Folder, "plugins", "SkinCollection.Plugin.dll"));
            File.WriteAllText(WorldFile, world ?? SampleWorld);
        }

        public static string SampleWorld => File.ReadAllText(Path.Combine(Bin, "sample-world.txt"));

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

        /// <summary>What each `show` of a run printed, in order.</summary>
        public static string[] Shows(string output)
        {
            string[] lines = output.Replace("\r", "").Split('\n');
            return Enumerable.Range(0, lines.Length).Where(i => lines[i] == "> show")
                .Select(i => string.Join("\n", lines.Skip(i + 1).TakeWhile(l => !l.StartsWith("> ")))).ToArray();
        }

        /// <summary>Writes the plugin's settings file before a run, as a player editing it would.</summary>
        public void Configure(string settings)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
            File.WriteAllText(ConfigFile, settings);
        }
    }
}
