using System.Text.Json.Serialization;

namespace BrareRix;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(ChannelInfo))]
[JsonSerializable(typeof(Manifest))]
[JsonSerializable(typeof(InstalledState))]
[JsonSerializable(typeof(BackupJournal))]
internal partial class UpdJson : JsonSerializerContext
{
}
