/*
 * The start: runs the host on the stand-in game and prints what a player sees of the plug-in.
 *   dotnet run --project examples/Host -- [--data FILE] [--plugin DLL] [--installed GUID]... [--researched all|none|ID,ID...]
 * The current directory is the game folder: the plug-in's settings are BepInEx/config/<GUID>.cfg there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;

static class Program
{
    static int Main(string[] args)
    {
        string data = GameHost.DefaultData, plugin = GameHost.DefaultPlugin;
        var installed = new List<string>();
        // A null set stands for every tech researched, which is also what "--researched all"
        // gives; LoadGame unlocks a tech when the set is null or contains its id.
        HashSet<int> researched = null;
        for (int i = 0; i < args.Length; i++)
        {
            // Each flag takes the next argument as its value, and the i++ in each case steps past
            // that value.
            string value = i + 1 < args.Length ? args[i + 1] : null;
            switch (args[i])
            {
                case "--data": data = value; i++; break;
                case "--plugin": plugin = value; i++; break;
                case "--installed": installed.Add(value); i++; break;
                case "--researched":
                    // "none" gives an empty set, so no tech is unlocked; "1001,1002" gives {1001,
                    // 1002}.
                    researched = value == "all" ? null : new HashSet<int>(value == "none" ? new int[0] : value.Split(',').Select(int.Parse));
                    i++;
                    break;
                default:
                    Console.Error.WriteLine("usage: Host [--data FILE] [--plugin DLL] [--installed GUID]... [--researched all|none|ID,ID...]");
                    return 2;
            }
        }
        int errors = 0;
        // The handler is added before any plug-in loads, so errors logged while loading are
        // counted too; with Fatal = 1 and Error = 2, the test counts both.
        ManualLogSource.LogWritten += (level, source, message) =>
        {
            if (level <= LogLevel.Error) errors++;
            Console.WriteLine(ManualLogSource.Format(level, source, message));
        };
        var host = new GameHost();
        // LoadPlugins hooks the data-read event that records the game's own protos, so it must run
        // before LoadGame.
        host.LoadPlugins(plugin, installed);
        host.LoadGame(data, researched);
        foreach (var line in host.Report()) Console.WriteLine(line);
        host.OpenWindows();
        foreach (var line in host.ShowWindows()) Console.WriteLine(line);
        host.Quit();
        var guids = host.Plugins.Select(p => p.Info.Metadata.GUID).ToList();
        // Harmony lists one owner per patch, so a method patched twice adds two entries.
        var owners = HarmonyLib.Harmony.GetAllPatchedMethods().SelectMany(m => HarmonyLib.Harmony.GetPatchInfo(m).Owners).ToList();
        Console.WriteLine($"patches left after quit: {owners.Count(guids.Contains)} of the plug-in, {owners.Count(o => !guids.Contains(o))} others");
        // Exit code 1 means at least one fatal or error line was logged.
        return errors == 0 ? 0 : 1;
    }
}
