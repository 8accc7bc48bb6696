// Stand-in for the game's own classes that the plug-in uses: managers, players and the rules of who may
// send what over the network. Plain: no gameplay, only the state the plug-in reads and the calls it hooks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class SemiFunc
{
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;

    public static bool IsMasterClient() => PhotonNetwork.IsMasterClient;

    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || IsMasterClient();

    public static bool MasterOnlyRPC(PhotonMessageInfo info) => !IsMultiplayer() || info.Sender == PhotonNetwork.MasterClient;

    public static bool OwnerOnlyRPC(PhotonMessageInfo info, PhotonView photonView) => info.Sender == photonView.Owner;

    public static PlayerAvatar PlayerAvatarGetFromSteamID(string steamID) =>
        GameDirector.instance.PlayerList.Find(avatar => avatar.steamID == steamID);
}

public class PlayerAvatar : MonoBehaviour
{
    public string steamID;
    public PhotonView photonView => GetComponent<PhotonView>();
}

// The local player's controller.
public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public string playerSteamID;

    private void Awake() => instance = this;

    /// <summary>
    /// Update does nothing in this stub, so a key press moves no player; the game's own controller
    /// reads input every frame.
    /// </summary>
    private void Update()
    {
    }
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();

    private void Awake() => instance = this;
}

public class PunManager : MonoBehaviour
{
    public static PunManager instance;

    private void Awake() => instance = this;
}

public class MenuManager : MonoBehaviour
{
    public static MenuManager instance;

    private void Awake() => instance = this;

    public void PageCloseAll()
    {
        foreach (var page in REPOPopupPage.OpenPages.ToArray())
        {
            page.ClosePage(false);
        }
    }
}

public class StatsUI : MonoBehaviour
{
    public static StatsUI instance;
    public float showStatsTimer;

    private void Awake() => instance = this;

    // Refreshes the stats panel; there is no panel to draw here.
    public void Fetch()
    {
    }
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Dictionary<string, int>> dictionaryOfDictionaries = new Dictionary<string, Dictionary<string, int>>();

    private void Awake() => instance = this;

    public void SaveGame(string fileName)
    {
        File.WriteAllText(fileName, JsonSerializer.Serialize(dictionaryOfDictionaries));
        Console.WriteLine("[Game] Saved to " + fileName);
    }

    public void LoadGame(string fileName)
    {
        dictionaryOfDictionaries = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, int>>>(File.ReadAllText(fileName));
        Console.WriteLine("[Game] Loaded " + fileName);
    }
}

public class Level : UnityEngine.Object
{
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public Level levelCurrent;
    public int levelsCompleted;

    private void Awake() => instance = this;

    public void ChangeLevel(string levelName)
    {
        // The level that is left counts as completed.
        if (levelCurrent != null)
        {
            levelsCompleted++;
        }
        levelCurrent = new Level { name = levelName };
        SceneManager.LoadScene(levelName);
        LevelStart();
    }

    public void LevelStart()
    {
        Console.WriteLine($"[Game] Level {levelCurrent.name} started, {levelsCompleted} completed");
    }
}
