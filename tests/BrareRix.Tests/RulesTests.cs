namespace BrareRix.Tests;

public class RulesTests
{
    [Fact]
    public void IsSafeRelative_accepts_plain_paths_only()
    {
        Assert.True(Rules.IsSafeRelative("MuMono.exe"));
        Assert.True(Rules.IsSafeRelative("data/sub/a.bmd"));
        foreach (var bad in new[] { "", "/etc/passwd", "C:/x", "a:b", @"..\..\..\evil.dll", "a//b", "a/", "./a", "a/../b", "a\tb", "a<b", "a|b", "a?", "a*", "a\"b" })
            Assert.False(Rules.IsSafeRelative(bad), bad);
    }

    [Fact]
    public void GlobMatch_follows_segments()
    {
        Assert.True(Rules.GlobMatch(".update/**", ".update/lock"));
        Assert.True(Rules.GlobMatch(".update/**", ".update/objects/a.ready"));
        Assert.True(Rules.GlobMatch("*.ini", "A.INI"));
        Assert.False(Rules.GlobMatch("*.ini", "cfg/a.ini"));
        Assert.True(Rules.GlobMatch("cfg/**/*.ini", "cfg/a.ini"));
        Assert.True(Rules.GlobMatch("cfg/?.ini", "cfg/a.ini"));
        Assert.False(Rules.GlobMatch("cfg/?.ini", "cfg/ab.ini"));
        Assert.True(Rules.GlobMatch("zalveria-client.ini", "zalveria-client.ini"));
        Assert.False(Rules.GlobMatch("zalveria-client.ini", "x/zalveria-client.ini"));
        Assert.False(Rules.GlobMatch("a.b", "axb"));
    }

    [Fact]
    public void ValidateManifest_refuses_each_fault_with_16()
    {
        static Manifest Good() => new()
        {
            Schema = 1, Build = "1.0", Launch = "MuMono.exe",
            Files = { new ManifestFile { Path = "MuMono.exe", Sha256 = new string('a', 64), Size = 1, Csize = 1 } },
        };
        Rules.ValidateManifest(Good());
        var faults = new List<Action<Manifest>>
        {
            m => m.Schema = 2,
            m => m.Build = "..",
            m => m.Build = "a/b",
            m => m.Launch = "../x.exe",
            m => m.Files[0].Path = "a//b",
            m => m.Files.Add(new ManifestFile { Path = "MUMONO.EXE", Sha256 = new string('b', 64) }),
            m => m.Files[0].Sha256 = new string('A', 64),
            m => m.Files[0].Sha256 = "abc",
            m => m.Files[0].Size = -1,
            m => m.Files[0].Csize = -1,
            m => m.Files[0].Enc = "zip",
        };
        foreach (var fault in faults)
        {
            var m = Good();
            fault(m);
            Assert.Equal(16, Assert.Throws<ExitException>(() => Rules.ValidateManifest(m)).Code);
        }
    }

    [Fact]
    public void Signature_Verify_is_false_for_malformed_input()
    {
        using var ec = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
        var key = Convert.ToBase64String(ec.ExportSubjectPublicKeyInfo());
        var data = new byte[] { 1, 2, 3 };
        var sig = Convert.ToBase64String(ec.SignData(data, System.Security.Cryptography.HashAlgorithmName.SHA256,
            System.Security.Cryptography.DSASignatureFormat.Rfc3279DerSequence));
        Assert.True(Signature.Verify(data, " " + sig + "\n", key));
        Assert.False(Signature.Verify(data, sig, "not base64!"));
        Assert.False(Signature.Verify(data, sig, Convert.ToBase64String(new byte[] { 1, 2, 3 })));
        Assert.False(Signature.Verify(data, "%%%", key));
        Assert.False(Signature.Verify(data, Convert.ToBase64String(new byte[] { 0x30, 1 }), key));
    }

    [Fact]
    public void ParseUtc_reads_offsets_into_utc()
    {
        Assert.Equal(TimeSpan.Zero, Rules.ParseUtc("2026-03-01T15:00:00+03:00")!.Value.Offset);
        Assert.Equal(12, Rules.ParseUtc("2026-03-01T15:00:00+03:00")!.Value.Hour);
        Assert.Null(Rules.ParseUtc(" "));
        Assert.Null(Rules.ParseUtc("ontem"));
    }
}
