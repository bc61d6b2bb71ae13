/*
 * Covers the nuke, which is placed with a tap of E and activated by holding F for five seconds.
 * After its countdown it kills creatures and the player, shows a full-screen flash and mutes the
 * audio listener for a few seconds. It refuses slopes of 30 degrees or more, ignores the game's
 * own early explosion calls and is taken back only with a held E. It can also be activated while
 * held in the hand.
 */
using System.Linq;
using BoomGoesTheDynamite;
using UnityEngine;
using Xunit;

public class NukeTests
{
    [Fact]
    public void AnActivatedNukeKillsEveryCreatureAndPlayerAndFlashesTheScreen()
    {
        World world = World.Boot(true);
        world.Buy("1000");
        Assert.Contains("Tap E to place Nuke  |  Hold F 5 seconds to activate", Play.Screen);
        world.Do("look 0 0 3", "press e", "release e");
        Assert.Contains("Nuke deployed. Hold F to activate or hold E to pick it up.", Play.Screen);
        Assert.Contains("HOLD F TO ACTIVATE NUKE  0%", Play.Screen);
        // The creature is about 281 units from the nuke at (0, 0, 3), beyond its 250-unit damage
        // radius, yet it is expected to die.
        Creature creature = world.AddCreature(new Vector3(200, 0, 200));

        string log = world.Do("hold f 5.2");
        Assert.Contains("Nuke activated. Get clear!", Play.Screen);
        Assert.Contains("Sound: Nuke activation fallback", log);
        // The player has moved about 100 units away and is still expected to die.
        log = world.Do("walk 0 0 -100", "wait 11.5");
        Assert.True(creature.IsDead);
        Assert.True(world.Player.Dying.IsDead);
        Assert.Contains("Sound: Nuke aftermath beeping", log);
        Assert.DoesNotContain("Fuse Hiss", log);
        Assert.Contains("texture 1920x1080 alpha 1.00", Play.Screen);
        Assert.Equal(0, AudioListener.volume);

        // Five seconds later the flash is gone and the volume is back to 1.
        world.Do("wait 5");
        Assert.DoesNotContain("1920x1080", Play.Screen);
        Assert.Equal(1, AudioListener.volume);
    }

    [Fact]
    public void TheNukeRefusesSlopesAndEarlyExplosionsAndIsTakenBackByAHeldE()
    {
        World world = World.Boot(true);
        world.Buy("1000");
        // Looking at (5, 0.5, 0) is expected to find ground too steep for placement.
        world.Do("look 5 0.5 0", "press e", "release e");
        Assert.Contains("Place the nuke on level ground or a slope under 30 degrees.", Play.Screen);

        world.Do("look 0 0 3", "press e", "release e");
        Explosive nuke = Object.FindObjectsByType<Explosive>().Single();
        // The game's own ForceExplode and ServerExplode calls must not set off a nuke that has not
        // been activated.
        nuke.ForceExplode(world.Player, true);
        nuke.ServerExplode();
        world.Do("wait 1");
        Assert.False(Plugin.Activated(nuke));
        Assert.False(nuke == null || world.Player.Dying.IsDead);

        // A tap of E is not the game's instant pick-up; a held E takes the nuke back.
        world.Do("press e", "release e");
        Assert.Null(world.Slot(0));
        world.Do("hold e 1.2");
        Assert.Contains("Nuke picked up.", Play.Screen);
        Assert.Same(nuke, world.Slot(0));
        Assert.Empty(Plugin.Instance.Devices);

        // Held in the hand, it is activated by F alone and keeps counting down.
        world.Do("hold f 5.2", "wait 11.5");
        Assert.True(world.Player.Dying.IsDead);
    }
}
