// The short host: does the BepInEx loader's and the game's part, and no more. It builds the
// game's scene, loads GlobalSavePlugin as the loader does, lets the mod create its achievements,
// then runs the commands it is given, each followed by at least one frame.
using System;
using System.Globalization;
using GameNetcodeStuff;
using NachoAchievementsGlobalSave;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Mod = NachoAchievements.NachoAchievements;

public class Host
{
    /// <summary>
    /// This is the local player that the constructor builds. "connect" sets its id and calls
    /// ConnectClientToPlayerObject on it.
    /// </summary>
    readonly PlayerControllerB _player;

    public Host()
    {
        var quickMenuCanvas = new GameObject("QuickMenuCanvas");
        quickMenuCanvas.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        var mainButtonsPanel = new GameObject("mainButtonsPanel");
        mainButtonsPanel.transform.SetParent(quickMenuCanvas.transform, false);

        // AddComponent on an active object sends Awake at once, so GameNetworkManager.Instance
        // and, below, HUDManager.Instance are set as soon as these lines run.
        var network = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        _player = new GameObject("Player").AddComponent<PlayerControllerB>();
        // This panel is what the achievements list hides when "menu" opens it.
        _player.quickMenuManager = _player.gameObject.AddComponent<QuickMenuManager>();
        _player.quickMenuManager.mainButtonsPanel = mainButtonsPanel;
        network.localPlayerController = _player;

        var hud = new GameObject("HUDManager").AddComponent<HUDManager>();
        hud.UIAudio = hud.gameObject.AddComponent<AudioSource>();
        // The name is what AudioSource.PlayOneShot prints, giving "[audio] PlayOneShot
        // levelIncreaseSFX".
        hud.levelIncreaseSFX = new AudioClip { name = "levelIncreaseSFX" };

        // The plugin is added only after the network manager, player and HUD exist. Its Awake runs
        // during this AddComponent, so it runs before CreateAchievements.
        new GameObject("BepInEx_Manager").AddComponent<GlobalSavePlugin>();
        Mod.CreateAchievements();
    }

    /// <summary>Runs one command line; false after quit.</summary>
    public bool Run(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A blank line returns before the frame loop, so it runs no frame.
        if (words.Length == 0) return true;
        int frames = 1;
        try
        {
            switch (words[0])
            {
                case "connect":
                    // A missing or non-numeric id throws IndexOutOfRangeException, FormatException
                    // or OverflowException. The catch below reports each of these.
                    _player.playerSteamId = ulong.Parse(words[1]);
                    _player.ConnectClientToPlayerObject();
                    break;
                case "unlock":
                    if (Mod.Achievements.TryGetValue(words[1], out var achievement))
                    {
                        // A known achievement is completed by copying count into progress and
                        // marking it completed, then saved. An unknown name skips this step but
                        // still gets the popup.
                        achievement["progress"] = achievement["count"];
                        achievement["completed"] = "True";
                        Mod.WriteAchievements();
                    }
                    Mod.CreateAchievementGetText(words[1]);
                    break;
                case "menu": Mod.CreateAchievementCards(); break;
                case "press":
                case "down":
                case "up":
                    var button = Button(words[1]);
                    if (button == null) { Console.WriteLine($"unknown control: {words[1]}"); break; }
                    button.Set(words[0] != "up");
                    // "press" holds the button for exactly one frame, so wasPressedThisFrame is
                    // true in that frame. The release is seen in the frame run at the end of Run.
                    if (words[0] == "press") { Engine.RunFrame(); button.Set(false); }
                    break;
                // The stick value holds until the next stick command. The wheel value lasts one
                // frame, because InputState.EndFrame clears scroll, as it does the mouse delta
                // that MoveTo sets.
                case "stick": Gamepad.current.leftStick.y.Set(Number(words[1])); break;
                case "mouse": Mouse.current.MoveTo(new Vector2(Number(words[1]), Number(words[2]))); break;
                case "wheel": Mouse.current.scroll.y.Set(Number(words[1])); break;
                // The argument is seconds at 60 frames a second. "wait 0.5" gives 30 frames, and
                // "wait 0" still gives 1.
                case "wait": frames = Math.Max(1, (int)Math.Round(Number(words[1]) * 60)); break;
                case "show":
                    // Only root canvases start a dump, so each object below them is printed once,
                    // indented under its root.
                    foreach (var canvas in Resources.FindObjectsOfTypeAll<Canvas>())
                        if (canvas.transform.parent == null) Show(canvas.transform, 0);
                    break;
                case "quit": return false;
                default: Console.WriteLine($"unknown command: {words[0]}"); break;
            }
        }
        catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is OverflowException)
        {
            // Other exceptions leave Run uncaught. After a bad line, frames is still 1 because
            // Number throws before the assignment.
            Console.WriteLine($"bad arguments: {line}");
        }
        // Every command except "quit" and a blank line runs at least one frame, so Awake, Start,
        // Update and deferred Destroy get to run.
        for (int i = 0; i < frames; i++) Engine.RunFrame();
        return true;
    }

    /// <summary>
    /// The invariant culture keeps "0.5" meaning one half whatever the machine's locale.
    /// </summary>
    static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    // A control by its member path on Keyboard.current, Gamepad.current or Mouse.current.
    static ButtonControl Button(string path)
    {
        foreach (object device in new object[] { Keyboard.current, Gamepad.current, Mouse.current })
        {
            object control = device;
            foreach (var member in path.Split('.')) control = control?.GetType().GetField(member)?.GetValue(control);
            // Each dot-separated part is looked up as a public field of the previous value. For
            // example, "dpad.up" gives Gamepad.current.dpad, then that DpadControl's up. A part
            // that does not exist gives null, and the ?. carries that null to the end, so that
            // device is passed over.
            if (control is ButtonControl button) return button;
        }
        return null;
    }

    static void Show(Transform transform, int depth)
    {
        // An inactive object is skipped together with its whole subtree.
        if (!transform.gameObject.activeSelf) return;
        var line = new string(' ', depth * 2) + transform.name;
        var text = transform.GetComponent<TextMeshProUGUI>();
        if (text != null) line += $" \"{text.text}\"";
        var image = transform.GetComponent<Image>();
        if (image != null && image.sprite != null) line += $" [sprite {image.sprite.rect.width}x{image.sprite.rect.height}]";
        Console.WriteLine(line);
        // Enumerating a Transform skips destroyed children, so objects removed this frame are not
        // shown.
        foreach (Transform child in transform) Show(child, depth + 1);
    }
}
