/*
 * Declares the enums that describe table columns in REST data, each bound to
 * SafeJsonStringEnumConverter for JSON conversion. In the code shown, ColumnType drives value
 * conversion in Utilities.TryParseCsvData.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanlaNia.REST
{
    [JsonConverter(typeof(SafeJsonStringEnumConverter<ColumnType>))]
    public enum ColumnType
    {
        /// <summary>
        /// Unknown is 0, so it is the value of any unset ColumnType field.
        /// </summary>
        Unknown,
        Text,
        Multiline,
        Checkbox,
        Numeric,
        Date,
        Time,
        Timestamp,
        Duration,
        User,
        Autonumber,
        Phone,
        Email,
        URL,
        Attachment,
        Html,
        Location,
        RecordSet
    }

    [JsonConverter(typeof(SafeJsonStringEnumConverter<ColumnKind>))]
    public enum ColumnKind
    {
        /// <summary>
        /// Unknown is 0 here as well, the value of any unset ColumnKind field.
        /// </summary>
        Unknown,
        Updatable,
        Key,
        Formula,
        Lookup,
        Summary,
        RecordSet,
        MultiReference,
        RecordOwner,
        CreatedBy,
        DateCreated,
        LastModifiedBy,
        DateModified
    }

    /// <summary>
    /// Members are distinct powers of two, so they combine: Required | Unique is 3; with no zero
    /// member, an empty set has no name.
    /// </summary>
    [Flags]
    [JsonConverter(typeof(SafeJsonStringEnumConverter<DataOptions>))]
    public enum DataOptions
    {
        Required = 1,
        Unique = 2,
        AllowAddSimilar = 4,
        AllowFind = 8
    }

    /// <summary>
    /// Also powers of two, so ShowInViews | ShowInForm is 17.
    /// </summary>
    [Flags]
    [JsonConverter(typeof(SafeJsonStringEnumConverter<DisplayOptions>))]
    public enum DisplayOptions
    {
        ShowInViews = 1,
        DisplayBold = 2,
        DisplayNoWrap = 4,
        ShowGraphics = 8,
        ShowInForm = 16,
        Server = 32
    }
}
