/*
 * Tests start-up and the F6 menu. A first run writes the default config, and a seeded config has
 * its old yaw values migrated while an edited setting is kept. F6 opens the menu with its spawn
 * buttons disabled while prefabs prepare, and Escape closes it and restores the locked, hidden
 * cursor. A client sees every spawn button disabled.
 */
using Xunit;
using static FanRunnerTests.HostRun;

namespace FanRunnerTests
{
    public class StartAndMenuTests
    {
        [Fact]
        public void StartWritesTheDefaultConfigAndLogsTheLoad()
        {
            // With no seeded config, the file read back through LastConfig is the one the host
            // wrote itself.
            string output = Run("quit\n");
            Assert.Contains("Loaded Minecraft Mobs v0.3.69.", output);
            string cfg = LastConfig;
            foreach (string setting in new[] { "[Model]", "[Huntsman Model]", "[Creeper]", "[Explosion]", "[Oogly Dragon]",
                "ActivationDistance = 2", "FuseSeconds = 3", "Radius = 3", "PlayerDamage = 100", "Knockback = 1.25", "ScreenShake = 1", "ScaleMultiplier = 1" })
                Assert.Contains(setting, cfg);
            // Exactly three YawCorrection entries must be present.
            Assert.Equal(3, Count(cfg, "YawCorrection = "));
        }

        [Fact]
        public void StartMigratesOldYawValuesAndKeepsEditedOnes()
        {
            // The seed holds old yaw values of 0 and 180 plus an edited FuseSeconds of 5. Both
            // yaws are replaced, and the fuse value is kept.
            string output = Run("quit\n", "[Model]\nYawCorrection = 0\n\n[Oogly Dragon]\nYawCorrection = 180\n\n[Creeper]\nFuseSeconds = 5\n");
            Assert.Contains("Migrated Oogly Dragon YawCorrection from 180 to 0 degrees", output);
            Assert.Contains("Migrated YawCorrection from 0 to the verified 180-degree orientation.", output);
            string cfg = LastConfig;
            // Removing "\r" lets the multi-line literal with "\n" match whatever line endings the
            // file uses.
            Assert.Contains("[Model]\n\n## Yaw correction for the Creeper model. 180 degrees matches the verified forward-facing orientation from the working build.\n# Setting type: Single\n# Default value: 180\nYawCorrection = 180", cfg.Replace("\r", ""));
            Assert.Matches(@"\[Oogly Dragon\][^\[]*YawCorrection = 0\n", cfg.Replace("\r", ""));
            Assert.Contains("FuseSeconds = 5", cfg);
        }

        [Fact]
        public void F6OpensTheMenuWithPreparingButtonsAndEscapeRestoresTheCursor()
        {
            // Escape between the two screen commands closes the menu, so the second screen must be
            // empty with the cursor locked and hidden.
            string output = Run("key F6\nscreen\nkey Escape\nscreen\nquit\n");
            string open = After(output, "screen");
            Assert.Contains("cursor None, visible", open);
            Assert.Contains("[box]  @(740,280 440x520)", open);
            Assert.Contains("[label] FAN TEAM  |  ADMIN SPAWN MENU", open);
            foreach (string mob in new[] { "CREEPER RUNNER", "HUNTSMAN CLONE", "OOGLY CLONE", "MINECRAFT WITCH" })
                Assert.Contains("[button disabled] " + mob + "  —  PREPARING...", open);
            Assert.Contains("[label] Creeper: подготовка префаба...", open);
            Assert.Contains("[button] ЗАКРЫТЬ  (ESC / F6)", open);
            string closed = After(output, "screen", 2);
            Assert.Contains("Screen (0 elements; cursor Locked, hidden)", closed);
        }

        [Fact]
        public void AClientSeesTheHostOnlyNoticeWithEveryButtonDisabled()
        {
            // "client" switches the role after the level loads. Clicking the close button by its
            // label then hides the menu.
            string output = Run("level\nwait 4\nclient\nkey F6\nscreen\nclick ЗАКРЫТЬ\nwait 0.1\nscreen\nquit\n");
            string screen = After(output, "screen");
            Assert.Contains("[label] Спавн доступен только хосту / Master Client.", screen);
            Assert.Contains("[button disabled] SPAWN  —  CREEPER RUNNER", screen);
            Assert.Contains("[button disabled] SPAWN  —  OOGLY CLONE", screen);
            Assert.DoesNotContain("[label] Creeper: READY", screen);
            Assert.Contains("Screen (0 elements; cursor Locked, hidden)", After(output, "screen", 2));
        }
    }
}
