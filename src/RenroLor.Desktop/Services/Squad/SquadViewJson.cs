using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenroLor.Desktop.Services.Squad;

/// <summary>
/// Source-generated JSON context for the squad local-history file.
/// </summary>
[JsonSerializable(typeof(List<LocalView>))]
internal sealed partial class SquadViewJson : JsonSerializerContext
{
}
