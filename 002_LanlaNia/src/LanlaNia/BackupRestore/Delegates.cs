using System;

namespace LanlaNia.BackupRestore
{
    /// <summary>
    /// CRLF is 0 because it spans two characters; the other members carry their own character code
    /// so they can be cast directly to char.
    /// </summary>
    public enum LineBreakForm
    {
        CRLF,
        CR = '\r',
        LF = '\n',
        LS = '\u2028',
        PS = '\u2029'
    }

    public delegate void ProgressDelegate(string message);

    public delegate void MessageDelegate(string? message);

    /// <summary>
    /// Returns whether processing should continue after the error.
    /// </summary>
    public delegate bool ErrorDelegate(Progress.Stage stage, string message, Exception exception);

    public delegate void RecordProgressDelegate(int totalnumrecords, int current_pos, int numrecords);

    public delegate void TableProgressDelegate(int total, int ready, string tablename);
}
