/*
 * Converts enums to and from JSON without failing on unknown values.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
namespace LanlaNia.REST;
public class SafeJsonStringEnumConverter<TEnum>: JsonConverter<TEnum> where TEnum: struct, Enum
{
  public override TEnum Read( ref Utf8JsonReader reader, Type _, JsonSerializerOptions __ ) {
    TEnum result;
    // Accepts a name, matched case-insensitively, or an integer; a value that does not parse
    // leaves default(TEnum), which is zero.
    Enum.TryParse<TEnum>( reader.TokenType == JsonTokenType.String ? reader.GetString()! : reader.GetInt64().ToString(),
      true, out result );
    return result;
  }

  public override void Write( Utf8JsonWriter writer, TEnum value, JsonSerializerOptions options ) {
    writer.WriteStringValue( value.ToString() );
  }
}
