/*
 * Builds the "backup" command line: a settings object seeded from the configuration file supplies
 * each option's default value. The handler copies the parsed values back into that same instance
 * and calls DoBackup. DoBackup hooks console progress callbacks, runs the backup and turns any
 * reported errors into the exit code.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using LanlaNia.BackupRestore;

namespace LanlaNia.Commands;


/// <summary>
/// Backup command handler
/// </summary>
/// <remarks>
/// Specifies command parameters and error handlers
/// </remarks>
internal class BackupCommand {
	/// <summary>
	/// Creates backup command, arguments, and options
	/// </summary>
	/// <returns>Backup command</returns>
	public static Command Setup() {
		// Configuration must be loaded before the options are built, because their default-value
		// lambdas read these settings.
		BackupSettings settings = new();
		settings.LoadConfiguration(ConfigurationManager.AppSettings);

		// url argument, user, and password options
		var (urlArg, userOption, passwordOption) = CommandUtilities.CreateUserPassOptions(settings);

		// folder option
		Option<string> folderOption = new Option<string>(new[] { "-f", "--folder" }, 
					getDefaultValue: () => settings.Folder,
					description: "path to the folder to backup data to.").LegalFilePathsOnly();

		// tables option
		Option<string[]> tablesOption = new(new[] { "-t", "--table" },
					getDefaultValue: () => settings.Tables,
					description: "backup specific table(s). you can provide multiple arguments.") {
			// ZeroOrMore with multiple arguments per token lets "-t a b" select two tables.
			Arity = ArgumentArity.ZeroOrMore,
			AllowMultipleArgumentsPerToken = true
		};

		// exclude option
		Option<string[]> excludeOption = new(new[] { "-X", "--exclude" },
					getDefaultValue: () => settings.ExcludeTables,
					description: "do not backup specific table(s). you can provide multiple arguments.") {
			Arity = ArgumentArity.ZeroOrMore,
			AllowMultipleArgumentsPerToken = true
		};

		// verbose option
		Option<bool> verboseOption = new(new[] { "-v", "--verbose" },
					getDefaultValue: () => settings.Verbose,
					description: "display progress messages.");

		// break on errors option
		Option<bool> breakOption = new(new[] { "--break" },
					getDefaultValue: () => settings.BreakOnFirstError,
					description: "break process on first error.");

		// csv settings
		var (delimiterOption, quoteOption, lineBreakOption, encodingOption, cultureOption) = CommandUtilities.CreateCsvOptions(settings);

		// --debug option (for testing)
		Option<Backup.DebugFlags> debugOption = new("--debug") {
			IsHidden =		true
		};

		// build command
		Command command = new("backup", "Perform data backup using REST API") {
			urlArg, userOption, passwordOption, folderOption, tablesOption, excludeOption, verboseOption, breakOption,
			delimiterOption, quoteOption, lineBreakOption, encodingOption, cultureOption, debugOption
		};
		// Unknown tokens become parse errors instead of being silently ignored.
		command.TreatUnmatchedTokensAsErrors = true;

		//
		// Command handler (CSV backup)
		//
		command.SetHandler(context => {
			// read common settings
			CommandUtilities.SetCommonOptions(settings, context.ParseResult, urlArg, userOption, passwordOption,
				delimiterOption, quoteOption, lineBreakOption, encodingOption, cultureOption);

			// read backup settings
			settings.Folder = context.ParseResult.GetValueForOption(folderOption) ?? string.Empty;
			// An empty folder falls back to the current working directory.
			if(string.IsNullOrEmpty(settings.Folder)) {
				settings.Folder = Environment.CurrentDirectory;
			} else {
				// A composite placeholder such as "{0:yyyyMMdd}" is filled with the current local
				// time, so each run can write to its own folder. Plain "{0}" is left as is.
				if(settings.Folder.Contains("{0:")) settings.Folder = string.Format(settings.Folder, DateTime.Now);
			}
			// Checked only after the folder value is final.
			Backup.VerifyBackupFolder(settings);

			// A missing value becomes an empty array, so later code never sees null.
			settings.Tables = context.ParseResult.GetValueForOption(tablesOption) ?? Array.Empty<string>();
			settings.ExcludeTables = context.ParseResult.GetValueForOption(excludeOption) ?? Array.Empty<string>();
			settings.Verbose =			context.ParseResult.GetValueForOption(verboseOption);
			settings.BreakOnFirstError = context.ParseResult.GetValueForOption(breakOption);

			// Hidden test-only flags, parsed like any other option.
			settings.DebugFlags = context.ParseResult.GetValueForOption<Backup.DebugFlags>(debugOption);

			// Passes the invocation's cancellation token, such as Ctrl+C, to the backup through
			// the shared progress object.
			settings.Progress.CancellationToken = context.GetCancellationToken();

			// run command handler
			return DoBackup(settings);
		});

		return command;
	}

	/// <summary>
	/// Performs data extraction to CSV files
	/// </summary>
	/// <param name="settings">User-defined settings</param>
	private static async Task<int> DoBackup(BackupSettings settings) {
		try {
			// Constructing CommandProgress attaches console callbacks to settings.Progress, so it
			// must happen before ProcessAsync. Its HasErrors flag is set whenever its OnError
			// callback runs.
			CommandProgress progress = new(settings);
			try {
				DateTime startTime = DateTime.UtcNow;

				// execute the Backup operation
				await Backup.ProcessAsync(settings, tryReadOldSchema: true);
				DateTime endTime = DateTime.UtcNow;
				if(settings.Verbose) {
					if(progress.HasErrors) {
						Console.ForegroundColor = ConsoleColor.Red;
						Console.WriteLine("There were errors");
						Console.ResetColor();
					}
					// The cast truncates, so 12.9 seconds is printed as 12.
					Console.WriteLine($"Done in {(int)(endTime - startTime).TotalSeconds} seconds");
					Console.WriteLine();
				}
			} catch(BackupException) {
			} catch(Exception e) {
				// Other exceptions are handed to the progress error path with the table stage and
				// no context. A BackupException is swallowed without further output.
				settings.Progress.Error(Progress.Stage.Table, null, e);
			}
			// Any error that reached OnError, even one that did not stop the run, yields
			// UnexpectedException. Otherwise the result is OK.
			return progress.HasErrors ? (int)ExitCode.UnexpectedException : (int)ExitCode.OK;
		} catch(Exception) {
			throw;
		}
	}
}
