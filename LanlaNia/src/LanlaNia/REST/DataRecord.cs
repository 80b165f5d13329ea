/*
 * Holds one record as column names mapped to plain values, read from JSON.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace LanlaNia.REST;

[JsonConverter( typeof(DataRecordJsonConverter) )]
public class DataRecord: Dictionary<string, object?>
{ }
