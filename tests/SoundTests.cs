/*
 * In one run, each clone does its signature action: the huntsman's shot, the dragon's capture 20 m
 * away, and the creeper's fuse and blast on a fresh level. The test checks that each replacement
 * clip plays where the clone acts, that footsteps still play, and that the clones' original clips
 * never start.
 */
using System.Text.RegularExpressions;
using Xunit;
using static FanRunnerTests.HostRun;

namespace FanRunnerTests
{
    public class SoundTests
    {
        [Fact]
        public void ClonesPlayTheirReplacementSoundsWhereTheyActAndNeverTheirOriginalsButKeepFootsteps()
        {
            // Huntsman shot, then an Oogly capture 20 m away; a fresh level for the Creeper, whose blast kills the player.
            string output = Run("level\nwait 4\nkey F6\nclick HUNTSMAN CLONE\nwait 3\nsounds\n"
                + "player 0 0 -20\nclick OOGLY CLONE\nwait 1.5\nsounds\n"
                + "level\nwait 1\nplayer 0 0 0 90\nclick CREEPER RUNNER\nwait 0.5\nplayer 1.5 0 0 90\nwait 3.5\nsounds\nquit\n");
            Assert.Contains("Original mob-audio playback filter installed on 8 AudioSource methods: Play(0), Play(1), PlayDelayed(1), PlayScheduled(1), PlayOneShot(1), PlayOneShot(2), PlayClipAtPoint(2), PlayClipAtPoint(3)", output);
            Assert.Contains("All four user replacement WAVs loaded and allow-listed.", output);
            Assert.DoesNotContain("FAIL-OPEN", output);

            // The log line rounds positions to one decimal and the sounds listing to two, so (0.0,
            // 0.2, 3.5) and (0.00, 0.15, 3.50) name the same point.
            Assert.Contains("Playing user replacement sound CreeperRunner_skeleton_shot at (0.0, 0.2, 3.5).", output);
            Assert.Contains("CreeperRunner_skeleton_shot at (0.00, 0.15, 3.50)", After(output, "sounds"));
            string capture = After(output, "sounds", 2);
            Assert.Contains("Playing user replacement sound CreeperRunner_ender_dragon_attack at (0.0, 2.7, -20.0).", output);
            Assert.Contains("CreeperRunner_ender_dragon_attack at (0.00, 2.73, -20.00)", capture);
            Assert.Contains("oogly_footstep at", capture);

            string creeper = After(output, "sounds", 3);
            Assert.Contains("Playing user replacement sound CreeperRunner_creeper_fuse at", output);
            Assert.Matches(@"CreeperRunner_creeper_fuse at \(2\.\d\d, 0\.15, -?0\.00\)", creeper);
            // Takes the blast position from the explosion log so the explosion sound can be
            // checked at exactly that spot. NotEqual guards against a missed match.
            string blast = Regex.Match(output, @"\[ParticleScriptExplosion\] Spawn at (\([^)]*\))").Groups[1].Value;
            Assert.NotEqual("", blast);
            Assert.Contains("CreeperRunner_creeper_explosion at " + blast, creeper);
            Assert.Contains("Playing user replacement sound CreeperRunner_creeper_explosion at", output);
            Assert.Contains("runner_footstep at", creeper);

            // The clones' own clips never start playing.
            Assert.DoesNotContain("hunter_shoot", output);
            Assert.DoesNotContain("oogly_grab", output);
            Assert.DoesNotContain("runner_attack_slash", output);
        }
    }
}
