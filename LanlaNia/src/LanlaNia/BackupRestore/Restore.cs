/*
 * Restores table rows from CSV files into a server through the REST API, following a map file that
 * names each table, its data file and its column mappings. The settings entry point finds the map,
 * narrows the table list and checks that the user may manage data, then handles each table in
 * turn. Each CSV is read row by row: values are converted to the database column types, and
 * attachments (local paths or http URLs downloaded to temp files) are hashed and queued. Rows
 * build up into batches limited by count and byte size, and each batch is uploaded as one
 * multipart/related request. Rejected rows go to a sibling ".errors.csv" file, and an error
 * becomes a RestoreException that stops the run only when ProgressUtils.Error returns true.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MimeTypes;
using LanlaNia.REST;

namespace LanlaNia.BackupRestore {
  public static class Restore {
    /// <summary>
    /// Errors other than RestoreException are reported at the Application stage and rethrown,
    /// wrapped, only when ProgressUtils.Error returns true; otherwise the method returns normally.
    /// </summary>
    public static async Task ProcessAsync(RestoreSettings settings) {
      if (settings is null)
        throw new ArgumentNullException(nameof(settings));
      Progress progress = settings.Progress;
      try {
        string mapFile = settings.File;
        // With an empty File and a database id "abc", the map is "abc.tdbackup" in the current
        // directory; if File names an existing directory, that same default name is looked up
        // inside it.
        if (string.IsNullOrEmpty(mapFile))
          mapFile = settings.GetDBId() + ".tdbackup";
        if (!Path.IsPathRooted(mapFile))
          mapFile = Path.Combine(Directory.GetCurrentDirectory(), mapFile);
        if (Directory.Exists(mapFile))
          mapFile = Path.Combine(mapFile, settings.GetDBId() + ".tdbackup");
        // Relative data file paths in the map are resolved against this folder.
        string backupFolder = Path.GetDirectoryName(mapFile);
        if (!File.Exists(mapFile))
          throw new FileNotFoundException($"Map \"{mapFile}\" not found");
        ProgressUtils.Progress(progress, "Reading map \"{0}\"", mapFile);
        IEnumerable<Mapping.Table> tableMaps = Mapping.Read(mapFile);
        // Tables picks tables in the order given, matching names case-insensitively, and the first
        // map entry with a matching name is used; listing a name twice adds that table twice.
        if (settings.Tables?.Any() == true) {
          List<Mapping.Table> newTables = new List<Mapping.Table>();
          foreach (string tableName in settings.Tables) {
            Mapping.Table? table = tableMaps.FirstOrDefault(t => string.Equals(tableName, t.Database, StringComparison.OrdinalIgnoreCase));
            if (table is null)
              throw new SettingsErrorException($"\"{tableName}\" not found in the map");
            newTables.Add(table);
          }
          tableMaps = newTables;
        }
        // Exclusions apply to the list already narrowed by Tables, and each one removes only the
        // first match. Excluding the same name twice fails on the second pass unless the map holds
        // it twice.
        if (settings.ExcludeTables?.Any() == true) {
          List<Mapping.Table> newTables = new List<Mapping.Table>(tableMaps);
          foreach (string tableName in settings.ExcludeTables) {
            bool found = false;
            for (Int32 i = 0 ; i < newTables.Count ; i++)
              if (string.Equals(tableName, newTables[i].Database, StringComparison.OrdinalIgnoreCase)) {
                found = true;
                newTables.RemoveAt(i);
                break;
              }
            if (!found)
              throw new SettingsErrorException($"\"{tableName}\" not found in the map");
          }
          tableMaps = newTables;
        }
        using API api = settings.CreateClient();
        ProgressUtils.Progress(progress, "Connecting to {0}", api.Client.BaseAddress);
        // The privilege is checked before any table is touched; a missing ManageData flag is
        // reported through the catch below like any other error.
        if ((await api.UserAsync(progress.GetCancellationToken()).ConfigureAwait(false)).Admin.HasFlag(User.AdministativeRole.ManageData) == false)
          throw new InvalidOperationException("The user has no Manage Data setup privilege");
        await ProcessAsync(api, backupFolder, tableMaps, settings.CsvSettings, settings.Culture, settings.UploadBatchSize, progress).ConfigureAwait(false);
      }
      catch (RestoreException) {
        throw;
      }
      catch (Exception ex) {
        // Only the first inner exception of an AggregateException is reported.
        if (ex is AggregateException)
          ex = ex.InnerException;
        if (ProgressUtils.Error(progress, Progress.Stage.Application, null, ex))
          throw new RestoreException(ex);
      }
    }

    /// <summary>
    /// A table that fails does not stop the others unless it raises RestoreException. The &amp;=
    /// always awaits the next table, and the result is true only if every table returned true.
    /// </summary>
    public static async Task<bool> ProcessAsync(API api, string basePath, IEnumerable<Mapping.Table> tableMaps, CsvSettings csvSettings, CultureInfo? culture, Int32 uploadBatchSize, Progress? progress = null) {
      Int32 tableIndex = 0, tableCount = tableMaps.Count();
      bool ok = true;
      foreach (Mapping.Table tableMap in tableMaps) {
        ProgressUtils.TableProgress(progress, tableIndex++, tableCount, tableMap.Database);
        ok &= await ProcessTableAsync(api, basePath, tableMap, csvSettings, culture, uploadBatchSize, progress).ConfigureAwait(false);
      }
      return ok;
    }

    /// <summary>
    /// A relative data file name is resolved against basePath, which is the map's folder.
    /// </summary>
    public static async Task<bool> ProcessTableAsync(API api, string basePath, Mapping.Table table, CsvSettings csvSettings, CultureInfo? culture, Int32 uploadBatchSize, Progress? progress = null) {
      string dataFile = table.File;
      if (!Path.IsPathRooted(dataFile))
        dataFile = Path.Combine(basePath, dataFile);
      return await ProcessTableAsync(api, dataFile, table.Database, table.Columns, csvSettings, culture, uploadBatchSize, progress).ConfigureAwait(false);
    }

    /// <summary>
    /// The errors file sits next to the data file, so "orders.csv" gives "orders.errors.csv". It is
    /// created or truncated before the rows are read, kept when some row failed, and deleted when
    /// all succeeded.
    /// </summary>
    public static async Task<bool> ProcessTableAsync(API api, string dataFile, string table, IEnumerable<Mapping.Column> columnMap, CsvSettings csvSettings, CultureInfo? culture, Int32 uploadBatchSize, Progress? progress = null) {
      string basePath = Path.GetDirectoryName(dataFile);
      string errorFile = Path.ChangeExtension(dataFile, ".errors.csv");
      // Stays false when an exception is reported and swallowed, so the table counts as not
      // restored.
      bool ok = false;
      try {
        if (!File.Exists(dataFile))
          throw new FileNotFoundException($"File \"{dataFile}\" does not exist");
        using (TextReader fileReader = new StreamReader(File.OpenRead(dataFile), csvSettings.Encoding))
        using (TextWriter errorFileWriter = new StreamWriter(File.Create(errorFile), csvSettings.Encoding))
          ok = await ProcessTableAsync(api, basePath, fileReader, errorFileWriter, table, columnMap, csvSettings, culture, uploadBatchSize, progress).ConfigureAwait(false);

        if (!ok)
          ProgressUtils.Warning(progress, "\"{0}\": errors were written to \"{1}\"", table, Path.GetFileName(errorFile));
        else
          Utilities.DeleteFiles(errorFile);
      }
      catch (RestoreException) {
        throw;
      }
      catch (Exception ex) {
        if (ex is AggregateException)
          ex = ex.InnerException;
        if (ProgressUtils.Error(progress, Progress.Stage.Table, table, ex))
          throw new RestoreException(ex);
      }
      return ok;
    }

    /// <summary>
    /// The first CSV record is the header; an empty input uploads nothing and returns true. Returns
    /// false when any row was rejected or processing failed.
    /// </summary>
    public static async Task<bool> ProcessTableAsync(
      API api,
      string basePath,
      TextReader fileReader,
      TextWriter errorFileWriter,
      string table,
      IEnumerable<Mapping.Column> columnMap,
      CsvSettings csvSettings,
      CultureInfo? culture,
      Int32 uploadBatchSize,
      Progress? progress = null) {
      bool warn = false;
      try {
        using CsvReader csvReader = new CsvReader(fileReader, csvSettings);
        if (csvReader.Read()) {
          string[] dataHeader = csvReader.GetRecord();
          // The table description is fetched once; it is used both to expand a "*" mapping and to
          // check and type every mapped column.
          LanlaNia.REST.Table tableDescription = await api.DescribeAsync(table, progress.GetCancellationToken()).ConfigureAwait(false);
          ReplaceStarMapping(ref columnMap, dataHeader, tableDescription);
          Mapping.Column?[] columnIndex = VerifyAndBuildColumnIndex(columnMap, dataHeader, tableDescription);

          using CsvWriter errorWriter = new CsvWriter(errorFileWriter, csvSettings, null);
          // The errors file repeats the data header, but each rejected row adds the error message
          // as one extra trailing field.
          errorWriter.WriteRecord(dataHeader);

          Int32 pendingCount = 0, totalCount = 0;
          Int64 batchSize = 0;
          StringBuilder dataBuffer = new StringBuilder();
          List<AttachmentFileInfo> fileBuffer = new List<AttachmentFileInfo>();
          List<Tuple<int, string[]>> csvBuffer = new List<Tuple<int, string[]>>();
          // Numbering starts at 2 because the header is record 1.
          for (Int32 lineNumber = 2 ; csvReader.Read() ; lineNumber++) {
            string[] data = csvReader.GetRecord();
            Int64 filesSize = 0;
            string? errorMessage = null;
            Dictionary<string, object?> record = new Dictionary<string, object?>();
            List<AttachmentFileInfo> files = new List<AttachmentFileInfo>();
            // Fields beyond the index are ignored, and mapped columns missing from a short row are
            // left out of the record rather than sent as null.
            for (Int32 columnIndexItem = 0 ; columnIndexItem < Math.Min(columnIndex.Length, data.Length) ; columnIndexItem++) {
              Mapping.Column? column = columnIndex[columnIndexItem];
              if (column is null)
                continue;
              string value = data[columnIndexItem];
              // An empty field is sent as an explicit JSON null.
              if (string.IsNullOrEmpty(value)) {
                record.Add(column.Database, null);
                continue;
              }
              // The first failed conversion rejects the whole row; break leaves the column loop
              // with errorMessage set.
              if (column.Type != ColumnType.Attachment) {
                if (Utilities.TryParseCsvData(column.Type, value, culture, out object? converted)) {
                  record.Add(column.Database, converted);
                  continue;
                }
                errorMessage = $"\"{column.File}\": failed to convert \"{value}\" to {column.Type}";
                break;
              }

              string? fileName = null;
              string? mimeType = null;
              bool tempFile = false;
              // Any absolute URI whose scheme starts with "http" is downloaded to a temp file. The
              // file name and media type then come from the response headers, and tempFile marks
              // the copy for deletion after upload.
              if (Uri.TryCreate(value, UriKind.Absolute, out Uri uri) && uri.Scheme.StartsWith("http", StringComparison.OrdinalIgnoreCase)) {
                using HttpClient http = new HttpClient();
                ProgressUtils.Progress(progress, "Downloading from {0}", value);
                HttpResponseMessage response;
                try {
                  response = await http.GetAsync(uri, progress.GetCancellationToken()).ConfigureAwait(false);
                }
                catch (HttpRequestException e) {
                  // A network error rejects this row only, like an error status below.
                  errorMessage = $"\"{column.File}\": failed to fetch, {e.Message}";
                  break;
                }
                if (response.IsSuccessStatusCode) {
                  string? tempPath = null;
                  // If writing the download fails, the partial temp file is deleted and the
                  // exception is rethrown, so the whole table goes to the outer catch.
                  try {
                    tempFile = true;
                    fileName = Utilities.GetResponseFileName(uri, response.Content.Headers);
                    mimeType = response.Content.Headers.ContentType?.MediaType;
                    tempPath = Path.GetTempFileName();
                    using FileStream stream = File.OpenWrite(tempPath);
                    await response.Content.CopyToAsync(stream).ConfigureAwait(false);
                  }
                  catch {
                    Utilities.DeleteFiles(tempPath!);
                    tempPath = null;
                    throw;
                  }
                  value = tempPath;
                }
                else {
                  errorMessage = $"\"{column.File}\": failed to fetch, {response.ReasonPhrase}";
                  break;
                }
              }

              if (value.StartsWith("file://"))
                value = value.Substring(7);
              if (!Path.IsPathRooted(value))
                value = Path.Combine(basePath, value);
              FileInfo info = new FileInfo(value);
              if (info.Exists) {
                // The field value becomes "cid:<CID>", which points at the multipart part carrying
                // the same Content-ID.
                AttachmentFileInfo file = await AttachmentFileInfo.CreateAsync(info, fileName, mimeType, tempFile, api, progress).ConfigureAwait(false);
                record.Add(column.Database, $"cid:{file.CID}");
                files.Add(file);
                filesSize += file.Length;
              }
              else {
                errorMessage = $"\"{column.File}\": file \"{info.FullName}\" does not exist";
                break;
              }
            }
            // Clears the per-file progress message before the next row.
            ProgressUtils.Progress(progress, "");

            if (errorMessage is not null) {
              warn |= ReportBadRow(errorWriter, lineNumber, data, new InvalidDataException(errorMessage), progress);
              // Temp files already downloaded for the rejected row are deleted, since they will
              // never be uploaded.
              Utilities.DeleteFiles(files.Where(f => f.TempFile).Select(f => f.Path));
            }
            else {
              string dataString = JsonSerializer.Serialize(record, BackupRestoreJsonSerializerContext.RestApiDefault.DictionaryStringObject);
              // The size estimate is the JSON character count plus attachment lengths. For
              // example, 300 characters with a 1000-byte file gives 1300; a file the server
              // already has counts as 256.
              Int64 batchItemSize = dataString.Length + filesSize;
              // A row larger than the limit could never fit in any batch, so it is rejected on its
              // own.
              if (batchItemSize > uploadBatchSize) {
                warn |= ReportBadRow(errorWriter, lineNumber, data, new InvalidDataException($"Row size {batchItemSize} exceeds maximum of {uploadBatchSize} bytes"), progress);
                Utilities.DeleteFiles(files.Where(f => f.TempFile).Select(f => f.Path));
              }
              else {
                // The batch is flushed before the new row is added once 500 rows are pending or
                // the row would push it past the limit. With a 1000-byte limit, 800 pending and a
                // 300-byte row, the flush happens and a new batch starts at 300.
                if (pendingCount >= 500 || batchSize + batchItemSize > uploadBatchSize) {
                  ProgressUtils.RecordProgress(progress, totalCount, pendingCount);
                  // |= keeps a warning raised by an earlier bad row when the upload is clean.
                  warn |= await UpsertPendingRecordsAsync(api, table, dataBuffer, fileBuffer, csvBuffer, errorWriter, progress).ConfigureAwait(false);
                  // Temp files are deleted after each upload, whatever its outcome.
                  Utilities.DeleteFiles(fileBuffer.Where(f => f.TempFile).Select(f => f.Path));

                  dataBuffer.Clear();
                  fileBuffer.Clear();
                  csvBuffer.Clear();

                  totalCount += pendingCount;
                  pendingCount = 0;
                  batchSize = 0;
                }
                // Rows are joined with commas here; UpsertPendingRecordsAsync wraps the text in
                // brackets to form a JSON array.
                if (dataBuffer.Length != 0)
                  dataBuffer.AppendLine(",");
                dataBuffer.Append(dataString);
                fileBuffer.AddRange(files);
                // csvBuffer keeps each row's line number and raw fields in the same order as the
                // JSON, so server statuses can be mapped back by position.
                csvBuffer.Add(Tuple.Create(lineNumber, data));

                pendingCount++;
                batchSize += batchItemSize;
              }
            }
          }

          // Final flush for the rows still pending; the upsert does nothing when the buffer is
          // empty.
          ProgressUtils.RecordProgress(progress, totalCount, pendingCount);
          warn |= await UpsertPendingRecordsAsync(api, table, dataBuffer, fileBuffer, csvBuffer, errorWriter, progress).ConfigureAwait(false);
          Utilities.DeleteFiles(fileBuffer.Where(f => f.TempFile).Select(f => f.Path));
        }
      }
      catch (RestoreException) {
        throw;
      }
      catch (Exception ex) {
        // Only the first inner exception of an AggregateException is reported.
        if (ex is AggregateException)
          ex = ex.InnerException;
        // A failed table is never reported as restored, even when processing goes on.
        warn = true;
        if (ProgressUtils.Error(progress, Progress.Stage.Table, table, ex))
          throw new RestoreException(ex);
      }
      return !warn;
    }

    /// <summary>
    /// Sends one multipart/related request: a JSON array part first, then one part per queued
    /// attachment. Response statuses are matched to buffered rows by position, and only the first
    /// error of each is reported. If the request itself fails, every buffered row is written to the
    /// errors file with that exception.
    /// </summary>
    private static async Task<Boolean> UpsertPendingRecordsAsync(API api, string table, StringBuilder dataBuffer, List<AttachmentFileInfo> fileBuffer, List<Tuple<int, string[]>> csvBuffer, CsvWriter errorWriter, Progress? progress) {
      bool warn = false;
      if (dataBuffer.Length != 0) {
        try {
          using (MultipartContent content = new MultipartContent("related")) {
            content.Add(new StringContent($"[{dataBuffer}]", Encoding.UTF8, "application/json"));
            foreach (AttachmentFileInfo fileInfo in fileBuffer)
              content.Add(fileInfo.CreateContent());
            IEnumerable<UpsertStatus> response = await api.UpsertAsync(table, content, false, progress.GetCancellationToken()).ConfigureAwait(false);
            Int32 index = 0;
            foreach (UpsertStatus record in response) {
              if (record.Errors?.FirstOrDefault() is ErrorStatus error)
                warn = ReportBadRow(errorWriter, csvBuffer[index].Item1, csvBuffer[index].Item2, new ApiException(error), progress);
              index++;
            }
          }
          // Runs only after a successful request; the caller clears the buffers either way.
          dataBuffer.Clear();
        }
        catch (RestoreException) {
          throw;
        }
        catch (Exception ex) {
          foreach (Tuple<int, string[]> record in csvBuffer)
            warn = ReportBadRow(errorWriter, record.Item1, record.Item2, ex, progress);
        }
      }
      return warn;
    }

    /// <summary>
    /// A true return from ProgressUtils.Error aborts with RestoreException; otherwise the row's raw
    /// fields plus the message are appended to the errors file. Always returns true, so callers can
    /// OR the result into their warning flag.
    /// </summary>
    private static bool ReportBadRow(CsvWriter errorWriter, Int32 lineNumber, string[] data, Exception ex, Progress? progress) {
      if (ex is AggregateException)
        ex = ex.InnerException!;
      if (ProgressUtils.Error(progress, Progress.Stage.Record, $"Row #{lineNumber}", ex))
        throw new RestoreException(ex);

      foreach (string field in data)
        errorWriter.Write(field);
      errorWriter.Write(ex.Message);
      errorWriter.EndRecord();

      return true;
    }

    private static void ReplaceStarMapping(ref IEnumerable<Mapping.Column> columnMap, string[] header, LanlaNia.REST.Table tableDescription) {
      // Replace star mapping with the actual columns
      var firstMapping = columnMap.FirstOrDefault();
      // A leading "*" to "*" entry maps each header field to a database column of the same name
      // (compared case-sensitively here) that is not read-only and is Updatable, Key or
      // RecordOwner. The remaining entries then override by File name: an empty Database removes
      // the field, a match is replaced, and a new File is added. For example, header [Name, Notes]
      // with map [*:*, Notes:""] keeps only Name.
      if (firstMapping?.File == "*" && firstMapping.Database == "*") {
        List<Mapping.Column> newMap = new List<Mapping.Column>();
        foreach (string column in header) {
          foreach (LanlaNia.REST.Table.Column dbColumn in tableDescription.Columns) {
            if (dbColumn.Name != column || dbColumn.ReadOnly)
              continue;
            if (dbColumn.Kind != ColumnKind.Updatable && dbColumn.Kind != ColumnKind.Key && dbColumn.Kind != ColumnKind.RecordOwner)
              continue;
            newMap.Add(new Mapping.Column(column, dbColumn.Name, ColumnType.Unknown));
          }
        }
        foreach (Mapping.Column explicitMapping in columnMap.Skip(1)) {
          int found = newMap.FindIndex(x => x.File == explicitMapping.File);
          if (found < 0) {
            if (!string.IsNullOrEmpty(explicitMapping.Database))
              newMap.Add(explicitMapping);
          }
          else if (string.IsNullOrEmpty(explicitMapping.Database))
            newMap.RemoveAt(found);
          else
            newMap[found] = explicitMapping;
        }
        columnMap = newMap;
      }
    }

    /// <summary>
    /// Returns an array parallel to the header, where entry i is the mapping for field i, or null
    /// to skip it. Each mapping's Type is overwritten with the database column type, so the passed
    /// mapping objects are changed.
    /// </summary>
    private static Mapping.Column[] VerifyAndBuildColumnIndex(IEnumerable<Mapping.Column> columnMap, string[] dataHeader, LanlaNia.REST.Table tableDescription) {
      Mapping.Column?[] columnIndex = new Mapping.Column[dataHeader.Length];
      // When the first header field is "id" or "@row.id", the search for mapped fields starts at
      // the second one. Read-only DateCreated, CreatedBy, DateModified and LastModifiedBy columns
      // are then accepted and skipped, while any other read-only column is rejected.
      bool updateKeys = dataHeader.Length != 0 && (dataHeader[0] == "id" || dataHeader[0] == "@row.id");
      foreach (Mapping.Column column in columnMap) {
        // Array.IndexOf finds the first matching header field, so two mappings with the same File
        // share one slot and the later one wins.
        int fileIndex = Array.IndexOf(dataHeader, column.File, updateKeys ? 1 : 0);
        if (fileIndex < 0)
          throw new ArgumentException($"Column \"{column.File}\" is not found in the file");
        columnIndex[fileIndex] = column;

        LanlaNia.REST.Table.Column? dbColumn = tableDescription.Columns.FirstOrDefault(sc => string.Equals(sc.Name, column.Database, StringComparison.OrdinalIgnoreCase));
        if (dbColumn is null)
          throw new ArgumentException($"Column \"{column.Database}\" is not found in the database");
        if (dbColumn.ReadOnly)
          if (!updateKeys || (dbColumn.Kind != ColumnKind.DateCreated && dbColumn.Kind != ColumnKind.CreatedBy && dbColumn.Kind != ColumnKind.DateModified && dbColumn.Kind != ColumnKind.LastModifiedBy))
            throw new ArgumentException($"Column \"{column.Database}\" is not updateable");
          else
            columnIndex[fileIndex] = null!;

        column.Type = dbColumn.Type;
      }
      return columnIndex;
    }

    private class AttachmentFileInfo {
      /// <summary>
      /// Without a name from a download, a stored name like "r12c3-photo-R1.jpg" becomes
      /// "photo.jpg", and other names are kept as they are. The content id is a random GUID with a
      /// fixed domain suffix.
      /// </summary>
      public static async Task<AttachmentFileInfo> CreateAsync(FileInfo info, string fileName, string mimeType, Boolean tempFile, API api, Progress? progress) {
        if (fileName is null) {
          fileName = System.IO.Path.GetFileNameWithoutExtension(info.Name);
          Match m = Regex.Match(fileName, @"^r\d+c\d+-(.*)-R\d+$", RegexOptions.IgnoreCase);
          fileName = m.Success ? m.Groups[1].Value + info.Extension : info.Name;
        }
        AttachmentFileInfo f = new AttachmentFileInfo(fileName, info.FullName, Guid.NewGuid().ToString("N") + "@lanlania.net", info.Length) {
          MimeType = mimeType,
          TempFile = tempFile
        };

        try {
          ProgressUtils.Progress(progress, "Hashing file {0}", f.Name);
          long fileSize;
          string hash;
          using (FileStream stream = info.OpenRead())
            ComputeHash(stream, out fileSize, out hash);
          // If the server already holds a file of this size and SHA-256, only a reference is sent
          // and Length drops to 256 for batch sizing. IO and API errors while hashing are ignored,
          // and the file is then uploaded in full.
          if (await api.HasFileAsync(fileSize, hash, progress.GetCancellationToken()).ConfigureAwait(false)) {
            f.FileSize = fileSize;
            f.Hash = hash;
            f.Length = 256;
          }
        }
        catch (IOException) {
        }
        catch (ApiException) {
        }
        return f;
      }

      private static void ComputeHash(Stream stream, out long fileSize, out string hash) {
        // The length is read before hashing, and the digest is Base64-encoded.
        fileSize = stream.Length;
        using var algorithm = SHA256.Create();
        hash = Convert.ToBase64String(algorithm.ComputeHash(stream));
      }

      private AttachmentFileInfo(string name, string path, string cid, Int64 length) {
        this.Name = name;
        this.Path = path;
        this.CID = cid;
        this.Length = length;
      }

      public string Name { get; }
      public string? MimeType { get; private set; }
      public string Path { get; }
      public string CID { get; }
      public string? Hash { get; private set; }
      public Int64 FileSize { get; private set; }
      /// <summary>
      /// Length is used only to size batches; FileSize is the real size sent with a hash reference.
      /// </summary>
      public Int64 Length { get; private set; }
      public bool TempFile { get; private set; }

      /// <summary>
      /// A part for a known file has an empty body plus size and hash headers; otherwise the part
      /// streams the file from disk. The media type falls back to a guess from the name, and
      /// Content-ID is wrapped in angle brackets to match the row's "cid:" value.
      /// </summary>
      public HttpContent CreateContent() {
        HttpContent content;
        if (Hash is not null) {
          content = new ByteArrayContent(new byte[0]);
          content.Headers.Add("X-File-Size", FileSize.ToString());
          content.Headers.Add("X-File-SHA-256", Hash);
        }
        else
          content = new StreamContent(File.OpenRead(Path));
        content.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("attachment") {
          FileNameStar = Name
        };
        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(MimeType ?? Utilities.GetMimeType(Name));
        content.Headers.Add("Content-ID", "<" + CID + ">");
        return content;
      }
    }
  }
}
