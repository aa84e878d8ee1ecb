/*
 * Shared enums for license state and log entry categories.
 */
namespace DraneLia
{
    using Microsoft.Win32;
    using System.Diagnostics;
    using System.Security.Cryptography;
    using System.Windows;
    using System.Windows.Controls;

    public enum LicenseStatus
    {
        Invalid   = 0,
        Valid     = 1,
        Unknown   = 2,
    };

    public enum LogEntryType // this must match runtime error types
    {
        Error     = 1,
        Info      = 2,
        Warning   = 3,
        Debug     = 4,
        /// <summary>
        /// All evaluates to 7: 1|2 is 3, 3|3 stays 3, 3|4 is 7.
        /// </summary>
        All       = Error | Info | Warning | Debug,
    };
}
