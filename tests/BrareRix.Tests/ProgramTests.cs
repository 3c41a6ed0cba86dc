namespace BrareRix.Tests;

public class ProgramTests
{
    [Fact]
    public void Parse_fills_options_from_flags_environment_and_game_arguments()
    {
        Environment.SetEnvironmentVariable("ZALVERIA_USER", "env-user");
        Environment.SetEnvironmentVariable("ZALVERIA_PASS", "env-pass");
        try
        {
            var ui = new RecordingUi();
            var o = new UpdaterOptions();
            Assert.Null(Program.Parse(new[] { "--channel", "beta", "--dir", "/g", "--verify", "--no-launch", "--user", "flag-user", "--", "--verify", "x y" }, o, ui));
            Assert.Equal("beta", o.Channel);
            Assert.Equal("/g", o.InstallDir);
            Assert.True(o.Verify && o.NoLaunch);
            Assert.Equal(new[] { "--verify", "x y" }, o.GameArgs);
            Assert.Equal(("flag-user", "env-pass"), (o.User, o.Pass));

            Assert.Equal(2, Program.Parse(new[] { "--bogus" }, new UpdaterOptions(), ui));
            Assert.Equal(2, Program.Parse(new[] { "--cdn" }, new UpdaterOptions(), ui));
            Assert.Contains(ui.Lines, l => l.StartsWith("ERRO:"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("ZALVERIA_USER", null);
            Environment.SetEnvironmentVariable("ZALVERIA_PASS", null);
        }
    }
}
