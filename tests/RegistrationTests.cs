/*
 * Boots a host and checks the start-up log for the load and registration messages with no errors.
 * It then checks each of the four device kinds in GameInfo's ID, item and name tables: name, cost,
 * worth, damage and radius. It also checks the template's Body child with the imported model, and
 * that the kind's FishNet collection holds exactly one prefab.
 */
using BoomGoesTheDynamite;
using FishNet.Managing.Object;
using FishNet.Object;
using Xunit;

public class RegistrationTests
{
    [Fact]
    public void StartRegistersTheFourExplosivesInTheGameTables()
    {
        World world = World.Boot(true);
        string log = world.Run("");
        Assert.Contains("Boom goes the Dynamite 0.2.4 loaded.", log);
        Assert.Contains("Registered four Boom Dynamite explosive items.", log);
        Assert.DoesNotContain("Dynamite registration", log);
        Assert.DoesNotContain("GLB import failed", log);

        var expected = new (byte id, string name, int cost, int damage, float radius)[]
        {
            (237, "Super Dynamite", 100, 90, 12), (236, "Nuke", 1000, 15000, 250), (235, "Time Bomb", 150, 100, 8), (234, "Proximity Mine", 200, 110, 7)
        };
        for (int i = 0; i < 4; i++)
        {
            // IDs count down from 237 as the kind rises, so kind 3, the mine, is 234.
            var item = (Explosive)GameInfo._idToSpawnable[expected[i].id];
            Assert.Same(item, GameInfo._allItems[expected[i].id]);
            // Keys are "boomdynamite_" plus the kind's enum name in lower case, so kind 1 should
            // give "boomdynamite_nuke".
            Assert.Same(item, GameInfo._nameToSpawnable["boomdynamite_" + ((DeviceKind)i).ToString().ToLowerInvariant()]);
            // Worth is half the cost by integer division: 150 gives 75 and 1000 gives 500.
            Assert.Equal((expected[i].name, expected[i].cost, expected[i].cost / 2), (item.GetName(), item._cost, item._worth));
            Assert.Equal((expected[i].damage, expected[i].radius), (item.GetExplosionInfo().Damage, item.GetExplosionInfo().DamageRadius));
            // A clone of the template explosive carrying the plug-in's imported model.
            Assert.NotNull(item.transform.Find("Body"));
            Assert.NotNull(item.transform.Find("BoomDeviceModel").Find("BoomImportedModel"));
            Assert.Equal(new[] { item.GetComponent<NetworkObject>() }, world.Network.GetPrefabObjects<SinglePrefabObjects>(Plugin.Collections[i], false).Prefabs);
        }
    }
}
