/*
 * Checks CliOptions.Parse against the launcher's command-line switches. One test passes every
 * switch it reads and checks each property, and the other passes bad values and near-miss
 * spellings and expects the defaults to stay.
 */
using PCLauncher;
using Xunit;

namespace Launcher.Tests.App
{
    public class CliOptionsTests
    {
        [Fact]
        public void ParseReadsEverySwitchTheLauncherUses()
        {
            // The install-root value holds a space and a backslash and must come back unchanged
            // after the "=".
            var o = CliOptions.Parse(new[]
            {
                "--minimized", "--skip-update", "--repair", "--QA", "--install-root=D:\\Games X",
                "--self-update-verify", "--self-update-expect=42"
            });
            Assert.True(o.Minimized);
            Assert.True(o.SkipUpdate);
            Assert.True(o.Repair);
            Assert.True(o.UseQaTrack);
            Assert.Equal("D:\\Games X", o.InstallRootOverride);
            Assert.True(o.SelfUpdateVerify);
            Assert.Equal(42, o.SelfUpdateExpect);
        }

        // An unreadable expected code must stay null, or a missing manifest (code 0) would pass the verify run.
        [Fact]
        public void ParseLeavesBadOrEmptyValuesUnsetAndIgnoresUnknownSwitches()
        {
            // "--minimize" and "-repair" look like real switches but must not set Minimized or
            // Repair, and an empty "--install-root=" gives null, not "".
            var o = CliOptions.Parse(new[] { "--self-update-expect=abc", "--install-root=", "--minimize", "-repair" });
            Assert.Null(o.SelfUpdateExpect);
            Assert.Null(o.InstallRootOverride);
            Assert.False(o.Minimized);
            Assert.False(o.Repair);
        }
    }
}
