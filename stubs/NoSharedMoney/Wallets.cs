// Stand-in for the NoSharedMoney mod (not the mod itself): one wallet per player, each starting at $500.
using System.Collections.Generic;

namespace NoSharedMoney
{
    public static class Wallets
    {
        static readonly Dictionary<Player, int> balances = new();
        public static int Get(Player player) => balances.GetValueOrDefault(player, 500);
        public static void Remove(Player player, int amount) => balances[player] = Get(player) - amount;
        public static void Add(Player player, int amount) => balances[player] = Get(player) + amount;
    }
}
