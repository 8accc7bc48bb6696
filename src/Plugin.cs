/*
 * Gives each player free upgrade picks, each chosen from a weighted random draft, with the master
 * client or singleplayer instance holding the authoritative pick counts. Grants are reconciled by
 * comparing a player's level times the per-level rate against a ledger of picks already granted,
 * and both counts can be copied to and from the stats manager's dictionaries. Drafts and counts
 * travel from host to clients through RPCs on a component attached to the Photon manager, and a
 * client opens the popup picker only for its own steam ID while picks remain. A button press sends
 * the choice back to the host, which checks the count and the current draft, spends one pick,
 * applies the upgrade, and then either sends a fresh draft or clears it. In singleplayer the same
 * steps run locally without RPCs.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using MenuLib;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using REPOUpgradeAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using static MenuLib.MonoBehaviors.REPOPopupPage;

namespace FreeUpgradeEveryRound
{
    // 定义 DraftGenerator 类
    internal static class DraftGenerator
    {
        /// <summary>
        /// Draft pool keys. A key needs a WeightDict entry in UpgradeConfig to get a nonzero
        /// weight, and an entry in DraftKeyMap's table to map to an upgrade API name.
        /// </summary>
        internal static readonly string[] UpgradeKeys = new string[]
        {
            "Stamina", "Health", "Wings", "Launch", "Climb", "Rest",
            "Speed", "Jump", "Strength", "Range", "Battery", "Map"
        };

        /// <summary>
        /// Returns up to DraftCount distinct keys, each picked with chance proportional to its
        /// weight among the keys not yet picked. UpgradeConfig.Init must have run, because
        /// GetWeight reads WeightDict.
        /// </summary>
        internal static string[] GenerateDraft()
        {
            // Each key is added as many times as its weight, so a uniform index into this list
            // gives a weighted draw. Example: Stamina 100 and Health 50, all others 0, gives 150
            // entries and a first pick of Stamina with chance 100/150.
            List<string> weightedList = new List<string>();

            // 生成带权重的列表（权重为1-100）
            foreach (var upgradeKey in UpgradeKeys)
            {
                int weight = UpgradeConfig.GetWeight(upgradeKey);
                if (weight > 0)
                {
                    for (int i = 0; i < weight; i++)
                    {
                        weightedList.Add(upgradeKey);
                    }
                }
            }

            // 从加权列表中随机选择不重复的升级
            HashSet<string> draft = new HashSet<string>();
            // Stops at DraftCount picks or when the pool is empty. With only two nonzero weights
            // and DraftCount 4 the draft has two entries, and with every weight at 0 it is empty.
            while (draft.Count < UpgradeConfig.DraftCount.Value && weightedList.Count > 0)
            {
                // 随机选取总权重池中的一项
                int picked = UnityEngine.Random.Range(0, weightedList.Count);
                string chosen = weightedList[picked];

                // In the example above, once Stamina is drawn and its copies are removed, only the
                // 50 Health entries remain, so Health is certain on the next pass.
                draft.Add(chosen);

                // 移除所有该类型，确保后续选择时不重复
                weightedList.RemoveAll(x => x == chosen);
            }

            return draft.ToArray();
        }


    }

    /// <summary>
    /// Maps draft keys shown on buttons to the names passed to UpgradeAPI.Add. For example, Rest
    /// becomes crouch and Strength becomes grabstr.
    /// </summary>
    internal static class DraftKeyMap
    {
        private static readonly Dictionary<string, string> map = new()
        {
            { "Stamina", "energy" },
            { "Health", "health" },
            { "Wings", "wings" },
            { "Launch", "launch" },
            { "Climb", "climb" },
            { "Rest", "crouch" },
            { "Speed", "sprint" },
            { "Jump", "jump" },
            { "Strength", "grabstr" },
            { "Range", "grabrange" },
            { "Battery", "battery" },
            { "Map", "mapcount" },
        };

        /// <summary>
        /// Null returns an empty string. A key not in the table is logged and returned lowercased,
        /// so "Foo" becomes "foo".
        /// </summary>
        public static string ToAPIKey(string draftKey)
        {
            if (draftKey == null)
            {
                return string.Empty;
            }

            if (map.TryGetValue(draftKey, out var apiKey))
            {
                return apiKey;
            }

            FreeUpgradeEveryRound.Logger.LogWarning("[FreeUpgrade] Unknown draft key: " + draftKey);
            return draftKey.ToLowerInvariant();
        }
    }

    // 定义 FreeUpgradeEveryRound 插件类
    [BepInPlugin("Brimenix.FreeUpgradeEveryRound", "FreeUpgradeEveryRound", "0.2.3")]
    public class FreeUpgradeEveryRound : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake. The static Logger below dereferences it, so logging through
        /// FreeUpgradeEveryRound.Logger before Awake would throw.
        /// </summary>
        internal static FreeUpgradeEveryRound Instance { get; private set; } = null!;
        internal new static ManualLogSource Logger => Instance._logger;
        private ManualLogSource _logger => base.Logger;
        internal Harmony? Harmony { get; set; }

        /// <summary>
        /// Remaining free picks per steam ID. The host's copy is authoritative, and clients
        /// overwrite their copy from FUE_UpdateFreeSlots. SyncFromStatsManager can replace this
        /// reference with a dictionary owned by the stats manager.
        /// </summary>
        internal static Dictionary<string, int> FreeSlotsDict = new Dictionary<string, int>();
        /// <summary>
        /// Ledger of every pick ever granted per steam ID. Because of it, reconciling the same
        /// level twice grants nothing new.
        /// </summary>
        internal static Dictionary<string, int> TotalGrantedFreeSlotsDict = new Dictionary<string, int>();
        /// <summary>
        /// Current draft per steam ID. The host checks selections against it, and clients store
        /// received drafts here so CustomUI.Open can build buttons from them.
        /// </summary>
        internal static readonly Dictionary<string, string[]> RuntimeDrafts = new Dictionary<string, string[]>();


        private void Awake()
        {
            // 初始化插件实例
            Instance = this;
            // Detaches the plugin object, hides it from the hierarchy and keeps it out of scene
            // saving.
            this.gameObject.transform.parent = null;
            this.gameObject.hideFlags = HideFlags.HideAndDontSave;

            // 配置设置
            UpgradeConfig.Load(Config);
            UpgradeConfig.Init(Config);  // 调用 Init 方法来配置其他设置

            // 打补丁
            Patch();

            Logger.LogInfo($"{Info.Metadata.GUID} v{Info.Metadata.Version} has loaded!");
        }

        internal void Patch()
        {
            // Reuses an existing Harmony instance, so a second Patch call creates no new one.
            // PatchAll applies every [HarmonyPatch] class in this assembly, including the
            // PunManager and PlayerController patches below.
            Harmony ??= new Harmony(Info.Metadata.GUID);
            Harmony.PatchAll();
        }

        // ==== Free slot reconciliation ====
        internal static int ReconcileFreeSlotsForPlayer(string steamID, int currentLevel)
        {
            // Only the host or singleplayer instance grants picks. Other clients get 0 and their
            // counts stay as they are.
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return 0;
            }

            if (string.IsNullOrEmpty(steamID))
            {
                Logger.LogWarning("[FreeUpgrade] Reconcile skipped: steamID is empty.");
                return 0;
            }

            // Ensures the player has an entry before the addition and the log lines below read it.
            if (!FreeSlotsDict.ContainsKey(steamID))
            {
                FreeSlotsDict[steamID] = 0;
            }

            // Negative levels and rates are clamped to 0, so entitlement is never negative.
            int safeCurrentLevel = Mathf.Max(0, currentLevel);
            int freePerLevel = Mathf.Max(0, UpgradeConfig.FreePerLevel.Value);

            if (!TotalGrantedFreeSlotsDict.TryGetValue(steamID, out int totalGranted))
            {
                totalGranted = 0;
                TotalGrantedFreeSlotsDict[steamID] = totalGranted;
                Logger.LogInfo($"[FreeUpgrade] Grant ledger created: steamID={steamID}, totalGranted={totalGranted}");
            }

            // Entitlement is the lifetime total the player should have received, and the grant is
            // only the part not yet in the ledger. Example: level 3, rate 1 and ledger 1 give
            // entitlement 3 and a grant of 2. The ledger then becomes 3, and a repeat call at
            // level 3 grants 0.
            int entitlement = safeCurrentLevel * freePerLevel;
            int newGrant = entitlement - totalGranted;

            // When entitlement is at or below the ledger, for instance after the rate is lowered,
            // nothing is granted and nothing already granted is taken back.
            if (newGrant <= 0)
            {
                Logger.LogInfo(
                    $"[FreeUpgrade] No new grant: steamID={steamID}, level={safeCurrentLevel}, " +
                    $"rate={freePerLevel}, entitlement={entitlement}, " +
                    $"totalGranted={totalGranted}, remaining={FreeSlotsDict[steamID]}");
                return 0;
            }

            // The remaining count and the ledger rise by the same amount. Spending picks lowers
            // only FreeSlotsDict, so spent picks are never granted again.
            FreeSlotsDict[steamID] += newGrant;
            TotalGrantedFreeSlotsDict[steamID] = totalGranted + newGrant;

            Logger.LogInfo(
                $"[FreeUpgrade] Grant reconciled: steamID={steamID}, +{newGrant}, " +
                $"level={safeCurrentLevel}, rate={freePerLevel}, " +
                $"entitlement={entitlement}, totalGranted={TotalGrantedFreeSlotsDict[steamID]}, " +
                $"remaining={FreeSlotsDict[steamID]}");

            return newGrant;
        }

        /// <summary>
        /// Adopts saved counts from dictionaryOfDictionaries under the two FreeUpgrade_ keys. The
        /// runtime fields then refer to those same dictionary objects, so later changes go straight
        /// into the stats data. A missing key leaves its field untouched.
        /// </summary>
        internal static void SyncFromStatsManager()
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            var stats = StatsManager.instance;

            if (stats == null)
            {
                Logger.LogWarning("[FreeUpgrade] StatsManager not found. Save sync skipped.");
                return;
            }

            var dict = stats.dictionaryOfDictionaries;

            if (dict.TryGetValue("FreeUpgrade_freeSlots", out var freeSlotsDict))
            {
                FreeSlotsDict = freeSlotsDict;
            }

            if (dict.TryGetValue("FreeUpgrade_totalGranted", out var totalGrantedDict))
            {
                TotalGrantedFreeSlotsDict = totalGrantedDict;
            }

            Logger.LogInfo(
                "[FreeUpgrade] StatsManager -> runtime state synchronized " +
                "(FreeSlots / TotalGranted).");
        }

        /// <summary>
        /// Stores the runtime dictionaries themselves, not copies, under the same two keys
        /// SyncFromStatsManager reads. After either sync, both sides share one object per key.
        /// </summary>
        internal static void SyncToStatsManager()
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            var stats = StatsManager.instance;

            if (stats == null)
            {
                Logger.LogWarning("[FreeUpgrade] StatsManager not found. Save writeback skipped.");
                return;
            }

            var dict = stats.dictionaryOfDictionaries;

            dict["FreeUpgrade_freeSlots"] = FreeSlotsDict;
            dict["FreeUpgrade_totalGranted"] = TotalGrantedFreeSlotsDict;

            Logger.LogInfo(
                "[FreeUpgrade] Runtime state -> StatsManager synchronized " +
                "(FreeSlots / TotalGranted).");
        }


    }

    /// <summary>
    /// Photon RPC endpoint that FreeUpgradeNetPatcher attaches to the PunManager object. The static
    /// send methods call RPCs through the most recently awakened Instance and its photonView.
    /// </summary>
    public class FreeUpgradeNet : MonoBehaviourPun
    {


        public static FreeUpgradeNet Instance { get; private set; } = null!;

        private void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// Runs on every client. Every client stores the player's draft, but only the client whose
        /// local player has this steam ID closes its menus and, if picks remain, opens the picker.
        /// PUN fills in info, and calls that SemiFunc.MasterOnlyRPC rejects are dropped.
        /// </summary>
        [PunRPC]
        public void FUE_ReceiveDraft(string steamID, string[] draft, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info))
            {
                return;
            }

            FreeUpgradeEveryRound.RuntimeDrafts[steamID] = draft;

            if (PlayerController.instance == null) return;
            if (PlayerController.instance.playerSteamID != steamID) return;

            // A missing count is treated as having picks. Only a known count of 0 or less keeps
            // the picker closed.
            if (FreeUpgradeEveryRound.FreeSlotsDict.TryGetValue(steamID, out int remaining) && remaining <= 0)
            {
                if (MenuManager.instance != null)
                    MenuManager.instance.PageCloseAll();

                return;
            }
            if (MenuManager.instance != null)
                MenuManager.instance.PageCloseAll();

            FreeUpgrade_InputPatch.OpenUI(steamID);
        }

        /// <summary>
        /// Every client records the host's count. Only the owning client reacts to 0, by closing
        /// its menus and hiding stats.
        /// </summary>
        [PunRPC]
        public void FUE_UpdateFreeSlots(string steamID, int newFreeSlots, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info))
            {
                return;
            }

            FreeUpgradeEveryRound.FreeSlotsDict[steamID] = newFreeSlots;
            FreeUpgradeEveryRound.Logger.LogInfo($"[FreeUpgrade] Authoritative free slots for {steamID}: {newFreeSlots}");

            if (PlayerController.instance == null || PlayerController.instance.playerSteamID != steamID)
            {
                return;
            }

            // The stats timer that Open set to 999 is dropped with the picker.
            if (newFreeSlots <= 0 && MenuManager.instance != null)
            {
                MenuManager.instance.PageCloseAll();
            }
            if (newFreeSlots <= 0 && StatsUI.instance != null)
            {
                StatsUI.instance.showStatsTimer = 0f;
            }
        }

        /// <summary>
        /// Host-side entry point for a client's pick. The sender is checked with
        /// SemiFunc.OwnerOnlyRPC against the PhotonView of the avatar found for that steam ID, and
        /// a missing avatar or a failed check rejects the pick.
        /// </summary>
        [PunRPC]
        public void FUE_SelectUpgrade(string steamID, string typeKey, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.IsMasterClient())
            {
                return;
            }

            PlayerAvatar avatar = SemiFunc.PlayerAvatarGetFromSteamID(steamID);

            if (avatar == null || avatar.photonView == null || !SemiFunc.OwnerOnlyRPC(info, avatar.photonView))
            {
                FreeUpgradeEveryRound.Logger.LogWarning("[FreeUpgrade] Rejected selection: sender does not own steamID=" + steamID);
                return;
            }

            ProcessAuthoritativeSelection(steamID, typeKey);
        }

        /// <summary>
        /// Spends one pick after two checks: the host count must be positive, and typeKey must be
        /// in the player's current host draft. Example with 2 picks: the count becomes 1, the
        /// upgrade is added, and a fresh draft is generated and sent. With 1 pick the count becomes
        /// 0 and the draft entry is removed, so a repeated click fails both checks.
        /// </summary>
        private static void ProcessAuthoritativeSelection(string steamID, string typeKey)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            if (!FreeUpgradeEveryRound.FreeSlotsDict.TryGetValue(steamID, out int free) || free <= 0)
            {
                FreeUpgradeEveryRound.Logger.LogWarning("[FreeUpgrade] Player " + steamID + " has no authoritative free slots.");
                return;
            }

            if (!FreeUpgradeEveryRound.RuntimeDrafts.TryGetValue(steamID, out var selectableDraft) ||
                Array.IndexOf(selectableDraft, typeKey) < 0)
            {
                FreeUpgradeEveryRound.Logger.LogWarning("[FreeUpgrade] Rejected selection outside authoritative draft: " +
                    steamID + " -> " + typeKey);
                return;
            }

            // The pick is spent and broadcast before the upgrade is applied, so any selection
            // handled after this one sees the lowered count.
            FreeUpgradeEveryRound.FreeSlotsDict[steamID] = free - 1;
            int freeSlotsAfter = FreeUpgradeEveryRound.FreeSlotsDict[steamID];
            SendFreeSlotsToAll(steamID, freeSlotsAfter);

            string apiKey = DraftKeyMap.ToAPIKey(typeKey);
            // Each accepted selection adds exactly one level of the mapped upgrade for that steam
            // ID.
            REPOUpgradeAPI.UpgradeAPI.Add(apiKey, 1, steamID);

            FreeUpgradeEveryRound.Logger.LogInfo("[FreeUpgrade] " + steamID + " selected " + typeKey +
                " -> " + apiKey + ". " +
                $"Authoritative free slots now: {freeSlotsAfter}");

            if (freeSlotsAfter > 0)
            {
                // The new draft replaces the old one, so a key offered only in the previous draft
                // is rejected from now on.
                string[] nextDraft = DraftGenerator.GenerateDraft();
                FreeUpgradeEveryRound.RuntimeDrafts[steamID] = nextDraft;
                SendDraftToAll(steamID, nextDraft);
            }
            else
            {
                FreeUpgradeEveryRound.RuntimeDrafts.Remove(steamID);
            }
        }

        /// <summary>
        /// Host-only broadcast of one player's count. In multiplayer it reaches every client, the
        /// host included, through FUE_UpdateFreeSlots.
        /// </summary>
        public static void SendFreeSlotsToAll(string steamID, int freeSlots)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            // In singleplayer there is no RPC, so the value is written locally, and at 0 the menus
            // close and the stats timer drops as FUE_UpdateFreeSlots does.
            if (!SemiFunc.IsMultiplayer())
            {
                FreeUpgradeEveryRound.FreeSlotsDict[steamID] = freeSlots;
                if (freeSlots <= 0 && MenuManager.instance != null)
                    MenuManager.instance.PageCloseAll();
                if (freeSlots <= 0 && StatsUI.instance != null)
                    StatsUI.instance.showStatsTimer = 0f;
                return;
            }

            // Without a FreeUpgradeNet and its PhotonView on the PunManager object, the count is
            // logged as an error and not sent.
            if (Instance == null || Instance.photonView == null)
            {
                FreeUpgradeEveryRound.Logger.LogError("[FreeUpgrade] Cannot sync free slots: FreeUpgradeNet is not ready.");
                return;
            }

            Instance.photonView.RPC(
                nameof(FUE_UpdateFreeSlots),
                RpcTarget.All,
                steamID,
                freeSlots
            );
        }

        /// <summary>
        /// In singleplayer the draft is stored and the picker opened directly. In multiplayer the
        /// draft goes to every client through FUE_ReceiveDraft, which decides per client whether to
        /// open it.
        /// </summary>
        public static void SendDraftToAll(string steamID, string[] draft)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            if (!SemiFunc.IsMultiplayer())
            {
                FreeUpgradeEveryRound.RuntimeDrafts[steamID] = draft;
                FreeUpgrade_InputPatch.OpenUI(steamID);
                return;
            }

            if (Instance == null || Instance.photonView == null)
            {
                FreeUpgradeEveryRound.Logger.LogError("[FreeUpgrade] Cannot sync draft: FreeUpgradeNet is not ready.");
                return;
            }

            Instance.photonView.RPC(
                nameof(FUE_ReceiveDraft),
                RpcTarget.All,
                steamID,
                draft
            );
        }

        /// <summary>
        /// Callable from any client. Singleplayer skips the network and applies the pick at once.
        /// In multiplayer the RPC targets the master client even when the sender is the host, so
        /// every networked selection passes FUE_SelectUpgrade's ownership check.
        /// </summary>
        public static void SendSelectToHost(string steamID, string typeKey)
        {
            if (!SemiFunc.IsMultiplayer())
            {
                FreeUpgradeEveryRound.Logger.LogInfo("[FreeUpgrade] Singleplayer: process selection locally as authority.");
                ProcessAuthoritativeSelection(steamID, typeKey);
                return;
            }

            if (Instance == null || Instance.photonView == null)
            {
                FreeUpgradeEveryRound.Logger.LogError("[FreeUpgrade] Cannot send selection: FreeUpgradeNet is not ready.");
                return;
            }

            Instance.photonView.RPC(
                nameof(FUE_SelectUpgrade),
                RpcTarget.MasterClient,
                steamID,
                typeKey
            );
        }
    }

    /// <summary>
    /// Adds FreeUpgradeNet after PunManager.Awake, placing the RPC endpoint on the PunManager
    /// object. The GetComponent check keeps a second Awake from adding a duplicate.
    /// </summary>
    [HarmonyPatch(typeof(PunManager))]
    public static class FreeUpgradeNetPatcher
    {
        [HarmonyPostfix]
        [HarmonyPatch("Awake")]
        static void AttachNet(PunManager __instance)
        {
            GameObject go = __instance.gameObject;

            if (!go.GetComponent<FreeUpgradeNet>())
            {
                go.AddComponent<FreeUpgradeNet>();
            }
        }
    }

    [HarmonyPatch(typeof(PlayerController))]
    static class FreeUpgrade_InputPatch
    {
        [HarmonyPostfix]
        [HarmonyPatch("Update")]
        static void Postfix(PlayerController __instance)
        {
            // Update is patched for every PlayerController, but only the singleton local
            // controller handles input.
            if (PlayerController.instance != __instance) return;

            if (GameDirector.instance == null)
            {
                return;
            }
            // Setting OpenUIKey to None turns off the reopen key. Pressing the key reopens the
            // picker for the local steam ID, and CustomUI.Open refuses when there is no draft or
            // no picks.
            var key = UpgradeConfig.OpenUIKey.Value;
            if (key != KeyCode.None && Input.GetKeyDown(key))
            {
                string steamID = PlayerController.instance.playerSteamID;
                CustomUI.Open(steamID);
            }
            // Escape hides the stats panel that CustomUI.Open keeps up with a 999-second timer.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                if (StatsUI.instance != null)
                {

                    StatsUI.instance.showStatsTimer = 0f;
                }
            }
        }

        /// <summary>
        /// Entry point that the RPC and singleplayer paths use to open the picker.
        /// </summary>
        public static void OpenUI(string steamID)
        {
            CustomUI.Open(steamID);
        }
    }

    // 创建自定义 UI 界面的类
    static class CustomUI
    {
        // 新建一个 REPOPopupPage
        private static REPOPopupPage page;

        // 打开 UI
        public static void Open(string steamID)
        {
            // Builds the picker for one steam ID from its stored draft. Any earlier page is
            // destroyed first, so at most one page from here is alive. Exceptions during building
            // are logged rather than passed to the caller, such as an RPC handler or the Update
            // postfix.
            try
            {
                string[] draft;
                if (!FreeUpgradeEveryRound.RuntimeDrafts.TryGetValue(steamID, out draft))
                {
                    FreeUpgradeEveryRound.Logger.LogWarning("[FreeUpgrade] No draft available.");
                    return;
                }

                // Only a known count of 0 or less tears the page down. A player with no count
                // entry still gets the picker.
                if (FreeUpgradeEveryRound.FreeSlotsDict.TryGetValue(steamID, out int remain) && remain <= 0)
                {
                    // 如果没有免费槽，不打开UI并关闭页面
                    if (page != null)
                    {
                        page.ClosePage(false);
                        UnityEngine.Object.Destroy(page.gameObject);
                        page = null;
                    }
                    if (StatsUI.instance != null)
                    {

                        StatsUI.instance.showStatsTimer = 0f;
                    }
                    return;
                }

                if (page != null)
                {
                    page.ClosePage(false);
                    UnityEngine.Object.Destroy(page.gameObject);
                    page = null;
                }


                // Fetch refreshes the stats panel, and the 999-second timer keeps it shown while
                // choosing. FUE_UpdateFreeSlots, SendFreeSlotsToAll, Escape and the zero-pick
                // branch above reset the timer to 0.
                if (StatsUI.instance != null)
                {

                    StatsUI.instance.Fetch();
                    StatsUI.instance.showStatsTimer = 999f;
                }
                // 创建一个新的 REPOPopupPage 页面
                page = MenuAPI.CreateREPOPopupPage("Free Upgrade UI", PresetSide.Right);

                // 显示随机升级选项
                UpgradeUI.CreateUpgradeSelectionUI(page, steamID, draft);

                // 打开页面
                page.OpenPage(true);

                // 调整 UI 元素的位置
                AdjustUIElementPositions(page.menuScrollBox.scroller);

                FreeUpgradeEveryRound.Logger.LogInfo("[FreeUpgrade] Custom UI opened.");
            }
            catch (Exception e)
            {
                FreeUpgradeEveryRound.Logger.LogError($"Custom UI failed: {e}");
            }
        }

        // 调整 UI 上的升级选项位置
        private static void AdjustUIElementPositions(Transform scroller)
        {
            // 获取滚动视图 RectTransform
            RectTransform scrollerRect = scroller.GetComponent<RectTransform>();

            // 重设偏移
            scrollerRect.anchoredPosition = Vector2.zero;

            // 为每个按钮重新计算位置
            REPOButton[] buttons = scroller.GetComponentsInChildren<REPOButton>();
            // This runs after OpenPage, so these positions replace the 60-unit offsets set in
            // CreateUpgradeButton. With 4 buttons, y is 0, 40, 80 and 120, and every REPOLabel
            // goes to 4 × 40 + 20 = 180.
            float buttonHeight = 40f; // 按需调整

            for (int i = 0; i < buttons.Length; i++)
            {
                RectTransform buttonRect = buttons[i].GetComponent<RectTransform>();
                buttonRect.anchoredPosition = new Vector2(0, i * buttonHeight);
            }

            // 调整标签位置
            REPOLabel[] labels = scroller.GetComponentsInChildren<REPOLabel>();
            // The free-slot label from UpgradeUI is a plain TextMeshProUGUI, not a REPOLabel, so
            // this loop does not move it. All REPOLabels found share one position.
            foreach (var label in labels)
            {
                RectTransform labelRect = label.GetComponent<RectTransform>();
                labelRect.anchoredPosition = new Vector2(0, buttons.Length * buttonHeight + 20); // 按需调整
            }
        }
    }

    // 创建升级 UI 界面
    static class UpgradeUI
    {
        // 创建升级选项并显示在 UI 上
        public static void CreateUpgradeSelectionUI(REPOPopupPage page, string steamID, string[] draft)
        {
            // 显示玩家剩余的 FreeSlots
            CreateFreeSlotLabel(page, steamID);

            // Buttons follow draft order, each 60 units below the last: offsets 0, 60, 120 and 180
            // for a four-key draft.
            float yOffset = 60f;

            for (int i = 0; i < draft.Length; i++)
            {
                string upgradeKey = draft[i];
                CreateUpgradeButton(steamID, upgradeKey, i, page, yOffset * i);
            }
        }

        // 创建升级按钮
        private static void CreateUpgradeButton(string steamID, string upgradeKey, int index, REPOPopupPage page, float yOffset)
        {
            // The lambda captures this call's steamID and upgradeKey, so each button sends its own
            // key. A click only requests the pick, and the host decides whether it counts.
            var button = MenuAPI.CreateREPOButton(
                upgradeKey,
                () => OnUpgradeSelected(steamID, upgradeKey),
                page.menuScrollBox.scroller
            );

            // 调整按钮位置
            RectTransform buttonRect = button.GetComponent<RectTransform>();
            buttonRect.anchoredPosition = new Vector2(0, -yOffset);
        }

        // 创建显示剩余免费槽的标签
        private static void CreateFreeSlotLabel(REPOPopupPage page, string steamID)
        {
            // The count is read once, when the page is built. The host sends the lowered count
            // before the next draft, so the page that draft rebuilds shows the new value.
            var remaining = GetRemainingFreeSlots(steamID);

            GameObject labelObj = new GameObject("FreeSlotsLabel");
            labelObj.transform.SetParent(page.menuScrollBox.scroller);
            var text = labelObj.AddComponent<TextMeshProUGUI>();

            text.text = $"Free Slots: {remaining}";
            text.fontSize = 24;
            text.alignment = TMPro.TextAlignmentOptions.Center;

            // 调整标签位置
            RectTransform labelRect = text.GetComponent<RectTransform>();
            labelRect.anchoredPosition = new Vector2(0, 70);
        }

        // 选择升级后的处理
        private static void OnUpgradeSelected(string steamID, string upgradeKey)
        {
            // This log line is written whether or not the host later accepts the pick.
            FreeUpgradeNet.SendSelectToHost(steamID, upgradeKey);
            FreeUpgradeEveryRound.Logger.LogInfo($"[FreeUpgrade] Upgrade selected: {upgradeKey} by {steamID}");
        }

        // 获取玩家剩余的免费槽
        private static int GetRemainingFreeSlots(string steamID)
        {
            // A player with no entry reads as 0 here, even though Open still shows the picker for
            // such a player.
            if (FreeUpgradeEveryRound.FreeSlotsDict.TryGetValue(steamID, out int freeSlots))
            {
                return freeSlots;
            }
            return 0;
        }
    }

    /// <summary>
    /// Reads the current level name from RunManager, but only after SceneManager has reported a
    /// scene load since this class was first used.
    /// </summary>
    public static class SceneUtil
    {
        private static bool isSceneLoaded = false;

        /// <summary>
        /// A static constructor runs on first use of the class, so loads that finished earlier are
        /// not seen. Checks return empty or false until the next scene load, and once set,
        /// isSceneLoaded stays true.
        /// </summary>
        static SceneUtil()
        {
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            isSceneLoaded = true; // Scene is fully loaded
        }

        public static string GetCurrentLevelName()
        {
            if (!isSceneLoaded)
            {
                FreeUpgradeEveryRound.Logger.LogWarning("[FreeUpgrade] Waiting for scene to load, skipping level check.");
                return string.Empty; // Wait until the scene is loaded
            }

            RunManager rm = RunManager.instance;
            // A missing RunManager or level gives an empty name, the same value returned before
            // any scene load.
            if (rm == null || rm.levelCurrent == null) return string.Empty;

            string level = rm.levelCurrent.name.ToLowerInvariant();
            FreeUpgradeEveryRound.Logger.LogInfo($"[FreeUpgrade] Current Level: {level}");
            return level;
        }

        public static bool IsGameInProgress()
        {
            if (!isSceneLoaded)
            {
                FreeUpgradeEveryRound.Logger.LogWarning("[FreeUpgrade] Waiting for scene to load, skipping game progress check.");
                return false; // Wait until the scene is loaded
            }

            RunManager rm = RunManager.instance;
            if (rm == null || rm.levelCurrent == null) return false;

            string level = rm.levelCurrent.name.ToLowerInvariant();
            // Substring match on the lowercased level name: any name containing one of these words
            // counts as in progress, and any other name returns false.
            bool isInProgress = level.Contains("museum") ||
                                level.Contains("manor") ||
                                level.Contains("arctic") ||
                                level.Contains("wizard") ||
                                level.Contains("shop") ||
                                level.Contains("truck");
            FreeUpgradeEveryRound.Logger.LogInfo($"[FreeUpgrade] IsGameInProgress Check: Level={level}, IsInProgress={isInProgress}");
            return isInProgress;
        }
    }

    // 用于管理升级权重的类
    internal static class UpgradeConfig
    {
        // 存储每个升级的配置项
        public static ConfigEntry<int> DraftCount;
        /// <summary>
        /// Read by ReconcileFreeSlotsForPlayer as picks granted per level. The bound range keeps it
        /// within 0–10.
        /// </summary>
        public static ConfigEntry<int> FreePerLevel;
        /// <summary>
        /// Bound in Load and read every frame by the PlayerController Update postfix.
        /// </summary>
        public static ConfigEntry<KeyCode> OpenUIKey;
        public static ConfigEntry<int> Stamina;
        public static ConfigEntry<int> Health;
        public static ConfigEntry<int> Wings;
        public static ConfigEntry<int> Launch;
        public static ConfigEntry<int> Climb;
        public static ConfigEntry<int> Rest;
        public static ConfigEntry<int> Speed;
        public static ConfigEntry<int> Jump;
        public static ConfigEntry<int> Strength;
        public static ConfigEntry<int> Range;
        public static ConfigEntry<int> Battery;
        public static ConfigEntry<int> MapCount;

        // 存储每个升级的权重
        public static Dictionary<string, ConfigEntry<int>> WeightDict;

        /// <summary>
        /// Refresh copies each entry's current value into Probabilities.
        /// </summary>
        public static Dictionary<string, ConfigEntry<float>> Entries = new Dictionary<string, ConfigEntry<float>>();
        public static Dictionary<string, float> Probabilities = new Dictionary<string, float>();

        public static void Init(ConfigFile config)
        {
            // Shared range for all twelve weights. BepInEx keeps configured values within 0–100.
            var weightRange = new AcceptableValueRange<int>(0, 100);

            // All weights default to 100, an equal chance each, apart from Battery and Map below.
            Stamina = config.Bind("UpgradeWeights", "Stamina", 100, new ConfigDescription("Weight (0–100)", weightRange));
            Health = config.Bind("UpgradeWeights", "Health", 100, new ConfigDescription("Weight (0–100)", weightRange));
            Wings = config.Bind("UpgradeWeights", "Wings", 100, new ConfigDescription("Weight (0–100)", weightRange));
            Launch = config.Bind("UpgradeWeights", "Launch", 100, new ConfigDescription("Weight (0–100)", weightRange));
            Climb = config.Bind("UpgradeWeights", "Climb", 100, new ConfigDescription("Weight (0–100)", weightRange));
            Rest = config.Bind("UpgradeWeights", "Rest", 100, new ConfigDescription("Weight (0–100)", weightRange));
            Speed = config.Bind("UpgradeWeights", "Speed", 100, new ConfigDescription("Weight (0–100)", weightRange));
            Jump = config.Bind("UpgradeWeights", "Jump", 100, new ConfigDescription("Weight (0–100)", weightRange));
            Strength = config.Bind("UpgradeWeights", "Strength", 100, new ConfigDescription("Weight (0–100)", weightRange));
            Range = config.Bind("UpgradeWeights", "Range", 100, new ConfigDescription("Weight (0–100)", weightRange));
            Battery = config.Bind("UpgradeWeights", "Battery", 0, new ConfigDescription("Weight (0–100)", weightRange)); // 0 exclude by default
            MapCount = config.Bind("UpgradeWeights", "Map", 0, new ConfigDescription("Weight (0–100)", weightRange));    // 0 exclude by default

            // 初始化字典，方便后续查找配置项
            WeightDict = new Dictionary<string, ConfigEntry<int>>
            {
                { "Stamina",  Stamina },
                { "Health",   Health },
                { "Wings",    Wings },
                { "Launch",   Launch },
                { "Climb",    Climb },
                { "Rest",     Rest },
                { "Speed",    Speed },
                { "Jump",     Jump },
                { "Strength", Strength },
                { "Range",    Range },
                { "Battery",  Battery },
                { "Map",      MapCount }
            };
            // DraftCount is limited to 1–4, so a draft never offers more than four buttons.
            DraftCount = config.Bind("General", "DraftCount", 4,
                new ConfigDescription("How many upgrades appear (1-4)", new AcceptableValueRange<int>(1, 4)));
            FreePerLevel = config.Bind("General", "FreeSlotsPerLevel", 1,
                new ConfigDescription("Host setting: upgrades each player can select per completed round (0-10)", new AcceptableValueRange<int>(0, 10)));
        }

        // 获取指定升级的权重
        public static int GetWeight(string upgradeKey)
        {
            // Keys missing from WeightDict get weight 0 and never enter a draft. WeightDict is
            // null until Init runs.
            if (WeightDict.TryGetValue(upgradeKey, out var configEntry))
            {
                return configEntry.Value;
            }

            // 如果没有找到该升级的配置，返回默认权重 0
            return 0;
        }

        /// <summary>
        /// Awake calls this before Init. It binds only the UI key, then refreshes Probabilities
        /// from Entries.
        /// </summary>
        internal static void Load(ConfigFile config)
        {
            OpenUIKey = config.Bind(
                "UI",
                "OpenUIKey",
                KeyCode.P,
                "Key used to reopen the Free Upgrade UI. Set to None to disable."
            );

            Refresh();
        }

        // 重新加载 Config 中的数据到 Probabilities
        internal static void Refresh()
        {
            // Clearing first drops keys that are no longer in Entries.
            Probabilities.Clear(); // 清空概率字典

            // 遍历 Entries 中的所有配置项，将配置值添加到 Probabilities 中
            foreach (var kv in Entries)
            {
                Probabilities[kv.Key] = kv.Value.Value;
            }
        }
    }
}
