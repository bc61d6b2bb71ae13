/*
 * Covers buying through the shop window opened by holding F at a shopkeeper. It checks the prompt
 * and a window that blocks input and unlocks the cursor. It checks the charge, the filling of the
 * next free slot and closing with Escape. Purchases are refused for lack of money, a full hotbar,
 * distance from the shopkeeper, or an NPC without a money quest.
 */
using UnityEngine;
using Xunit;

public class ShopTests
{
    [Fact]
    public void BuyingFromTheShopWindowChargesAndFillsTheNextFreeSlot()
    {
        World world = World.Boot(true);
        // At 0.4 seconds into the hold only the prompt shows; the window appears once F has been
        // held 0.9 seconds and released.
        world.Do("look 0 1.6 4", "press f", "wait 0.4");
        Assert.Contains("Hold F for Boom Dynamite Shop", Play.Screen);
        world.Do("wait 0.5", "release f");
        Assert.Contains("window \"BOOM GOES THE DYNAMITE\"", Play.Screen);
        Assert.True(world.Player.BlockInputs);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);

        world.Do("click BUY $150", "click BUY $150");
        Assert.Contains("Time Bomb purchased for $150.", Play.Screen);
        // Two Time Bombs at $150 take $2000 to $1700 and fill slots 0 and 1.
        Assert.Equal(1700, MoneyManager.Instance.Money);
        Assert.Equal(("Time Bomb", "Time Bomb"), (world.Slot(0).GetName(), world.Slot(1).GetName()));

        world.Do("press escape");
        Assert.DoesNotContain("window", Play.Screen);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
    }

    [Fact]
    public void RefusedPurchasesLeaveMoneyAndHotbarAsTheyWere()
    {
        World world = World.Boot(true);
        world.Do("money 100", "look 0 1.6 4", "hold f 1", "click BUY $150");
        Assert.Contains("Not enough money.", Play.Screen);
        Assert.Null(world.Slot(0));

        // With $2000 set, four $100 buys succeed and the fifth finds no free slot, leaving $1600.
        world.Do("money 2000", "click BUY $100", "click BUY $100", "click BUY $100", "click BUY $100", "click BUY $100");
        Assert.Contains("Free an inventory slot first.", Play.Screen);
        Assert.Equal(1600, MoneyManager.Instance.Money);

        // The player is four units from the shopkeeper, so the $200 buy is refused and no money is
        // taken.
        world.Do("walk 0 0 -4", "click BUY $200");
        Assert.Contains("Stay near a shopkeeper to buy dynamite.", Play.Screen);
        Assert.Equal(1600, MoneyManager.Instance.Money);

        // An NPC without a money quest is no shopkeeper.
        world.Do("click X", "walk 0 0 0", "look -4 1.6 0", "hold f 1");
        Assert.DoesNotContain("Boom Dynamite Shop", Play.Screen);
        Assert.DoesNotContain("window", Play.Screen);
    }
}
