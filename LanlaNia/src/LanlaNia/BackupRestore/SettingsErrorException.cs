/*
 * Reports an invalid configuration value; LoadConfiguration throws it with a message naming the
 * key.
 */
using System;

namespace LanlaNia.BackupRestore
{
    public class SettingsErrorException : Exception
    {
        public SettingsErrorException(string message) : base(message)
        {
        }
    }
}
