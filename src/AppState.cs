/*
 * Immutable snapshot of a run's status: text, progress and whether work continues, with outcome
 * flags derived once from the exception.
 */
using System;
using System.Runtime.CompilerServices;

namespace java_launcher_wpf
{
    public class AppState
    {
        protected internal AppState(App app, string message, string appendMessage, int progress, bool working, Exception e)
        {
            Instance = app;
            Message = message;
            AppendMessage = appendMessage;
            Progress = progress;
            Working = working;
            // Succeeded needs both a finished run and no error. For example, working=false with
            // e=null gives Succeeded true, while any exception gives false. Cancelled is true only
            // for AppInterruptedException or its subclasses.
            Succeeded = !working && (e == null);
            Cancelled = e is AppInterruptedException;
            Error = e;
        }
        /// <summary>
        /// The public constructor leaves Instance null.
        /// </summary>
        public AppState(string message, string appendMessage, int progress, bool working, Exception e)
            : this(null, message, appendMessage, progress, working, e) { }

        public readonly App Instance;

        public readonly String Message;
        public readonly String AppendMessage;
        public readonly Int32 Progress;
        public readonly Boolean Working;

        public readonly Boolean Succeeded;
        public readonly Boolean Cancelled;
        public readonly Exception Error;
    }
}
