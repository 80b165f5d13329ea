/*
 * Builds the "export" command-line command and runs it: reads one table of a LanlaNia database
 * over the REST client and writes it as CSV to a file or to standard output. Setup declares the
 * options and a validator, then registers a handler that copies the parsed values into a shared
 * BackupSettings object before calling DoExport. DoExport builds the column schema in one of three
 * ways (whole table, named view, or explicit column list), then pages through the rows 500 at a
 * time and writes them through CsvWriter. The private suffix helpers turn view group and aggregate
 * expressions into column names and headers.
 */
using System.CommandLine;
using System.CommandLine.Invocation;

using System.Runtime.Versioning;
using System.Text;
using System.Linq;
using System.ComponentModel;

using LanlaNia.BackupRestore;
using LanlaNia.REST;

using static System.Console;

using Table = LanlaNia.REST.Table;
using Utilities = LanlaNia.BackupRestore.Utilities;
using System.Collections.Generic;

namespace LanlaNia.Commands;

/// <summary>
/// User interface for the export command
/// </summary>
class ExportCommand
{
    /// <summary>
    /// Creates a command to export data from LanlaNia database
    /// </summary>
    /// <returns>Export command instance</returns>
    public static Command Setup()
    {
        // One settings object is loaded from the application configuration and captured by the
        // option defaults and the handler, so configured values act as defaults that parsed
        // arguments then overwrite.
        var settings = new BackupSettings();
        settings.LoadConfiguration(ConfigurationManager.AppSettings);

        var (urlArg, userOption, passwordOption) = CommandUtilities.CreateUserPassOptions(settings);

        var tableOption = new Option<string>(new string[] { "-t", "--table" })
        {
            Description = "table to get the data from.",
            IsRequired = true
        };

        var viewOption = new Option<string>(new string[] { "-V", "--view" })
        {
            Description = "view to get the data from.",
        };

        // Each token is turned into a name/alias pair by CommandUtilities.ParseColumnList, and
        // FilterByColumnList later uses that pair as the column to find and its CSV header.
        var columnsOption = new Option<KeyValuePair<string, string>[]>(
            aliases: new string[] { "-c", "--column" },
            parseArgument: CommandUtilities.ParseColumnList)
        {
            Description = "columns to retrieve.",
            Arity = ArgumentArity.OneOrMore,
            AllowMultipleArgumentsPerToken = true,
            ArgumentHelpName = "column1[=alias] column2...",
        };

        var excludeOption = new Option<string[]>(new string[] { "-X", "--exclude" })
        {
            Description = "columns to exclude",
            Arity = ArgumentArity.ZeroOrMore,
            AllowMultipleArgumentsPerToken = true,
        };

        var sortOption = new Option<string[]>(new string[] { "-s", "--sort" })
        {
            Description = "columns to sort by.",
            Arity = ArgumentArity.OneOrMore,
            AllowMultipleArgumentsPerToken = true,
            ArgumentHelpName = "column1 column2//DESC...",
        };

        var whereOption = new Option<string>(new string[] { "-F", "--filter" })
        {
            Description = "criteria to filter the result by.",
            ArgumentHelpName = "formula",
        };

        var fileOption = new Option<string>(new string[] { "-f", "--file" })
        {
            IsRequired = true,
            Description = "path to the file to save the result to, or '-' for standard output",
        }.LegalFilePathsOnly();

        // The default comes from the configuration-loaded settings, so a configured verbose mode
        // stays on unless the option overrides it.
        var verboseOption = new Option<bool>(
            new string[] { "-v", "--verbose" },
            () => settings.Verbose)
        {
            Description = "display progress messages."
        };

        var (delimiterOption, quoteOption, lineBreakOption, encodingOption, cultureOption) =
            CommandUtilities.CreateCsvOptions(settings);

        var exportCommand = new Command("export", "Retrieves the data using REST API")
        {
            urlArg,
            userOption,
            passwordOption,
            fileOption,
            tableOption,
            viewOption,
            columnsOption,
            excludeOption,
            sortOption,
            whereOption,
            verboseOption,
            delimiterOption,
            quoteOption,
            lineBreakOption,
            encodingOption,
            cultureOption,
        };
        // Any token that matches no option or argument makes parsing fail instead of being
        // silently ignored.
        exportCommand.TreatUnmatchedTokensAsErrors = true;

        // The validator runs before the handler, so conflicting combinations are rejected before
        // any connection is made.
        exportCommand.AddValidator(result =>
        {
            var view = result.GetValueForOption(viewOption);
            var columns = result.GetValueForOption(columnsOption);
            var exclude = result.GetValueForOption(excludeOption);

            // Columns and exclude cannot be combined; this returns at once, so only this message
            // is reported even if sort is also given with a view.
            if (columns is { Length: > 0 } && exclude is { Length: > 0 })
            {
                result.ErrorMessage = "You cannot specify both columns and exclude options at the same time";
                return;
            }

            if (view is not null)
            {
                var sort = result.GetValueForOption(sortOption);
                if (sort is { Length: > 0 })
                {
                    result.ErrorMessage = "You cannot specify sort order when using a view";
                }
            }

        });

        exportCommand.SetHandler(context =>
        {
            // Shared connection and CSV options are written into settings first, because DoExport
            // reads them from settings, not from the parse result.
            CommandUtilities.SetCommonOptions(settings, context.ParseResult, urlArg, userOption, passwordOption,
                delimiterOption, quoteOption, lineBreakOption, encodingOption, cultureOption);

            var filePath = context.ParseResult.GetValueForOption(fileOption);
            var table = context.ParseResult.GetValueForOption(tableOption);
            var view = context.ParseResult.GetValueForOption(viewOption);
            var columns = context.ParseResult.GetValueForOption(columnsOption);
            var exclude = context.ParseResult.GetValueForOption(excludeOption);
            var where = context.ParseResult.GetValueForOption(whereOption);
            var sort = context.ParseResult.GetValueForOption(sortOption);

            settings.Verbose = context.ParseResult.GetValueForOption(verboseOption);
            // The invocation's cancellation token is stored on settings.Progress, so DescribeAsync
            // and row processing see Ctrl+C through the same progress object.
            settings.Progress.CancellationToken = context.GetCancellationToken();
            return DoExport(filePath, table, view, columns, exclude, where, sort, settings);
        });

        return exportCommand;
    }

    private static readonly string[] groupSuffixes =
    {
        "//EQ", "//FW", "//FL", // Equality group, Text group, Mixed group
        "//SS", "//MI", "//HH", "//DD", "//MM", "//WK", // Seconds, Minutes, Hours, Days, Months, Weeks
        "//QQ", "//YY", "//DM", "//MY", // Quarters, Years, Day-Month, Month-Year,
        "//.001", "//.01", "//.1", "//1", "//10", "//100", "//1K", "//10K", "//100K", "//1M" // Numeric
    };

    /// <summary>
    /// The suffix is stripped by the first entry the name ends with; for example "Price//STDEVP"
    /// ends with "//STDEVP" but not with "//STDEV", so the longer forms never clash.
    /// </summary>
    private static readonly string[] aggSuffixes =
    {
        "//COUNT", "//SUM", "//AVG",
        "//MIN", "//MAX",
        "//STDEV", "//STDEVP", "//VAR", "//VARP"
    };

    /// <summary>
    /// Handler for export command
    /// </summary>
    /// <param name="filePath">export file path</param>
    /// <param name="table">Table name</param>
    /// <param name="view">View name</param>
    /// <param name="columns">Columns to fetch with aliases</param>
    /// <param name="exclude">Columns to exclude</param>
    /// <param name="where">WHERE filter</param>
    /// <param name="sort">ORDER BY clause</param>
    /// <param name="settings">command line settings</param>
    /// <returns>exit code</returns>
    private static async Task<int> DoExport(string filePath, string table, string view, KeyValuePair<string, string>[] columns,
        string[] exclude, string where, string[] sort, BackupSettings settings)
    {
        // An empty path or "-" becomes null, and null then means standard output everywhere below.
        if (string.IsNullOrEmpty(filePath) || filePath == "-")
        {
            filePath = null;
        }
        
        if (filePath is not null)
        {
            // The banner is printed only when writing to a file, which keeps it out of the CSV
            // stream when exporting to standard output.
            WriteLine(Utilities.GetBanner(typeof(Program)));
            WriteLine();
            if (!Path.IsPathRooted(filePath))
            {
                // A relative path is made absolute so that GetDirectoryName below always returns a
                // real folder to create.
                filePath = Path.Combine(Directory.GetCurrentDirectory(), filePath);
            }
        }

        string tablePath = null;
        List<string> attachments = null;
        if (filePath is not null)
        {
            var folderPath = Path.GetDirectoryName(filePath);
            Directory.CreateDirectory(folderPath);
            
            // Attachments go to a "files" folder next to the output file; for standard output
            // tablePath and attachments stay null and are passed to ProcessRowsAsync as such.
            tablePath = Path.Combine(folderPath, "files");
            Directory.CreateDirectory(tablePath);
            attachments = new List<string>();
        }
        
        // The exit code at the end comes from this object's HasErrors.
        var progress = new CommandProgress(settings, filePath is null);
        
        try
        {
            var started = DateTime.UtcNow;

            using var apiClient = settings.CreateClient();

            ProgressUtils.Progress(settings.Progress, "Connecting to {0}", apiClient.Client.BaseAddress);

            // Get schema
            var description = await apiClient.DescribeAsync(table, ProgressUtils.GetCancellationToken(settings.Progress));

            ProgressUtils.TableProgress(settings.Progress, 0, 1, table);


            string[] columnNames, columnAliases = null;
            LanlaNia.REST.Table.Column[] columnSchema;

            // Whole-table case: no view and no column list, so the default column set from
            // Backup.FilterSchema is used and the schema aliases are sent to SelectAsync as the
            // column list.
            if (view is null && columns is not { Length: > 0 })
            {
                // Whole table: default column set without the excluded ones
                var tableColumns = new List<LanlaNia.REST.Table.Column>(Backup.FilterSchema(description.Columns));
                RemoveExcluded(tableColumns, exclude);
                columnSchema = tableColumns.ToArray();
                columnNames = columnSchema.Select(c => c.Name).ToArray();
                columnAliases = columnSchema.Select(c => c.Alias).ToArray();
            }
            else
            {
                var tableColumns = new List<LanlaNia.REST.Table.Column>();

                // If export by View, try to find the view
                if (view is not null)
                {
                    // View names are matched case-insensitively; a table with no views gives null
                    // here and so raises the same "not found" error.
                    var tableView = description.Views?.FirstOrDefault(v => v.Name.Equals(view, StringComparison.OrdinalIgnoreCase));
                    if (tableView is null)
                    {
                        throw new BackupException(new SettingsErrorException($"View {view} not found"));
                    }

                    // Add group columns first
                    if (tableView.Groups is not null)
                    {
                        foreach (var groupBy in tableView.Groups)
                        {
                            // A group entry such as "Region//EQ" is looked up as "Region"; if that
                            // fails, the full text is tried, for a column whose real name ends
                            // with a suffix.
                            var groupByNoSuffix = RemoveGroupSuffix(groupBy);
                            var baseColumn = description.Columns.FirstOrDefault(c => c.Name == groupByNoSuffix) ??
                                             description.Columns.FirstOrDefault(c => c.Name == groupBy);
                            if (baseColumn is null)
                            {
                                throw new BackupException(new SettingsErrorException($"Column {groupBy} not found"));
                            }

                            // The copied column keeps the base column's settings but is named
                            // without the suffix and aliased with the full group expression.
                            tableColumns.Add(new LanlaNia.REST.Table.Column(baseColumn) { Name = groupByNoSuffix, Alias = groupBy });
                        }
                    }

                    // Then display columns
                    if (tableView.Columns is not null)
                    {
                        foreach (var column in tableView.Columns)
                        {
                            // For "Price//SUM" this gives noSuffixName "Price" and agg "SUM"; if
                            // no "Price" column exists, the whole text is tried as a plain column
                            // and the aggregate is dropped.
                            var noSuffixName = RemoveAggSuffix(column, out var agg);
                            var baseColumn = description.Columns.FirstOrDefault(c => c.Name == noSuffixName);
                            if (baseColumn is null && agg is not null)
                            {
                                agg = null;
                                baseColumn = description.Columns.FirstOrDefault(c => c.Name == column);
                            }
                            if (baseColumn is null)
                            {
                                throw new BackupException(new SettingsErrorException($"Column {column} not found"));
                            }
                            // With "Price//SUM" the column is named "Price (sum)"; COUNT always
                            // yields Numeric, while SUM or AVG yield Numeric only on a Checkbox
                            // column, because && binds tighter than ||.
                            tableColumns.Add(new LanlaNia.REST.Table.Column(baseColumn)
                            {
                                Name = ReplaceAggSuffix(noSuffixName, agg),
                                Alias = column, 
                                Type = agg == "COUNT" || baseColumn.Type == ColumnType.Checkbox && (agg == "SUM" || agg == "AVG")
                                    ? ColumnType.Numeric
                                    : baseColumn.Type
                            });
                        }
                        columnSchema = tableColumns.ToArray();
                        columnNames = columnSchema.Select(c => c.Name).ToArray();
                    }
                    else
                    {
                        // A view without its own column list exports the table columns whose
                        // display options include the Server flag.
                        tableColumns.AddRange(description.Columns.Where(c => c.DisplayOptions?.HasFlag(DisplayOptions.Server) == true).Select(
                            tableColumn => new LanlaNia.REST.Table.Column(tableColumn) {Name = tableColumn.Name, Alias = tableColumn.Alias}));
                    }
                }
                else
                {
                    // An explicit column list may name any schema column, so the full schema is
                    // searched; otherwise the filtered default set is used.
                    tableColumns.AddRange(columns is { Length: > 0 }
                        ? description.Columns
                        : Backup.FilterSchema(description.Columns));
                }

                RemoveExcluded(tableColumns, exclude);
                columnSchema = tableColumns.ToArray();
                columnNames = columnSchema.Select(c => c.Name).ToArray();

                // This replaces the schema with the requested columns in the requested order and
                // replaces the names with the requested headers.
                FilterByColumnList(table, columns, ref columnSchema, ref columnNames, settings);

                // For a view columnAliases stays null, so SelectAsync gets no column list; the
                // other branches send the schema aliases.
                if (view is null)
                {
                    columnAliases = columnSchema.Select(c => c.Alias).ToArray();
                }
            }


            TextWriter writer = null;
            if (filePath is null)
            {
                writer = Console.Out;
            }
            else
            {
                // The file is created or truncated, and UTF-8 is used when no CSV encoding is
                // configured.
                writer = new StreamWriter(File.Create(filePath), settings.CsvSettings.Encoding ?? Encoding.UTF8);
            }
            try
            {
                if (filePath is null)
                {
                    // Only the console writer gets its line break set here from the configured
                    // line-break form.
                    writer.NewLine = LineBreaks.GetLineBreak(settings.CsvSettings.LineBreakForm);
                }

                bool firstBatch = true;

                // Declared with using inside the try, this CsvWriter is disposed at the end of the
                // try block, before the finally block disposes the underlying file writer.
                using var csvWriter = new CsvWriter(writer, settings.CsvSettings, settings.Culture);
                int count, offset = 0;
                do
                {
                    ProgressUtils.RecordProgress(settings.Progress, offset, 500,
                        0);

                    // Rows are fetched in pages of 500 from the current offset, with the same
                    // view, columns, filter and sort on every page.
                    var rows = await apiClient.SelectAsync(table, view, columnAliases, where, sort, 500, offset);

                    count = rows.Count();
                    // An empty page ends the loop before the header is written, so a table with no
                    // matching rows produces no header line at all.
                    if (count == 0)
                    {
                        break;
                    }
                    
                    if (firstBatch)
                    {
                        // The header is written once, from columnNames, which holds the schema
                        // names, the view names or the requested headers, depending on the branch
                        // taken.
                        csvWriter.WriteRecord(columnNames);
                    }

                    firstBatch = false;
                    
                    await Backup.ProcessRowsAsync(apiClient, csvWriter, tablePath, table, columnSchema, 0, rows,
                        attachments, true, Backup.DebugFlags.None, settings.Progress);

                    // A short page is the last one; with 1200 rows the pages are 500, 500 and 200,
                    // and with exactly 1000 a third, empty request ends the loop.
                    if (count < 500)
                    {
                        break;
                    }

                    offset += 500;
                } while (true);
            }
            finally
            {
                // Console.Out is never disposed; only the writer created for a file is closed.
                if (filePath is not null)
                {
                    writer.Dispose();
                }
            }

            var ended = DateTime.UtcNow;
            if (filePath is not null && settings.Verbose)
            {
                // Elapsed time is cut down to whole seconds, and is shown only for file output in
                // verbose mode.
                WriteLine($"Done in {(int)(ended - started).TotalSeconds} seconds");
                WriteLine();
            }
        }
        catch (Exception exception)
        {
            // Any failure, including a missing view, column or excluded column, is reported
            // through ProgressUtils.Error instead of being rethrown.
            ProgressUtils.Error(settings.Progress, Progress.Stage.Other, null, exception);
        }

        return progress.HasErrors ? (int)ExitCode.UnexpectedException : (int)ExitCode.OK;
    }

    /// <summary>
    /// The first matching suffix is cut off, for example "Date//MY" becomes "Date"; a name with no
    /// listed suffix is returned unchanged.
    /// </summary>
    private static string RemoveGroupSuffix(string column)
    {
        for (var i = 0; i < groupSuffixes.Length; i++)
        {
            if (column.EndsWith(groupSuffixes[i]))
                return column[..^groupSuffixes[i].Length ];
        }
        return column;
    }

    /// <summary>
    /// func receives the suffix without its leading "//", such as "SUM", and stays null when no
    /// aggregate suffix matches.
    /// </summary>
    private static string RemoveAggSuffix(string column, out string func)
    {
        func = null;
        for (var i = 0; i < aggSuffixes.Length; i++)
        {
            if (column.EndsWith(aggSuffixes[i]))
            {
                func = aggSuffixes[i][2..];
                return column[..^aggSuffixes[i].Length];
            }
        }
        return column;
    }

    /// <summary>
    /// COUNT gives "# of Price" and SUM, AVG, MIN or MAX give "Price (max)"; STDEV, VAR and their P
    /// forms, and a null func, keep the name unchanged.
    /// </summary>
    private static string ReplaceAggSuffix(string column, string func)
    {
        switch (func)
        {
            case "COUNT":
                return "# of " + column;
            case "SUM":
            case "AVG":
            case "MIN":
            case "MAX":
                return $"{column} ({func.ToLowerInvariant()})";
                
        }
        return column;
    }

    /// <summary>
    /// Names match case-insensitively and each entry removes one column; a name that is absent, or
    /// repeated after its column was already removed, throws.
    /// </summary>
    private static void RemoveExcluded(List<LanlaNia.REST.Table.Column> columns, string[] exclude)
    {
        if (exclude is { Length: > 0 })
        {
            for (var i = 0; i < exclude.Length; i++)
            {
                var excluded = exclude[i];
                var found = columns.FindIndex(o => o.Name.Equals(excluded, StringComparison.OrdinalIgnoreCase));
                if (found < 0)
                {
                    throw new BackupException(new SettingsErrorException($"Excluded column '{excluded}' not found"));
                }
                columns.RemoveAt(found);
            }
        }
    }

    /// <summary>
    /// Filters actual table columns by column list
    /// </summary>
    /// <param name="tableName">Table name or ID</param>
    /// <param name="columns">Column list</param>
    /// <param name="columnSchema">Actual table columns</param>
    /// <param name="columnNames">Column names</param>
    /// <param name="settings">command line settings</param>
    /// <exception cref="Exception"></exception>
    private static void FilterByColumnList(string tableName,
        KeyValuePair<string, string>[] columns,
        ref LanlaNia.REST.Table.Column[] columnSchema,
        ref string[] columnNames,
        BackupSettings settings)
    {
        // If defined, match actual columns to requested ones
        if (columns is { Length: > 0 })
        {
            // The new arrays follow the requested order, so the CSV column order matches the
            // command line, and naming a column twice exports it twice.
            var newColumns = new LanlaNia.REST.Table.Column[columns.Length];
            var headers = new string[columns.Length];
            Exception exception = null;
            for (var i = 0; i < columns.Length; i++)
            {
                // Lookup is case-insensitive and returns the first schema column with that name.
                var column = columnSchema.FirstOrDefault(c => c.Name.Equals(columns[i].Key, StringComparison.OrdinalIgnoreCase));
                if (column is null)
                {
                    var error = new SettingsErrorException($"Table {tableName}, column {columns[i].Key} not found");
                    // Every missing column is reported through progress, but only the first error
                    // is kept and thrown after the loop, so the user sees all missing names at
                    // once.
                    exception ??= error;
                    ProgressUtils.Error(settings.Progress, Progress.Stage.TableSchema, tableName, error);
                }
                else
                {
                    newColumns[i] = column;
                    headers[i] = columns[i].Value;
                }
            }

            if (exception is not null)
            {
                throw new BackupException(exception);
            }

            // Both arrays are replaced only when every requested column was found; an empty or
            // null list leaves them as they came in.
            columnSchema = newColumns;
            columnNames = headers;
        }
    }
}
