namespace LanlaNia.Commands;

/// <summary>
/// Exit codes of the program
/// </summary>
internal enum ExitCode {
	/// <summary>
	/// The command finished with no error reported
	/// </summary>
	OK = 0,
	/// <summary>
	/// Errors were reported, or an exception ended the command
	/// </summary>
	UnexpectedException = 3
}
