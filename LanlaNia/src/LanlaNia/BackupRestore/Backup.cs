/*
 * Backs up a remote database's tables into CSV files in a local folder, keeping rows from the
 * previous backup whose modification timestamp still matches the server. The public entry point
 * opens the folder's .tdbackup map file and holds it exclusively for the whole run. It reconciles
 * the map's table list with the server description, then for each selected table chooses an
 * incremental or full backup. Changed records are fetched in batches of 500, attachments go into a
 * "files" subfolder, and a temp file is swapped over the data file at the end. Errors go to
 * ProgressUtils.Error at application, table, batch and attachment level; a true answer aborts with
 * BackupException, otherwise work continues.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Globalization;
using System.Runtime.Serialization.Json;
using LanlaNia.REST;

namespace LanlaNia.BackupRestore {
	public static class Backup {
		public static async Task ProcessAsync(BackupSettings settings, bool tryReadOldSchema = false) {
			var progress = settings.Progress;
			try {
				if (!Directory.Exists(settings.Folder))
					Directory.CreateDirectory(settings.Folder);
				var path = Path.Combine(settings.Folder, settings.GetDBId() + ".tdbackup");
				using var apiClient = settings.CreateClient();
				ProgressUtils.Progress(progress, "Connecting to {0}", apiClient.Client.BaseAddress);
				var description = await apiClient.DescribeAsync(progress.GetCancellationToken()).ConfigureAwait(false);
				ProgressUtils.Progress(progress, "Backing up {0}", description.Name);
				// FileShare.None keeps the map locked for the whole run, which is what
				// VerifyBackupFolder detects as another backup in progress; the stream is also
				// reused for every map rewrite.
				using var mapStream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
				var tableMap = Mapping.Read(mapStream);
				if (tableMap == null || !tableMap.Any()) {
					// With no usable map, every server table gets a fresh mapping with no column
					// info, so each one later falls back to a full backup unless an old schema
					// file supplies its columns.
					tableMap = description.Tables.Select(t => new Mapping.Table(t.RecordName)).ToArray();
					if (tryReadOldSchema) {
						var needToUpdateMap = false;
						foreach (var table in tableMap) {
							var schemaFile = Path.Combine(settings.Folder, Path.ChangeExtension(table.File, ".schema.csv"));
							needToUpdateMap |= TryConvertOldSchema(schemaFile, table);
						}
						if (needToUpdateMap)
							UpdateMapFile(mapStream, tableMap);
					}
				} else {
					// A mapping survives if its Database name matches either the table's
					// RecordName or its Alias, ignoring case; mappings for tables gone from the
					// server are dropped.
					var existingTables = tableMap.Where(m => description.Tables.Any(t => string.Equals(m.Database, t.RecordName, StringComparison.OrdinalIgnoreCase) || string.Equals(m.Database, t.Alias, StringComparison.OrdinalIgnoreCase)));
					var newTables = description.Tables.Where(t => !tableMap.Any(m => string.Equals(m.Database, t.RecordName, StringComparison.OrdinalIgnoreCase) || string.Equals(m.Database, t.Alias, StringComparison.OrdinalIgnoreCase))).Select(t => new Mapping.Table(t.RecordName));
					// The map is rewritten only when a table was dropped or added, so an unchanged
					// table list leaves the file untouched.
					if (existingTables.Count() != tableMap.Count() || newTables.Any()) {
						tableMap = existingTables.Concat(newTables).ToArray();
						UpdateMapFile(mapStream, tableMap);
					}
				}
				await ProcessAsync(apiClient, settings.Folder, mapStream, tableMap, settings.Tables, settings.ExcludeTables, settings.CsvSettings, settings.Culture, settings.DebugFlags, progress).ConfigureAwait(false);
			} catch (BackupException) {
				throw;
			} catch (Exception ex) {
				// Only the first inner exception of an AggregateException is reported.
				if (ex is AggregateException)
					ex = ex.InnerException;
				// Error returning false swallows the failure, so the method completes without
				// throwing.
				if (ProgressUtils.Error(progress, Progress.Stage.Application, null, ex))
					throw new BackupException(ex);
			}
		}

		private static async Task ProcessAsync(API apiClient, string basePath, Stream mapStream, IEnumerable<Mapping.Table> tables, IEnumerable<string> tableFilter, IEnumerable<string> excludeFilter, CsvSettings csvSettings, CultureInfo culture, DebugFlags debugFlags, Progress progress) {
			// An empty or null filter means every mapped table; exclusions are then matched with a
			// case-sensitive Contains, while the table lookup below ignores case.
			if (tableFilter is null || !tableFilter.Any())
				tableFilter = tables.Select(t => t.Database);
			if (excludeFilter is not null && excludeFilter.Any())
				tableFilter = tableFilter.Where(t => !excludeFilter.Contains(t));
			var index = 0;
			// The count is taken from the lazy sequence before the loop and is used only for
			// progress reporting.
			int count = tableFilter.Count();
			foreach (var currentTable in tableFilter) {
				ProgressUtils.TableProgress(progress, index, count, currentTable);
				try {
					var table = tables.FirstOrDefault(t => string.Equals(t.Database, currentTable, StringComparison.OrdinalIgnoreCase));
					if (table is null)
						throw new SettingsErrorException($"Table \"{currentTable}\" not found");
					// A true result means a full backup rewrote the table's column info, so the
					// map file is saved right away instead of at the end.
					if (await ProcessTableAsync(apiClient, basePath, table, csvSettings, culture, debugFlags, progress).ConfigureAwait(false) && mapStream != null)
						UpdateMapFile(mapStream, tables);
				} catch (BackupException) {
					throw;
				} catch (Exception ex) {
					if (ex is AggregateException)
						ex = ex.InnerException;
					if (ProgressUtils.Error(progress, Progress.Stage.Table, currentTable, ex))
						throw new BackupException(ex);
				}
				index++;
			}
		}

		public static async Task<bool> ProcessTableAsync(API apiClient, string basePath, Mapping.Table table, CsvSettings csvSettings, CultureInfo culture, DebugFlags debugFlags, Progress progress) {
			bool incremental = true;
			var dataFile = table.File;
			// Relative data file names in the map are resolved against the backup folder.
			if (!Path.IsPathRooted(dataFile))
				dataFile = Path.Combine(basePath, dataFile);
			try {
				ProgressUtils.Progress(progress, "Retrieving table schema");
				var tableDescription = await apiClient.DescribeAsync(table.Database, progress.GetCancellationToken()).ConfigureAwait(false);
				var schema = FilterSchema(tableDescription.Columns).ToArray();
				if (schema == null || schema.Length == 0)
					throw new InvalidDataException("No updateable columns available");
				// handle migration from older version
				string message = null;
				if (!File.Exists(dataFile)) {
					message = $"\"{tableDescription.RecordName}\": data is missing";
					incremental = false;
				} else if (FindModColumnIndex(schema) == 0) {
					message = $"\"{tableDescription.RecordName}\": no access to modification timestamp";
					incremental = false;
				} else if (table.Columns == null || table.Columns.Length == 0) {
					message = $"\"{tableDescription.RecordName}\": schema is missing";
					incremental = false;
				} else if (!CompareSchemaToMapping(schema, table)) {
					message = $"\"{tableDescription.RecordName}\": schema is changed";
					incremental = false;
				}
				if (!incremental) {
					if (message != null)
						message += ", performing full backup";
					ProgressUtils.Warning(progress, message ?? "Performing full backup");
				}
				// The server alias, not the mapped name, is used for all further API calls on this
				// table.
				await ProcessTableAsync(incremental, apiClient, tableDescription.Alias, schema, dataFile, csvSettings, culture, debugFlags, progress).ConfigureAwait(false);
				// update column info
				UpdateMappingFromSchema(table, schema);
			} catch (BackupException) {
				throw;
			} catch (Exception ex) {
				if (ex is AggregateException)
					ex = ex.InnerException;
				if (ProgressUtils.Error(progress, Progress.Stage.Table, table.Database, ex))
					throw new BackupException(ex);
			}
			// The result is true when a full backup was done and the mapping's columns changed; it
			// is still returned when a reported error was swallowed.
			return !incremental;
		}

		private static async Task ProcessTableAsync(bool incremental, API apiClient, string table, Table.Column[] schema, string dataFile, CsvSettings csvSettings, CultureInfo culture, DebugFlags debugFlags, Progress progress = null) {
			var dirName = Path.GetDirectoryName(dataFile);
			var filesDir = Path.Combine(dirName, "files");
			var tempFile = Path.Combine(dirName, "_temp_" + Path.GetRandomFileName());
			string? tempFile2 = null;
			try {
				// retrieve current ids and modified datestamps
				ProgressUtils.Progress(progress, "Querying record list");
				// Every current row id with its modification time; ToDictionary throws if the
				// server returns a duplicate id. This dictionary shrinks as kept rows are removed,
				// leaving only ids that must be fetched.
				var modified = (await apiClient.UpdatedAsync(table, null, null, progress.GetCancellationToken()).ConfigureAwait(false)).ToDictionary(row => row.Id, row => row.Modified);
				var filesToRemove = new List<string>();
				ProgressUtils.Progress(progress, "Creating temporary storage");
				int skippedRows = 0, keptRows = 0;
				if (incremental) {
					ProgressUtils.Progress(progress, "Scanning data file");
					// Unchanged local rows are copied into this second temp file so fetched rows
					// can be written first and kept rows appended after them.
					tempFile2 = Path.Combine(dirName, "_temp_" + Path.GetRandomFileName());
					using var reader = new CsvReader(dataFile, csvSettings);
					using var writer = new CsvWriter(tempFile2, csvSettings, culture);
					ProcessLocalRecords(reader, schema, writer, filesDir, modified, filesToRemove, out skippedRows, out keptRows);
					ProgressUtils.Progress(progress, "{0} records deleted, {1} records intact", skippedRows, keptRows);
				}
				// retrieve rows updated later than the file
				if (modified.Count != 0) {
					using (var writer = new CsvWriter(tempFile, csvSettings, culture)) {
						// write header
						writer.Write("@row.id");
						writer.WriteRecord(schema.Select(column => column.Name));
						// retrieve data in batches
						ProgressUtils.Progress(progress, "{0} new and updated records", modified.Count);
						var ids = modified.Keys.ToArray();
						await ProcessBatchesAsync(apiClient, writer, filesDir, table, schema, ids, filesToRemove, debugFlags, progress).ConfigureAwait(false);
						// With no kept rows tempFile2 holds only a header, so copying is skipped
						// and the file is just deleted.
						if (keptRows != 0) {
							using var reader = new CsvReader(tempFile2, csvSettings);
							if (reader.Read()) {
								// read and skip header
								while (reader.Read())
									writer.WriteRecord(reader.GetRecord());
							}
						}
						Utilities.DeleteFiles(tempFile2);
						tempFile2 = null;
					}
				} else {
					ProgressUtils.Progress(progress, "No new and updated records");
					// nothing gotten from the server
					if (tempFile2 != null) {
						// reuse the intermediate file
						tempFile = tempFile2;
						tempFile2 = null;
					} else {
						// create the obligatory empty file
						using var writer = new CsvWriter(tempFile, csvSettings, culture);
						writer.Write("@row.id");
						writer.WriteRecord(schema.Select(column => column.Name));
					}
				}
				// apply changes
				ProgressUtils.Progress(progress, "Updating data file");
				// Attachment files are deleted only after the data file is replaced, so a failure
				// before this point leaves old attachments in place.
				Utilities.ReplaceDataFile(tempFile, dataFile);
				Utilities.DeleteFiles(filesToRemove);
			} catch {
				// Both temp files are removed on any failure, and the original data file is
				// untouched because the replace has not happened.
				Utilities.DeleteFiles(tempFile, tempFile2);
				throw;
			}
		}

		/// <summary>
		/// Copies rows that are still present and unchanged from the old data file to writer,
		/// removing their ids from modified; rows deleted on the server are dropped and their
		/// attachments queued for deletion.
		/// </summary>
		private static void ProcessLocalRecords(CsvReader reader, Table.Column[] schema, CsvWriter writer, string filesDir, Dictionary<int, DateTimeOffset> modified, List<string> filesToRemove, out int skippedRows, out int keptRows) {
			var modColumnIndex = FindModColumnIndex(schema);
			skippedRows = 0;
			keptRows = 0;
			if (reader.Read()) {
				var headers = reader.GetRecord();
				var headersOk = false;
				// The header must be the id column plus exactly the schema's columns in schema
				// order; the older "id" header name is accepted and rewritten to "@row.id", and
				// column names take the schema's casing.
				if (headers.Length == schema.Length + 1) {
					if (headers[0] == "id" || headers[0] == "@row.id") {
						headersOk = true;
						headers[0] = "@row.id";
						for (var i = 0; i < schema.Length; i++)
							if (!string.Equals(headers[i + 1], schema[i].Name, StringComparison.OrdinalIgnoreCase)) {
								headersOk = false;
								break;
							} else
								headers[i + 1] = schema[i].Name;
					}
				}
				if (!headersOk)
					throw new InvalidOperationException("File structure does not match columns requested");
				writer.WriteRecord(headers);
				while (reader.Read()) {
					// modColumnIndex can index the CSV row directly because column 0 holds the row
					// id, matching the one-based index FindModColumnIndex returns.
					var rowId = Convert.ToInt32(reader[0]);
					if (!modified.TryGetValue(rowId, out var mod)) {
						// a record to be removed; delete all corresponding attachments
						foreach (var column in FilterAttachments(schema))
							AddAttachmentsToDelete(filesToRemove, filesDir, rowId, column.Id);
						skippedRows++;
					} else if (DateTimeOffset.TryParse(reader[modColumnIndex], out var fileMod) && StripMilliseconds(mod) == StripMilliseconds(fileMod)) {
						// an unchanged record to be kept
						writer.WriteRecord(reader.GetRecord());
						modified.Remove(rowId);
						keptRows++;
					}
				}
			}
		}

		private static async Task ProcessBatchesAsync(API apiClient, CsvWriter writer, string filesDir, string table, Table.Column[] schema, int[] ids, List<string> filesToRemove, DebugFlags debugFlags = 0, Progress progress = null) {
			var updateable = schema.Select(column => column.Alias ?? column.Name).ToArray();
			var modColumnIndex = FindModColumnIndex(schema);
			// For 1234 ids the batches start at 0, 500 and 1000 with sizes 500, 500 and 234.
			for (int offset = 0; offset < ids.Length; offset += 500) {
				try {
					var portion = Math.Min(ids.Length - offset, 500);
					progress?.OnRecordProgress?.Invoke(offset, portion, ids.Length);
					var records = await apiClient.RetrieveAsync(table, updateable, ids.Skip(offset).Take(portion), progress.GetCancellationToken()).ConfigureAwait(false);
					await ProcessRowsAsync(apiClient, writer, filesDir, table, schema, modColumnIndex, records, filesToRemove, false, debugFlags, progress).ConfigureAwait(false);
				} catch (BackupException) {
					throw;
				} catch (Exception ex) {
					if (ex is AggregateException)
						ex = ex.InnerException;
					// If a batch error is swallowed its records are missing from the new file, so
					// the next incremental run finds their ids absent and fetches them.
					if (ProgressUtils.Error(progress, Progress.Stage.Record, null, ex))
						throw new BackupException(ex);
				}
			}
		}

		/// <summary>
		/// Writes one CSV row per record, with the row id first and then one value per schema
		/// column, downloading attachment columns into filesDir when it is given. The values array
		/// is reused across rows, so writer must consume it before the next row is filled.
		/// </summary>
		public static async Task ProcessRowsAsync(API apiClient, CsvWriter writer, string filesDir, string table, Table.Column[] schema, int modColumnIndex, IEnumerable<DataRecord> rows, List<string> filesToRemove, bool skipRowIds, DebugFlags debugFlags = 0, Progress progress = null) {
			var values = new object[schema.Length + 1];
			foreach (var row in rows) {
				// note the errors not to break retrieving other records
				bool hasError = false;
				// save row identifier
				var rowId = row.TryGetValue("@row.id", out var id) ? Convert.ToInt32(id, CultureInfo.InvariantCulture) : 0;
				values[0] = rowId;
				for (var i = 0; i < schema.Length; i++) {
					var column = schema[i];
					var value = row[column.Alias];
					if (column.Type == ColumnType.Attachment && filesDir != null) {
						// An attachment cleared on the server has its local files for this row and
						// column queued for deletion, and the field is left empty.
						if (value == null) {
							AddAttachmentsToDelete(filesToRemove, filesDir, rowId, column.Id);
							goto skip;
						}
						// download attachment and store a reference
						var fileName = BuildFileName(rowId, column.Id, value as string);
						var filePath = Path.Combine(filesDir, fileName);
						var relativePath = Path.Combine(".", "files", fileName);
						// On Windows the stored reference uses forward slashes, such as
						// "./files/r7c2-report-R3.pdf".
						if (Path.DirectorySeparatorChar == '\\' && Path.AltDirectorySeparatorChar == '/')
							relativePath = relativePath.Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
						// Since the file name includes the version, an existing file is taken to
						// be the current version and is not downloaded again.
						if (debugFlags.HasFlag(DebugFlags.SkipFiles) || File.Exists(filePath)) {
							ProgressUtils.Progress(progress, "Skipping {0}", fileName);
							value = relativePath;
							goto skip;
						}
						var tempFile = Path.Combine(filesDir, "_temp_" + Path.GetRandomFileName());
						try {
							ProgressUtils.Progress(progress, "Loading {0}", fileName);
							var response = await apiClient.AttachmentAsync(table, column.Alias, rowId, progress.GetCancellationToken()).ConfigureAwait(false);
							var content = response.Content;
							// Old versions are queued before the new file is moved in, so the new
							// name is not in that list.
							AddAttachmentsToDelete(filesToRemove, filesDir, rowId, column.Id);
							Directory.CreateDirectory(filesDir);
							using (var fileStream = File.Create(tempFile))
								await content.CopyToAsync(fileStream).ConfigureAwait(false);
							// The file's timestamp comes from the response's Last-Modified header,
							// or the current time when the header is absent.
							File.SetLastWriteTimeUtc(tempFile, content.Headers.LastModified.GetValueOrDefault(DateTime.Now).UtcDateTime);
							File.Move(tempFile, filePath);
							value = relativePath;
						} catch (Exception ex) {
							Utilities.DeleteFiles(tempFile);
							hasError = true;
							if (ex is AggregateException)
								ex = ex.InnerException;
							// On a swallowed error the field keeps the raw server value instead of
							// a file reference.
							if (ProgressUtils.Error(progress, Progress.Stage.Attachment, fileName, ex))
								throw new BackupException(ex);
						}
					skip: ;
					} else {
						// fixup type
						if (value != null) {
							if (column.Type == ColumnType.Date)
								value = ((DateTimeOffset)value).Date;
							else if (column.Type == ColumnType.Time)
								value = ((DateTimeOffset)value).DateTime;
							else if (column.Type == ColumnType.Timestamp)
								value = ((DateTimeOffset)value).LocalDateTime;
							else if (column.Type == ColumnType.Duration)
								value = TimeSpan.FromSeconds(Convert.ToInt64(value));
						}
					}
					values[i + 1] = value;
				}
				if (hasError) {
					// indicate error by bogus modification timestamp
					if (modColumnIndex > 0)
						values[modColumnIndex] = new DateTime(2000, 1, 1);
				}
				// With skipRowIds the id in values[0] is left out and only the schema columns are
				// written.
				writer.WriteRecord(values, skipRowIds ? 1 : 0, skipRowIds ? values.Length - 1 : values.Length);
			}
		}

		public static void VerifyBackupFolder(BackupSettings settings) {
			if (Directory.Exists(settings.Folder)) {
				var dbId = settings.GetDBId();
				// Any backup map whose name differs from this database's id means the folder
				// belongs to another database.
				foreach (var file in Directory.GetFiles(settings.Folder, "*.tdbackup", SearchOption.TopDirectoryOnly)) {
					if (!string.Equals(Path.GetFileNameWithoutExtension(file), dbId, StringComparison.OrdinalIgnoreCase))
						throw new InvalidOperationException("The folder contains backup of another database");
					try {
						// Opening the map fails with IOException while ProcessAsync holds it with
						// FileShare.None.
						using (new FileStream(file, FileMode.Open)) {
						}
					} catch (IOException) {
						throw new InvalidOperationException("Another program backs up to this folder at the moment");
					}
				}
			}
		}

		private static DateTimeOffset StripMilliseconds(DateTimeOffset date) {
			// Truncates to the whole second and keeps the offset, for example 10:15:30.999 becomes
			// 10:15:30.
			return new DateTimeOffset(date.Ticks - date.Ticks % TimeSpan.TicksPerSecond, date.Offset);
		}

		private static int FindModColumnIndex(Table.Column[] schema) {
			// The result is one-based, so it lines up with CSV rows and values arrays where index
			// 0 is the row id, and it is 0 when no DateModified column exists.
			return Array.FindIndex(schema, column => column.Kind == ColumnKind.DateModified) + 1;
		}

		public static IEnumerable<Table.Column> FilterSchema(IEnumerable<Table.Column> schema) {
			// Keeps the listed column kinds in their server order and drops all other columns from
			// the backup.
			return schema.Where(column => column.Kind == ColumnKind.Updatable || column.Kind == ColumnKind.Key || column.Kind == ColumnKind.RecordOwner || column.Kind == ColumnKind.DateCreated || column.Kind == ColumnKind.CreatedBy || column.Kind == ColumnKind.DateModified || column.Kind == ColumnKind.LastModifiedBy);
		}

		private static IEnumerable<Table.Column> FilterAttachments(IEnumerable<Table.Column> schema) {
			return schema.Where(f => f.Type == ColumnType.Attachment);
		}

		private static bool TryConvertOldSchema(string fileName, Mapping.Table table) {
			if (File.Exists(fileName)) {
				try {
					// Reads a tab-delimited UTF-16 file whose first row holds column names and
					// second row their types.
					using var reader = new CsvReader(fileName, new CsvSettings { Encoding = System.Text.Encoding.Unicode, ColumnDelimiter = '\t', QuoteChar = '"', LineBreakForm = LineBreakForm.CRLF });
					if (reader.Read()) {
						var names = reader.GetRecord();
						if (reader.Read()) {
							var types = reader.GetRecord();
							if (names.Length == types.Length) {
								// The last name and type fields are not turned into columns.
								var columns = new Mapping.Column[names.Length - 1];
								for (int i = 0; i < columns.Length; i++) {
									if (!Enum.TryParse(types[i], out ColumnType type)) {
										// fixup types that changed since
										switch (types[i]) {
										case "Boolean":
											type = ColumnType.Checkbox;
											break;
										case "Number":
											type = ColumnType.Numeric;
											break;
										case "Url":
											type = ColumnType.URL;
											break;
										default:
											// An unknown type abandons the conversion and leaves
											// table.Columns untouched; any exception below gives
											// false too.
											return false;
										}
									}
									columns[i] = new Mapping.Column(names[i], type);
								}
								table.Columns = columns;
								return true;
							}
						}
					}
				} catch {

				}
			}
			return false;
		}

		/// <summary>
		/// True when the mapping has the same number of columns and each mapped name exists in
		/// schema with the same type; schema is then reordered into mapping order, for example [B,
		/// A] against mapping [A, B] becomes [A, B].
		/// </summary>
		private static bool CompareSchemaToMapping(Table.Column[] schema, Mapping.Table table) {
			var columns = table.Columns;
			if (columns is not null && schema.Length == columns.Length) {
				var sorted = new Table.Column[schema.Length];
				for (var i = 0; i < columns.Length; i++) {
					var index = Array.FindIndex(schema, column => string.Equals(column.Name, columns[i].Database, StringComparison.OrdinalIgnoreCase));
					if (index < 0 || schema[index].Type != columns[i].Type)
						return false;
					sorted[i] = schema[index];
				}
				Array.Copy(sorted, schema, schema.Length);
				return true;
			}
			return false;
		}

		private static void UpdateMappingFromSchema(Mapping.Table table, Table.Column[] schema) {
			// The mapping is replaced with the schema's current names and types, in the order used
			// to write the data file.
			table.Columns = new Mapping.Column[schema.Length];
			for (int i = 0; i < schema.Length; i++) {
				table.Columns[i] = new Mapping.Column(schema[i].Name, schema[i].Type);
			}
		}

		private static void UpdateMapFile(Stream stream, IEnumerable<Mapping.Table> tables) {
			stream.Position = 0;
			// The StreamWriter is not disposed, since disposing it would close mapStream, which
			// later rewrites still need.
			var writer = new StreamWriter(stream, System.Text.Encoding.UTF8);
			Mapping.WriteComment(writer, "Auto-generated by tdbackup, do not modify!");
			Mapping.Write(writer, tables);
			writer.Flush();
			stream.Flush();
			// Truncating at the writer's end removes leftover bytes when the new map is shorter
			// than the old one.
			stream.SetLength(stream.Position);
		}

		/// <summary>
		/// Builds the stored name "r{row}c{column}-{name}-R{version}{ext}"; a server name
		/// "report.pdf;3;&lt;guid&gt;" for row 7, column 2 gives "r7c2-report-R3.pdf", and without
		/// a parseable guid suffix the version is 1.
		/// </summary>
		private static string BuildFileName(int rowId, int columnId, string fileName) {
			if (string.IsNullOrEmpty(fileName))
				return fileName;
			var version = 1;
			var guidSep = fileName.LastIndexOf(';');
			if (guidSep > 0 && Guid.TryParseExact(fileName.Substring(guidSep + 1), "D", out var guid)) {
				var versionSep = fileName.LastIndexOf(';', guidSep - 1);
				if (versionSep > 0
					&& int.TryParse(fileName.Substring(versionSep + 1, guidSep - versionSep - 1), NumberStyles.None, CultureInfo.InvariantCulture, out version)) {
					fileName = fileName.Substring(0, versionSep);
				} else {
					// A failed int.TryParse sets version to 0, so it is reset to 1.
					version = 1;
				}
			}
			var rawName = Path.GetFileNameWithoutExtension(fileName);
			var fileExt = Path.GetExtension(fileName);

			return string.Format(CultureInfo.InvariantCulture, "r{0}c{1}-{2}-R{3}{4}", rowId, columnId, rawName, version, fileExt);
		}

		private static void AddAttachmentsToDelete(List<string> filesToRemove, string filesDir, int rowId, int columnId) {
			if (Directory.Exists(filesDir)) {
				// The dash after the column id keeps "r1c2-*" from matching files of column 23;
				// only files already on disk are queued.
				foreach (var file in Directory.GetFiles(filesDir, string.Format(CultureInfo.InvariantCulture, "r{0}c{1}-*", rowId, columnId), SearchOption.TopDirectoryOnly))
					filesToRemove.Add(file);
			}
		}

		[Flags]
		public enum DebugFlags {
			None = 0,
			/// <summary>
			/// Writes attachment references without downloading the files.
			/// </summary>
			SkipFiles = 1
		}
	}
}
