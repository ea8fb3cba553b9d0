using System.Text.Json.Serialization;

namespace RenroLor.Desktop.Services
{
    [JsonSourceGenerationOptions(WriteIndented = true)]
    [JsonSerializable(typeof(DesktopSettings))]
    internal sealed partial class DesktopSettingsJson : JsonSerializerContext
    {
    }
}
