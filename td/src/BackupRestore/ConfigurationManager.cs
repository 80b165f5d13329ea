/*
 * Loads flat key/value settings from a YAML file beside the application into a static
 * NameValueCollection the first time the class is used. The file is named after the assembly with
 * ".config.yml" appended. The static constructor calls TryLoad once. TryLoad walks YamlDotNet
 * scanner tokens through a small Key/Value state machine and keeps only scalar pairs of the
 * top-level mapping, at nesting level 1.
 */
using System.Reflection;
using System.Collections.Specialized;
using YamlDotNet.Core;
using YamlDotNet.Core.Tokens;

namespace LanlaNia.BackupRestore;

/// <summary>
/// Reads configuration from TD.CONFIG.YML if it exists
/// </summary>
public class ConfigurationManager {
	private static readonly bool isLoaded;

	/// <summary>
	/// A multivalue collection of settings
	/// </summary>
	public static NameValueCollection AppSettings { get; }

	private enum YamlParserState {
		None,
		Key,
		Value
	}

	static ConfigurationManager() {
		AppSettings = new NameValueCollection();
		// isLoaded is false when the file is absent, and AppSettings then stays empty.
		isLoaded = TryLoad(AppSettings);
	}

	/// <summary>
	/// Basic minimalistic YAML parser
	/// </summary>
	/// <remarks>
	/// https://yaml.org/spec/1.2.2/
	/// </remarks>
	private static bool TryLoad(NameValueCollection c) {
		if(File.Exists(GetConfigPathName())) {
			using (TextReader reader = File.OpenText(GetConfigPathName())) {
				YamlDotNet.Core.Scanner scanner = new(reader);
				YamlParserState state = YamlParserState.None;
				string? key = null, value = null;
				// Commits a pair only if a Value token followed a Key, then resets. Writing
				// through the indexer means a duplicate key keeps its last value.
				void ConsumeValue() {
					if(state == YamlParserState.Value) {
						c[key!] = value!;
					}
					state = YamlParserState.None;
					key = value = null;
				}
				// Counts open mappings and sequences. A top-level "a: 1" yields BlockMappingStart
				// (level 1), Key, Scalar "a", Value, Scalar "1", then BlockEnd, which stores
				// c["a"]="1".
				int level = 0;
				while(scanner.MoveNext()) {
					switch(scanner.Current) {
						case Key:
							ConsumeValue();
							if(level == 1) {
								state = YamlParserState.Key;
							}
							break;
						case Value:
							if(state == YamlParserState.Key && key != null && level == 1) {
								state = YamlParserState.Value;
								// An empty value is the default, so "a:" with no scalar is stored
								// as "".
								value = "";
							}
							break;
						case Scalar s:
							if(state == YamlParserState.Key) {
								key = s.Value;
							} else if(state == YamlParserState.Value) {
								value = s.Value;
							}
							break;
						case BlockMappingStart:
						case FlowMappingStart:
						case BlockSequenceStart:
						case FlowSequenceStart:
							// For "b:\n  c: 1" this stores b="" before level rises to 2. The inner
							// keys are then ignored because their level is not 1.
							ConsumeValue();
							level++;
							break;
						case BlockEnd:
						case FlowMappingEnd:
						case FlowSequenceEnd:
							level--;
							ConsumeValue();
							break;
						case StreamStart:
						case StreamEnd:
						case DocumentStart:
						case DocumentEnd:
						case Tag:
						case TagDirective:
						case VersionDirective:
						case Comment:
						default:
							// Any other token ends a pending pair, so such tokens between a key
							// and its value drop the scalar.
							ConsumeValue();
							break;
					}
				}
			}
			return true;
		}
		return false;
	}

	/// <summary>
	/// Build configuration filename and path from assembly location
	/// </summary>
	/// <returns>Filename with path</returns>
	private static string GetConfigPathName() {
		var assemblyName = typeof(ConfigurationManager).Assembly.GetName();
		return Path.Combine(AppContext.BaseDirectory, $"{assemblyName.Name}.config.yml");
	}
}
