using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FreeUpgradeEveryRound;
using MenuLib.MonoBehaviors;
using TMPro;
using Xunit;
using Plugin = FreeUpgradeEveryRound.FreeUpgradeEveryRound;

// The plug-in keeps static state and patches once, so it is loaded once and the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Game
{
    public static readonly string LoadLog;
    public static readonly int FreePerLevelAtLoad, BatteryAtLoad;

    // Loads the plug-in as the example does, over a config file that a user edited.
    static Game()
    {
        Directory.CreateDirectory("BepInEx/config");
        File.WriteAllText("BepInEx/config/Brimenix.FreeUpgradeEveryRound.cfg",
            "[General]\nFreeSlotsPerLevel = 25\n\n[UpgradeWeights]\nBattery = 30\n");
        var console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        Host.Load();
        Console.SetOut(console);
        LoadLog = log.ToString();
        FreePerLevelAtLoad = UpgradeConfig.FreePerLevel.Value;
        BatteryAtLoad = UpgradeConfig.Battery.Value;
    }

    // A new game with the default settings and none of the plug-in's state of earlier tests.
    public static string New(params string[] args)
    {
        MenuManager.instance?.PageCloseAll();
        Plugin.FreeSlotsDict = new();
        Plugin.TotalGrantedFreeSlotsDict = new();
        Plugin.RuntimeDrafts.Clear();
        Weights(DraftGenerator.UpgradeKeys.Except(new[] { "Battery", "Map" }).ToArray());
        UpgradeConfig.DraftCount.Value = 4;
        UpgradeConfig.FreePerLevel.Value = 1;
        UpgradeConfig.OpenUIKey.Value = UnityEngine.KeyCode.P;
        Host.Start(args);
        return PlayerController.instance.playerSteamID;
    }

    public static void Run(params string[] lines)
    {
        foreach (var line in lines)
        {
            Host.Run(line);
        }
    }

    // Only those weights above 0.
    public static void Weights(params string[] keys)
    {
        foreach (var weight in UpgradeConfig.WeightDict)
        {
            weight.Value.Value = keys.Contains(weight.Key) ? 100 : 0;
        }
    }

    public static int Slots(string steamID) => Plugin.FreeSlotsDict.GetValueOrDefault(steamID);

    // The texts of the one open page: its label, then its buttons.
    public static string[] Screen() =>
        REPOPopupPage.OpenPages.SelectMany(p => p.menuScrollBox.scroller.GetComponentsInChildren<TextMeshProUGUI>()).Select(t => t.text).ToArray();
}
