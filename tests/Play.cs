// Helpers that drive the example's world as a player would; tests run one at a time because the
// plug-in and the game keep statics.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Play
{
    /// <summary>Runs the commands in turn and returns everything they printed.</summary>
    public static string Do(this World world, params string[] commands) => string.Concat(commands.Select(world.Run));

    public static string Screen => string.Join("\n", GUI.Drawn);

    public static Item Slot(this World world, int slot) => world.Player.Inventory._items.GetValueOrDefault((byte)slot);

    /// <summary>Buys through the shopkeeper's window, then closes it and looks ahead again.</summary>
    public static string Buy(this World world, params string[] prices) =>
        world.Do("look 0 1.6 4", "hold f 1") + world.Do(prices.Select(p => "click BUY $" + p).ToArray()) + world.Do("click X");
}
