/*
 * Hand-writes the install state and the backup journal as indented UTF-8 JSON byte arrays. Both
 * methods follow the same path: a Utf8JsonWriter writes into a MemoryStream, the writer is
 * disposed to flush its buffered output, and then the stream's bytes are copied out.
 */
using System.Linq;
using System.Text.Json;
namespace BrareRix;

internal static class JsonOut
{
    /// <summary>Indented JSON for the install state, with files sorted by path (case-insensitive).</summary>
    public static byte[] Installed(InstalledState st)
    {
        using var ms = new System.IO.MemoryStream();
        // The inner using block disposes the writer before ToArray runs, which flushes its
        // buffered bytes; reading the stream inside the block could return truncated JSON.
        using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true }))
        {
            w.WriteStartObject();
            w.WriteNumber("schema", st.Schema);
            w.WriteString("build", st.Build);
            // Null timestamps are left out of the output rather than written as JSON null, while
            // build and launch are always written, as empty strings if unset.
            if (st.PublishedUtc != null) w.WriteString("publishedUtc", st.PublishedUtc);
            if (st.InstalledUtc != null) w.WriteString("installedUtc", st.InstalledUtc);
            w.WriteString("launch", st.Launch);
            w.WriteStartObject("files");
            // Sorting makes the output independent of dictionary enumeration order, so for example
            // "b.dll" and "A.exe" are written as A.exe then b.dll.
            foreach (var kv in st.Files.OrderBy(k => k.Key, System.StringComparer.OrdinalIgnoreCase))
            {
                // Each relative path becomes a property name whose value holds that file's size,
                // hash and modification ticks.
                w.WriteStartObject(kv.Key);
                w.WriteNumber("size", kv.Value.Size);
                w.WriteString("sha256", kv.Value.Sha256);
                w.WriteNumber("mtimeTicks", kv.Value.MtimeTicks);
                w.WriteEndObject();
            }
            w.WriteEndObject();
            w.WriteEndObject();
        }
        return ms.ToArray();
    }

    /// <summary>Backup journal, so rollback knows what to undo.</summary>
    public static byte[] Journal(BackupJournal j)
    {
        using var ms = new System.IO.MemoryStream();
        using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true }))
        {
            w.WriteStartObject();
            w.WriteString("fromBuild", j.FromBuild);
            w.WriteString("toBuild", j.ToBuild);
            w.WriteBoolean("hadInstalledJson", j.HadInstalledJson);
            w.WriteStartArray("moved");
            // Moved and created paths keep their list order, because no sorting is applied here.
            foreach (var f in j.Moved) w.WriteStringValue(f);
            w.WriteEndArray();
            w.WriteStartArray("created");
            foreach (var f in j.Created) w.WriteStringValue(f);
            w.WriteEndArray();
            w.WriteEndObject();
        }
        return ms.ToArray();
    }
}
