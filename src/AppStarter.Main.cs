/*
 * Entry point that fills the shared Options from a "tl.pbargs" file, if present, and then from the
 * command line, so command-line values are applied after the file's. CheckAction may hand off to a
 * copied child executable and end this process. Otherwise a named mutex, waited on for up to five
 * seconds, lets only one process at a time run AppWpf.Main. OnResolveAssembly has the
 * AssemblyResolve handler signature and loads a requested assembly from this assembly's embedded
 * resources.
 */
using CommandLine;
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;

namespace java_launcher_wpf
{
    public partial class AppStarter
    {
        /// <summary>
        /// The mutex is named, so every process on the machine opening the same name shares it. It
        /// is created without initial ownership, so Main must acquire it with WaitOne before using
        /// it.
        /// </summary>
        public static readonly Mutex InstanceMutex = new Mutex(false, "tlpb");
        public static AppOptions Options { get; private set; }

        [STAThread]
        public static void Main(string[] args)
        {
            ConfigureLogging();
            Options = new AppOptions();

            DebugInfo("hi!");

            if (File.Exists("tl.pbargs"))
            {
                DebugInfo("parsing tl.pbargs");
                // A null separator array splits on any whitespace, and RemoveEmptyEntries drops
                // the blanks between runs, so newlines and repeated spaces in the file are
                // accepted.
                Parser.Default.ParseArguments(File.ReadAllText("tl.pbargs").Split((char[])null, StringSplitOptions.RemoveEmptyEntries), Options);
            }

            DebugInfo("parsing arguments");
            // This runs second on the same Options instance, so the file's values are applied
            // first and the real arguments after them.
            Parser.Default.ParseArguments(args, Options);

            if (CheckAction())
            {
                DebugInfo("Exiting");
                return;
            }

            DebugInfo("Starting");

            // Waits at most 5000 ms for another holder to release the mutex; on timeout the error
            // box is shown instead of the UI.
            if (InstanceMutex.WaitOne(5000))
            {
                try
                {
                    AppWpf.Main();
                }
                catch (Exception e)
                {
                    Classes.Sentry.Capture("Cannot start wpf", e);
                }
                finally
                {
                    // Release only happens on the branch where WaitOne returned true, because
                    // releasing a mutex this thread does not own throws.
                    InstanceMutex.ReleaseMutex();
                }
            }
            else
            {
                MessageBox.Show("TL preboot already running. Close it and try again.", "Only one instance allowed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private static Assembly OnResolveAssembly(object sender, ResolveEventArgs args)
        {
            Assembly thisAssembly = Assembly.GetExecutingAssembly();
            AssemblyName assemblyName = new AssemblyName(args.Name);

            var path = assemblyName.Name + ".dll";
            // An assembly with a specific culture is looked up under a culture folder. For
            // example, "Foo.resources, Culture=de" becomes the resource name
            // "de\Foo.resources.dll".
            if (assemblyName.CultureInfo.Equals(CultureInfo.InvariantCulture) == false)
            {
                path = String.Format(@"{0}\{1}", assemblyName.CultureInfo, path);
            }

            using (Stream stream = thisAssembly.GetManifestResourceStream(path))
            {
                // Returning null tells the runtime this handler could not supply the assembly.
                if (stream == null)
                    return null;

                byte[] assemblyRawBytes = new byte[stream.Length];
                stream.Read(assemblyRawBytes, 0, assemblyRawBytes.Length);
                return Assembly.Load(assemblyRawBytes);
            }
        }
    }
}
