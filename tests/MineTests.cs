/*
 * Exercises the proximity mine. Deployed with a held E, it reports a one-second arming period and
 * beeps. Once armed, it kills a live creature two units away and is removed. A creature five units
 * off, a dead one, and any creature while the mine is still arming do not set it off.
 */
using System.Linq;
using BoomGoesTheDynamite;
using UnityEngine;
using Xunit;

public class MineTests
{
    [Fact]
    public void AnArmedMineIsSetOffByACreatureWithinRange()
    {
        World world = World.Boot(true);
        world.Buy("200");
        string log = world.Do("look 0 0 3", "hold e 1", "walk 0 0 -20", "wait 1");
        Assert.Contains("Proximity Mine deployed; arming for one second.", Play.Screen);
        Assert.Contains("Sound: Boom Dynamite Beep", log);
        Assert.True(Plugin.Instance.Devices.Single().armed);

        Creature creature = world.AddCreature(new Vector3(2, 0, 3));
        world.Do("wait 1");
        Assert.True(creature.IsDead);
        Assert.Empty(Object.FindObjectsByType<Explosive>());
    }

    [Fact]
    public void NoMineGoesOffForAFarOrDeadCreatureOrBeforeItArms()
    {
        World world = World.Boot(true);
        world.Buy("200", "200");
        world.Do("look 0 0 3", "hold e 1");
        Creature far = world.AddCreature(new Vector3(0, 0, 8)), dead = world.AddCreature(new Vector3(0, 0, 4));
        dead.ServerChangeHp(100);
        world.Do("slot 1", "look 2.5 0 0", "hold e 1");
        Creature early = world.AddCreature(new Vector3(2.5f, 0, -1));
        world.Do("walk 0 0 -30", "wait 0.5");
        // Sorting by z puts the mine placed toward (0, 0, 3) first and the one placed toward (2.5,
        // 0, 0) second.
        var mines = Object.FindObjectsByType<Explosive>().OrderByDescending(m => m.transform.position.z).ToArray();
        // The first mine has armed but was not set off by the dead creature one unit away or the
        // far one five units away. The second, deployed only 0.5 seconds ago, is still unarmed
        // with a creature about one unit off.
        Assert.Equal((true, false), (Plugin.Instance.Find(mines[0]).armed, Plugin.Activated(mines[0])));
        Assert.Equal((false, false), (Plugin.Instance.Find(mines[1]).armed, Plugin.Activated(mines[1])));

        // Once armed, the second mine goes off for the creature that was already there.
        world.Do("wait 1.2");
        Assert.True(early.IsDead);
        // The far creature is about 8.4 units from the second mine, beyond its 7-unit damage
        // radius, so it keeps all 100 HP.
        Assert.Equal(100, far.Hp);
        Assert.False(Plugin.Activated(mines[0]));
    }
}
