namespace BrareRix.Tests;

public class IniTests
{
    private static TestSite Site(bool withIni)
    {
        var site = new TestSite(withIni);
        site.Publish("1", new() { ["MuMono.exe"] = "exe" });
        Directory.CreateDirectory(Path.Combine(site.CdnDir, "private"));
        ServeIni(site, "serial=1");
        site.Serve("dev", "segredo");
        return site;
    }

    private static void ServeIni(TestSite site, string text) => File.WriteAllText(Path.Combine(site.CdnDir, "private", "zalveria-client.ini"), text);

    [Fact]
    public async Task Accepted_credentials_are_saved_and_used_on_the_next_run()
    {
        using var site = Site(withIni: false);
        Assert.Equal(0, await site.Run(o => { o.User = "dev"; o.Pass = "segredo"; }));
        Assert.Equal("serial=1", site.Read("zalveria-client.ini"));
        Assert.DoesNotContain("segredo", File.ReadAllText(site.CredPath));

        ServeIni(site, "serial=2");
        Assert.Equal(0, await site.Run());
        Assert.Equal("serial=2", site.Read("zalveria-client.ini"));
    }

    [Fact]
    public async Task Interactive_prompt_answers_are_used_and_saved()
    {
        using var site = Site(withIni: false);
        site.Ui.Interactive = true;
        site.Ui.Answers.Enqueue("dev");
        site.Ui.Answers.Enqueue("segredo");
        Assert.Equal(0, await site.Run());
        Assert.Equal("serial=1", site.Read("zalveria-client.ini"));
        Assert.Equal(("dev", "segredo"), new CredentialStore(site.CredPath).Load());
    }

    [Theory]
    [InlineData(true, "errada", 0)]
    [InlineData(false, "errada", 20)]
    [InlineData(true, null, 0)]
    [InlineData(false, null, 20)]
    public async Task Refused_or_missing_credentials_keep_the_local_ini_or_exit_20(bool withIni, string? pass, int code)
    {
        using var site = Site(withIni);
        Assert.Equal(code, await site.Run(o => { o.User = pass == null ? null : "dev"; o.Pass = pass; }));
        if (withIni) Assert.Equal("local", site.Read("zalveria-client.ini"));
        else Assert.False(site.Has("zalveria-client.ini"));
    }
}
