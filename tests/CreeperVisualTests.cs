/*
 * Checks how the Creeper clone's model, damage hitbox and essence drop behave beyond what the
 * vanilla Runner does: being noticed while sneaking, tipping over when stunned, hiding on death
 * and returning on respawn, stopping at walls and dropping a TNT-looking essence. Alone spawns the
 * Creeper at (3, 0.15, 0) and moves the player to x -20, 23 m away. Pose pulls the position and
 * rotation of the first object listed after a given command so poses can be compared as plain
 * strings.
 */
using System.Text.RegularExpressions;
using Xunit;
using static FanRunnerTests.HostRun;

namespace FanRunnerTests
{
    public class CreeperVisualTests
    {
        // The Creeper spawns at (3, 0.15, 0); the player then walks 23 m off, out of its sight.
        private const string Alone = "level\nwait 4\nplayer 0 0 0 90\nkey F6\nclick CREEPER RUNNER\nplayer -20 0 0 90\nwait 0.3\n";

        /// "at (..) rotation (..)" of the first object that `objects` listed under the command's occurrence.
        private static string Pose(string output, string command, int occurrence = 1)
            => Regex.Match(After(output, command, occurrence), @"at \([^)]*\) rotation \([^)]*\)").Value;

        [Fact]
        public void AVisibleSneakingCreeperIsNoticedWhileAVanillaRunnerKeepsSneaking()
        {
            // The player turns its back on both at 6 m: a vanilla Runner sneaks up, the visible Creeper is noticed.
            string output = Run("level\nwait 4\nplayer 0 0 0 90\nkey F6\nclick CREEPER RUNNER\nplayer -3 0 0 270\nspawn Runner 3 0 2\nwait 0.05\nenemies\nquit\n");
            string enemies = After(output, "enemies");
            Assert.Matches(@"CREEPER RUNNER .* state Notice/", enemies);
            Assert.Matches(@"  Runner .* state Sneak/", enemies);
        }

        [Fact]
        public void TheDamageHitboxFollowsTheVisibleBodyWhenItFalls()
        {
            string output = Run(Alone + "objects Proxy\nstun CREEPER 2\nwait 0.5\nobjects AnimatedMeshPart\nobjects Proxy\nquit\n");
            // Standing upright, the hitbox proxy sits 0.8 m above the model's y of 0.15.
            Assert.Equal("at (3.00, 0.95, -0.00) rotation (-0, 270, 0)", Pose(output, "objects Proxy"));
            // The second Proxy listing is taken 0.5 s into a 2 s stun, while the body is down.
            string fallen = Pose(output, "objects Proxy", 2);
            Assert.NotEqual(Pose(output, "objects Proxy"), fallen);
            // Same tilt as the fallen model.
            Assert.Equal(Pose(output, "objects AnimatedMeshPart").Split(" rotation ")[1], fallen.Split(" rotation ")[1]);
        }

        [Fact]
        public void TheModelTipsOverWhileStunnedAndStandsUpAfterwards()
        {
            string output = Run(Alone + "objects AnimatedMeshPart\nstun CREEPER 2\nwait 0.5\nobjects AnimatedMeshPart\nwait 3\nobjects AnimatedMeshPart\nquit\n");
            Assert.Contains("Fall follower bound to spawned clone. Runner=Controller; physics=Rigidbody;", output);
            string upright = Pose(output, "objects AnimatedMeshPart");
            // The model stands at the Creeper's spawn point turned to 270.
            Assert.Equal("at (3.00, 0.15, -0.00) rotation (-0, 270, 0)", upright);
            Assert.Contains("Visual fall started. stunned=True", output);
            // 325 on the x axis is a tilt of 35 degrees while stunned.
            Assert.Contains("rotation (325, 270, 0)", Pose(output, "objects AnimatedMeshPart", 2));
            Assert.Contains("Visual fall recovered; model reattached upright to Runner.", output);
            // Three seconds after the 2 s stun the model is back at the exact upright pose it had
            // before.
            Assert.Equal(upright, Pose(output, "objects AnimatedMeshPart", 3));
        }

        [Fact]
        public void TheModelAndProxyHideOnDeathAndComeBackOnRespawn()
        {
            // 200 damage is twice the Creeper's 100 health; the 14 s wait leaves time for it to
            // respawn.
            string output = Run(Alone + "hurt CREEPER 200\nwait 0.2\nobjects Proxy\nobjects AnimatedMeshPart\nwait 14\nobjects Proxy\nenemies\nquit\n");
            Assert.Contains("Custom visual hidden without deactivating its lifecycle controller. Reason=EnemyRunner.OnDeath; RunnerState=Despawn; EnemyState=Dead.", output);
            Assert.Contains("collider off", After(output, "objects Proxy"));
            Assert.Contains(" hidden", After(output, "objects AnimatedMeshPart"));
            string back = After(output, "wait 14");
            // The model comes back on respawn while the controller still waits for a live state.
            Assert.Contains("Custom visual restored. Reason=EnemyRunner.OnSpawn; RunnerState=Spawn; awaitingLiveState=True.", back);
            Assert.Contains("collider on", After(output, "objects Proxy", 2));
            Assert.Matches(@"CREEPER RUNNER .* state Idle/.* drawn: AnimatedMeshPart_0_Creeper_Creeper", After(output, "enemies"));
        }

        [Fact]
        public void ALungeIntoTheWallStopsJustShortOfIt()
        {
            // The Creeper sees the player, who then steps behind the wall (its face at z -5.8); the lunge runs into it.
            string output = Run("level\nwait 4\nplayer 0 0 -3 0\nkey F6\nclick CREEPER RUNNER\nwait 0.7\nplayer 0 0 -6.5 0\nwait 1.5\nenemies\nquit\n");
            Assert.Contains("[CreeperRunner] Clone movement was clamped by world collider 'Wall'.", output);
            // The clamped move must not be logged as an anomalously large jump.
            Assert.DoesNotContain("anomalously large", output);
            // 0.05 m short of the face with the 0.29 m guard radius: z = -5.8 + 0.05 + 0.29.
            Assert.Matches(@"CREEPER RUNNER .* at \(0\.00, 0\.15, -5\.46\) .* state AttackPlayerOver/", After(output, "enemies"));
        }

        [Fact]
        public void ACreepersEssenceGetsTheTntLookAndAVanillaRunnersKeepsItsOwn()
        {
            // The vanilla Runner spawned at (0, 0, -3) dies alongside the Creeper, so the 7 s wait
            // should leave one essence from each.
            string output = Run(Alone + "spawn Runner 0 0 -3\nhurt CREEPER 200\nhurt Runner 200\nwait 7\nvaluables\nquit\n");
            // Only the Creeper's drop is given the TNT look, and the valuable itself is kept.
            Assert.Equal(1, Count(output, "Replaced one native Creeper essence drop with the TNT visual. The original ValuableObject and its value were preserved."));
            string valuables = After(output, "valuables");
            Assert.Contains("Valuables: 2", valuables);
            Assert.Matches(@"Enemy Valuable \(Essence\) at \(3\.00, [\d.]+, -0\.00\) drawn: CreeperMesh_TNT\n", valuables);
            // The Runner's essence has no fixed position to check, so any coordinates pass while
            // it still draws its own mesh.
            Assert.Matches(@"Enemy Valuable \(Essence\) at \([-\d.]+, [\d.]+, [-\d.]+\) drawn: Enemy Valuable \(Essence\)$", valuables);
        }
    }
}
