using System.Globalization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace BrareRix;

/// <summary>Regras puras: datas, caminhos seguros, globs, hashes e validacao do manifesto.</summary>
internal static class Rules
{
    /// <summary>ISO 8601 em UTC; vazio ou ilegivel -> null.</summary>
    public static DateTimeOffset? ParseUtc(string? s) =>
        DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d)
            ? d.ToUniversalTime() : null;

    /// <summary>Caminho relativo com '/' cujos segmentos sao nomes de arquivo simples.</summary>
    public static bool IsSafeRelative(string p)
    {
        if (string.IsNullOrEmpty(p) || Path.IsPathRooted(p) || p.IndexOfAny(new[] { ':', '\\', '<', '>', '"', '|', '?', '*' }) >= 0) return false;
        foreach (var seg in p.Split('/'))
            if (seg.Length == 0 || seg == "." || seg == ".." || seg.Any(char.IsControl)) return false;
        return true;
    }

    public static string FullPath(string root, string rel) => Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));

    /// <summary>Glob sobre caminhos com '/', sem diferenciar maiusculas: ** = segmentos inteiros, * e ? dentro de um segmento.</summary>
    public static bool GlobMatch(string pattern, string path) => GlobMatch(pattern.Split('/'), 0, path.Split('/'), 0);

    private static bool GlobMatch(string[] pat, int i, string[] segs, int j)
    {
        if (i == pat.Length) return j == segs.Length;
        if (pat[i] == "**") return GlobMatch(pat, i + 1, segs, j) || (j < segs.Length && GlobMatch(pat, i, segs, j + 1));
        return j < segs.Length
            && Regex.IsMatch(segs[j], "^" + Regex.Escape(pat[i]).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline)
            && GlobMatch(pat, i + 1, segs, j + 1);
    }

    public static string Hex(byte[] b) => Convert.ToHexStringLower(b);

    public static string Sha256Hex(byte[] b) => Hex(SHA256.HashData(b));

    /// <summary>Vira pasta em .update/backup: 1 a 64 de [A-Za-z0-9._-], nem "." nem "..".</summary>
    public static bool IsSafeBuildId(string id) =>
        id != "." && id != ".." && Regex.IsMatch(id, @"^[A-Za-z0-9._-]{1,64}\z");

    public static void ValidateManifest(Manifest m)
    {
        string? fault = null;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (m.Schema != 1) fault = "schema " + m.Schema + " nao suportado";
        else if (!IsSafeBuildId(m.Build)) fault = "build invalido";
        else if (!IsSafeRelative(m.Launch)) fault = "launch invalido";
        else
            foreach (var f in m.Files)
            {
                if (!IsSafeRelative(f.Path)) fault = "caminho invalido";
                else if (!seen.Add(f.Path)) fault = "caminho repetido";
                else if (!Regex.IsMatch(f.Sha256, "^[0-9a-f]{64}\\z")) fault = "sha256 invalido";
                else if (f.Size < 0 || f.Csize < 0) fault = "tamanho negativo";
                else if (f.Enc != "gz" && f.Enc != "raw") fault = "enc desconhecido";
                if (fault != null) { fault += " (" + f.Path + ")"; break; }
            }
        if (fault != null) throw new ExitException(16, "Manifesto invalido: " + fault + ".");
    }
}
