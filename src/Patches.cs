using HarmonyLib;

namespace FreeUpgradeEveryRound
{
    // Grants the round's free slots and draws the first draft when a level in play starts.
    [HarmonyPatch(typeof(RunManager))]
    public static class FreeUpgradeRoundPatcher
    {
        [HarmonyPostfix]
        [HarmonyPatch("LevelStart")]
        static void GrantRound()
        {
            if (!SceneUtil.IsGameInProgress())
            {
                return;
            }

            foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
            {
                string steamID = player.steamID;
                FreeUpgradeEveryRound.ReconcileFreeSlotsForPlayer(steamID, RunManager.instance.levelsCompleted);
                FreeUpgradeEveryRound.FreeSlotsDict.TryGetValue(steamID, out int freeSlots);
                // Clients get the count before the draft, so the picker opens with the right number.
                FreeUpgradeNet.SendFreeSlotsToAll(steamID, freeSlots);

                if (freeSlots > 0)
                {
                    // SendDraftToAll stores the draft (through the RPC in multiplayer); storing it here
                    // too would leave a client holding a draft that the host never made.
                    FreeUpgradeNet.SendDraftToAll(steamID, DraftGenerator.GenerateDraft());
                }
            }
        }
    }

    // Keeps the free slots and the grant ledger in the game's save.
    [HarmonyPatch(typeof(StatsManager))]
    public static class FreeUpgradeSavePatcher
    {
        [HarmonyPrefix]
        [HarmonyPatch("SaveGame")]
        static void BeforeSave()
        {
            FreeUpgradeEveryRound.SyncToStatsManager();
        }

        [HarmonyPostfix]
        [HarmonyPatch("LoadGame")]
        static void AfterLoad()
        {
            FreeUpgradeEveryRound.SyncFromStatsManager();
        }
    }
}
