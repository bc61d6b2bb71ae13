/*
 * Checks that each bought explosive is shown in its hotbar slot by a child named "Boom Dynamite
 * Hotbar Icon" under the slot's item image. That child carries the plug-in's icon for the device
 * kind while the slot's own renderer stays off. It is hidden when the item leaves the slot and
 * shown again when the item is picked back up.
 */
using BoomGoesTheDynamite;
using UnityEngine.UI;
using Xunit;

public class HotbarTests
{
    [Fact]
    public void BoughtExplosivesShowTheirOwnNameAndIconInTheHotbar()
    {
        World world = World.Boot(true);
        world.Buy("1000", "200");
        Assert.Equal(("Nuke", "Proximity Mine"), (world.Slot(0).GetName(), world.Slot(1).GetName()));
        // The $1000 and $200 buys fill slots 0 and 1 with the nuke and the mine. Slot 2 stays
        // empty, so no overlay child is ever made for it.
        for (int i = 0; i < 2; i++)
        {
            InventorySlot slot = world.Hotbar[i];
            var overlay = slot._itemImage.transform.Find("Boom Dynamite Hotbar Icon");
            Assert.True(overlay.gameObject.activeSelf);
            Assert.Same(BoomVisual.Icon(i == 0 ? DeviceKind.Nuke : DeviceKind.Mine), overlay.GetComponent<RawImage>().texture);
            Assert.False(slot._renderer.enabled);
        }
        Assert.Null(world.Hotbar[2]._itemImage.transform.Find("Boom Dynamite Hotbar Icon"));
    }

    [Fact]
    public void TheSlotIsRestoredWhenTheExplosiveLeavesIt()
    {
        World world = World.Boot(true);
        world.Buy("200");
        InventorySlot slot = world.Hotbar[0];
        // Holding E for a second on the ground three units ahead deploys the mine, which empties
        // slot 0.
        world.Do("look 0 0 3", "hold e 1");
        Assert.Null(slot.Item);
        Assert.False(slot._itemImage.transform.Find("Boom Dynamite Hotbar Icon").gameObject.activeSelf);
        Assert.False(slot._renderer.enabled);

        // Picked up again with the game's E, it is laid over the slot once more.
        world.Do("press e", "release e");
        Assert.Equal("Proximity Mine", slot.Item.GetName());
        Assert.True(slot._itemImage.transform.Find("Boom Dynamite Hotbar Icon").gameObject.activeSelf);
    }
}
