/*
 * Wraps another exception as a restore failure, reusing its message and keeping it as the inner
 * exception.
 */
using System;

namespace LanlaNia.BackupRestore
{
    public class RestoreException : Exception
    {
        public RestoreException(Exception inner)
            : base(inner.Message, inner)
        {
        }
    }
}
