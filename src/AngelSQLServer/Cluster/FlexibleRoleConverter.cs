using System.Text.Json;
using System.Text.Json.Serialization;

namespace AngelSQLServer.Cluster;

/// <summary>Reads the Role of cluster.json as a string or as a number (0 Disabled, 1 Master, 2 Client); writes the string.</summary>
public sealed class FlexibleRoleConverter : JsonConverter<string>
{
    public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.TokenType == JsonTokenType.Number ? ((ClusterRole)reader.GetInt32()).ToString() : reader.GetString() ?? "Disabled";

    public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options) => writer.WriteStringValue(value);
}
