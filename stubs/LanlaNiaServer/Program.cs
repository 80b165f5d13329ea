// Stand-in for the database service's REST API, so that td can be run against 127.0.0.1 (see README).
// It serves one database held in memory, loaded at start from a JSON data file (--data FILE, by default
// sample.json beside it), and answers only the calls that the client's REST/API.cs makes.
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using LanlaNiaServer;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var store = Store.Load(builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "sample.json"));

app.Map("{**path}", async (HttpContext context) =>
{
    try
    {
        // the client escapes names twice ("a/b" arrives as "a%252Fb"), so the raw path is read here
        var segments = context.Features.Get<IHttpRequestFeature>()!.RawTarget.Split('?')[0].Split('/');
        var at = Enumerable.Range(0, Math.Max(segments.Length - 2, 0)).FirstOrDefault(i =>
            segments[i].Equals("api", StringComparison.OrdinalIgnoreCase) && segments[i + 1].Equals("v2", StringComparison.OrdinalIgnoreCase), -1);
        if (at < 0)
            throw new ServiceException(404, "Not found");
        if (segments[at + 2] != store.Id)
            throw new ServiceException(404, $"Database \"{segments[at + 2]}\" not found");
        var path = segments[(at + 3)..].Select(s => Uri.UnescapeDataString(Uri.UnescapeDataString(s))).ToArray();
        var user = Authenticate(context.Request) ?? throw new ServiceException(401, "Invalid user name, password or token");
        if (path is [var name, "upsert.json"] && HttpMethods.IsPost(context.Request.Method))
            return await UpsertAsync(name, context.Request);
        lock (store)
            return Get(user, path, context.Request.Query);
    }
    catch (ServiceException e)
    {
        return Json(e.Status, Error(e));
    }
});
app.Run();

User? Authenticate(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    if (header.StartsWith("Bearer "))
        return store.Users.FirstOrDefault(u => u.Token == header[7..].Trim());
    if (!header.StartsWith("Basic "))
        return null;
    try
    {
        var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim())).Split(':', 2);
        return store.Users.FirstOrDefault(u => pair.Length == 2 && u.Email.Equals(pair[0], StringComparison.OrdinalIgnoreCase) && u.Password == pair[1]);
    }
    catch (FormatException)
    {
        return null;
    }
}

IResult Get(User user, string[] path, IQueryCollection query) => path switch
{
    ["user.json"] => Json(200, new JsonObject
    {
        ["id"] = user.Id, ["email"] = user.Email, ["firstName"] = user.FirstName, ["lastName"] = user.LastName,
        ["role"] = user.Role, ["timeZone"] = user.TimeZone, ["culture"] = user.Culture, ["admin"] = user.Admin
    }),
    ["describe.json"] => Json(200, new JsonObject
    {
        ["name"] = store.Name,
        ["tables"] = new JsonArray(store.Tables.Select(t => (JsonNode)new JsonObject
            { ["recordName"] = t.RecordName, ["recordsName"] = t.RecordsName, ["alias"] = t.Alias }).ToArray())
    }),
    ["filehash.json"] => Json(200, long.TryParse(query["size"], out var size) && store.FindContent(size, query["hash"].ToString()) is not null),
    [var table, "describe.json"] => Describe(store.GetTable(table)),
    [var table, "select.json"] => Select(store.GetTable(table), null, query),
    [var table, var view, "select.json"] => Select(store.GetTable(table), view, query),
    [var table, "retrieve.json"] => Retrieve(store.GetTable(table), query),
    [var table, "updated.json"] => Json(200, new JsonArray(store.GetTable(table).Records.Select(r => (JsonNode)new JsonObject
        { ["@row.id"] = r.RowId, ["modified"] = r.Modified.ToString("o") }).ToArray())),
    [var table, var column, "attachment"] => GetAttachment(store.GetTable(table), column, query["id"]),
    _ => throw new ServiceException(404, "Not found")
};

IResult Describe(Table table) => Json(200, new JsonObject
{
    ["recordName"] = table.RecordName, ["recordsName"] = table.RecordsName, ["alias"] = table.Alias, ["key"] = table.Key,
    ["columns"] = JsonSerializer.SerializeToNode(table.Columns, Store.Web),
    ["views"] = JsonSerializer.SerializeToNode(table.Views, Store.Web)
});

IResult Select(Table table, string? viewName, IQueryCollection query)
{
    IEnumerable<Record> rows = table.Records;
    if (query["filter"].ToString() is { Length: > 0 } filter)
        rows = rows.Where(Filter(table, filter)).ToList();
    IOrderedEnumerable<Record>? ordered = null;
    foreach (var expression in query["sort"].Select(s => s!))
    {
        var descending = expression.EndsWith("//DESC", StringComparison.OrdinalIgnoreCase);
        var column = table.Get(Regex.Replace(expression, "//(ASC|DESC)$", "", RegexOptions.IgnoreCase));
        var comparer = Comparer<object?>.Create((a, b) => descending ? Store.Compare(b, a) : Store.Compare(a, b));
        ordered = ordered is null ? rows.OrderBy(r => table.Value(column, r), comparer) : ordered.ThenBy(r => table.Value(column, r), comparer);
    }
    rows = ordered ?? rows;
    var top = int.TryParse(query["top"], out var t) ? t : 500;
    var skip = int.TryParse(query["skip"], out var s) ? s : 0;
    if (viewName is null)
        return Rows(table, rows.Skip(skip).Take(top), Requested(table, query["column"]));
    var view = table.Views.FirstOrDefault(v => v.Name.Equals(viewName, StringComparison.OrdinalIgnoreCase))
        ?? throw new ServiceException(404, $"View \"{viewName}\" not found");
    if (view.Groups is not { Count: > 0 })
        return Rows(table, rows.Skip(skip).Take(top), view.Columns?.Select(c => (c, table.Get(c))).ToList()
            ?? table.Columns.Where(c => c.DisplayOptions?.Contains("Server") == true).Select(c => (c.Alias, c)).ToList());

    // a grouped view: one row per distinct combination of group values, with the aggregates of its records
    var groups = view.Groups.Select(g => (Key: g, Column: table.Get(g.EndsWith("//EQ") ? g[..^4] : g.Contains("//")
        ? throw new ServiceException(400, $"Grouping \"{g}\" is not supported", g) : g))).ToList();
    var aggregates = (view.Columns ?? []).Select(c => (Key: c, Column: table.Get(c.Contains("//") ? c[..c.LastIndexOf("//")] : c),
        Function: c.Contains("//") ? c[(c.LastIndexOf("//") + 2)..].ToUpperInvariant() : null)).ToList();
    var result = rows.GroupBy(r => string.Join("\n", groups.Select(g => Store.ToJson(g.Column, table.Value(g.Column, r))?.ToJsonString())))
        .Select(group =>
        {
            var row = new JsonObject();
            foreach (var (key, column) in groups)
                row[key] = Store.ToJson(column, table.Value(column, group.First()));
            foreach (var (key, column, function) in aggregates)
                row[key] = Aggregate(function, column, group.Select(r => table.Value(column, r)).Where(v => v is not null).ToList());
            return (JsonNode)row;
        });
    return Json(200, new JsonArray(result.Skip(skip).Take(top).ToArray()));
}

JsonNode? Aggregate(string? function, Column column, List<object?> values)
{
    var numbers = values.Select(v => v is bool b ? (b ? 1m : 0m) : v).OfType<decimal>().ToList();
    var comparer = Comparer<object?>.Create(Store.Compare);
    object? result = function switch
    {
        null => values.FirstOrDefault(),
        "COUNT" => (decimal)values.Count,
        "SUM" => numbers.Sum(),
        "AVG" => numbers.Count == 0 ? null : numbers.Average(),
        "MIN" => values.Min(comparer),
        "MAX" => values.Max(comparer),
        _ => throw new ServiceException(400, $"Aggregate \"{function}\" is not supported", column.Name)
    };
    return Store.ToJson(column, result);
}

// a small part of the formula language: [Column] op literal, the literal a number or "quoted" text
Func<Record, bool> Filter(Table table, string filter)
{
    var match = Regex.Match(filter, @"^\s*\[([^\]]+)\]\s*(<>|<=|>=|=|<|>)\s*(""(?:[^""]|"""")*""|-?\d+(?:\.\d+)?)\s*$");
    if (!match.Success)
        throw new ServiceException(400, $"Filter \"{filter}\" can not be read");
    var column = table.Get(match.Groups[1].Value);
    var literal = match.Groups[3].Value;
    var json = literal[0] == '"' ? JsonSerializer.Serialize(literal[1..^1].Replace("\"\"", "\"")) : literal;
    var value = Store.ToValue(column, JsonDocument.Parse(json).RootElement, null);
    var op = match.Groups[2].Value;
    return record =>
    {
        var order = Store.Compare(table.Value(column, record), value);
        return op switch { "=" => order == 0, "<>" => order != 0, "<" => order < 0, ">" => order > 0, "<=" => order <= 0, _ => order >= 0 };
    };
}

List<(string, Column)> Requested(Table table, IEnumerable<string?> names) =>
    !names.Any() || names.Contains("*")
        ? table.Columns.Where(c => c.Kind is "Updatable" or "Key").Select(c => (c.Alias, c)).ToList()
        : names.Select(n => (n!, table.Get(n!))).ToList();

IResult Rows(Table table, IEnumerable<Record> records, List<(string Key, Column Column)> columns) =>
    Json(200, new JsonArray(records.Select(record =>
    {
        var row = new JsonObject { ["@row.id"] = record.RowId };
        foreach (var (key, column) in columns)
            row[key] = Store.ToJson(column, table.Value(column, record));
        return (JsonNode)row;
    }).ToArray()));

IResult Retrieve(Table table, IQueryCollection query)
{
    var ids = query["id"].Select(id => int.TryParse(id, out var n) ? n : throw new ServiceException(400, $"Invalid id \"{id}\"")).ToHashSet();
    return Rows(table, table.Records.Where(r => ids.Contains(r.RowId)), Requested(table, query["column"]));
}

IResult GetAttachment(Table table, string columnName, string? id)
{
    var column = table.Get(columnName);
    var record = table.Records.FirstOrDefault(r => r.RowId.ToString(CultureInfo.InvariantCulture) == id)
        ?? throw new ServiceException(404, $"Record {id} not found");
    if (record.Values.GetValueOrDefault(column.Name) is not Attachment attachment)
        throw new ServiceException(404, $"Record {id} has no attachment", column.Name);
    return Results.Bytes(attachment.Data, attachment.ContentType, lastModified: attachment.Modified);
}

async Task<IResult> UpsertAsync(string tableName, HttpRequest request)
{
    var boundary = MediaTypeHeaderValue.TryParse(request.ContentType, out var type) ? HeaderUtilities.RemoveQuotes(type.Boundary).Value : null;
    if (string.IsNullOrEmpty(boundary))
        throw new ServiceException(400, "A multipart/related request is expected");
    var reader = new MultipartReader(boundary, request.Body);
    var section = await reader.ReadNextSectionAsync() ?? throw new ServiceException(400, "The records are missing");
    using var records = JsonDocument.Parse(await new StreamReader(section.Body).ReadToEndAsync());
    var parts = new Dictionary<string, (string Name, string Type, byte[] Data, string Size, string Hash)>();
    while ((section = await reader.ReadNextSectionAsync()) is not null)
    {
        using var data = new MemoryStream();
        await section.Body.CopyToAsync(data);
        ContentDispositionHeaderValue.TryParse(section.ContentDisposition, out var disposition);
        parts[section.Headers!.GetValueOrDefault("Content-ID").ToString().Trim('<', '>')] = (disposition?.FileNameStar.Value ?? disposition?.FileName.Value ?? "file",
            section.ContentType ?? "application/octet-stream", data.ToArray(), section.Headers!.GetValueOrDefault("X-File-Size").ToString(), section.Headers!.GetValueOrDefault("X-File-SHA-256").ToString());
    }

    // a part with an empty body and a size and hash reuses content that the service holds
    Attachment? Part(string cid)
    {
        if (!parts.TryGetValue(cid, out var part))
            return null;
        var data = part.Data.Length == 0 && long.TryParse(part.Size, out var size) ? store.FindContent(size, part.Hash)?.Data : part.Data;
        return data is null ? null : new Attachment { Name = part.Name, ContentType = part.Type, Data = data };
    }

    lock (store)
    {
        var table = store.GetTable(tableName);
        if (records.RootElement.ValueKind != JsonValueKind.Array)
            throw new ServiceException(400, "An array of records is expected");
        return Json(200, new JsonArray(records.RootElement.EnumerateArray().Select(r => Upsert(table, r, Part)).ToArray()));
    }
}

JsonNode Upsert(Table table, JsonElement element, Func<string, Attachment?> part)
{
    try
    {
        if (element.ValueKind != JsonValueKind.Object)
            throw new ServiceException(400, "A record must be an object");
        var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in element.EnumerateObject())
        {
            var column = table.Get(property.Name);
            if (column.ReadOnly)
                throw new ServiceException(400, $"Column \"{column.Name}\" is read-only", property.Name);
            values[column.Name] = Store.ToValue(column, property.Value, part);
        }
        var key = table.Get(table.Key);
        var record = values.GetValueOrDefault(key.Name) is { } keyValue
            ? table.Records.FirstOrDefault(r => Store.Compare(r.Values.GetValueOrDefault(key.Name), keyValue) == 0)
            : null;
        var now = DateTimeOffset.UtcNow;
        var status = 200;
        if (record is null)
        {
            status = 201;
            record = new Record { RowId = table.Records.Select(r => r.RowId).DefaultIfEmpty().Max() + 1, Created = now };
            foreach (var column in table.Columns.Where(c => c.Type == "Autonumber"))
                values[column.Name] = (table.Records.Select(r => r.Values.GetValueOrDefault(column.Name) as decimal?).Max() ?? 0) + 1;
            table.Records.Add(record);
        }
        foreach (var (name, value) in values)
        {
            if (value is Attachment attachment && record.Values.GetValueOrDefault(name) is Attachment old)
                attachment.Version = old.Version + 1;
            record.Values[name] = value;
        }
        record.Modified = now;
        return new JsonObject { ["status"] = status, ["id"] = record.RowId, ["key"] = Store.ToJson(key, record.Values.GetValueOrDefault(key.Name)), ["errors"] = null };
    }
    catch (ServiceException e)
    {
        return new JsonObject { ["status"] = e.Status, ["id"] = 0, ["key"] = null, ["errors"] = new JsonArray(Error(e)) };
    }
}

static JsonNode Error(ServiceException e) =>
    new JsonObject { ["error"] = e.Status, ["code"] = e.Status, ["source"] = e.Column, ["message"] = e.Message };

static IResult Json(int status, JsonNode? node) =>
    Results.Content(node?.ToJsonString() ?? "null", "application/json", Encoding.UTF8, status);
