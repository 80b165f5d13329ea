/*
 * Reads a flat JSON object into a DataRecord, turning each property value into a CLR value;
 * writing is refused.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
namespace LanlaNia.REST;
public class DataRecordJsonConverter: JsonConverter<DataRecord>
{
  public override DataRecord Read( ref Utf8JsonReader reader, Type _, JsonSerializerOptions __ ) {
    DataRecord result = new();
    // Starts at the opening brace and reads property-value pairs until the closing brace; a nested
    // object or array throws FormatException.
    while ( reader.Read() ) {
      string key;
      object? value;
      switch ( reader.TokenType ) {
      case JsonTokenType.EndObject:
        return result;
      case JsonTokenType.PropertyName:
        key = reader.GetString()!;
        if ( !reader.Read() )
          throw new FormatException();
        switch ( reader.TokenType ) {
        case JsonTokenType.Null:
          value = null;
          break;
        case JsonTokenType.True:
          value = true;
          break;
        case JsonTokenType.False:
          value = false;
          break;
        case JsonTokenType.Number:
          // Whole numbers become long and others decimal, with double used only when decimal
          // cannot hold the value: 42 gives 42L and 1.5 gives 1.5m.
          value = reader.TryGetInt64( out long longValue ) ? longValue :
            reader.TryGetDecimal( out decimal decimalValue ) ? decimalValue : reader.GetDouble();
          break;
        case JsonTokenType.String:
          // Any string that parses as a DateTimeOffset is returned as one, so text in timestamp
          // form never stays a string.
          value = reader.TryGetDateTimeOffset( out DateTimeOffset timeValue ) ? timeValue : reader.GetString();
          break;
        default:
          throw new FormatException();
        }
        // Add throws ArgumentException if a property name repeats.
        result.Add( key, value );
        break;
      default:
        throw new FormatException();
      }
    }

    return result;
  }

  public override void Write( Utf8JsonWriter writer, DataRecord value, JsonSerializerOptions options ) {
    throw new NotSupportedException( "Writing a DataRecord is not supported" );
  }
}
