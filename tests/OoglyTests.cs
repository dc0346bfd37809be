using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static FanRunnerTests.HostRun;

namespace FanRunnerTests
{
    public class OoglyTests
    {
        // The clone spawns under the ceiling above the player and grabs them about a second later.
        private static readonly string[] Captured = { "level", "wait 4", "key F6", "click OOGLY CLONE", "key F6", "wait 2" };
        private const string Title = "THE ENDER DRAGON IS ATTACKING YOU!";

        /// The letter labels of a printed screen (its shadow and the letter itself).
        private static string[] Letters(string screen)
            => Regex.Matches(screen, @"\[label\] ([A-Z]) @\(.*\)").Select(m => m.Value).ToArray();

        /// Reads the shown letter from the screen and types it; returns the screen it read.
        private static string TypeShownLetter(Func<string, string> send)
        {
            string screen = send("screen");
            Assert.Contains(Title, screen);
            send("key " + Letters(screen).Last()[8]);
            return screen;
        }

        [Fact]
        public void TheCaptureHoldsUntilTheShownLettersAreTyped()
        {
            string output = Interactive(send =>
            {
                foreach (string command in Captured) send(command);
                string screen = send("screen");
                Assert.Contains("[texture ] @(0,0 1920x1080) color RGBA(0.300, 0.045, 0.580,", screen);
                Assert.Contains("[texture ] @(920,59 81x81) color RGBA(1.000, 1.000, 1.000, 1.000)", screen);
                Assert.Contains("[label] " + Title, screen);
                Assert.Equal(2, Letters(screen).Length);
                // Past the native 4 s wrestle and through a stun, the grab holds.
                send("wait 4");
                send("stun OOGLY 1");
                send("wait 1.5");
                send("enemies");
                for (int i = 0; i < 8; i++) TypeShownLetter(send);
                send("players");
                send("enemies");
                Assert.DoesNotContain(Title, send("screen"));
            });
            Assert.Equal(1, Count(output, "Playing user replacement sound CreeperRunner_ender_dragon_attack"));
            Assert.Equal(1, Count(output, "[EnemyOogly] OOGLY CLONE grabbed Player1."));
            // 10 HP a second from the capture alone: the hurt collider, called each wrestle second, deals 0.
            Assert.Equal(4, Count(After(output, "wait 4", 2), "took 10 damage"));
            Assert.Contains("state WrestlePlayer/", After(output, "enemies"));
            Assert.DoesNotContain("let go of", output);
            Assert.Contains("Capture ended: QTE completed; nextState=3; attacksRemaining=2.", output);
            Assert.Contains("state FindCeiling/", After(output, "enemies", 2));
            Assert.Matches(@"Player1 at \S+ \S+ \S+ health \d+$", After(output, "players").TrimEnd());
        }

        [Fact]
        public void AWrongKeyNeitherAdvancesNorResetsTheLetters()
        {
            string output = Interactive(send =>
            {
                foreach (string command in Captured) send(command);
                for (int i = 0; i < 3; i++) TypeShownLetter(send);
                send("wait 0.5");
                string before = send("screen");
                string shown = Letters(before).Last().Substring(8, 1);
                send("key " + (shown == "A" ? "S" : "A"));
                Assert.Equal(Letters(before), Letters(send("screen")));
                for (int i = 0; i < 5; i++) TypeShownLetter(send);
                Assert.DoesNotContain(Title, send("screen"));
            });
            Assert.Equal(1, Count(output, "Capture ended: QTE completed;"));
        }

        [Fact]
        public void TheDragonFollowsTheBodyAndGivesWayToTheStockLookWithoutIt()
        {
            string output = Run("level\nwait 0.5\nkey F6\nclick OOGLY CLONE\nplayer 0 0 -20\nwait 8\nenemies\n"
                + "remove OOGLY Rigidbody\nwait 0.1\nenemies\nlook OOGLY\n"
                + "player 10 0 10\nclick OOGLY CLONE\nremove OOGLY Rigidbody\nwait 3.1\nenemies\nquit\n");
            Assert.Contains("[OoglyDragonVisual] Bound Dragon visual to native Oogly Rigidbody. root=Fan_OoglyClone(Clone)@(0.000, 1.728, 0.000);", output);
            Assert.Contains("Rigidbody=Rigidbody@(0.000, 1.728, 0.000); visual=(0.000, 1.728, 0.000); visualParent=Rigidbody", output);
            // Up under the ceiling the body stops; the diagnostics show the dragon still on it.
            Assert.Contains("[OoglyAI] position=(0.000, 3.378, 0.000);", output);
            Assert.Matches(@"\[OoglyAI\] Native Oogly Rigidbody has remained almost stationary .* Rigidbody=Rigidbody@\(0\.000, 3\.378, 0\.000\); visual=\(0\.000, 3\.378, 0\.000\); visualParent=Rigidbody", output);
            Assert.EndsWith("drawn: AnimatedMeshPart_0_Dragon_Dragon", After(output, "enemies").TrimEnd());
            // The body lost: the copy's own stock renderers come back at once.
            Assert.EndsWith("drawn: Body, Head", After(output, "enemies", 2).TrimEnd());
            // The stock body is no effect: it keeps its own green under the violet tint.
            Assert.Matches(@"Body at .*\n\s+colour\[0\] 0\.20 0\.80 0\.20", After(output, "look OOGLY"));
            // A body missing from the start: 180 frames of tries, then the stock look.
            Assert.Contains("[OoglyDragonVisual] Native Rigidbody was not ready after 180 frames. The stock Oogly visual remains visible; custom visual binding will continue retrying. Enemy spawn and native movement are untouched. root=Fan_OoglyClone(Clone)@(10.000, 1.728, 10.000)", output);
            Assert.Equal(2, Count(After(output, "enemies", 3), "drawn: Body, Head"));
        }

        [Fact]
        public void TheCaptureEndsWhenThePlayerDies()
        {
            string output = Run(string.Join("\n", Captured) + "\nwait 10\nplayers\nenemies\nscreen\nquit\n");
            Assert.Contains("[Player] Player1 died.", output);
            Assert.Contains("Capture ended: player died from 10 HP/s damage; nextState=3; attacksRemaining=2.", output);
            Assert.Contains("health 0 dead", After(output, "players"));
            Assert.DoesNotContain("state WrestlePlayer", After(output, "enemies"));
            Assert.Contains("Screen (0 elements", After(output, "screen"));
        }

        [Fact]
        public void AVanillaOoglysGrabHasNoCapture()
        {
            string output = Run("level\nwait 4\nspawn Oogly 0 2 0\nwait 3\nscreen\nwait 3\nquit\n");
            Assert.Contains("[EnemyOogly] Oogly grabbed Player1.", output);
            Assert.Contains("Screen (0 elements", After(output, "screen"));
            Assert.Contains("[EnemyOogly] Oogly let go of Player1.", output);
            Assert.DoesNotContain("Native grab detected", output);
            Assert.DoesNotContain("ender_dragon_attack at", output);
        }
    }
}
