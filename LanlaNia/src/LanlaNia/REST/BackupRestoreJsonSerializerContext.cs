#pragma warning disable 1591

namespace LanlaNia.REST
{
    /// <summary>
    /// Provides a source generated context for System.Text.Json serialization.
    /// </summary>
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Decimal))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.DateTime))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.DateTimeOffset))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.TimeSpan))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.Dictionary<global::System.String, global::System.Object>))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.IEnumerable<global::LanlaNia.REST.ColumnKind>))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.IEnumerable<global::LanlaNia.REST.ColumnType>))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.IEnumerable<global::LanlaNia.REST.DataOptions>))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.IEnumerable<global::LanlaNia.REST.DataRecord>))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.IEnumerable<global::LanlaNia.REST.Updated>))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.IEnumerable<global::LanlaNia.REST.UpsertStatus>))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::LanlaNia.REST.Database))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::LanlaNia.REST.DataRecord))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::LanlaNia.REST.ErrorStatus))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::LanlaNia.REST.Table))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::LanlaNia.REST.Table.Column))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::LanlaNia.REST.User))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::LanlaNia.REST.User.AdministativeRole))]
    internal partial class BackupRestoreJsonSerializerContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
        // Runs once, before the first access to any static member, so RestApiDefault is fully
        // built before anything can read it.
        static BackupRestoreJsonSerializerContext()
        {
            // Starting from a copy of Default.Options keeps the camelCase naming from the
            // attribute while leaving Default's own options unchanged.
            RestApiDefault = new global::LanlaNia.REST.BackupRestoreJsonSerializerContext(new global::System.Text.Json.JsonSerializerOptions(Default.Options)
            {
                Encoder = global::System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                WriteIndented = false
            });
        }

        // Has only a getter, so it is set once in the static constructor and the same instance is
        // shared by every caller.
        public static global::LanlaNia.REST.BackupRestoreJsonSerializerContext RestApiDefault { get; }
    }
}
