// Stand-in for the game's own classes that the plugin reaches (GameNetworkManager, the local
// player, its quick menu and the HUD), plain: only the members the plugin and the host use.
using System.Runtime.CompilerServices;
using UnityEngine;

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public GameNetcodeStuff.PlayerControllerB localPlayerController;

    void Awake() => Instance = this;
}

public class QuickMenuManager : MonoBehaviour
{
    public GameObject mainButtonsPanel;

    // Patched by the plugin (postfix), which runs its menu from here every frame.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; private set; }
    public AudioSource UIAudio;
    public AudioClip levelIncreaseSFX;

    void Awake() => Instance = this;
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public ulong playerSteamId;
        public QuickMenuManager quickMenuManager;

        // Called by the game once the local player is connected; the plugin hooks it (postfix).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ConnectClientToPlayerObject() { }
    }
}
