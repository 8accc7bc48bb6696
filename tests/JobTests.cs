/*
 * Runs the plug-in end to end through the example host. Each test starts from Game.New, plays
 * levels, keys and clicks as typed commands or direct calls, and then checks free slots, drafts,
 * the open page, upgrade levels and the written config. Picks and syncs from another player arrive
 * through PhotonView.Receive.
 */
using System.IO;
using System.Linq;
using FreeUpgradeEveryRound;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using REPOUpgradeAPI;
using UnityEngine;
using Xunit;
using Plugin = FreeUpgradeEveryRound.FreeUpgradeEveryRound;

public class JobTests
{
    [Fact]
    public void Load_BindsTheEditedConfigAndLogs()
    {
        Assert.Contains("Brimenix.FreeUpgradeEveryRound v0.2.3 has loaded!", Game.LoadLog);
        Assert.Equal(30, Game.BatteryAtLoad);
        // The file's 25 reads back as 10: the Value setter clamps it with the entry's acceptable
        // range, so 10 is that range's top.
        Assert.Equal(10, Game.FreePerLevelAtLoad);
        // Every Bind rewrites the file, so keys the user never wrote, such as OpenUIKey, appear in
        // it.
        string file = File.ReadAllText("BepInEx/config/Brimenix.FreeUpgradeEveryRound.cfg");
        Assert.Contains("OpenUIKey = ", file);
        Assert.Contains("DraftCount = ", file);
        Assert.Contains("Map = ", file);
    }

    [Fact]
    public void NetComponent_IsAddedToPunManagerOnce()
    {
        Game.New();
        var pun = PunManager.instance;
        // A second Awake on the same PunManager must not add a second FreeUpgradeNet.
        typeof(PunManager).GetMethod("Awake", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(pun, null);
        Assert.Single(pun.gameObject.GetComponents<FreeUpgradeNet>());
        Assert.Same(pun.gameObject, FreeUpgradeNet.Instance.gameObject);
    }

    [Fact]
    public void Draft_IsWeightedWithoutRepeats()
    {
        Game.New();
        for (int i = 0; i < 200; i++)
        {
            string[] draft = DraftGenerator.GenerateDraft();
            Assert.Equal(4, draft.Distinct().Count());
            Assert.DoesNotContain("Battery", draft);
            Assert.DoesNotContain("Map", draft);
        }

        Game.Weights("Jump", "Wings");
        // Only two keys weigh above 0, so a draft asked to hold 4 holds just those 2.
        Assert.Equal(new[] { "Jump", "Wings" }, DraftGenerator.GenerateDraft().OrderBy(k => k));

        // Health has 1 point of 101: about 20 of 2000 single drafts.
        Game.Weights("Stamina");
        UpgradeConfig.Health.Value = 1;
        UpgradeConfig.DraftCount.Value = 1;
        int health = Enumerable.Range(0, 2000).Count(_ => DraftGenerator.GenerateDraft()[0] == "Health");
        // The bounds around the expected 20 pass when Health is drawn at least once and at most 80
        // times.
        Assert.InRange(health, 1, 80);
    }

    [Fact]
    public void RoundGrant_GivesEachCompletedLevelOnce()
    {
        string me = Game.New();
        // The first Lobby completes nothing and the second raises levelsCompleted to 1, yet
        // neither grants a slot or opens a page.
        Game.Run("level Lobby", "level Lobby");
        Assert.Equal(0, Game.Slots(me));
        Assert.Empty(REPOPopupPage.OpenPages);

        Game.Run("level Manor");
        Assert.Equal(2, RunManager.instance.levelsCompleted);
        // With 2 completed levels at 1 slot each, the count is 2; the page shows the slot label
        // plus a draft of 4, making 5 texts.
        Assert.Equal(2, Game.Slots(me));
        Assert.Equal(5, Game.Screen().Length);

        // Starting the same level again grants nothing, because each completed level is granted
        // once.
        RunManager.instance.LevelStart();
        Assert.Equal(2, Game.Slots(me));
    }

    [Fact]
    public void Picker_ShowsSlotsAndDraftOnOnePage()
    {
        string me = Game.New();
        Game.Run("press P");
        Assert.Empty(REPOPopupPage.OpenPages);

        // Manor leaves 0 levels completed and Shop leaves 1, so there is one slot and one page,
        // with the stats timer held at 999.
        Game.Run("level Manor", "level Shop", "press P");
        Assert.Single(REPOPopupPage.OpenPages);
        Assert.Equal("Free Upgrade UI", REPOPopupPage.OpenPages[0].title);
        Assert.Equal(new[] { "Free Slots: 1" }.Concat(Plugin.RuntimeDrafts[me]), Game.Screen());
        Assert.Equal(999f, StatsUI.instance.showStatsTimer);
    }

    [Fact]
    public void Pick_SpendsASlotOnlyForTheDraft()
    {
        string me = Game.New();
        Game.Weights("Rest");
        UpgradeConfig.FreePerLevel.Value = 2;
        Game.Run("level Lobby", "level Manor");
        // Health is not in the draft, so the pick is refused and both slots remain.
        FreeUpgradeNet.SendSelectToHost(me, "Health");
        Assert.Equal(2, Game.Slots(me));

        Game.Run("click Rest");
        // Rest raises the API key crouch; with only Rest weighted, the next draft is Rest alone.
        Assert.Equal(1, UpgradeAPI.Levels[(me, "crouch")]);
        Assert.Equal(new[] { "Free Slots: 1", "Rest" }, Game.Screen());

        Game.Run("click Rest");
        // Spending the last slot drops the draft, closes the page and sets the stats timer back to
        // 0.
        Assert.Equal(0, Game.Slots(me));
        Assert.Equal(2, UpgradeAPI.Levels[(me, "crouch")]);
        Assert.False(Plugin.RuntimeDrafts.ContainsKey(me));
        Assert.Empty(REPOPopupPage.OpenPages);
        Assert.Equal(0f, StatsUI.instance.showStatsTimer);

        FreeUpgradeNet.SendSelectToHost(me, "Rest");
        Assert.Equal(2, UpgradeAPI.Levels[(me, "crouch")]);
        Assert.Equal("shield", DraftKeyMap.ToAPIKey("Shield"));
    }

    [Fact]
    public void Network_TakesPicksOnlyFromTheirOwnerAndSyncOnlyFromTheMaster()
    {
        Game.New("--multiplayer", "A", "B");
        Game.Run("level Lobby", "level Manor");
        string pickOfA = Plugin.RuntimeDrafts["A"][0], pickOfB = Plugin.RuntimeDrafts["B"][0];

        // B sends a pick for A's slots; the pick is not B's own, so A keeps its one slot.
        Game.Run($"select B A {pickOfA}");
        Assert.Equal(1, Game.Slots("A"));
        Game.Run($"select B B {pickOfB}", $"click {pickOfA}");
        Assert.Equal(0, Game.Slots("A"));
        Assert.Equal(0, Game.Slots("B"));
        Assert.Empty(REPOPopupPage.OpenPages);
        Assert.Equal(0f, StatsUI.instance.showStatsTimer);

        var view = PunManager.instance.GetComponent<PhotonView>();
        // Slot and draft syncs from B, who is not the master client, are ignored.
        view.Receive(PhotonNetwork.PlayerList[1], "FUE_UpdateFreeSlots", "A", 5);
        view.Receive(PhotonNetwork.PlayerList[1], "FUE_ReceiveDraft", "A", new[] { "Health" });
        Assert.Equal(0, Game.Slots("A"));
        Assert.False(Plugin.RuntimeDrafts.ContainsKey("A"));
    }

    [Fact]
    public void Hotkey_ReopensUnlessNoneAndEscapeDropsTheTimer()
    {
        Game.New();
        Game.Run("level Lobby", "level Manor");
        MenuManager.instance.PageCloseAll();
        Game.Run("press P");
        Assert.Single(REPOPopupPage.OpenPages);

        Game.Run("press Escape");
        Assert.Equal(0f, StatsUI.instance.showStatsTimer);

        MenuManager.instance.PageCloseAll();
        UpgradeConfig.OpenUIKey.Value = KeyCode.None;
        // With the hotkey set to None, neither P nor a None press opens the page.
        Game.Run("press P", "press None");
        Assert.Empty(REPOPopupPage.OpenPages);
    }

    [Fact]
    public void SaveAndLoad_KeepSlotsAndTheGrantLedger()
    {
        string save = Path.GetTempFileName();
        string me = Game.New();
        Game.Run("level Lobby", "level Manor", "save " + save);
        Game.Run("click " + Plugin.RuntimeDrafts[me][0]);
        Assert.Equal(0, Game.Slots(me));
        Game.Run("load " + save);
        Assert.Equal(1, Game.Slots(me));

        Game.New();
        // The loaded ledger already counts the one completed level, so replaying to it keeps 1
        // slot instead of granting another, and a draft is drawn for that slot.
        Game.Run("load " + save, "level Lobby", "level Manor");
        Assert.Equal(1, Game.Slots(me));
        Assert.Equal(new[] { "Free Slots: 1" }.Concat(Plugin.RuntimeDrafts[me]), Game.Screen());
    }
}
