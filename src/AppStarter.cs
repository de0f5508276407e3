/*
 * Exception types for the launcher. AppInterruptor and its subclasses stop a run with a key
 * message ("Cancelled", "RestartRequired"). AppException carries a locale key plus optional
 * appended text, and DownloadException uses the task name as its message.
 */
using CommandLine;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Windows;

namespace java_launcher_wpf
{
    public class AppInterruptor : Exception
    {
        /// <summary>
        /// KeyMessage always equals the constructor's message, for example "Cancelled" for
        /// AppInterruptedException.
        /// </summary>
        public readonly string KeyMessage;
        public AppInterruptor(string message) : base(message)
        {
            KeyMessage = message;
        }
    }

    public class AppInterruptedException : AppInterruptor
    {
        public AppInterruptedException() : base("Cancelled") { }
    }

    public class AppUpdateRestartRequiredInterruptor : AppInterruptor
    {
        public AppUpdateRestartRequiredInterruptor(FileInfo file)
            : base("RestartRequired")
        {

        }
    }

    public class AppException : Exception
    {

        public readonly string LocaleKey;
        public readonly string AppendMessage;

        public AppException(string localeKey, string appendMessage, string message) : base(message)
        {
            LocaleKey = localeKey;
            AppendMessage = appendMessage;
        }

        /// <summary>
        /// AppendMessage is left null by this overload.
        /// </summary>
        public AppException(string localeKey, string message) : this(localeKey, null, message) { }

    }

    public class DownloadException : IOException
    {
        public DownloadException(string taskName) : base(taskName) { }
    }
}
