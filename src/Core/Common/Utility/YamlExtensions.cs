using YamlDotNet.Serialization;

namespace Obnonia.ApiConnector.Optimizely.Core.Common.Utility;

public static class YamlExtensions
{
    /// <summary>
    /// Converts a YAML document to JSON. Unquoted scalars keep their number, boolean or null type.
    /// </summary>
    public static string ToJson(this string yaml)
    {
        object? document = new DeserializerBuilder()
            .WithAttemptingUnquotedStringTypeDeserialization()
            .Build()
            .Deserialize<object>(yaml);

        return new SerializerBuilder().JsonCompatible().Build().Serialize(document);
    }
}
