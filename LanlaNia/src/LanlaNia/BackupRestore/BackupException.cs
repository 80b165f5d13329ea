/*
 * Wraps an exception, reusing its message and keeping it as inner.
 */
namespace LanlaNia.BackupRestore {

  [System.Serializable]
  public class BackupException : System.Exception {

    public BackupException(System.Exception ex)
      : base(ex.Message, ex) {
    }
  }
}
