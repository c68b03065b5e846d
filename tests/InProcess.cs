using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// The host inside the test process: started once per run in an empty folder, because the
/// plugin's state is static and Harmony's patches are process-wide. The mod's data has 12
/// achievements, a1 to a12, of which the first two are completed.
/// </summary>
public static class InProcess
{
    static Host _host;

    public static void Start()
    {
        if (_host != null) return;
        var root = Directory.CreateTempSubdirectory("nacho-inprocess").FullName;
        Directory.SetCurrentDirectory(root);
        HostProcess.WriteModData(root, 12, completed: 2);
        _host = new Host();
    }

    public static void Run(params string[] commands)
    {
        Start();
        foreach (var command in commands) _host.Run(command);
    }

    /// <summary>An object by its path from a root canvas, such as "AchievementsCanvas/EnhancedAchievementsUI".</summary>
    public static Transform Find(string path)
    {
        var names = path.Split('/');
        var found = Resources.FindObjectsOfTypeAll<Canvas>().FirstOrDefault(c => c.name == names[0])?.transform;
        foreach (var name in names.Skip(1)) found = found?.Find(name);
        return found != null && found.gameObject.activeInHierarchy ? found : null;
    }
}
