// Stand-in for the database service's REST API (see README): the one database it serves, held in
// memory and loaded at start from a JSON data file, with the reading and writing rules of its tables.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace LanlaNiaServer;

/// <summary>A request the service refuses; it is answered with a JSON error of this status.</summary>
class ServiceException(int status, string message, string? column = null) : Exception(message)
{
    public int Status { get; } = status;
    public string? Column { get; } = column;
}

class User
{
    public int Id { get; set; }
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string Token { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string Role { get; set; } = "";
    public string TimeZone { get; set; } = "UTC";
    public string Culture { get; set; } = "";
    public string Admin { get; set; } = "";
}

class Column
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Alias { get; set; } = "";
    public string Type { get; set; } = "Text";
    public string Kind { get; set; } = "Updatable";
    public bool ReadOnly { get; set; }
    public string? DisplayOptions { get; set; }
}

class View
{
    public string Name { get; set; } = "";
    public List<string>? Columns { get; set; }
    public List<string>? Groups { get; set; }
}

class Attachment
{
    public string Name = "";
    public string ContentType = "application/octet-stream";
    public byte[] Data = [];
    public int Version = 1;
    public Guid Guid = Guid.NewGuid();
    public DateTimeOffset Modified = DateTimeOffset.UtcNow;
    public string Hash => Convert.ToBase64String(SHA256.HashData(Data));
}

class Record
{
    public int RowId;
    public DateTimeOffset Created, Modified;
    /// <summary>Values by column name: string, decimal, bool, DateTimeOffset or Attachment</summary>
    public Dictionary<string, object?> Values = new(StringComparer.OrdinalIgnoreCase);
}

class Table
{
    public string RecordName { get; set; } = "";
    public string RecordsName { get; set; } = "";
    public string Alias { get; set; } = "";
    public string Key { get; set; } = "";
    public List<Column> Columns { get; set; } = [];
    public List<View> Views { get; set; } = [];
    [JsonPropertyName("records")]
    public List<Dictionary<string, JsonElement>> Data { get; set; } = [];
    [JsonIgnore]
    public List<Record> Records = [];

    /// <summary>The column of this name or alias, ignoring case</summary>
    public Column? Find(string name) =>
        Columns.FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) ??
        Columns.FirstOrDefault(c => c.Alias.Equals(name, StringComparison.OrdinalIgnoreCase));

    public Column Get(string name) => Find(name) ?? throw new ServiceException(400, $"Column \"{name}\" not found", name);

    public object? Value(Column column, Record record) => column.Kind switch
    {
        "DateCreated" => record.Created,
        "DateModified" => record.Modified,
        _ => record.Values.GetValueOrDefault(column.Name)
    };
}

class Store
{
    public static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public List<User> Users { get; set; } = [];
    public List<Table> Tables { get; set; } = [];

    public static Store Load(string path)
    {
        var store = JsonSerializer.Deserialize<Store>(File.ReadAllText(path), Web)!;
        foreach (var table in store.Tables)
        {
            foreach (var data in table.Data)
            {
                var record = new Record { RowId = data["@row.id"].GetInt32() };
                foreach (var (name, element) in data.Where(d => d.Key != "@row.id"))
                {
                    var column = table.Get(name);
                    var value = ToValue(column, element, null);
                    if (column.Kind == "DateCreated")
                        record.Created = (DateTimeOffset)value!;
                    else if (column.Kind == "DateModified")
                        record.Modified = (DateTimeOffset)value!;
                    else
                        record.Values[column.Name] = value;
                }
                table.Records.Add(record);
            }
            table.Data.Clear();
        }
        return store;
    }

    public Table GetTable(string name) =>
        Tables.FirstOrDefault(t => new[] { t.RecordName, t.RecordsName, t.Alias }.Contains(name, StringComparer.OrdinalIgnoreCase))
        ?? throw new ServiceException(404, $"Table \"{name}\" not found");

    /// <summary>Reads a JSON value for a column; an attachment is an object of the data file, or "cid:X" naming an uploaded part.</summary>
    public static object? ToValue(Column column, JsonElement value, Func<string, Attachment?>? part)
    {
        if (value.ValueKind == JsonValueKind.Null)
            return null;
        var text = value.ValueKind == JsonValueKind.String ? value.GetString()! : null;
        switch (column.Type)
        {
            case "Numeric":
            case "Autonumber":
                if (value.ValueKind == JsonValueKind.Number)
                    return value.GetDecimal();
                // a key written back from a CSV file arrives as text
                if (column.Type == "Autonumber" && decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var number))
                    return number;
                break;
            case "Checkbox":
                if (value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    return value.GetBoolean();
                break;
            case "Date":
            case "Timestamp":
                if (DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date))
                    return column.Type == "Date" ? new DateTimeOffset(date.Date, TimeSpan.Zero) : date;
                break;
            case "Attachment":
                if (value.ValueKind == JsonValueKind.Object)
                    return new Attachment
                    {
                        Name = value.GetProperty("name").GetString()!,
                        ContentType = value.GetProperty("contentType").GetString()!,
                        Data = value.GetProperty("data").GetBytesFromBase64()
                    };
                if (text is not null && text.StartsWith("cid:") && part?.Invoke(text[4..]) is { } attachment)
                    return attachment;
                break;
            default:
                return text ?? value.GetRawText();
        }
        throw new ServiceException(400, $"Value {value.GetRawText()} is not a valid {column.Type} value", column.Name);
    }

    public static JsonNode? ToJson(Column column, object? value) => value switch
    {
        null => null,
        Attachment a => JsonValue.Create($"{a.Name};{a.Version};{a.Guid:D}"),
        DateTimeOffset d => JsonValue.Create(column.Type == "Date" ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : d.ToString("o")),
        decimal n => JsonValue.Create(n),
        bool b => JsonValue.Create(b),
        _ => JsonValue.Create(value.ToString())
    };

    public static int Compare(object? a, object? b) => (a, b) switch
    {
        (null, null) => 0,
        (null, _) => -1,
        (_, null) => 1,
        (string x, string y) => string.Compare(x, y, StringComparison.OrdinalIgnoreCase),
        (Attachment x, Attachment y) => string.Compare(x.Name, y.Name, StringComparison.OrdinalIgnoreCase),
        _ => Comparer<object>.Default.Compare(a, b)
    };

    public Attachment? FindContent(long size, string hash) =>
        Tables.SelectMany(t => t.Records).SelectMany(r => r.Values.Values).OfType<Attachment>()
            .FirstOrDefault(a => a.Data.LongLength == size && a.Hash == hash);
}
