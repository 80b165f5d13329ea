using System.CommandLine;
using System.CommandLine.Parsing;
using System.Globalization;
using System.Text;
using LanlaNia.BackupRestore;

namespace LanlaNia.Commands;

/// <summary>
/// Common utilities for commands
/// </summary>
internal static class CommandUtilities {
	/// <summary>
	/// Creates url argument, user and password options
	/// </summary>
	/// <param name="settings">Predefined settings</param>
	/// <returns>Tuple with api url argument, user option, and password option</returns>
	public static (Argument<Uri> urlArg, Option<string> userOption, Option<string> passwordOption) CreateUserPassOptions(Settings settings) {
		// url argument
		var urlArg = new Argument<Uri>("url", ParseApiUri) {
			Description = "any URL to your database"
		};

		// user option
		Option<string> userOption = new(new[] { "-u", "--user" },
					description: "user's email or API authentication token") {
			// User is required with no default, so it can only come from the command line.
			IsRequired =	true
		};

		// password option
		Option<string> passwordOption = new(new[] { "-p", "--password" },
					description: "password, required if email is provided");

		return (urlArg, userOption, passwordOption);
	}

	/// <summary>
	/// Enum for LineBreak CSV setting
	/// </summary>
	public enum LineBreak {
		/// <summary>
		/// CRLF is 0 because it has no single character; CR and LF use their character codes as
		/// values.
		/// </summary>
		CRLF =	0,
		CR =	'\r',
		LF =	'\n'
	}

	/// <summary>
	/// Creates CSV options
	/// </summary>
	/// <param name="settings">Predefined settings</param>
	/// <returns>Tuple with csv delimiter, quote, linebreak, encoding, and culture options</returns>
	public static (Option<string> delimiterOption, Option<char> quoteOption, Option<LineBreak> lineBreakOption, Option<Encoding> encodingOption, Option<CultureInfo> cultureOption) 
					CreateCsvOptions(Settings settings) {
		// delimiter option
		Option<string> delimiterOption = new(new[] { "-d", "--delimiter" },
					parseArgument: (result) => {
						var value = result.Tokens.FirstOrDefault()?.Value;
						// Either the word "tab" in any case or exactly one character is accepted;
						// "," passes, ";;" is rejected.
						if(value != null && !value.Equals("tab", StringComparison.OrdinalIgnoreCase) && value.Length != 1) {
							result.ErrorMessage =
								$"{result.Argument.Name}: invalid value '{value}'";
						}
						// With no token the configured delimiter is returned; isDefault makes this
						// parser also run when the option is omitted.
						return value ?? new string(settings.CsvSettings.ColumnDelimiter, 1);
					},
					isDefault: true,
					description: "character to use as a column delimiter"
		);

		// quote option
		Option<char> quoteOption = new(new[] { "--quote" },
					getDefaultValue: () => settings.CsvSettings.QuoteChar,
					description: "character to use to quote value"
		);

		// line break option
		Option<LineBreak> lineBreakOption = new(new[] { "--linebreak" },
					getDefaultValue: () => (LineBreak)settings.CsvSettings.LineBreakForm,
					description: "specifies line break for CSV files"
		);

		// encoding option
		Option<Encoding> encodingOption = new(new[] { "--encoding" },
					parseArgument: (result) => {
						var value = result.Tokens.FirstOrDefault()?.Value;
						if(!Settings.TryParseEncoding(value, out Encoding? encoding)) {
							result.ErrorMessage =
								$"{result.Argument.Name}: invalid value '{value}'";
						}
						// When parsing fails, the configured encoding, then UTF-8, is still
						// returned so the parse result has a value alongside the error.
						return encoding ?? settings.CsvSettings.Encoding ?? Encoding.UTF8;
					},
					description: "preferred encoding, UTF-8 by default."
		);

		// culture option
		Option<CultureInfo> cultureOption = new(new[] { "--culture" },	// Default value is set in ParseCulture
					parseArgument: (result) => {
						var value = result.Tokens.FirstOrDefault()?.Value;
						// A missing token is not an error here, so an omitted option falls back to
						// the configured culture.
						if(!Settings.TryParseCulture(value, out CultureInfo? culture) && value != null) {
							result.ErrorMessage =
								$"{result.Argument.Name}: invalid value '{value}'";
						}
						return culture ?? settings.Culture;
					},
					isDefault: true,
					description: "preferred culture for formatting dates and numbers"
		);

		return (delimiterOption, quoteOption, lineBreakOption, encodingOption, cultureOption);
	}

	/// <summary>
	/// Transfers parsed command arguments and options to settings
	/// </summary>
	/// <param name="settings">Settings</param>
	/// <param name="result">Result from ParseResult.GetValueForOption<T>()</param>
	/// <param name="urlArg">Url argument, PLAIN or API format</param>
	/// <param name="userOption">User option: email or x-user-token</param>
	/// <param name="passwordOption">Password option</param>
	/// <param name="delimiterOption">CSV delimiter option</param>
	/// <param name="quoteOption">CSV quote option</param>
	/// <param name="lineBreakOption">CSV linebreak option</param>
	/// <param name="encodingOption">CSV encoding option</param>
	/// <param name="cultureOption">CSV culture option</param>
	public static void SetCommonOptions(Settings settings, ParseResult result,
			Argument<Uri> urlArg, Option<string> userOption, Option<string> passwordOption,
			Option<string> delimiterOption, Option<char> quoteOption, Option<LineBreak> lineBreakOption, Option<Encoding> encodingOption, Option<CultureInfo> cultureOption) {
		// URL argument
		settings.Uri = result.GetValueForArgument(urlArg);

		// user and password arguments
		settings.User = result.GetValueForOption(userOption) ?? string.Empty;
		settings.Password = result.GetValueForOption(passwordOption) ?? string.Empty;

		// csv parameters
		string? delimiter = result.GetValueForOption(delimiterOption);
		// A null delimiter also maps to tab through the "?? true" branch; otherwise the parser has
		// ensured a single character, so delimiter[0] is the delimiter.
		settings.CsvSettings.ColumnDelimiter = delimiter?.Equals("tab", StringComparison.OrdinalIgnoreCase) ?? true
			? '\t'
			: delimiter[0];
		settings.CsvSettings.QuoteChar =	result.GetValueForOption(quoteOption);
		settings.CsvSettings.LineBreakForm =	(LineBreakForm)result.GetValueForOption(lineBreakOption);
		// An omitted encoding option has no value and keeps the configured encoding.
		settings.CsvSettings.Encoding =		result.GetValueForOption(encodingOption) ?? settings.CsvSettings.Encoding;
		// A null culture falls back to the culture of the current thread.
		settings.Culture =					result.GetValueForOption(cultureOption) ?? CultureInfo.CurrentCulture;
	}

	/// <summary>
	/// Custom parser for --url argument
	/// </summary>
	/// <param name="argumentResult">Parsed argument data</param>
	private static Uri? ParseApiUri(ArgumentResult argumentResult) {
		var value = argumentResult.Tokens.FirstOrDefault()?.Value ?? string.Empty;
		if(!Settings.TryParseApiUrl(value, out Uri? uri)) {
			argumentResult.ErrorMessage =
				$"{argumentResult.Argument.Name}: invalid value '{value}'";
		}
		// When validation fails, uri may be null, but the error message makes parsing fail before
		// the handler reads it.
		return uri;
	}

	/// <summary>
	/// Custom parser for arguments having "A=B" syntax to pair keys and values
	/// </summary>
	/// <param name="argumentResult">Parsed argument data</param>
	public static KeyValuePair<string, string>[] ParseColumnList(ArgumentResult argumentResult) {
		// actual value for arg (args)
		KeyValuePair<string, string>[] result = new KeyValuePair<string, string>[argumentResult.Tokens.Count];
		for(int i = 0; i < argumentResult.Tokens.Count; i++) {
			string arg = argumentResult.Tokens[i].Value;

			// we try to split [ColumnName]=[FieldName] by equality sign skipping double equality signs
			int equalityPos = 0;
			// "==" is treated as an escaped equals sign and skipped. An equals sign at position 0
			// or at the last position is never used as the split point.
			while((equalityPos = arg.IndexOf('=', equalityPos)) > 0 && equalityPos < arg.Length - 1 && arg[equalityPos + 1] == '=') {
				equalityPos += 2;
			}

			string name, value;
			// "Price=Amount" gives name "Price", value "Amount"; "a==b" has no split point, so
			// both parts are the whole "a==b", and the doubled sign is not reduced.
			if(equalityPos > 0 && equalityPos < arg.Length - 1) {
				name =	arg.Substring(0, equalityPos);
				value = arg.Substring(equalityPos + 1);
			} else {
				name =	value = arg;
			}
			result[i] = new KeyValuePair<string, string>(name, value);
		}
		return result;
	}
}
