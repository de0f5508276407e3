using SharpRaven;
using SharpRaven.Data;
using System;
using System.Collections.Generic;

namespace java_launcher_wpf.Classes
{
    /// <summary>
    /// Extra data attached to an error report or a breadcrumb.
    /// </summary>
    public class Extra : Dictionary<string, string> { }

    /// <summary>
    /// Error reports (Capture) and breadcrumbs (Event), handed to the error-reporting client.
    /// </summary>
    public static class Sentry
    {
        private static readonly RavenClient Client = new RavenClient();

        public static void Capture(string message, Exception e, Extra extra = null, ErrorLevel level = ErrorLevel.Error)
        {
            Client.Capture(message, e, extra, level);
        }

        public static void Capture(string message, Extra extra, ErrorLevel level)
        {
            Client.Capture(message, null, extra, level);
        }

        public static void Event(string category, Extra data, BreadcrumbLevel level)
        {
            Client.AddTrail(category, null, data, level);
        }

        public static void Event(string category, string message, BreadcrumbLevel level)
        {
            Client.AddTrail(category, message, null, level);
        }
    }
}
