using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>The host as a new user starts it: a process of its own, in a game folder of its own.</summary>
public static class HostProcess
{
    public static string NewGameFolder() => Directory.CreateTempSubdirectory("nacho-game").FullName;

    /// <summary>Runs the commands, then quit; returns what the host printed.</summary>
    public static string Run(string folder, params string[] commands)
    {
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Example.dll"))
        {
            WorkingDirectory = folder,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        using var process = Process.Start(start);
        process.StandardInput.Write(string.Join("\n", commands.Append("quit")) + "\n");
        process.StandardInput.Close();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    /// <summary>The outputs of the show commands, in order.</summary>
    public static string[] Shows(string output) => output.Split("QuickMenuCanvas\n").Skip(1).ToArray();

    static string ModDataFile(string folder) => Path.Combine(folder, "BepInEx", "config", "NachosAchievements", "achievements.json");

    /// <summary>Writes the mod's data file with achievements a1..aN, the first <paramref name="completed"/> of them completed.</summary>
    public static void WriteModData(string folder, int count, int completed = 0)
    {
        var achievements = Enumerable.Range(1, count).ToDictionary(i => $"a{i}", i => new
        {
            name = $"Achievement {i}",
            description = $"Description {i}",
            count = "1",
            progress = i <= completed ? "1" : "0",
            completed = i <= completed ? "True" : "False",
        });
        Directory.CreateDirectory(Path.GetDirectoryName(ModDataFile(folder)));
        File.WriteAllText(ModDataFile(folder), JsonConvert.SerializeObject(achievements));
    }

    public static JObject ModData(string folder) => JObject.Parse(File.ReadAllText(ModDataFile(folder)));

    public static JObject SaveFile(string folder) => JObject.Parse(File.ReadAllText(Path.Combine(folder, "LCGeneralSaveData")));

    public static void WriteSaveFile(string folder, object keys) =>
        File.WriteAllText(Path.Combine(folder, "LCGeneralSaveData"), JsonConvert.SerializeObject(keys));
}
