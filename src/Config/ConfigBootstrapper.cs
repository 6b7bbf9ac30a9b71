using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Garralia.Config;

public static class ConfigBootstrapper
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Writes the config as indented camelCase JSON that ConfigLoader reads back to the same config.
    /// </summary>
    public static string ToJson(DevToolConfig config) => JsonSerializer.Serialize(config, JsonOptions);
}
