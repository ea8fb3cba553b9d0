namespace RenroLor.Desktop.Services.Editing
{
    using System.Text.Json.Serialization;

    [JsonSourceGenerationOptions(WriteIndented = true)]
    [JsonSerializable(typeof(EditProject))]
    internal sealed partial class EditProjectJson : JsonSerializerContext
    {
    }
}
