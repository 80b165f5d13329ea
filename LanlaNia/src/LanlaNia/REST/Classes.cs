/*
 * Declares the shapes the REST responses deserialize into: database and table descriptions with
 * their columns and views, the current user, change records, upsert results and error bodies.
 * ApiException wraps an ErrorStatus so that server failures surface as exceptions.
 */
using System.Text.Json.Serialization;
#pragma warning disable CS8618
namespace LanlaNia.REST;
public class DatabaseTable
{
  public int Id;
  public required string RecordName { get; set; }
  public required string RecordsName { get; set; }
  public required string Alias { get; set; }
}

public class Table
{
  public class Column
  {
    public Column() { }
    /// <summary>
    /// Copies each of the nine properties of another column, one by one.
    /// </summary>
    public Column( Column other ) {
      Id = other.Id;
      Name = other.Name;
      Alias = other.Alias;
      Type = other.Type;
      Kind = other.Kind;
      DataOptions = other.DataOptions;
      DisplayOptions = other.DisplayOptions;
      ReadOnly = other.ReadOnly;
      HasDefault = other.HasDefault;
    }
    public int Id { get; set; }
    public required string Name { get; set; }
    public required string Alias { get; set; }
    public ColumnType Type { get; set; }
    public ColumnKind Kind { get; set; }
    public DataOptions? DataOptions { get; set; }
    public DisplayOptions? DisplayOptions { get; set; }
    public bool ReadOnly { get; set; }
    public bool HasDefault { get; set; }
  }

  public class View
  {
    public required string Name { get; set; }
    public IEnumerable<string>? Columns { get; set; }
    public IEnumerable<string>? Groups { get; set; }
  }

  public int Id;
  public required string RecordName { get; set; }
  public required string RecordsName { get; set; }
  public required string Alias { get; set; }
  public required string Key { get; set; }
  public required IEnumerable<Column> Columns { get; set; }
  public required IEnumerable<View> Views { get; set; }
}

public class User
{
  /// <summary>
  /// Flag values combine, so 6 is ManageUsers plus ManageData. SafeJsonStringEnumConverter reads
  /// names case-insensitively or as numbers, and an unrecognized value becomes NoAccess rather than
  /// an error.
  /// </summary>
  [JsonConverter( typeof(SafeJsonStringEnumConverter<AdministativeRole>) )]
  [Flags]
  public enum AdministativeRole
  {
    NoAccess = 0,
    CustomizeApplication = 1,
    ManageUsers = 2,
    ManageData = 4,
    ManageSubscription = 16,
    ManageSetupPermissions = 32,
  }

  public int Id { get; set; }
  public required string Email { get; set; }
  public required string FirstName { get; set; }
  public required string LastName { get; set; }
  public required string Role { get; set; }
  public required string TimeZone { get; set; } = "UTC";
  public required string Culture { get; set; }
  public AdministativeRole Admin { get; set; }
}

public class Database
{
  public required string Name { get; set; }
  public required IEnumerable<DatabaseTable> Tables { get; set; }
}

public class Updated
{
  [JsonPropertyName( "@row.id" )]
  public int Id { get; set; }
  public DateTimeOffset Modified { get; set; }
}

public class UpsertStatus
{
  public int Status { get; set; }
  public int Id { get; set; }
  /// <summary>
  /// Declared as object, so System.Text.Json stores whatever JSON value arrives here as a
  /// JsonElement.
  /// </summary>
  public object? Key { get; set; }
  public IEnumerable<ErrorStatus>? Errors { get; set; }
}

public class ErrorStatus
{
  public int Error { get; set; }
  public string? Source { get; set; }
  public int Code { get; set; }
  public string? Message { get; set; }
}

public class ApiException: Exception
{
  private int error;
  private int code;

  /// <summary>
  /// Source falls back to an empty string so that Message can test it with IsNullOrEmpty.
  /// </summary>
  public ApiException( ErrorStatus status ): base( status.Message ) {
    Error = status.Error;
    Code = status.Code;
    Source = status.Source ?? "";
  }

  /// <summary>
  /// With Source Amount and message Invalid value, Message reads Amount: Invalid value; without a
  /// source it is the bare message.
  /// </summary>
  public override string Message =>
    !string.IsNullOrEmpty( Source ) ? Source + ": " + base.Message : base.Message;

  private int Error { set => error = value; }
  private int Code { set => code = value; }
}
