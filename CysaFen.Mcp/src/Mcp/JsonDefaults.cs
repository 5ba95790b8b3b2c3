using System.Text.Json;

namespace CysaFen.Mcp;

/// <summary>
/// The JSON settings shared by receipts, stored proposals and the live bridge: camel-case names
/// and compact output, as the add-in's tool host writes. Names already in snake case stay as they
/// are. Null members are left out, so a stored proposal without an optional argument, such as
/// snip_type, takes the default its reader gives a missing one.
/// </summary>
internal static class JsonDefaults
{
    public static JsonSerializerOptions Options { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };
}
