using System.Net.Http;
using LanlaNia.BackupRestore;

namespace LanlaNia.Commands;

/// <summary>
/// Progress reporting for command line operation
/// </summary>
internal class CommandProgress : IDisposable {
	private readonly Progress progress;

	public CommandProgress(Settings settings, bool forceNonVerbose = false) {
		progress =				settings.Progress;
		BreakOnFirstError =		settings.BreakOnFirstError;
		// forceNonVerbose overrides the setting, so a caller can silence progress output while
		// still tracking errors.
		Verbose =				!forceNonVerbose && settings.Verbose;

		settings.Progress.OnProgress =			OnProgress;
		settings.Progress.OnTableProgress =		OnTableProgress;
		settings.Progress.OnRecordProgress =	OnRecordProgress;
		settings.Progress.OnMessage =			OnMessage;
		settings.Progress.OnError =				OnError;
	}

	/// <summary>
	/// Unhooks the callbacks that the constructor set on the settings' progress
	/// </summary>
	public void Dispose() {
		progress.OnProgress =			null;
		progress.OnTableProgress =		null;
		progress.OnRecordProgress =		null;
		progress.OnMessage =			null;
		progress.OnError =				null;
	}

	public bool Verbose { get; private set; }
	public bool HasErrors { get; private set; }
	public bool BreakOnFirstError { get; private set; }

	// report progress
	private void OnProgress(string? message) {
		if(Verbose && !string.IsNullOrEmpty(message)) {
			Console.WriteLine(message);
		}
	}

	// report table load progress
	private void OnTableProgress(int current, int total, string name) {
		if(Verbose) {
			// current is zero-based, so the first of 12 tables prints as "Table 1 of 12".
			Console.WriteLine("Table {0} of {1}: {2}", current + 1, total, name);
		}
	}

	// report record load progress
	private void OnRecordProgress(int blockStart, int blockLength, int totalRecords) {
		if(Verbose) {
			// For blockStart 100 and blockLength 50 this prints "...from 101 to 150".
			Console.WriteLine("...from {0} to {1}", blockStart + 1, blockStart + blockLength);
		}
	}

	/// <summary>
	/// Callback to display user information messages
	/// </summary>
	/// <param name="message">message</param>
	private void OnMessage(string message) {
		Console.ForegroundColor = ConsoleColor.Yellow;

		// if stderr is redirected, write there, too
		if(Console.IsOutputRedirected != Console.IsErrorRedirected) {
			Console.Error.WriteLine(message);
		}
		Console.WriteLine(message);
		Console.ResetColor();
	}

	/// <summary>
	/// Callback to display exceptions
	/// </summary>
	/// <param name="stage">Process stage id</param>
	/// <param name="context">Additional context, e.g. table name or field name being processed</param>
	/// <param name="e">Exception</param>
	/// <returns>Flag to break execution</returns>
	private bool OnError(Progress.Stage stage, string? context, Exception e) {
		// The inner exception of an HttpRequestException usually carries the more specific cause,
		// such as a socket or TLS failure.
		if(e is HttpRequestException && e.InnerException != null) {
			e = e.InnerException;
		}
		string message = $"[{DateTime.Now:G}] ERROR: ";
		if(context != null) {
			message += $"\"{context}\": ";
		}
		message += e.Message;
		Console.ForegroundColor = ConsoleColor.Red;

		// if stderr is redirected, write there, too
		if(Console.IsOutputRedirected != Console.IsErrorRedirected) {
			Console.Error.WriteLine(message);
		}
		Console.WriteLine(message);
		Console.ResetColor();
		HasErrors = true;
		// The return value tells the caller whether to stop processing after this error.
		return BreakOnFirstError;
	}
}
