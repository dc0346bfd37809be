/*
 * Plays out the Creeper clone's fuse, blast and melee in scripted host runs. One test lets a fuse
 * run to its end with three players and checks the sound, native explosion, particle effects,
 * damage and despawn; one walks away to cancel a fuse; one sets it beside a vanilla Runner to show
 * only the Runner's slash hurts.
 */
using System.Linq;
using Xunit;
using static FanRunnerTests.HostRun;

namespace FanRunnerTests
{
    public class CreeperTests
    {
        private const string Ready = "level\nwait 4\nkey F6\n";

        [Fact]
        public void TheFuseEndsInOneBlastThatHurtsThePlayersInRangeAndKillsTheCreeper()
        {
            // Three players at x 0, 1.5 and 3; the local one walks to x 5, so the Creeper blows up beside it. All within
            // the first 10 s of the level, before the guaranteed random spawn brings another mob.
            string polls = string.Concat(Enumerable.Repeat("wait 0.1\nobjects CreeperRunner_\nobjects Explosion Effect\n", 8));
            // Player1 moves to x 5 facing 90, so the Creeper appears three metres ahead at x 8 and
            // walks in until the player is within 2 m.
            string output = Run("level 3\nwait 0.5\nplayer 5 0 0 90\nkey F6\nclick CREEPER RUNNER\nwait 1.5\nsounds\nwait 2.4\n" + polls
                + "players\nwait 1\nenemies\nwait 3\nobjects CreeperRunner_\nquit\n");
            Assert.Contains("FUSE STARTED: activation distance=2.0 m; detonation in 3.0 s; blast radius=3.0 m; player damage=100.", output);
            Assert.Contains("CreeperRunner_creeper_fuse at", After(output, "sounds"));
            // The native explosion is spawned with zero damage: the 100 player damage comes from
            // the Creeper's own blast.
            Assert.Matches(@"\[ParticleScriptExplosion\] Spawn at .* size 3 damage 0 enemyDamage 0\.", output);
            // Only Player1 at x 5 and Player3 at x 3 are hit, so the blast centre lies within 3 m
            // of both but more than 3 m from Player2 at x 1.5, that is between x 4.5 and x 6.
            Assert.Equal(1, Count(output, "DETONATED once. Native Bang effect=True; players damaged=2; damage=100; radius=3.0 m."));
            // Starts from the first polled objects listing, so the short-lived effects caught by
            // any of the eight 0.1 s polls are included.
            string effects = output.Substring(output.IndexOf("> objects CreeperRunner_"));
            foreach (string part in new[] { "Fireball", "FlameFragments", "HotSparks", "FloatingEmbers", "InnerSmoke", "OuterSmoke", "GroundDust", "ShockwaveRing" })
                Assert.Contains("CreeperRunner_FX_" + part + " at", effects);
            Assert.Contains("CreeperRunner_ExplosionFlash at", effects);
            Assert.Contains("Explosion Effect at", effects);
            string players = After(output, "players");
            Assert.Contains("Player1 at (5.00, 0.00, 0.00) health 0 dead", players);
            Assert.Contains("Player2 at (1.50, 0.00, 0.00) health 100", players);
            Assert.Contains("Player3 at (3.00, 0.00, 0.00) health 0 dead", players);
            // 9999 damage takes the Creeper's health of 100 to zero in one hit.
            Assert.Contains("[EnemyHealth] CREEPER RUNNER took 9999 damage, health 0.", output);
            Assert.Contains("Self-destruct damage applied and Creeper visual hidden.", output);
            Assert.Matches(@"CREEPER RUNNER .* state Despawn/\w+ health 0.* drawn: nothing", After(output, "enemies"));
            // The ninth objects CreeperRunner_ is the one after the final 3 s wait; the first
            // eight are the polls.
            Assert.Contains("Objects matching CreeperRunner_: 0", After(output, "objects CreeperRunner_", 9));
        }

        [Fact]
        public void LeavingTheDangerRadiusCancelsTheFuse()
        {
            // Stepping to x 1.5 puts the player 1.5 m from the Creeper at x 3, inside the 2 m
            // activation distance; one second later, before the 3 s fuse ends, the player jumps to
            // x -3.
            string output = Run(Ready + "player 0 0 0 90\nclick CREEPER RUNNER\nwait 0.5\nplayer 1.5 0 0 90\nwait 1\nplayer -3 0 0 90\nwait 0.3\nplayers\nquit\n");
            Assert.Contains("FUSE STARTED", After(output, "player 1.5 0 0 90"));
            string cancel = After(output, "player -3 0 0 90");
            Assert.Contains("FUSE CANCELLED: target left blast radius; target left the 3.0 m danger radius.", cancel);
            Assert.Contains("Animation changed: Creeper_Fuse -> Creeper_Walk.", cancel);
            Assert.DoesNotContain("DETONATED", output);
            Assert.Contains("Player1 at (-3.00, 0.00, 0.00) health 100", After(output, "players"));
        }

        [Fact]
        public void TheCreepersMeleeIsSuppressedWhileAVanillaRunnerBesideItSlashesAndHurts()
        {
            // The player stands 1.5 m up: out of both Runners' reach, so both go to StuckAttack.
            string output = Run(Ready + "player 0 0 0 90\nclick CREEPER RUNNER\nplayer 1.5 1.5 0 90\nspawn Runner -1.5 0 0\nwait 3.2\nenemies\nplayers\nquit\n");
            // The Creeper keeps the Runner's attack states but its HurtCollider no longer damages
            // players.
            Assert.Contains("Original Runner player damage disabled: HurtCollider.playerLogic=false and playerDamage=0.", output);
            Assert.Contains("FUSE STARTED", output);
            Assert.DoesNotContain("CREEPER RUNNER slashes", output);
            Assert.Equal(3, Count(output, "[EnemyRunnerAnim] Runner slashes."));
            // Three slashes of 30 take the player from 100 to 10, and none comes from the Creeper.
            Assert.Equal(3, Count(output, "[Player] Player1 took 30 damage"));
            Assert.Matches(@"  Runner \[Enemy - Runner\(Clone\)\] .* state StuckAttack/", After(output, "enemies"));
            Assert.Contains("Player1 at (1.50, 1.50, 0.00) health 10", After(output, "players"));
        }
    }
}
