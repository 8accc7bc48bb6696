// The example host: it plays the loader's and the game's part around the plug-in, from typed commands.
using System;
using System.Linq;
using BepInEx;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

/// <summary>
/// Stands in for the loader and the game around the plug-in: Load creates it, Start builds the
/// players and managers it reads, and each typed line runs as one command.
/// </summary>
public static class Host
{
    public static void Main(string[] args)
    {
        Load();
        Start(args);
        string line;
        // Ends at the end of input, when ReadLine gives null, or on a line that reads quit once
        // trimmed.
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
            Run(line);
        }
    }

    public static void Load() => Loader.LoadPlugins(typeof(FreeUpgradeEveryRound.FreeUpgradeEveryRound).Assembly);

    // "--multiplayer ID1 ID2 ..." makes this machine the master client of a room whose local player is
    // ID1; otherwise singleplayer with one local player.
    public static void Start(string[] args)
    {
        // Only the first argument is checked: "--multiplayer A B" gives players A and B, with A
        // both local and master, and any other arguments give one fixed singleplayer ID.
        bool multiplayer = args.FirstOrDefault() == "--multiplayer";
        string[] ids = multiplayer ? args.Skip(1).ToArray() : new[] { "76561190000000001" };
        PhotonNetwork.PlayerList = ids.Select(id => new Player(id)).ToList();
        PhotonNetwork.InRoom = multiplayer;
        PhotonNetwork.LocalPlayer = PhotonNetwork.MasterClient = PhotonNetwork.PlayerList[0];

        var pun = new GameObject("PunManager");
        // The select command delivers picks to this view, and Receive runs the named [PunRPC]
        // method on each component of this object.
        pun.AddComponent<PhotonView>().Owner = PhotonNetwork.MasterClient;
        pun.AddComponent<PunManager>();
        var managers = new GameObject("Managers");
        managers.AddComponent<StatsManager>();
        managers.AddComponent<MenuManager>();
        managers.AddComponent<StatsUI>();
        managers.AddComponent<RunManager>();
        var director = managers.AddComponent<GameDirector>();
        // Each player gets an avatar whose view that player owns, listed in
        // GameDirector.PlayerList, which the round grant walks.
        foreach (var player in PhotonNetwork.PlayerList)
        {
            var avatar = new GameObject("Player " + player.UserId);
            avatar.AddComponent<PhotonView>().Owner = player;
            avatar.AddComponent<PlayerAvatar>().steamID = player.UserId;
            director.PlayerList.Add(avatar.GetComponent<PlayerAvatar>());
        }
        new GameObject("Local player").AddComponent<PlayerController>().playerSteamID = ids[0];
        Console.WriteLine($"{(multiplayer ? "Multiplayer, master client" : "Singleplayer")}; local player: {ids[0]}");
    }

    public static void Run(string line)
    {
        // Empty entries are dropped, so extra spaces don't shift the words; click joins its words
        // back with single spaces.
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            // An empty line gives null, and a known command with the wrong word count matches no
            // case; both print the help.
            switch (words.FirstOrDefault())
            {
                case "level" when words.Length == 2:
                    RunManager.instance.ChangeLevel(words[1]);
                    break;
                case "press" when words.Length == 2:
                    // Key names ignore case, as in "press escape"; an unknown name throws and is
                    // reported below. One Frame runs Update with only that key down.
                    Engine.Frame(Enum.Parse<KeyCode>(words[1], true));
                    break;
                case "click" when words.Length >= 2:
                    string text = string.Join(' ', words.Skip(1));
                    var button = REPOPopupPage.OpenPages.SelectMany(p => p.menuScrollBox.scroller.GetComponentsInChildren<REPOButton>())
                        .FirstOrDefault(b => b.labelTMP.text == text);
                    if (button == null)
                    {
                        Console.WriteLine("No button " + text + " on an open page.");
                        break;
                    }
                    button.onClick();
                    break;
                case "select" when words.Length == 4:
                    // First throws when no player has the SENDER ID; STEAMID names whose slots the
                    // pick is for, and KEY names the upgrade.
                    var sender = PhotonNetwork.PlayerList.First(p => p.UserId == words[1]);
                    // The pick crosses the network to the master client, which is this machine.
                    if (PhotonNetwork.IsMasterClient)
                    {
                        PunManager.instance.GetComponent<PhotonView>().Receive(sender, "FUE_SelectUpgrade", words[2], words[3]);
                    }
                    break;
                case "save" when words.Length == 2:
                    // Going through StatsManager lets the plug-in's Harmony patches copy its state
                    // into the save before writing and out of it after reading.
                    StatsManager.instance.SaveGame(words[1]);
                    break;
                case "load" when words.Length == 2:
                    StatsManager.instance.LoadGame(words[1]);
                    break;
                default:
                    Console.WriteLine("Commands: level NAME | press KEY | click TEXT | select SENDER STEAMID KEY | save FILE | load FILE | quit");
                    break;
            }
        }
        catch (Exception e)
        {
            // A failure prints only its message, and the loop goes on to the next line.
            Console.WriteLine("Error: " + e.Message);
        }
    }
}
