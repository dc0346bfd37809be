/*
 * Drives the F6 admin menu through scripted host runs and checks what each spawn button produces:
 * where the Creeper, Huntsman and Oogly clones appear, what they draw, hear and see, which banner
 * each shows and which clicks are refused. Every test feeds one newline-separated command script
 * to Run and then reads the combined output, using After to look only at the text that follows a
 * given command and Count to check how often a line was logged. Ready loads a level, waits for the
 * clones to be built and opens the menu.
 */
using Xunit;
using static FanRunnerTests.HostRun;

namespace FanRunnerTests
{
    public class AdminSpawnTests
    {
        private const string Ready = "level\nwait 4\nkey F6\n";

        [Fact]
        public void TheCreeperSpawnsThreeMetresAheadFacingTheSameWayWithPlayersInItsVision()
        {
            // The player stands at the origin facing 90, so three metres ahead is x 3; enemies is
            // listed once before any frame passes and once after 0.1 s.
            string output = Run(Ready + "player 0 0 0 90\nclick CREEPER RUNNER\nenemies\nwait 0.1\nenemies\nquit\n");
            Assert.Contains("SUCCESS: spawned CREEPER RUNNER via admin menu.", output);
            // Before the Creeper's first frame its vision already knows the player: PlayerAdded, not sight.
            Assert.Matches(@"CREEPER RUNNER .* vision \[\d+=unseen\]", After(output, "enemies"));
            // The z may print as -0.00 because the forward offset is computed from the facing
            // angle, so the pattern accepts either sign.
            Assert.Matches(@"\[EnemyParent\] CREEPER RUNNER spawned at \(3\.00, 0\.15, -?0\.00\)\.", output);
            string enemies = After(output, "enemies", 2);
            // The second listing, 0.1 s later, shows the same player as seen and the Creeper model
            // drawn together with its green marker.
            Assert.Matches(@"CREEPER RUNNER \[Fan_CreeperRunner\(Clone\)\] at \(3\.00, 0\.15, -?0\.00\) facing 90 state \w+/\w+ health 100 vision \[\d+=seen\] drawn: AnimatedMeshPart_0_Creeper_Creeper, CREEPER_RUNNER_GREEN_MARKER", enemies);
        }

        [Fact]
        public void TheHuntsmanSpawnsThreeAndAHalfMetresAheadWithItsModelAndHearingChecked()
        {
            // With no player command the facing stays at its default, so the Huntsman lands 3.5 m
            // along z at (0, 0.15, 3.5).
            string output = Run(Ready + "click HUNTSMAN CLONE\nwait 0.1\nenemies\nquit\n");
            Assert.Contains("[EnemyParent] HUNTSMAN spawned at (0.00, 0.15, 3.50).", output);
            Assert.Contains("Huntsman native sound path present: EnemyStateInvestigate is active and cached by Enemy; EnemyHunter.OnInvestigate exists.", output);
            Assert.Contains("drawn: AnimatedMeshPart_0_Huntsman_Huntsman", After(output, "enemies"));
        }

        [Fact]
        public void TheOoglySpawnsUnderTheCeilingOrFallsBackWhereThereIsNone()
        {
            // The second click is made after moving the player to x 30, where no ceiling lies
            // within 22 m.
            string output = Run(Ready + "click OOGLY CLONE\nwait 1\nplayer 30 0 0\nclick OOGLY CLONE\nwait 0.1\nquit\n");
            // Ceiling 3.6 m above the player: 0.48 x 3.6 = 1.73 m, clear of everything.
            Assert.Contains("Oogly admin spawn anchor: player=(0.00, 0.00, 0.00); requested=(0.00, 1.73, 0.00); ceilingAnchor='Ceiling'@(0.00, 3.60, 0.00); ceilingAbovePlayer=3.60m; spawnHeight=1.73m", output);
            Assert.Contains("[EnemyParent] OOGLY CLONE spawned at (0.00, 1.73, 0.00).", output);
            string open = After(output, "click OOGLY CLONE", 2);
            Assert.Contains("Oogly spawn: no overhead ceiling collider was found in 22m.", open);
            // With no ceiling the height falls back to 1.25 m above the player, giving (30, 1.25,
            // 0).
            Assert.Contains("requested=(30.00, 1.25, 0.00); ceilingAnchor=not-found-within-22m; fallback=PlayerAvatar+1.25m", open);
            // Both clicks count as successes: the fallback still spawns the Oogly.
            Assert.Equal(2, Count(output, "SUCCESS: spawned OOGLY CLONE from the existing F6 admin menu."));
        }

        [Fact]
        public void EachSpawnedCloneShowsItsBanner()
        {
            // The player moves to z -20 before the Oogly click; each screen dump follows one
            // spawn, so the nth screen shows the nth banner.
            string output = Run(Ready + "click CREEPER RUNNER\nwait 1\nscreen\nclick HUNTSMAN CLONE\nwait 1\nscreen\nplayer 0 0 -20\nclick OOGLY CLONE\nwait 0.2\nscreen\nquit\n");
            Assert.Contains("Mission: CREEPER HAS SPAWNED", After(output, "screen"));
            // The Huntsman clone announces itself as a skeleton and the Oogly clone as the Ender
            // Dragon.
            Assert.Contains("Mission: SKELETON HAS SPAWNED", After(output, "screen", 2));
            Assert.Contains("Mission: ENDER DRAGON HAS SPAWNED", After(output, "screen", 3));
            Assert.Contains("[CreeperRunner/Spawn] CREEPER spawn announcement displayed.", output);
        }

        [Fact]
        public void RefusedSpawnsLeaveNoEnemy()
        {
            // A second click inside 0.75 s, a level without players, and a non-host client.
            string output = Run(Ready + "click CREEPER RUNNER\nclick CREEPER RUNNER\nclick HUNTSMAN CLONE\nwait 1\nenemies\n"
                + "level 0\nwait 1\nclick CREEPER RUNNER\nwait 1\nenemies\n"
                + "level\nwait 1\nclient\nclick CREEPER RUNNER\nclick OOGLY CLONE\nwait 1\nenemies\nquit\n");
            // Only the first click spawned anything: the second Creeper click and the Huntsman
            // click both come within 0.75 s.
            Assert.Contains("Enemies: 1", After(output, "enemies"));
            Assert.Contains("Could not find PlayerAvatar. Start a run before using the admin spawn menu.", output);
            // Loading level 0 leaves no players, so the click finds no PlayerAvatar and the
            // earlier Creeper is gone with the old level.
            Assert.Contains("Enemies: 0", After(output, "enemies", 2));
            // After switching to client mode neither click spawns anything.
            Assert.Contains("Enemies: 0", After(output, "enemies", 3));
        }
    }
}
