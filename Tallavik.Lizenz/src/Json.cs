/*
 * Shared serializer settings: web defaults with camelCase names, null values always written,
 * compact output.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Tallavik.Lizenz;

public static class Json
{
    public static readonly JsonSerializerOptions Optionen = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        WriteIndented = false,
    };
}
