/*
 * Checks how the three clones are built once a level loads, how they sit in the REPOLib and
 * difficulty pools, and that F6 lists them as ready. All four tests read one shared static output,
 * so the script runs once for the class and each test looks at a different part of it.
 */
using Xunit;
using static FanRunnerTests.HostRun;

namespace FanRunnerTests
{
    /// The three clones are built from the vanilla prefabs once a level is there, and F6 offers them.
    public class BuildTests
    {
        /// <summary>
        /// Waiting 2 s before the level and 4 s after it gives the build time to finish before
        /// pools, loaded and screen print their state.
        /// </summary>
        private static readonly string Output = Run("wait 2\nlevel\nwait 4\npools\nloaded Creeper Runner\nkey F6\nscreen\nquit\n");

        [Fact]
        public void TheCreeperIsBuiltWithItsBakedModelAndKeptOutOfThePools()
        {
            string build = After(Output, "level");
            Assert.Contains("Loaded Creeper_Walk and Creeper_Fuse baked animation cache.", build);
            Assert.Contains("Loaded Creeper visual.", build);
            Assert.DoesNotContain("static OBJ", build);
            Assert.Contains("Configured Creeper attack: activation=2.0 m, fuse=3.0 s, AoE radius=3.0 m, player damage=100 once", build);
            Assert.Contains("Runner clone prepared: original prefab was cloned; separate network ID is Enemies/Fan_CreeperRunner.", build);
            string pools = After(Output, "pools");
            // The Witch in this list comes from the witch plug-in, which registers its EnemySetup
            // with REPOLib.
            Assert.Contains("REPOLib AllEnemies: Enemy - Runner, Enemy - Hunter, Enemy - Oogly, Enemy - Witch", pools);
            Assert.DoesNotContain("Creeper Runner", pools.Substring(0, pools.IndexOf("REPOLib")));
            // The witch plug-in adds its setup only to difficulty 2 and 3, so the difficulty 1
            // pool holds just the three vanilla enemies.
            Assert.Contains("enemiesDifficulty1: Enemy - Runner, Enemy - Hunter, Enemy - Oogly", pools);
            // Though kept out of the pools, the Creeper setup can still be loaded by its name.
            Assert.Contains("Enemy - Creeper Runner (EnemySetup)", After(Output, "loaded Creeper Runner"));
        }

        [Fact]
        public void TheHuntsmanIsBuiltWithLessDamageAndItsOwnModel()
        {
            string build = After(Output, "level");
            // 80 - 50 = 30: the reduction applies to the Huntsman clone's HurtCollider only.
            Assert.Contains("Applied Huntsman-only outgoing damage reduction: HurtCollider.playerDamage 80 -> 30 (-50).", build);
            Assert.Contains("Huntsman visual replacement prepared. Original renderers are hidden", build);
            Assert.Contains("Huntsman Clone prepared:", build);
        }

        [Fact]
        public void TheOoglyIsBuiltWithItsCaptureGuardsAndDragonVisual()
        {
            string build = After(Output, "level");
            Assert.Contains("Oogly capture installed: vanilla EnemyOogly movement/carry method is not patched; release guards=1; state guards=1;", build);
            Assert.Contains("Oogly Dragon visual loaded: mesh replaced, baked clip=Oogly_Fly (loop)", build);
            Assert.Contains("Oogly Clone prepared.", build);
        }

        [Fact]
        public void F6OffersTheThreeReadyClones()
        {
            string screen = After(Output, "screen");
            Assert.Contains("[button] SPAWN  —  CREEPER RUNNER", screen);
            Assert.Contains("[button] SPAWN  —  HUNTSMAN CLONE", screen);
            Assert.Contains("[button] SPAWN  —  OOGLY CLONE", screen);
            Assert.Contains("[label] Creeper: READY", screen);
            Assert.Contains("[label] Huntsman: READY", screen);
            Assert.Contains("[label] Oogly: READY", screen);
        }
    }
}
