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
        Assert.Equal(10, Game.FreePerLevelAtLoad);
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
        Assert.Equal(new[] { "Jump", "Wings" }, DraftGenerator.GenerateDraft().OrderBy(k => k));

        // Health has 1 point of 101: about 20 of 2000 single drafts.
        Game.Weights("Stamina");
        UpgradeConfig.Health.Value = 1;
        UpgradeConfig.DraftCount.Value = 1;
        int health = Enumerable.Range(0, 2000).Count(_ => DraftGenerator.GenerateDraft()[0] == "Health");
        Assert.InRange(health, 1, 80);
    }
}
