using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using Xunit;

namespace OreEnrichment.Tests.Game
{
    /// <summary>
    /// The plug-in loaded once, the way the host loads it: the stand-in chainloader, the game's load
    /// on the shipped data with every tech researched, the atlas and the windows. Its log is kept.
    /// </summary>
    public sealed class LoadedGame
    {
        public readonly GameHost Host = new GameHost();
        public readonly List<(LogLevel Level, string Source, string Message)> Log = new List<(LogLevel, string, string)>();
        public readonly string Folder = Directory.CreateTempSubdirectory("game").FullName;

        public LoadedGame()
        {
            Directory.SetCurrentDirectory(Folder);
            ManualLogSource.LogWritten += (level, source, message) => Log.Add((level, source, message));
            Host.LoadPlugins(GameHost.DefaultPlugin, new string[0]);
            Host.LoadGame(GameHost.DefaultData, null);
            Host.OpenWindows();
        }

        public string[] Lines(string source) => Log.Where(l => l.Source == source).Select(l => l.Message).ToArray();

        /// <summary>
        /// Runs the host in a child process in a new game folder holding the given settings file
        /// (null for none); returns what it printed and its exit code.
        /// </summary>
        public static (string Output, int Exit) RunHost(string cfg, params string[] args)
        {
            var folder = Directory.CreateTempSubdirectory("game").FullName;
            if (cfg != null)
            {
                Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
                File.WriteAllText(Path.Combine(folder, "BepInEx", "config", Plugin.Guid + ".cfg"), cfg);
            }
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
            foreach (var a in args) start.ArgumentList.Add(a);
            using var p = Process.Start(start);
            var output = p.StandardOutput.ReadToEndAsync();
            var error = p.StandardError.ReadToEnd();
            p.WaitForExit();
            return (output.Result + error, p.ExitCode);
        }
    }

    [CollectionDefinition("game")]
    public class GameCollection : ICollectionFixture<LoadedGame> { }
}
