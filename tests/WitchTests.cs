/*
 * Two xUnit tests drive a scripted host session through Run and check its text output for an
 * optional witch enemy mod. The first test loads a level with the mod present and spawns the witch
 * from the admin screen opened by F6. It then follows the witch through a 2 s stun, its walk and
 * the unload, checking the enemy pools before and after. The second test runs with the mod left
 * out and expects the witch button to stay disabled while other enemies still spawn.
 */
using Xunit;
using static FanRunnerTests.HostRun;

namespace FanRunnerTests
{
    public class WitchTests
    {
        [Fact]
        public void TheWitchIsFoundSpawnedWithItsWalkingVisualAndPutBackIntoItsPoolsOnQuit()
        {
            // Stunned for its first 2 s the witch stands still, then it walks its circle.
            string output = Run("level\nwait 4\npools\nplayer 0 0 0 90\nkey F6\nscreen\nclick MINECRAFT WITCH\nstun Witch 2\n"
                + "wait 1.5\nenemies\nwait 1.5\nenemies\nunload\npools\nquit\n");
            // The preload line must come before the echo of the level command, so the witch visual
            // is ready before any level loads.
            Assert.Contains("[BakedModel] Preloaded Witch visual template", output.Substring(0, output.IndexOf("> level")));
            Assert.Contains("Minecraft Witch found: Enemy - Witch from com.sample.witch; original difficulty pools: enemiesDifficulty2, enemiesDifficulty3.", output);
            string pools = After(output, "pools");
            Assert.Equal(1, Count(pools, "Enemy - Witch"));
            Assert.Contains("REPOLib AllEnemies: Enemy - Runner, Enemy - Hunter, Enemy - Oogly, Enemy - Witch", pools);
            string screen = After(output, "screen");
            Assert.Contains("[button] SPAWN  —  MINECRAFT WITCH", screen);
            Assert.Contains("[label] Witch: READY", screen);

            // The z coordinate may print as -0.00, so the pattern allows an optional minus.
            Assert.Matches(@"\[EnemyParent\] Witch spawned at \(3\.00, 0\.15, -?0\.00\)\.", output);
            Assert.Matches(@"(?m)Witch \[Enemy - Witch\(Clone\)\] at \(3\.00, 0\.15, -?0\.00\) .* drawn: AnimatedMeshPart_0_Witch_Witch$", After(output, "enemies").Replace("\r", ""));
            // After the first 1.5 s the 2 s stun still holds, so no walk deformation may appear
            // yet. After the second 1.5 s, 3 s in total, the walk has started.
            Assert.DoesNotContain("Witch_Walk deformed", After(output, "wait 1.5"));
            Assert.Contains("[BakedModel] Witch_Walk deformed the replacement mesh", After(output, "wait 1.5", 2));
            string walked = After(output, "enemies", 2).Replace("\r", "");
            // Once walking, the witch has left its spawn point at x 3.00 but is still drawn with
            // the same mesh.
            Assert.DoesNotContain("at (3.00, 0.15", walked);
            Assert.Matches(@"(?m)drawn: AnimatedMeshPart_0_Witch_Witch$", walked);

            // After unload, the pools must match the original pools reported when the witch was
            // found, with the witch only in difficulty 2 and 3.
            string quit = After(output, "pools", 2);
            Assert.Contains("enemiesDifficulty1: Enemy - Runner, Enemy - Hunter, Enemy - Oogly\n", quit.Replace("\r", ""));
            Assert.Contains("enemiesDifficulty2: Enemy - Runner, Enemy - Hunter, Enemy - Oogly, Enemy - Witch\n", quit.Replace("\r", ""));
            Assert.Contains("enemiesDifficulty3: Enemy - Runner, Enemy - Hunter, Enemy - Oogly, Enemy - Witch\n", quit.Replace("\r", ""));
        }

        [Fact]
        public void WithoutTheWitchModItsLineStaysPreparingAndTheOthersSpawn()
        {
            // Left out by its plug-in GUID (assembly still loaded) and as an assembly (not installed).
            foreach (string without in new[] { "com.sample.witch", "SampleWitchMod" })
            {
                // Each pass leaves the witch out by the value of without. Spawning the Huntsman
                // clone checks that the rest of the menu still works.
                string output = Run("level\nwait 4\nkey F6\nscreen\nclick MINECRAFT WITCH\nwait 1\nclick HUNTSMAN CLONE\nwait 1\nunload\npools\nquit\n", null, "--without", without);
                string screen = After(output, "screen");
                Assert.Contains("[button disabled] MINECRAFT WITCH  —  PREPARING...", screen);
                Assert.Contains("[label] Witch: подготовка префаба...", screen);
                Assert.Contains("[label] Oogly: READY", screen);
                Assert.Contains("SUCCESS: spawned HUNTSMAN CLONE via admin menu.", output);
                Assert.DoesNotContain("Minecraft Witch found", output);
                Assert.DoesNotContain("Enemy - Witch", After(output, "pools"));
                // A missing witch must be handled without any exception text appearing in the
                // output.
                Assert.DoesNotContain("Exception", output);
            }
        }
    }
}
