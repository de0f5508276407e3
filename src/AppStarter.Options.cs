/*
 * Decides whether this process shows the UI or relaunches a copy of itself. If neither --sourceExe
 * nor a .config file beside the running exe is present, it copies the exe into an AppData folder
 * named after its own SHA-256 hash. It then writes a runtime config next to the copy and starts
 * the copy with the forwarded options plus --sourceExe, so that copy takes the UI path. The folder
 * named by --oldExe is deleted first. AppOptions holds the parsed switches, and DebugInfo shows
 * each step as a message box only in debug mode.
 */
using CommandLine;
using CommandLine.Text;

using System;
using System.IO;
using System.Windows;

namespace java_launcher_wpf
{
    public partial class AppStarter
    {
        /// <summary>
        /// Returns true when Main must exit without showing the UI. Cleanup of the old folder
        /// always runs first, even when this process goes on to the UI.
        /// </summary>
        private static bool CheckAction()
        {
            DebugInfo("CheckAction()");
            RemoveOldExeTemp();

            if (FirstRunCheckConfig())
                return true;
            
            return false;
        }

        private static void RemoveOldExeTemp()
        {
            // OldExe is treated as a hash rather than a path: it only names a folder through
            // GetHashedDir.
            if (Options.OldExe != null)
            {
                DebugInfo("Removing old exe from temp");
                var dir = GetHashedDir(Options.OldExe);
                if (System.IO.Directory.Exists(dir))
                {
                    // Makes up to five delete attempts, sleeping one second after each failure,
                    // including the last one. A success breaks out of the loop, and only the fifth
                    // failure is reported to Sentry.
                    for (var i = 0; i < 5; ++i)
                    {
                        DebugInfo("exists, removing (" + i + ")");
                        try
                        {
                            System.IO.Directory.Delete(dir, true);
                        }
                        catch (Exception e)
                        {
                            DebugInfo(e.Message);
                            System.Threading.Thread.Sleep(1000);
                            if (i == 4)
                                Classes.Sentry.Capture("Cannot remove old exe", e);
                            continue;
                        }
                        
                        break;
                    }
                }
                else
                {
                    DebugInfo("does not exist:" + dir);
                }
            }
        }

        private static bool FirstRunCheckConfig()
        {
            // A process started with --sourceExe is already the relaunched copy, so it goes on to
            // the UI.
            if (Options.SourceExe != null)
            {
                DebugInfo("Got Source Exe");
                return false;
            }
            DebugInfo("No Source Exe");

            var myExe = Util.GetCurrentExe();
            var configFile = myExe + ".config";
            // A config file next to the running exe also skips the relaunch. The copy gets such a
            // file written below.
            if (System.IO.File.Exists(configFile))
            {
                DebugInfo("config file found");
                return false;
            }
            DebugInfo("no config file");

            // The folder is keyed by the current exe's SHA-256, so each distinct build gets its
            // own folder and relaunches of the same build reuse it.
            var childExeHashedDir = GetHashedDir(Util.GetCurrentExeSha256());
            DebugInfo("creating folder: " + childExeHashedDir);
            System.IO.Directory.CreateDirectory(childExeHashedDir);
            var childExe = childExeHashedDir + System.IO.Path.DirectorySeparatorChar + System.IO.Path.GetFileName(myExe);
            var childExeConfig = childExe + ".config";

            try
            {
                if (System.IO.File.Exists(childExe))
                {
                    DebugInfo("file exists: " + childExe);
                    // An existing copy is kept only when its hash equals the running exe's hash.
                    // Otherwise it is overwritten with a fresh copy.
                    var destSha = Sha256Hash.ComputeSha256Hash(new System.IO.FileInfo(childExe));
                    
                    if (Sha256Hash.CompareSha256(destSha, Util.GetCurrentExeSha256()))
                    {
                        DebugInfo("file okay!");
                    }
                    else
                    {
                        DebugInfo("file not okay!");
                        System.IO.File.Copy(myExe, childExe, true);
                    }
                }
                else
                {
                    DebugInfo("creating exe: " + childExe);
                    System.IO.File.Copy(myExe, childExe);
                }

                DebugInfo("creating exe config: " + childExeConfig);
                // The config is rewritten on every relaunch. It lists v4.0 with the .NET 4.5 sku,
                // plain v4.0 and v2.0.50727 as supported runtimes.
                System.IO.File.WriteAllText(childExeConfig,
                "<?xml version=\"1.0\" encoding=\"utf-8\" ?><configuration><startup><supportedRuntime version=\"v4.0\" sku=\".NETFramework,Version=v4.5\"/><supportedRuntime version=\"v4.0\"/><supportedRuntime version=\"v2.0.50727\"/></startup></configuration>"
                );
            }
            catch (Exception e)
            {
                MessageBox.Show("Cannot create temporary executable: " + Util.ToString(e), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                DebugInfo("Error: " + e);
                Classes.Sentry.Capture("Cannot create temporary exe", e);
                // Returning true after a copy or write failure makes Main exit, so no UI runs in
                // this process either.
                return true;
            }

            // The write probe targets the source exe, not the copy.
            var adminRequired = IsAdministratorRequired(myExe);
            DebugInfo("admin required: " + adminRequired);

            DebugInfo("starting");
            var starter = new ProcessStarter(childExe);


            Options.PassArgumentsToStarter(starter);
            // --sourceExe makes the child take the early return above, which stops it from
            // relaunching again. OldExe is not forwarded by PassArgumentsToStarter.
            starter.AddArgument("--sourceExe", myExe);

            

            if (adminRequired)
            {
                starter.AsAdmin = true;
            }

            var childProcess = new System.Diagnostics.Process()
            {
                StartInfo = starter.Build(),
                
            };

            try
            {
                childProcess.Start();
            } catch (Exception e) {
                DebugInfo("cannot start process: " + e.Message);
                Classes.Sentry.Capture("cannot start child process", e);
                // A failed start also returns true, so this process ends without UI.
                return true;
            }

            if (AppStarter.Options.Debug)
            {
                // Only in debug mode does this process block until the child exits, so that it can
                // show the exit code.
                childProcess.WaitForExit();
                DebugInfo("exited: " + childProcess.ExitCode);
            }

            return true;
        }

        private static string GetHashedDir(string hash)
        {
            // Builds "<AppData>\.garteren\bootstrap_win\<hash>", for example
            // "<AppData>\.garteren\bootstrap_win\abc" for hash "abc". The hash is appended
            // unchecked.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".garteren\\bootstrap_win\\" + hash);
        }

        /// <summary>
        /// An administrator never needs elevation. Otherwise a write probe on the path decides.
        /// UnauthorizedAccessException yields true, while IOException (such as the exe being in
        /// use) falls through to false, and any other exception also yields false.
        /// </summary>
        private static bool IsAdministratorRequired(string path)
        {
            if (Util.IsUserAdministrator())
            {
                DebugInfo("User is Administator");
                return false;
            } else {

                try {
                    Util.TryWrite(path);
                } catch (UnauthorizedAccessException e) {
                    DebugInfo("not writable because access is restricted. admin required! " + Util.ToString(e));
                    return true;
                } catch (IOException e) {
                    DebugInfo("not writable because we're running this process? make sense. " + Util.ToString(e));
                } catch (Exception e) {
                    DebugInfo("unknown exception for " + path + "; exception:" + Util.ToString(e));
                    return false;
                }
            }

            return false;
        }

        private static void DebugInfo(string message)
        {
            // Requires Options to be assigned; Main assigns it before its first DebugInfo call.
            // Each modal box blocks until it is dismissed.
            if (Options.Debug)
            {
                MessageBox.Show(message);
            }
        }
    }

    /// <summary>
    /// CommandLineParser fills these properties from --name switches. String options stay null and
    /// bool switches stay false when they are absent.
    /// </summary>
    public class AppOptions
    {
        [Option("debug", HelpText = "Enable debug mode")]
        public bool Debug { get; set; }

        [Option("skipUpdate", HelpText = "Skip minor update, if available")]
        public bool SkipUpdate { get; set; }

        [Option("bootstrap", HelpText = "Location for bootstrap.jar")]
        public string BootstrapFile { get; set; }

        [Option("jreDir", HelpText = "Directory storing available JREs")]
        public string JreDir { get; set; }

        [Option("jre", HelpText = "Use specified JRE")]
        public string Jre { get; set; }

        [Option("skipBootstrapUpdate", HelpText = "Skip bootstrap.jar validation")]
        public bool SkipBootstrapUpdate { get; set; }

        [Option("sourceExe", HelpText = "(Internal) Source EXE")]
        public string SourceExe { get; set; }

        [Option("oldExe", HelpText = "(Internal) Old EXE checksum")]
        public string OldExe { get; set; }

        /// <summary>
        /// The parser records parsing errors here, and GetUsage reads them through
        /// DefaultParsingErrorsHandler.
        /// </summary>
        [ParserState]
        public IParserState LastParserState { get; set; }

        [HelpOption]
        public string GetUsage()
        {
            return HelpText.AutoBuild(this,
                (HelpText current) => HelpText.DefaultParsingErrorsHandler(this, current), false);
        }

        /// <summary>
        /// Forwards only the options that are set, as flag or flag-value pairs. SourceExe and
        /// OldExe are never forwarded here.
        /// </summary>
        public void PassArgumentsToStarter(ProcessStarter starter)
        {
            if (starter == null) throw new ArgumentNullException("starter");

            if (BootstrapFile != null)
                starter.AddArgument("--bootstrap", this.BootstrapFile);
            
            if (JreDir != null)
                starter.AddArgument("--jreDir", this.JreDir);
            
            if (Jre != null)
                starter.AddArgument("--jre", this.Jre);
            
            if (Debug)
                starter.AddArgument("--debug");
            
            if (SkipBootstrapUpdate)
                starter.AddArgument("--skipBootstrapUpdate");

            if (this.SkipUpdate)
                starter.AddArgument("--skipUpdate");
            
        }
    }
}
