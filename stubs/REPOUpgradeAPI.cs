// Stand-in for the REPOUpgradeAPI library: it keeps each player's level of each upgrade.
using System;
using System.Collections.Generic;

namespace REPOUpgradeAPI
{
    public static class UpgradeAPI
    {
        public static readonly Dictionary<(string steamID, string key), int> Levels = new Dictionary<(string, string), int>();

        public static void Add(string key, int amount, string steamID)
        {
            Levels.TryGetValue((steamID, key), out int level);
            Levels[(steamID, key)] = level + amount;
            Console.WriteLine($"[UpgradeAPI] {steamID}: {key} is now level {level + amount}");
        }
    }
}
