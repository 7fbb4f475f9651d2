/*
 * Holds shared JSON options that never skip null or default-valued properties.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
#nullable enable
public static class JsonSettings
{
    private static readonly JsonSerializerOptions _userDataOptions = new JsonSerializerOptions
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.Never
    };
}
