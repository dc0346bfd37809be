/*
 * Tests the host-side timed spawn. After a level loads, one random mod mob is scheduled and
 * spawned 10 s later on a NavMesh point at least a minimum distance from every player. Spawned
 * parses the success line into the mob's label, position and minimum distance. The tests check the
 * distance, the facing, the retry after a failed attempt, the compact-map fallback, the ceiling
 * rule for the dragon, that clone setups are kept out of the native pools, and cleanup after
 * unload. A client schedules nothing.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static FanRunnerTests.HostRun;

namespace FanRunnerTests
{
    public class RandomSpawnTests
    {
        /// <summary>
        /// Printed once per level on the host. Its absence on a client shows nothing was scheduled.
        /// </summary>
        private const string Detected = "[RandomSpawn] Level detected. One random mod mob is scheduled in 10 seconds.";
        private const string Success = "[RandomSpawn] GUARANTEED SPAWN SUCCESS: ";
        /// <summary>
        /// Group 1 is the label, groups 2 to 4 are x, y and z with an optional minus sign, and
        /// group 5 is the minimum distance in metres.
        /// </summary>
        private static readonly Regex SuccessLine = new Regex(@"GUARANTEED SPAWN SUCCESS: (CREEPER RUNNER|SKELETON / HUNTSMAN|ENDER DRAGON|MINECRAFT WITCH) at \((-?[\d.]+), (-?[\d.]+), (-?[\d.]+)\)\. NavMesh point [\d.]+m from the nearest of \d+ player\(s\) \(minimum (\d+)m");

        private static (string Label, float X, float Y, float Z, int Minimum) Spawned(string text)
        {
            Match m = SuccessLine.Match(text);
            Assert.True(m.Success, "no guaranteed spawn in:\n" + text);
            // InvariantCulture parses "3.50" with its dot regardless of the culture of the test
            // machine.
            float F(int g) => float.Parse(m.Groups[g].Value, CultureInfo.InvariantCulture);
            return (m.Groups[1].Value, F(2), F(3), F(4), int.Parse(m.Groups[5].Value));
        }

        [Fact]
        public void OneModMobSpawnsTenSecondsAfterEachLevelEighteenMetresAwayFacingThePlayer()
        {
            // "wait 9" stops short of the 10 s mark, so the first listing is empty. "wait 1.6"
            // brings the total to 10.6 s, past the scheduled spawn.
            string output = Run("level\nwait 9\nenemies\nwait 1.6\nenemies\nscreen\nwait 20\nenemies\nlevel\nwait 10.6\nquit\n");
            string first = After(output, "level");
            Assert.Contains("[RandomSpawn] New LevelGenerator map build detected", first);
            Assert.Contains(Detected, first);
            Assert.Contains("Enemies: 0", After(output, "enemies"));

            var spawn = Spawned(After(output, "wait 1.6"));
            // Distance from the player at the origin in the XZ plane, with height ignored. For
            // example, (12, 0, 14) gives √340 ≈ 18.4, which passes.
            Assert.True(Math.Sqrt(spawn.X * spawn.X + spawn.Z * spawn.Z) >= 18.0, "spawned closer than 18 m: " + spawn);
            Assert.Equal(18, spawn.Minimum);
            string enemies = After(output, "enemies", 2);
            Assert.Contains("Enemies: 1", enemies);
            // The mob faces the player at the origin (yaw of the direction back to it).
            Match listed = Regex.Match(enemies, @"at \((-?[\d.]+), -?[\d.]+, (-?[\d.]+)\) facing (\d+)");
            float x = float.Parse(listed.Groups[1].Value, CultureInfo.InvariantCulture), z = float.Parse(listed.Groups[2].Value, CultureInfo.InvariantCulture);
            // The direction back to the origin is (-x, -z), and Atan2 of its x and z parts gives a
            // yaw with 0 along +Z. Adding 360 and taking the remainder maps it into [0, 360). For
            // example, a mob at (0, 0, 20) gives atan2(0, -20) = 180.
            double expected = (Math.Atan2(-x, -z) * 180.0 / Math.PI + 360.0) % 360.0;
            // Folds the difference to the shorter way around. For example, expected 355 and listed
            // 3 give off = 352, and min(352, 8) = 8, which is under 10.
            double off = Math.Abs(expected - int.Parse(listed.Groups[3].Value)) % 360.0;
            Assert.True(Math.Min(off, 360.0 - off) < 10.0, "not facing the player: " + enemies);
            // The three clones carry the banner; the witch mod's own setup has none.
            if (spawn.Label != "MINECRAFT WITCH") Assert.Contains(" HAS SPAWNED", After(output, "screen"));

            // No second one on that level; the next level schedules and spawns its own.
            Assert.Contains("Enemies: 1", After(output, "enemies", 3));
            // The three windows together span the first level, and they must hold exactly one
            // success.
            Assert.Equal(1, Count(After(output, "wait 9") + After(output, "wait 1.6") + After(output, "wait 20"), Success));
            Assert.Contains(Detected, After(output, "level", 2));
            // The second level gets its own single spawn by 10.6 s.
            Assert.Equal(1, Count(After(output, "wait 10.6"), Success));
        }

        [Fact]
        public void ACompactMapUsesTheTwelveMetreFallback()
        {
            // On the compact map no point 18 m away exists, so the minimum drops to 12.
            string output = Run("level compact\nwait 10.6\nenemies\nquit\n");
            var spawn = Spawned(output);
            Assert.Equal(12, spawn.Minimum);
            Assert.Contains("compact-map fallback, no valid point 18m away", output);
            Assert.True(Math.Sqrt(spawn.X * spawn.X + spawn.Z * spawn.Z) >= 12.0, "spawned closer than 12 m: " + spawn);
            Assert.Contains("Enemies: 1", After(output, "enemies"));
        }

        [Fact]
        public void WithoutAValidPointTheSpawnRetriesFiveSecondsLaterAndAClientSchedulesNothing()
        {
            // The only player stands 10 m above the floor, off the NavMesh, until the first attempt failed.
            string output = Run("level\nplayer 0 10 0\nwait 10.6\nplayer 0 0 0\nwait 4\nenemies\nwait 1\nenemies\n"
                + "client\nlevel\nwait 11\nenemies\nquit\n");
            // The attempt at 10 s fails because the player stands 10 m up, off the NavMesh. The
            // retry 5 s later happens after the player is moved back: the listing at 14.6 s is
            // still empty and the one at 15.6 s shows the mob.
            string failed = After(output, "wait 10.6");
            Assert.Contains("Could not find a clear floor point away from all players: no player stands on the baked NavMesh", failed);
            Assert.Contains("No candidate could be spawned on this attempt (1). Will retry in 5 seconds", failed);
            Assert.DoesNotContain(Success, failed);
            Assert.Contains("Enemies: 0", After(output, "enemies"));
            Assert.Contains("Enemies: 1", After(output, "enemies", 2));
            Assert.Equal(1, Count(output, Success));

            // After "client", the second level neither logs the detection nor spawns anything.
            string client = After(output, "level", 2) + After(output, "wait 11");
            Assert.DoesNotContain(Detected, client);
            Assert.Contains("Enemies: 0", After(output, "enemies", 3));
        }

        [Fact]
        public void AnOoglyPickUnderOpenSkyMovesOnToAnotherKind()
        {
            // Most points 18 m from x = 38 lie in the open strip (x >= 20, no ceiling). Kinds are drawn at
            // random, so this holds for any draw: the dragon only ever spawns under the ceiling, and a
            // dragon pick without one is followed by another kind.
            string level = "level\nplayer 38 0 0\nwait 10.6\n";
            // Three identical levels give three separate random draws.
            string output = Run(level + level + level + "quit\n");
            for (int i = 1; i <= 3; i++)
            {
                string text = After(output, "wait 10.6", i);
                Assert.Equal(1, Count(text, Success));
                var spawn = Spawned(text);
                if (spawn.Label == "ENDER DRAGON")
                {
                    // A dragon counts only under the ceiling, at x below 20 and height 1.73.
                    Assert.True(spawn.X < 20f, "dragon under open sky: " + text);
                    Assert.Contains("ceilingAnchor='Ceiling'", text);
                    Assert.Equal(1.73, spawn.Y, 2);
                }
                // When a dragon pick is rejected for lacking a ceiling, the mob that spawns must
                // be another kind.
                if (text.Contains("Oogly was selected but this candidate has no clear ceiling anchor; trying another random mob. ceilingAnchor=not-found-within-22m"))
                    Assert.NotEqual("ENDER DRAGON", spawn.Label);
            }
        }

        [Fact]
        public void TheCloneSetupsStayOutOfTheNativePoolsWhileTheVanillaOnesStay()
        {
            string output = Run("level\npools\nlevel compact 2\npools\nquit\n");
            foreach (string pools in new[] { After(output, "pools"), After(output, "pools", 2) })
            {
                // Keeps only lines starting with enemiesDifficulty or picked, four per pools
                // listing.
                string[] lines = pools.Split('\n').Where(l => l.StartsWith("enemiesDifficulty") || l.StartsWith("picked")).ToArray();
                Assert.Equal(4, lines.Length);
                foreach (string line in lines)
                    foreach (string clone in new[] { "Creeper Runner", "Huntsman Clone", "Oogly Clone" })
                        Assert.DoesNotContain(clone, line);
                // Substring up to the colon takes each line's own label, for example
                // "enemiesDifficulty1". The first three lines must continue with the three vanilla
                // setups.
                foreach (string line in lines.Take(3))
                    Assert.StartsWith(line.Substring(0, line.IndexOf(':')) + ": Enemy - Runner, Enemy - Hunter, Enemy - Oogly", line);
            }
            Assert.Contains("Creeper registered for the host-side guaranteed random level spawn; its setup is kept out of the native rarity pools.", output);
        }

        [Fact]
        public void UnloadingClosesTheMenuAndDestroysTheCloneSetupsAndPrefabHolders()
        {
            string output = Run("level\nwait 1\nkey F6\nloaded PrefabHolder\nloaded Enemy - \nunload\nscreen\nloaded PrefabHolder\nloaded Enemy - \npools\nwait 11\nenemies\nquit\n");
            // Three prefab holders exist before unload and none after it.
            Assert.Contains("Loaded: 3", After(output, "loaded PrefabHolder"));
            Assert.Contains("Enemy - Oogly Clone (EnemySetup)", After(output, "loaded Enemy -"));
            Assert.Contains("Loaded: 0", After(output, "loaded PrefabHolder", 2));
            string setups = After(output, "loaded Enemy -", 2);
            foreach (string clone in new[] { "Creeper Runner", "Huntsman Clone", "Oogly Clone" }) Assert.DoesNotContain(clone, setups);
            Assert.Contains("Enemy - Runner (EnemySetup)", setups);
            Assert.Contains("Screen (0 elements; cursor Locked, hidden)", After(output, "screen"));
            // Removing "\r" normalises line endings so the literal with "\n" matches.
            Assert.StartsWith("> pools\nenemiesDifficulty1: Enemy - Runner, Enemy - Hunter, Enemy - Oogly\n", After(output, "pools").Replace("\r", ""));
            // After unload, no scheduled spawn appears within 11 s.
            Assert.Contains("Enemies: 0", After(output, "enemies"));
            Assert.DoesNotContain("Exception", output);
            Assert.DoesNotContain("[Error", output);
        }
    }
}
