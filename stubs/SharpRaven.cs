// Stand-in for the SharpRaven error-reporting client, which the registry does not serve. It reports to no
// service: each event or breadcrumb it receives is written as one line to System.Diagnostics.Trace.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace SharpRaven.Data
{
    public enum ErrorLevel
    {
        Error,
        Info
    }

    public enum BreadcrumbLevel
    {
        Debug,
        Info,
        Error
    }
}

namespace SharpRaven
{
    public class RavenClient
    {
        public void Capture(string message, Exception exception, IDictionary<string, string> extra, Data.ErrorLevel level)
        {
            Trace.WriteLine($"[error report] {level} {message}" + (exception == null ? "" : ": " + exception.GetType().FullName + ": " + exception.Message) + Format(extra));
        }

        public void AddTrail(string category, string message, IDictionary<string, string> data, Data.BreadcrumbLevel level)
        {
            Trace.WriteLine($"[breadcrumb] {level} {category}" + (message == null ? "" : ": " + message) + Format(data));
        }

        private static string Format(IDictionary<string, string> values)
        {
            return values == null ? "" : " {" + string.Join(", ", values.Select(pair => pair.Key + "=" + pair.Value)) + "}";
        }
    }
}
