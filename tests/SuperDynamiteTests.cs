/*
 * Checks that a thrown super dynamite hurts only nearby creatures, and that its blast visual
 * appears, expires, and appears again for a second one.
 */
using System.Linq;
using BoomGoesTheDynamite;
using UnityEngine;
using Xunit;

public class SuperDynamiteTests
{
    [Fact]
    public void LitAndThrownSuperDynamiteDealsTripleDamageWithinTripleRadius()
    {
        World world = World.Boot(true);
        world.Buy("100");
        Assert.Contains("Click Mouse1 to light fuse, then throw", Play.Screen);
        Creature near = world.AddCreature(new Vector3(0, 0, 15)), far = world.AddCreature(new Vector3(0, 0, 17));
        // The player retreats to z = -20 before the blast, which lands at z = 4, so the near
        // creature is 11 m away and the far one 13 m.
        world.Do("press mouse1", "release mouse1", "throw", "walk 0 0 -20", "wait 5");
        // The creature 11 m away drops to 10 hp while the one 13 m away keeps its 100.
        Assert.Equal(10, near.Hp);
        Assert.Equal(100, far.Hp);
        SuperBlastVisual blast = Object.FindObjectsByType<SuperBlastVisual>().Single();
        Assert.Equal("(0.00, 0.00, 4.00)", blast.transform.position.ToString());
        world.Do("wait 1.2");
        Assert.Empty(Object.FindObjectsByType<SuperBlastVisual>());

        // The next one gets the spent one's object ID and still shows its blast.
        world.Do("walk 0 0 0");
        world.Buy("100");
        world.Do("press mouse1", "release mouse1", "throw", "walk 0 0 -20", "wait 5");
        Assert.Single(Object.FindObjectsByType<SuperBlastVisual>());
    }
}
