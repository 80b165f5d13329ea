/*
 * Defines the restore subcommand, which loads data into the database through the REST API, driven
 * by a file that maps CSV files to tables. Setup reads the configured RestoreSettings before
 * building the options, so every default comes from configuration. When the command runs, the
 * handler overwrites that same settings instance with the parsed values. DoRestore then passes the
 * whole object to Restore.ProcessAsync and derives the exit code from whether the CommandProgress
 * recorded errors.
 */
using System;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.Threading.Tasks;
using LanlaNia.BackupRestore;

namespace LanlaNia.Commands
{
    static class RestoreCommand
    {
        public static Command Setup()
        {
            var settings = new RestoreSettings();
            // Must run before the options are created, because their default lambdas return these
            // loaded values.
            settings.LoadConfiguration(ConfigurationManager.AppSettings);
            var (urlArg, userOption, passwordOption ) = CommandUtilities.CreateUserPassOptions(settings);
            Option<string> fileOption = new Option<string>(
                new[] { "-f", "--file" },
                () => settings.File,
                null)
            {
                Description = "path to the file that defines the map between CSV files and database."
            }.LegalFilePathsOnly();
            // Both the table and exclude lists accept several names after one flag, for example
            // "-t a b -X c".
            Option<string[]> tablesOption = new Option<string[]>(
                new[] { "-t", "--table" },
                () => settings.Tables,
                null)
            {
                Description = "restore specific table(s). you can provide multiple arguments.",
                Arity = ArgumentArity.ZeroOrMore,
                AllowMultipleArgumentsPerToken = true
            };
            Option<string[]> excludeOption = new Option<string[]>(
               new[] { "-X", "--exclude" },
               () => settings.ExcludeTables,
               null)
            {
                Description = "do not restore specific table(s). you can provide multiple arguments.",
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

            // Added after the restore-specific options below, so Program's help shows them under
            // "CSV Options:" from --delimiter on.
            var (delimiterOption, quoteOption, lineBreakOption, encodingOption, cultureOption) = CommandUtilities.CreateCsvOptions(settings);

            Command restoreCommand = new Command("restore", "Perform data restore using REST API")
            {
                urlArg,
                userOption,
                passwordOption,
                fileOption,
                tablesOption,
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
            restoreCommand.TreatUnmatchedTokensAsErrors = true;
            restoreCommand.SetHandler((context) =>
            {
                // Shared URL, credential and CSV values are applied before the restore-specific
                // ones.
                CommandUtilities.SetCommonOptions(settings, context.ParseResult, urlArg, userOption, passwordOption, delimiterOption, quoteOption, lineBreakOption, encodingOption, cultureOption);

                // Null results become empty strings or arrays, so ProcessAsync never reads null
                // for these settings.
                settings.File = context.ParseResult.GetValueForOption(fileOption) ?? string.Empty;
                settings.Tables = context.ParseResult.GetValueForOption(tablesOption) ?? Array.Empty<string>();
                settings.ExcludeTables = context.ParseResult.GetValueForOption(excludeOption) ?? Array.Empty<string>();
                settings.Verbose = context.ParseResult.GetValueForOption(verboseOption);
                settings.BreakOnFirstError = context.ParseResult.GetValueForOption(breakOption);
                settings.UploadBatchSize = context.ParseResult.GetValueForOption(uploadBatchSizeOption);
                // Passes the invocation's cancellation token into the progress object, so
                // cancelling the command can reach the restore.
                settings.Progress.CancellationToken = context.GetCancellationToken();
                // Restore.ProcessAsync receives only settings, so every value must be written
                // above before this call.
                return DoRestore(settings);
            });

            return restoreCommand;
        }

        static async Task<int> DoRestore(RestoreSettings settings)
        {
            // Created outside the try, so it stays alive until after HasErrors is read for the
            // return value.
            using var progress = new CommandProgress(settings, false);
            try
            {
                var started = DateTime.Now;
                await Restore.ProcessAsync(settings);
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
            // Any recorded error, even after a completed run, yields the unexpected-exception code
            // rather than OK.
            return progress.HasErrors ? (int)ExitCode.UnexpectedException : (int)ExitCode.OK;
        }
    }
}
