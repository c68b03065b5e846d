// Stand-in for the game's save asset (Easy Save 3, type ES3): a small working replacement that
// keeps each save file's keys as one JSON object in persistentDataPath/<filePath>.
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

public static class ES3
{
    public static void Save<T>(string key, T value, string filePath)
    {
        var keys = Read(filePath);
        keys[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
        File.WriteAllText(PathOf(filePath), keys.ToString(Formatting.Indented));
    }

    public static T Load<T>(string key, string filePath, T defaultValue) =>
        Read(filePath).TryGetValue(key, out var token) ? token.ToObject<T>() : defaultValue;

    public static bool KeyExists(string key, string filePath) => Read(filePath).ContainsKey(key);

    public static void DeleteKey(string key, string filePath)
    {
        var keys = Read(filePath);
        if (keys.Remove(key)) File.WriteAllText(PathOf(filePath), keys.ToString(Formatting.Indented));
    }

    static string PathOf(string filePath) => Path.Combine(Application.persistentDataPath, filePath);

    static JObject Read(string filePath) =>
        File.Exists(PathOf(filePath)) ? JObject.Parse(File.ReadAllText(PathOf(filePath))) : new JObject();
}
