using System;
using System.Threading;

namespace LanlaNia.BackupRestore {

  /// <summary>Delegate called with text messages. </summary>
  public delegate void MessageDelegate(string message);

  /// <summary>Delegate called with progress messages. </summary>
  public delegate void ProgressDelegate(string message);

  /// <summary>Delegate called with progress indicator values for tables.</summary>
  public delegate void TableProgressDelegate(int countFrom, int countTo, string tableName);

  /// <summary>Delegate called with progress indicator values for records.</summary>
  public delegate void RecordProgressDelegate(int blockStart, int blockLength, int totalRecords);

  /// <summary>Delegate called with error description. Returns <c>true</c> if the operation can continue.</summary>
  public delegate bool ErrorDelegate(Progress.Stage stage, string name, Exception ex);

  /// <summary>
  /// Provides methods for progress handling.
  /// </summary>
  public class Progress {

    /// <summary>Stage of the backup/restore operation.</summary>
    public enum Stage { Application, Table, Record, Attachment, Initialization, Other, TableSchema };

    /// <summary>Event to be invoked in case of errors; the event is optional.</summary>
    public ErrorDelegate OnError;
    /// <summary>Event to be invoked when a progress message is available; the event is optional.</summary>
    public ProgressDelegate OnProgress;
    /// <summary>Event to be invoked when a progress indicator values are available for tables; the event is optional.</summary>
    public TableProgressDelegate OnTableProgress;
    /// <summary>Event to be invoked when a progress indicator values are available for records; the event is optional.</summary>
    public RecordProgressDelegate OnRecordProgress;
    /// <summary>Event to be invoked when a warning message is available; the event is optional.</summary>
    public MessageDelegate OnMessage;

    /// <summary>
    /// A cancellation token that can be set to cancel a backup or restoring of the data.
    /// </summary>
    public CancellationToken CancellationToken;

    /// <summary>The default constructor.</summary>
    public Progress() {}
  }

  /// <summary>
  /// <see cref="Progress"/> extension methods.
  /// </summary>
  public static class ProgressUtils {

    /// <summary>Gets the cancellation token.</summary>
    public static CancellationToken GetCancellationToken(this Progress po) {
      // Without a Progress object, an uncancellable default token is returned.
      return po==null ? new CancellationToken() : po.CancellationToken;
    }

    /// <summary>Invokes the <c>OnProgress</c> event, if assigned.</summary>
    /// <param name="po">This object.</param>
    /// <param name="format">Message format.</param>
    /// <param name="args">Message arguments.</param>
    public static void Progress(this Progress po, string format, params object[] args) {
      // All helpers accept a null Progress and do nothing, so callers need not check.
      if(po!=null)
        po.OnProgress?.Invoke(string.Format(format, args));
    }

    /// <summary>Invokes the <c>OnTableProgress</c> event, if assigned.</summary>
    /// <param name="po">This object.</param>
    /// <param name="from">Current counter value.</param>
    /// <param name="to">Maximum counter value.</param>
    /// <param name="tableName">Current table name.</param>
    public static void TableProgress(this Progress po, int from, int to, string tableName) {
      if(po!=null) {
        po.OnTableProgress?.Invoke(from, to, tableName);
      }
    }

    /// <summary>Invokes the <c>OnRecordProgress</c> event, if assigned.</summary>
    /// <param name="po">This object.</param>
    /// <param name="blockStart">Index of the first record of the current block.</param>
    /// <param name="blockLength">Number of records in the current block.</param>
    /// <param name="totalRecords">Number of all records, 0 if not known.</param>
    public static void RecordProgress(this Progress po, int blockStart, int blockLength, int totalRecords = 0) {
      if(po!=null) {
        po.OnRecordProgress?.Invoke(blockStart, blockLength, totalRecords);
      }
    }

    /// <summary>Invokes the <c>OnMessage</c> event, if assigned.</summary>
    /// <param name="po">This object.</param>
    /// <param name="format">Message format.</param>
    /// <param name="args">Message arguments.</param>
    public static void Warning(this Progress po, string format, params object[] args) {
      if(po!=null)
        po.OnMessage?.Invoke(string.Format(format, args));
    }

    /// <summary>Invokes the <c>OnError</c> event, if assigned.</summary>
    /// <param name="po">This object.</param>
    /// <param name="stage">The stage of processing.</param>
    /// <param name="item">Table or top-level object know at the moment.</param>
    /// <param name="ex">Exception to report.</param>
    public static bool Error(this Progress po, Progress.Stage stage, string item, Exception ex) {
      // With no handler, errors are treated as continuable.
      return po?.OnError==null ? true : po.OnError(stage, item, ex);
    }
  }
}
