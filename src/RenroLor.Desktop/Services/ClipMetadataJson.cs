using System; using System.Collections.Generic; using System.IO; using System.Linq;
using System.Text; using System.Text.Json.Serialization; using System.Threading.Tasks;
namespace RenroLor.Desktop.Services;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower)]
[JsonSerializable(typeof(ClipMetadata))]
internal sealed partial class ClipMetadataJson : JsonSerializerContext { }
