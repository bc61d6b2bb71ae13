/*
 * Checks that a time bomb fires only when its chosen timer ends, and that deployment is refused
 * both without a surface in reach and when requested by a player not holding the bomb.
 */
using System.Linq;
using BoomGoesTheDynamite;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;
using Xunit;

public class TimeBombTests
{
    [Fact]
    public void APlacedTimeBombExplodesWhenItsChosenTimerRunsOut()
    {
        World world = World.Boot(true);
        world.Buy("150");
        Assert.Contains("Tap E to set timer (5s)  |  Hold E to deploy", Play.Screen);
        // Tapping E opens the timer setting, and the slide moves it from the default 5 s to 12.
        world.Do("press e", "release e", "slide 12");
        Assert.Contains("label \"Timer: 12 seconds\"", Play.Screen);
        // Looking at a point 3 m ahead on the ground and holding E for a second deploys the bomb,
        // emptying slot 0.
        world.Do("click SAVE TIMER", "look 0 0 3", "hold e 1");
        Assert.Contains("Time Bomb deployed; 12-second timer started.", Play.Screen);
        Assert.Null(world.Slot(0));
        Explosive bomb = Object.FindObjectsByType<Explosive>().Single();
        Assert.Equal("(0.00, 0.04, 3.00)", bomb.transform.position.ToString());

        Creature near = world.AddCreature(new Vector3(0, 0, 10)), far = world.AddCreature(new Vector3(0, 0, 14));
        // At 11.5 s the bomb has beeped at least 11 times but dealt no damage.
        string log = world.Do("walk 0 0 -20", "wait 11.5");
        Assert.Equal(100, near.Hp);
        Assert.True(log.Split('\n').Count(l => l.Contains("Sound: Boom Dynamite Loud Beep")) >= 11);
        // Half a second more reaches the 12 s timer: the creature 7 m from the bomb dies, while
        // the one 11 m away is untouched.
        world.Do("wait 0.5");
        Assert.True(near.IsDead);
        Assert.Equal(100, far.Hp);
    }

    [Fact]
    public void ATimeBombIsNotPlacedWithoutASurfaceOrByAPlayerNotHoldingIt()
    {
        World world = World.Boot(true);
        world.Buy("150");
        // A look target 10 m up has no surface in reach, so the bomb stays in slot 0.
        world.Do("look 0 10 3", "hold e 1");
        Assert.Contains("Look at a surface within 8 metres.", Play.Screen);
        Assert.NotNull(world.Slot(0));

        NetworkConnection guest = world.Network.ServerManager.Connect();
        world.AddPlayer("Guest", new Vector3(1, 0, 0), guest);
        int bomb = world.Slot(0).GetComponent<NetworkObject>().ObjectId;
        // The guest names the host's bomb, which it does not hold, so the server replies with a
        // refusal and registers no device.
        guest.Broadcast(new CommandMessage { json = JsonUtility.ToJson(new DeviceCommand { sequence = 1, action = "deploy", objectId = bomb, position = new Vector3(1, 0, 3), normal = Vector3.up }) });
        Assert.Equal("Hold that explosive before placing it.", guest.Received.OfType<ReplyMessage>().Single().text);
        Assert.Empty(Plugin.Instance.Devices);
    }
}
