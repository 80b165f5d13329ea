/*
 * Defines the import subcommand, which uploads one CSV file into one table through the REST API.
 * Setup loads the configured RestoreSettings first, so the option defaults read configured values.
 * The handler then writes the parsed values back into that same settings object and builds a
 * single Table mapping from the file, table, column and exclude options. It passes both to
 * DoImport, which runs the upload, prints timing when verbose, and turns any recorded errors into
 * the exit code.
 */
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.Linq;
using System.Threading.Tasks;
using LanlaNia.BackupRestore;
using Table = LanlaNia.BackupRestore.Mapping.Table;
using Column = LanlaNia.BackupRestore.Mapping.Column;
using LanlaNia.REST;

namespace LanlaNia.Commands
{
    static class ImportCommand
    {
        public static Command Setup()
        {
            var settings = new RestoreSettings();
            // Configuration is loaded when the command is built, so the default-value lambdas
            // below return configured values; the handler later overwrites this same instance with
            // parsed values.
            settings.LoadConfiguration(ConfigurationManager.AppSettings);
            var (urlArg, userOption, passwordOption ) = CommandUtilities.CreateUserPassOptions(settings);
            Option<string> fileOption = new Option<string>(
                new[] { "-f", "--file" },
                () => settings.File,
                null)
            {
                IsRequired = true,
                Description = "path to CSV file."
            }.LegalFilePathsOnly();
            // Unlike restore, the file and table values are not stored in settings; they go only
            // into the Table mapping built in the handler.
            Option<string> tableOption = new Option<string>(
                new[] { "-t", "--table" })
            {
                IsRequired = true,
                Description = "table to restore data to.",
            };
            // Each pair maps a file column to a table column, written as file=database per the
            // help name; several pairs may follow a single -c because
            // AllowMultipleArgumentsPerToken is set.
            Option<KeyValuePair<string, string>[]> columnMapOption = new Option<KeyValuePair<string, string>[]>(
                new[] { "-c", "--column" },
                CommandUtilities.ParseColumnList,
                false,
                null)
            {
                Description = "the name of the column in file followed by the name of the column in the table",
                Arity = ArgumentArity.ZeroOrMore,
                ArgumentHelpName = "file1=database1 file2=database2...",
                AllowMultipleArgumentsPerToken = true
            };
            // Excluded names are not removed from the map; they become extra Column entries with
            // an empty table-column name.
            Option<string[]> excludeOption = new Option<string[]>(
               new[] { "-X", "--exclude" })
            {
                Description = "the name of the column in file to exclude",
                Arity = ArgumentArity.ZeroOrMore,
                AllowMultipleArgumentsPerToken = true
            };
            Option<bool> verboseOption = new Option<bool>(
                new[] { "-v", "--verbose" },
                () => settings.Verbose,
                null)
            {
                Description = "display progress messages.",
            };
            Option<bool> breakOption = new Option<bool>(
                new[] { "--break" },
                () => settings.BreakOnFirstError,
                null)
            {
                Description = "break process on first error."
            };
            // Hidden from help; Program's help layout also drops hidden options from the CSV
            // section.
            Option<int> uploadBatchSizeOption = new Option<int>(
               new[] { "--uploadBatchSize" },
               () => settings.UploadBatchSize,
               null)
            { IsHidden = true };
            // These options are added after all the others below, and Program's help layout starts
            // its CSV Options section at --delimiter, so this order decides the split.
            var (delimiterOption, quoteOption, lineBreakOption, encodingOption, cultureOption) = CommandUtilities.CreateCsvOptions(settings);

            Command importCommand = new Command("import", "Imports CSV file using REST API")
            {
                urlArg,
                userOption,
                passwordOption,
                fileOption,
                tableOption,
                columnMapOption,
                excludeOption,
                verboseOption,
                breakOption,
                delimiterOption,
                quoteOption,
                lineBreakOption,
                encodingOption,
                cultureOption,
                uploadBatchSizeOption,
            };

            // Tokens that match no option or argument fail the parse instead of being ignored.
            importCommand.TreatUnmatchedTokensAsErrors = true;
            importCommand.SetHandler((context) =>
            {
                // Shared URL, credential and CSV values are applied first; the reads that follow
                // are import-specific.
                CommandUtilities.SetCommonOptions(settings, context.ParseResult, urlArg, userOption, passwordOption, delimiterOption, quoteOption, lineBreakOption, encodingOption, cultureOption);

                var file = context.ParseResult.GetValueForOption(fileOption);
                var table = context.ParseResult.GetValueForOption(tableOption);
                var columnMap = context.ParseResult.GetValueForOption(columnMapOption);
                var exclude = context.ParseResult.GetValueForOption(excludeOption);
                settings.Verbose = context.ParseResult.GetValueForOption(verboseOption);
                settings.BreakOnFirstError = context.ParseResult.GetValueForOption(breakOption);
                settings.UploadBatchSize = context.ParseResult.GetValueForOption(uploadBatchSizeOption);
                // Passes the invocation's cancellation token into the progress object, so
                // cancelling the command can reach the upload.
                settings.Progress.CancellationToken = context.GetCancellationToken();

                // Example: "-c a=x b=y -X c" gives a→x, b→y and c→"" as Text columns; with no -c
                // the map starts with a single "*"→"*" column instead, and excludes are still
                // appended.
                List<Column> columns = new();
                if (columnMap?.Length > 0)
                    columns.AddRange(columnMap.Select(kv => new Column(kv.Key, kv.Value, ColumnType.Text)));
                else
                    columns.Add(new Column("*", "*", ColumnType.Text));
                if (exclude?.Length > 0)
                    columns.AddRange(exclude.Select(s => new Column(s, "", ColumnType.Text)));

                // The returned Task<int> carries DoImport's exit code back through the parser.
                return DoImport(new Table(file, table, columns.ToArray()), settings);
            });

            return importCommand;
        }

        static async Task<int> DoImport(Table mapping, RestoreSettings settings)
        {
            // Created outside the try, so it stays alive until after HasErrors is read for the
            // return value.
            using var progress = new CommandProgress(settings, false);
            try
            {
                var started = DateTime.Now;
                using var client = settings.CreateClient();
                // An import always targets exactly one table, so this progress call is made once
                // with 0 and 1.
                ProgressUtils.TableProgress(settings.Progress, 0, 1, mapping.Database);
                await Restore.ProcessTableAsync(client, "", mapping, settings.CsvSettings, settings.Culture, settings.UploadBatchSize, settings.Progress);
                if (settings.Verbose)
                {
                    if (progress.HasErrors)
                    {
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine("There were some errors");
                        Console.ResetColor();
                    }
                    // The cast truncates the elapsed time, so 2.9 seconds prints as "Done in 2
                    // seconds".
                    Console.WriteLine("Done in " + (int)(DateTime.Now - started).TotalSeconds + " seconds");
                }
            }
            catch (RestoreException) { }
            catch (Exception ex) { ProgressUtils.Error(settings.Progress, Progress.Stage.Initialization, null, ex); }
            return progress.HasErrors ? (int)ExitCode.UnexpectedException : (int)ExitCode.OK;
        }
    }
}
