namespace RenroLor.Desktop.Services;

using System.Text.Json.Serialization;

/// <summary>
/// AOT-safe STJ source-gen context for <see cref="LicenseState"/>. Output is indented,
/// and <c>Plan</c> is written as its enum name rather than a number.
/// </summary>
[JsonSourceGenerationOptions(
    WriteIndented = true,
    UseStringEnumConverter = true)]
[JsonSerializable(typeof(LicenseState))]
internal sealed partial class PlanJson : JsonSerializerContext { }
