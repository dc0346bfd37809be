/*
 * Tests the huntsman clone by spawning it through the F6 menu and reading the host's log: shot
 * damage, the one-arrow shot visual, the hit flash, the stun tilt, and the essence dropped on
 * death. A vanilla Hunter is spawned alongside where the clone must differ from it. Each assertion
 * is narrowed with After to what a single command printed.
 */
using Xunit;
using static FanRunnerTests.HostRun;

namespace FanRunnerTests
{
    public class HuntsmanTests
    {
        /// <summary>
        /// Loads a level, waits 4 s, opens the menu with F6 and places the player with "player 0 0
        /// 0 0" before any clone is clicked.
        /// </summary>
        private const string Ready = "level\nwait 4\nkey F6\nplayer 0 0 0 0\n";
        /// <summary>
        /// The renderer name the host prints for the clone's model in drawn and look lines.
        /// </summary>
        private const string Model = "AnimatedMeshPart_0_Huntsman_Huntsman";

        [Fact]
        public void TheCloneShotHurtsFiftyLessThanAVanillaHuntersShot()
        {
            // The second level brings a fresh player at full health.
            string output = Run(Ready + "click HUNTSMAN CLONE\nwait 3\nlevel\nwait 1\nplayer 0 0 0 0\nspawn Hunter 0 0 3.5\nwait 3\nquit\n");
            // The first wait 3 window holds the clone's shot at 30, leaving 70. The second follows
            // the vanilla Hunter on the fresh level at 80, leaving 20, which is the logged
            // 50-point reduction.
            Assert.Contains("HurtCollider.playerDamage 80 -> 30 (-50)", output);
            Assert.Contains("[Player] Player1 took 30 damage, health 70.", After(output, "wait 3"));
            Assert.Contains("[Player] Player1 took 80 damage, health 20.", After(output, "wait 3", 2));
        }

        [Fact]
        public void EachShotPlaysTheSoundAndAttackAndFliesOneArrowToTheHitPointThatThenVanishes()
        {
            // The second level checks that the arrow template outlives a scene load.
            string output = Run("level\nwait 4\nlevel\nwait 1\nkey F6\nplayer 0 0 0 0\nclick HUNTSMAN CLONE\nwait 3\nenemies\nwait 1.5\nenemies\nquit\n");
            string shot = After(output, "wait 3");
            // One load message across two level loads shows the arrow template was loaded once and
            // kept.
            Assert.Equal(1, Count(output, "Huntsman arrow visual loaded"));
            Assert.Contains("Playing user replacement sound CreeperRunner_skeleton_shot", shot);
            Assert.Contains("Huntsman shot pose: muzzle=(-0.31, 1.42, 2.70)", shot);
            Assert.Equal(1, Count(shot, "Huntsman cosmetic arrow spawned at (-0.31, 1.42, 2.70) toward (0.00, 1.20, 0.00)"));
            Assert.Contains("Huntsman cosmetic arrow landed at (0.00, 1.20, 0.00).", shot);
            Assert.Contains("Animation changed: Huntsman_Walk -> Huntsman_Attack.", shot);
            Assert.Contains("Animation changed: Huntsman_Attack -> Huntsman_Walk.", shot);
            // Right after the shot the arrow mesh is drawn beside the model. The second listing,
            // 1.5 s later, shows the model without any Arrow.
            Assert.Contains("drawn: " + Model + ", CreeperMesh_Arrow", After(output, "enemies"));
            Assert.Contains("drawn: " + Model, After(output, "enemies", 2));
            Assert.DoesNotContain("Arrow", After(output, "enemies", 2));
        }

        [Fact]
        public void AHitFlashesTheCloneRedAndFadesButAHitOnAFarVanillaHunterDoesNot()
        {
            string output = Run(Ready + "click HUNTSMAN CLONE\nwait 1\nspawn Hunter 0 0 -30\nhurt HUNTSMAN 10\nlook HUNTSMAN\nwait 0.4\nlook HUNTSMAN\nhurt Hunter 10\nlook HUNTSMAN\nquit\n");
            Assert.Contains("HUNTSMAN took 10 damage, health 90.", output);
            // Red at 1.00 with green and blue between 0.00 and 0.49 is the flash right after the
            // hit. The second look, 0.4 s later, is back to white.
            Assert.Matches(Model + @" at .*\n\s+colour\[0\] 1\.00 0\.[0-4]\d 0\.[0-4]\d", After(output, "look HUNTSMAN"));
            Assert.Matches(Model + @" at .*\n\s+colour\[0\] 1\.00 1\.00 1\.00", After(output, "look HUNTSMAN", 2));
            Assert.Contains("Huntsman took 10 damage, health 90.", After(output, "hurt Hunter"));
            // Hurting the Hunter 30 m away leaves the clone's colour white.
            Assert.Matches(Model + @" at .*\n\s+colour\[0\] 1\.00 1\.00 1\.00", After(output, "look HUNTSMAN", 3));
        }

        [Fact]
        public void TheModelTipsWithTheStunnedBodyAndRightsItselfFacingByTheConfiguredYaw()
        {
            string output = Run(Ready + "click HUNTSMAN CLONE\nwait 1\nstun HUNTSMAN 2\nwait 0.5\nlook HUNTSMAN\nwait 2\nenemies\nlook HUNTSMAN\nquit\n",
                "[Huntsman Model]\nYawCorrection = 90\n");
            // The configured 90 replaces the 180 that appears elsewhere as the default.
            Assert.Contains("configuredModelYaw=90.0", output);
            Assert.DoesNotContain("configuredModelYaw=180.0", output);
            // During the 2 s stun the model shows tilt 35.
            Assert.Matches(Model + @" at \(.*\) tilt 35 ", After(output, "look HUNTSMAN"));
            Assert.Contains("facing 0 ", After(output, "enemies"));
            // After the stun the body lists facing 0 while the model reads tilt 0 yaw 90, the
            // configured offset.
            Assert.Matches(Model + @" at \(.*\) tilt 0 yaw 90\n", After(output, "look HUNTSMAN", 2));
        }

        [Fact]
        public void TheClonesEssenceTakesTheBowLookAVanillaOneKeepsItsOwnAndTheCloneRespawnsVisible()
        {
            // Hurting both for 999 kills them. After 12 s the clone is listed again at health 100,
            // and the spawn message appears a second time.
            string output = Run(Ready + "click HUNTSMAN CLONE\nwait 1\nspawn Hunter 0 0 -30\nhurt HUNTSMAN 999\nhurt Hunter 999\nwait 2\nvaluables\nwait 12\nenemies\nquit\n");
            Assert.Contains("Huntsman Bow drop collider fitted to model bounds.", output);
            string valuables = After(output, "valuables");
            // The clone's essence lies at its spawn point and is drawn with the wood mesh, while
            // the vanilla one at z = -30 keeps its own renderer.
            Assert.Contains("Enemy Valuable (Essence) at (0.00, 1.40, 3.50) drawn: CreeperMesh_Wood", valuables);
            Assert.Contains("Enemy Valuable (Essence) at (0.00, 1.25, -30.00) drawn: Enemy Valuable (Essence)", valuables);
            Assert.Equal(2, Count(output, "[EnemyParent] HUNTSMAN spawned at (0.00, 0.15, 3.50)."));
            Assert.Matches(@"HUNTSMAN \[Fan_HuntsmanClone\(Clone\)\] at .* health 100 vision \[[^\]]*\] drawn: " + Model + "\n", After(output, "enemies"));
        }
    }
}
