/*
 * Runs one launch: it fetches signed update metadata from a mirror list, replaces its own exe when
 * the remote checksum differs, makes sure the selected JRE and the bootstrap jar are present, then
 * runs the bootstrap jar under that JRE and follows its output. Start runs these steps in order on
 * the calling thread. Each step publishes progress by replacing the State object under a shared
 * lock, and any exception ends in a final non-working State. Stop may come from another thread: it
 * sets a cancelled flag and cancels whichever downloader, Java manager task or bootstrap process
 * is current, and the CheckStopped calls between steps turn the flag into an interruption
 * exception. The fetched metadata stays in a temp file whose path is handed to the bootstrap and
 * removed once it is no longer needed.
 */
using ICSharpCode.SharpZipLib.Zip;
using java_launcher_wpf.Classes;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;

namespace java_launcher_wpf
{
    /// <summary>
    /// App handles main lifecycle of the entire update.
    /// During the lifecycle it sends events to the <see cref="IAppUserInterface"/>, 
    /// so if you want, you can create your own UI.
    /// </summary>
    public class App
    {
        /// <summary>
        /// log4net logger.
        /// </summary>
        private static ILog LOGGER = LogManager.GetLogger(typeof(App));

        /// <summary>
        /// Version of this updater launcher. Determined by Version resource of current App.
        /// </summary>
        public static readonly SemVersion VERSION = SemVersion.Parse(GetResource("Version"), false);

        /// <summary>
        /// Read from the WPF application resources, like VERSION. Static field initializers run in
        /// textual order, so these are set before UPDATE_LIST interpolates SHORT_BRAND into the
        /// mirror URLs; moving them below it would build URLs with an empty segment.
        /// </summary>
        public static readonly string BRAND = GetResource("Brand");
        public static readonly string SHORT_BRAND = GetResource("ShortBrand");

        /// <summary>
        /// List of remote locations, which should serve JSON for updates.
        /// </summary>
        public static readonly ReadOnlyCollection<string> UPDATE_LIST = new List<string>
        {
            $"https://mirror1.example/app/{SHORT_BRAND}/bootstrap.json.mgz.signed",
            $"https://mirror2.example/{SHORT_BRAND}/bootstrap.json.mgz.signed",
            $"https://mirror3.example/{SHORT_BRAND}/bootstrap.json.mgz.signed",
            $"https://mirror4.example/{SHORT_BRAND}/bootstrap.json.mgz.signed"
        }.AsReadOnly();

        /// <summary>
        /// File where Bootstrap is supposed to be located.
        /// </summary>
        public readonly FileInfo BootstrapFile;
        /// <summary>
        /// Directory where all the JREs should be located.
        /// </summary>
        public readonly DirectoryInfo JreManagerDir;
        /// <summary>
        /// Current JRE selected by user. Default is same architecture as current processor.
        /// </summary>
        public readonly string SelectedJre;

        /// <summary>
        /// Exe file you're running this updater from.
        /// </summary>
        private string SourceExe;
        /// <summary>
        /// Options that were parsed from cli.
        /// </summary>
        private AppOptions Options;

        /// <summary>
        /// State of this App.
        /// </summary>
        public AppState State { get; private set; } = null;
        /// <summary>
        /// Reference to the UI which you chose during initialization.
        /// </summary>
        private IAppUserInterface UserInterface;

        /// <summary>
        /// Bootstrap version JSON. Changes whenever the new update arrives.
        /// </summary>
        public string BootstrapVersion { get; private set; }
        /// <summary>
        /// Launcher name. Changes whenever the new update arrives.
        /// </summary>
        public string LauncherNameVersion { get; private set; }
        /// <summary>
        /// Current task which JavaManager currently works on.
        /// </summary>
        private JavaManagerTask CurrentJavaManagerTask = null;
        /// <summary>
        /// Path of temporary file containing update JSON.
        /// </summary>
        private string UpdateMetaFile = null;
        /// <summary>
        /// Process instance of running Bootstrap Java.
        /// </summary>
        private Process BootstrapJavaProcess = null;
        /// <summary>
        /// Cancelled state.
        /// </summary>
        private bool Cancelled = false;

        /// <summary>
        /// Serializes every State replacement, because progress arrives from the bootstrap output
        /// thread and install progress events while the worker thread may be setting an error or
        /// done state.
        /// </summary>
        private object notifyLock = new object();

        /// <summary>
        /// Current file downloader.
        /// </summary>
        private FileDownloader CurrentFileDownloader = null;

        /// <summary>
        /// Win32 call returning the OEM code page; CheckCannotStart compares it with the one value
        /// it refuses to run under.
        /// </summary>
        [DllImport("Kernel32.dll", EntryPoint = "GetOEMCP")]
        public static extern uint GetOEMCP();

        /// <summary>
        /// Throws on a null options or UI argument. Any path option left null gets a default under
        /// GetTLDir, e.g. the jar at &lt;work dir&gt;\bin\bootstrap\&lt;SHORT_BRAND&gt;.jar and
        /// JREs under &lt;work dir&gt;\jre.
        /// </summary>
        public App(AppOptions options, IAppUserInterface userInterface)
        {
            LOGGER.Debug("initializing");

            this.Options = options ?? throw new ArgumentNullException(nameof(options));
            this.UserInterface = userInterface ?? throw new ArgumentNullException(nameof(userInterface));

            this.BootstrapFile = options.BootstrapFile == null ? null : new FileInfo(options.BootstrapFile);
            this.JreManagerDir = options.JreDir == null ? null : new DirectoryInfo(options.JreDir);
            this.SelectedJre = options.Jre;
            this.SourceExe = options.SourceExe;

            var tlDir = GetTLDir();
            var sep = Path.DirectorySeparatorChar;

            if(this.BootstrapFile == null)
            {
                this.BootstrapFile = new FileInfo(tlDir + sep + "bin" + sep + "bootstrap" + sep + SHORT_BRAND + ".jar");
                LOGGER.Debug("setting bootstrap file location: " + this.BootstrapFile.FullName);
            }
            if (this.JreManagerDir == null)
            {
                this.JreManagerDir = new DirectoryInfo(tlDir + sep + "jre");
                LOGGER.Debug("setting jre manager location: " + this.JreManagerDir.FullName);
            }
            if(this.SelectedJre == null)
            {
                // Chosen by the bitness of this process, not of the OS, so a 32-bit process on
                // 64-bit Windows selects "win86".
                this.SelectedJre = Util.Is64BitProcess() ? "win64" : "win86";
                LOGGER.Debug("setting jre: " + this.SelectedJre);
            }
        }

        /// <summary>
        /// Takes the options already stored on AppStarter.Options.
        /// </summary>
        public App(IAppUserInterface userInterface)
            :this(AppStarter.Options, userInterface) { }

        /// <summary>
        /// Starts lifecycle of this App.
        /// </summary>
        public void Start()
        {
            // Start does not rethrow: the caller reads the outcome from State. Only unexpected
            // exception types go to Sentry; the known app, download and interruption types just
            // become an error state.
            try
            {
                DoWork();
            } catch (Exception ex)
            {
                if (!(ex is AppException) && !(ex is DownloadException) && !(ex is AppInterruptor))
                {
                    Sentry.Capture("General exception", ex, null, SharpRaven.Data.ErrorLevel.Error);
                }

                notifyErrored(ex);
            }
        }

        private void DoWork()
        {
            LOGGER.Info("Starting");

            // Must run first: notifyProgress, notifyDone, CheckStopped and Stop all do nothing
            // while State is null, so without it no progress would show and the run could not be
            // cancelled.
            notifyStarted();

            // Null when every mirror failed. The self-update check then reports no update, and
            // GetProperBootstrap falls back to the jar already on disk.
            var updateMeta = this.FetchUpdate();
            LOGGER.Info(updateMeta == null ? "No update info is available" : "Update info was fetched successfully");
            // True means control passed to a restarted exe, or the user saved a new copy. JRE and
            // bootstrap setup are skipped, and notifyDone is not reached, so State keeps its last
            // working progress. Bootstrap is not launched then, so the fetched meta file would
            // never be handed over and is removed now.
            if (this.ApplyUpdateIfAvailable(updateMeta))
            {
                if(this.UpdateMetaFile != null && File.Exists(this.UpdateMetaFile))
                {
                    File.Delete(this.UpdateMetaFile);
                }
                return;
            }

            // Runs after the update step, so a newer exe can still be installed even when this
            // code page blocks launching Java. Returning here skips notifyDone, so State keeps its
            // last working progress.
            if (this.CheckCannotStart())
            {
                return;
            }

            var properJre = this.GetProperJre(updateMeta);
            LOGGER.Info("JRE: " + properJre?.displayVersion);

            // Every path of GetProperBootstrap that returns gives BootstrapFile itself, which
            // StartBootstrapJava reads directly; the returned value is only logged.
            var properBootstrap = this.GetProperBootstrap(updateMeta);
            LOGGER.Info("Bootstrap: " + properBootstrap);

            // Blocks until the bootstrap process exits or sends its dispose event.
            this.StartBootstrapJava(properJre);

            notifyDone();
        }

        /// <summary>
        /// Tries the mirrors in list order and returns the first metadata that parses. Each attempt
        /// gets its own temp file: it is deleted on failure, or kept as UpdateMetaFile on success.
        /// Returns null once all four mirrors fail.
        /// </summary>
        private UpdateMeta FetchUpdate()
        {
            foreach(var url in UPDATE_LIST)
            {
                // Checked before each mirror, so a cancel takes effect between attempts.
                CheckStopped();
                string tempFile = Path.GetTempFileName();
                notifyProgress("FetchingUpdateInfo", -1);
                UpdateMeta meta;
                try
                {
                    meta = UpdateMeta.Fetch(new Uri(url), true, tempFile);
                } catch(Exception ex)
                {
                    LOGGER.Error("Could not fetch update from " + url, ex);
                    File.Delete(tempFile);
                    Sentry.Capture(
                        "Update url not available", 
                        ex,
                        new Extra { { "url", url } }, 
                        SharpRaven.Data.ErrorLevel.Error
                    );
                    continue;
                }
                // Holds the metadata's version until the running bootstrap reports its own version
                // event.
                this.BootstrapVersion = meta.bootstrap_java.version.ToString();
                this.UpdateMetaFile = tempFile;
                return meta;
            }

            return null;
        }

        /// <summary>
        /// True means this run must end here: another exe was started, or the user went through the
        /// save step. The skip option, null metadata and a matching checksum all return false, so
        /// the launch continues with the current exe.
        /// </summary>
        private bool ApplyUpdateIfAvailable(UpdateMeta updateMeta)
        {
            if (this.Options.SkipUpdate)
            {
                LOGGER.Info("Update skipped due to --skipUpdate");
                return false;
            }

            if (!this.IsUpdateAvailable(updateMeta))
            {
                LOGGER.Info("No update available");
                return false;
            }

            notifyProgress("Updating", -1);

            if (this.SourceExe == null)
            {
                LOGGER.Info("Source exe is not present, asking user to assist");
                return this.UserAssistedSelfUpdate(updateMeta);
            }

            LOGGER.Info("Self update started");
            return this.DoSelfUpdate(updateMeta);
        }

        /// <summary>
        /// Refuses to update unless the running exe and SourceExe hash equal, throwing
        /// SourceExeMismatch otherwise. It downloads the new exe, has Updater write it over
        /// SourceExe, then restarts from SourceExe.
        /// </summary>
        private bool DoSelfUpdate(UpdateMeta updateMeta)
        {
            string thisHash = Sha256Hash.ComputeSha256Hash(new FileInfo(Util.GetCurrentExe()));
            string updateHash = Sha256Hash.ComputeSha256Hash(new FileInfo(this.SourceExe));
            if(!Sha256Hash.CompareSha256(thisHash, updateHash))
            {
                throw new AppException("SourceExeMismatch", "source exe hash mismatch");
            }

            var newExe = this.DownloadSelfUpdate(updateMeta);
            var updater = new Updater(new FileInfo(this.SourceExe), newExe);

            // Pauses 2.5 seconds and checks for a cancel before the exe is overwritten; after
            // overwriting it checks again before restarting.
            Thread.Sleep(2500);
            CheckStopped();

            updater.UpdateExe();
            updater.RemoveTempExe();
            CheckStopped();

            return Restart();
        }

        /// <summary>
        /// Starts SourceExe with the same options plus --oldExe set to the SHA-256 of the running
        /// exe. It does not wait for that process, and it returns true so DoWork ends without
        /// launching the bootstrap.
        /// </summary>
        private bool Restart()
        {
            if (this.SourceExe == null) throw new ArgumentNullException(nameof(SourceExe));

            var starter = new ProcessStarter(this.SourceExe);
            this.Options.PassArgumentsToStarter(starter);
            starter.AddArgument("--oldExe", Util.GetCurrentExeSha256());
            var process = new Process
            {
                StartInfo = starter.Build()
            };

            process.Start();
            return true;
        }

        /// <summary>
        /// If the user declines, it returns false and the current exe keeps launching. If the user
        /// accepts, it downloads the new exe and offers a save dialog preset to the current exe's
        /// name and folder. Closing the dialog deletes the download and returns false. A failed
        /// copy is only shown to the user, and it still returns true, so the run ends either way
        /// once a path was chosen.
        /// </summary>
        private bool UserAssistedSelfUpdate(UpdateMeta updateMeta)
        {
            Sentry.Capture("user assisted update", null, SharpRaven.Data.ErrorLevel.Info);

            if (this.UserInterface.AskQuestion("UserAssistedUpdateAvailable"))
            {
                var newExe = this.DownloadSelfUpdate(updateMeta);
                var currentExe = Util.GetCurrentExe();
                var choice = this.UserInterface.AskToSaveFile(
                    Path.GetFileNameWithoutExtension(currentExe),
                    "exe",
                    "Application (exe)|*.exe",
                    Path.GetDirectoryName(currentExe)
                );
                if(choice == null)
                {
                    // User closed the dialog
                    newExe.Delete();
                    return false;
                }
                try
                {
                    // Overwrites an existing file at the chosen path, including the running exe's
                    // own name if it was kept.
                    File.Copy(newExe.FullName, choice, true);
                } catch(IOException ex)
                {
                    LOGGER.Error("Couldn't write into user-selected file: " + choice, ex);
                    this.UserInterface.ShowError("ErrorWritingExe");
                }
                newExe.Delete();

                return true;
            }
            return false;
        }

        /// <summary>
        /// Any difference between the current exe's hash and bootstrap_win.checksum counts as an
        /// update. No version order is compared, so a remote build that differs in any way is
        /// installed. If the exe cannot be hashed, it reports no update and the launch goes on.
        /// </summary>
        private bool IsUpdateAvailable(UpdateMeta updateMeta)
        {
            if(updateMeta == null)
            {
                LOGGER.Debug("update meta is null, nothing to update from");
                return false;
            }

            FileInfo exe = new FileInfo(Util.GetCurrentExe());
            LOGGER.Debug("current exe is " + exe.FullName);

            string sha256;
            try
            {
               sha256 = Sha256Hash.ComputeSha256Hash(exe);
            } catch(Exception ex)
            {
                LOGGER.Error("could not read current exe checksum", ex);
                Sentry.Capture("error reading exe checksum", ex, null, SharpRaven.Data.ErrorLevel.Error);
                return false;
            }

            LOGGER.Debug("current exe sha256: " + sha256);
            if(Sha256Hash.CompareSha256(updateMeta.bootstrap_win.checksum, sha256))
            {
                LOGGER.Debug("checksum are equal, nothing to update");
                return false;
            }

            LOGGER.Info("Remote checksum is different: " + updateMeta.bootstrap_win.checksum);
            return true;
        }

        private FileInfo DownloadSelfUpdate(UpdateMeta updateMeta)
        {
            return DownloadList(
                "selfUpdate",
                updateMeta.bootstrap_win.url,
                updateMeta.bootstrap_win.checksum
            );
        }

        /// <summary>
        /// Tries the URLs in random order, each into a fresh temp file, handing FileDownloader the
        /// expected checksum. It returns the first download that completes, and the caller owns
        /// that file and must delete it. When every URL fails, or the array is empty, it throws
        /// DownloadException named after taskName.
        /// </summary>
        private FileInfo DownloadList(string taskName, Uri[] uriList, string checksum)
        {
            LOGGER.Debug("starting download task " + taskName);
            string resultDownloadFile = null;

            foreach(var url in Util.RandomizeArray(uriList))
            {
                // Checked before each URL so a cancel stops further attempts.
                CheckStopped();

                string subResultDownloadFile = Path.GetTempFileName();
                bool downloaded = false;

                try {

                    // Published in the field so that CancelAll, called from another thread, can
                    // cancel this transfer while Join blocks.
                    CurrentFileDownloader = new FileDownloader(
                        url.AbsoluteUri,
                        checksum,
                        new FileInfo(subResultDownloadFile)
                    );

                    FileDownloaderCompleted completed = CurrentFileDownloader.Join();

                    // The assignment inside the condition records success for the finally block,
                    // which then keeps the temp file only in this case.
                    if (downloaded = completed.Completed)
                    {
                        resultDownloadFile = subResultDownloadFile;
                        break;
                    }

                    LOGGER.Error("download task " + taskName + " failed to download from " + url.AbsoluteUri, completed.Error);
                    Sentry.Capture("download error",
                        completed.Error,
                        new Extra { { "url", url.AbsoluteUri }, {"checksum", checksum } },
                        SharpRaven.Data.ErrorLevel.Error
                    );
                } finally {
                    // Cleared on every attempt, so CancelAll never cancels a downloader that has
                    // already finished.
                    CurrentFileDownloader = null;
                    if(!downloaded)
                    {
                        File.Delete(subResultDownloadFile);
                    }
                }
            }

            if (resultDownloadFile == null)
            {
                throw new DownloadException(taskName);
            }
            return new FileInfo(resultDownloadFile);
        }

        /// <summary>
        /// Returns true after telling the UI. DoWork then stops without an error state and without
        /// launching Java.
        /// </summary>
        private bool CheckCannotStart()
        {
            if(GetOEMCP() == 65001)
            {
                LOGGER.Fatal("Current OEMCP is 65001, which is not supported by Java. Will not continue.");
                Sentry.Capture("OEMCP Unicode",
                    null,
                    SharpRaven.Data.ErrorLevel.Info
                );
                this.UserInterface.ShowBetaUnicodeModeNotSupported();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Selects SelectedJre by name after a refresh. If it is not installed, it is installed. If
        /// it is installed but the remote version differs, it is reinstalled. If it is installed at
        /// the same version, an integrity check runs: an invalid copy is reinstalled when a remote
        /// exists, and otherwise used anyway. An empty list or an unknown name throws.
        /// </summary>
        private LocalJavaMeta GetProperJre(UpdateMeta updateMeta)
        {
            notifyProgress("ValidatingJava", -1);

            JavaManager manager = new JavaManager(this.JreManagerDir, updateMeta);
            manager.Refreshing += JavaManager_Refreshing;
            manager.Refreshed += JavaManager_Refreshed;
            manager.Refresh();

            if(manager.List.Count == 0)
            {
                LOGGER.Error("Java manager returned empty list. UNACCEPTABLE!");
                throw new AppException("NoAvailableJre", "no available jre found");
            }

            var selectedSync = manager.GetByName(this.SelectedJre);

            if(selectedSync == null)
            {
                LOGGER.Error("Could not find jre with name " + this.SelectedJre);
                throw new AppException("NoJreNamed", this.SelectedJre, "jre" + this.SelectedJre + " not found");
            }

            if(selectedSync.IsInstalled())
            {
                LocalJavaMeta local = selectedSync.Local;
                RemoteJavaMeta remote = selectedSync.Remote;

                // Any inequality triggers replacement, so a remote version older than the local
                // one also replaces it.
                if (remote != null && !remote.version.Equals(local.version))
                {
                    LOGGER.Info("Remote jre " + this.SelectedJre + 
                        " uses different version (" + remote.version + ") than local (" + local.version + ")");
                    LOGGER.Info("We're going to replace local with remote one.");
                    return InstallJre(manager, selectedSync);
                }

                var task = manager.GetValidateTask(this.SelectedJre, true);
                JavaIntegrityCheckTaskComplete complete = task.Run();
                if(!complete.Valid)
                {
                    LOGGER.Info("Selected jre " + this.SelectedJre + " is not valid, reinstalling");

                    // Reinstalling needs a remote entry to download from; without one, the invalid
                    // local copy is the only option left.
                    if (selectedSync.HasRemote())
                    {
                        return InstallJre(manager, selectedSync);
                    }

                    LOGGER.Error("SELECTED JRE IS NOT VALID AND MAY NOT WORK");
                    LOGGER.Error("But since we have no other option, we'll use it.");
                    return local;
                } else
                {
                    return local;
                }
            } else
            {
                LOGGER.Info("Selected jre " + this.SelectedJre + " is not installed");
                return InstallJre(manager, selectedSync);
            }
        }

        /// <summary>
        /// Removes an existing install first, and a removal failure becomes CannotUninstallJre. It
        /// then runs the install task while it is registered in CurrentJavaManagerTask, so that
        /// CancelAll can reach it. The finally block clears the field whether the install succeeded
        /// or failed.
        /// </summary>
        private LocalJavaMeta InstallJre(JavaManager javaManager, JavaMetaSync sync)
        {
            CheckStopped();
            notifyProgress("DownloadingJava", -1);
            if (sync.IsInstalled())
            {
                JavaRemoveTask removeTask = javaManager.GetRemoveTask(this.SelectedJre);
                try
                {
                    removeTask.Run();
                } catch(Exception ex)
                {
                    LOGGER.Error("Could not remove " + this.SelectedJre + " to replace it with remote one", ex);
                    Sentry.Capture("Cannot remove jre", ex, new Extra { { "selectedJre", this.SelectedJre } }, SharpRaven.Data.ErrorLevel.Error);
                    throw new AppException("CannotUninstallJre", this.SelectedJre, "jre " + this.SelectedJre + " cannot be uninstalled");
                }
            }
            var installTask = javaManager.GetInstallTask(this.SelectedJre);
            this.CurrentJavaManagerTask = installTask;
            try
            {
                // Forwards each install progress event, with the file being processed, as
                // DownloadingJava progress.
                installTask.Progress += delegate (object sender, JavaInstallTaskProgress e)
                {
                    notifyProgress("DownloadingJava", e.CurrentlyProcessingFile, e.Progress);
                };
                JavaInstallTaskResult result = installTask.Run();
                // Checked before looking at the result, so a cancelled install that reports
                // failure ends as an interruption.
                CheckStopped();
                if (!result.Success)
                {
                    // An unsuccessful result is routed through the catch below and becomes
                    // CannotInstallJre.
                    throw new Exception("success != true");
                }
                return result.LocalJavaMeta;
            } catch (Exception ex)
            {
                // A cancel made during the install ends as an interruption, not as an error.
                CheckStopped();
                // Network failures get their own key, CannotDownloadJre; every other failure maps
                // to CannotInstallJre.
                if(ex is WebException)
                {
                    LOGGER.Error("Cannot download jre " + this.SelectedJre, ex);
                    Sentry.Capture("cannot download jre", ex, 
                        new Extra { { "selectedJre", this.SelectedJre } },
                        SharpRaven.Data.ErrorLevel.Error);
                    throw new AppException("CannotDownloadJre", SelectedJre, "error downloading " + SelectedJre);
                }
                LOGGER.Error("Cannot install jre " + this.SelectedJre, ex);
                Sentry.Capture("cannot install jre", ex, 
                    new Extra { { "selectedJre", this.SelectedJre } },
                    SharpRaven.Data.ErrorLevel.Error);
                throw new AppException("CannotInstallJre", this.SelectedJre, "error installing " + this.SelectedJre);
            }
            finally
            {
                this.CurrentJavaManagerTask = null;
            }
        }

        /// <summary>
        /// Without metadata, or with the skip option, it uses the existing jar or throws
        /// CannotFindBootstrap. Otherwise it keeps the existing jar when its hash equals
        /// bootstrap_java.checksum. If not, it downloads the jar to a temp file, copies it over
        /// BootstrapFile and deletes the temp file.
        /// </summary>
        private FileInfo GetProperBootstrap(UpdateMeta updateMeta)
        {
            if(updateMeta == null || this.Options.SkipBootstrapUpdate)
            {
                LOGGER.Debug("Bootstrap update skipped");
                if(Util.FileExists(this.BootstrapFile))
                {
                    return this.BootstrapFile;
                }
                Sentry.Capture("cannot download bootstrap",
                    new Extra { { "bootstrapFile", this.BootstrapFile.FullName } },
                    SharpRaven.Data.ErrorLevel.Error
                );
                throw new AppException("CannotFindBootstrap", this.BootstrapFile.FullName, "no bootstrap.jar available");
            }

            BootstrapMeta bootstrap_java = updateMeta.bootstrap_java;

            if (Util.FileExists(this.BootstrapFile))
            {
                string sha256 = Sha256Hash.ComputeSha256Hash(this.BootstrapFile);
                if (Sha256Hash.CompareSha256(bootstrap_java.checksum, sha256))
                {
                    LOGGER.Debug("Bootstrap copy is valid: " + this.BootstrapFile.FullName);
                    return this.BootstrapFile;
                }
                else
                {
                    LOGGER.Info("Bootstrap is corrupted or out-of-date, need to download it");
                    LOGGER.Debug("Checksum was: " + sha256);
                    LOGGER.Debug("Required: " + bootstrap_java.checksum);
                }
            } else
            {
                // Reached only when the jar is missing, so its location is prepared before the
                // download is copied there.
                Util.MkDir(this.BootstrapFile);
            }

            FileInfo newBootstrap = DownloadList("bootstrap_java", bootstrap_java.url, bootstrap_java.checksum);
            File.Copy(newBootstrap.FullName, this.BootstrapFile.FullName, true);
            File.Delete(newBootstrap.FullName);

            return this.BootstrapFile;
        }

        /// <summary>
        /// Builds the command as &lt;JreManagerDir&gt;\&lt;jre.name&gt;\&lt;jre.executable&gt;
        /// followed by JVM options, the optional metadata path, the bootargs file contents, -cp and
        /// the main class, and then the contents of tl.args. The order matters: bootargs entries
        /// come before the main class and act as JVM options, while tl.args entries come after it
        /// and go to the program.
        /// </summary>
        private void StartBootstrapJava(LocalJavaMeta jre)
        {
            notifyProgress("LaunchingBootstrap", -1);

            var propertyPrefix = "-Dtlauncher.bootstrap.";
            var ps = new ProcessStarter(
                this.JreManagerDir.FullName + Path.DirectorySeparatorChar + jre.name + Path.DirectorySeparatorChar + jre.executable);

            ps.AddArgument("-Xmx128m");
            ps.AddJvmArgument("-Dfile.encoding", "UTF-8");
            ps.AddJvmArgument(propertyPrefix + "headlessMode", "true");
            ps.AddJvmArgument(propertyPrefix + "ignoreSelfUpdate", "true");

            // Null when no mirror answered, in which case the bootstrap gets no metadata path.
            if (this.UpdateMetaFile != null)
            {
                ps.AddJvmArgument(propertyPrefix + "updateMetaFile", this.UpdateMetaFile);
            }

            string bootArgsFile = this.GetBootArgsFile();
            if (bootArgsFile != null)
            {
                LOGGER.Debug("Adding arguments from " + bootArgsFile);
                // Split on single spaces, so a value containing a space becomes two arguments.
                foreach (string arg in File.ReadAllText(bootArgsFile).Split(' '))
                {
                    ps.AppendPlainArgument(arg);
                }
            }

            ps.AddArgument("-cp", this.BootstrapFile.FullName);
            ps.AddArgument("ru.torrovio.tlauncher.bootstrap.Bootstrap");
            // A relative path, resolved against the current working directory, as are the bootargs
            // names.
            if (File.Exists("tl.args"))
            {
                LOGGER.Debug("Adding arguments from tl.args");
                foreach (string arg in File.ReadAllText("tl.args").Split(' '))
                {
                    ps.AppendPlainArgument(arg);
                }
            }

            var startInfo = ps.Build();
            // Output redirection requires UseShellExecute to be false; both streams are decoded as
            // UTF-8 to match -Dfile.encoding.
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.StandardOutputEncoding = Encoding.UTF8;
            startInfo.StandardErrorEncoding = Encoding.UTF8;

            var process = new Process { StartInfo = startInfo };
            bool waitFlag = false;
            // Runs on a background thread for each output line, with Data null at the end of the
            // stream. A line starting with the five characters "[Hi] " carries a JSON event after
            // that prefix; any other line only becomes a breadcrumb.
            process.OutputDataReceived += delegate (object sender, DataReceivedEventArgs e)
            {
                string line = e.Data;
                LOGGER.Debug("+ " + line);
                if(line != null && line.StartsWith("[Hi] "))
                {
                    string data = line.Substring(5);
                    BootstrapEvent ev;
                    try
                    {
                        ev = JsonConvert.DeserializeObject<BootstrapEvent>(data);
                    } catch (Exception ex)
                    {
                        LOGGER.Error("Unknown event passed", ex);
                        Sentry.Capture("unknown bootstrap event",
                            new Extra { { "data", data } },
                            SharpRaven.Data.ErrorLevel.Error
                        );
                        // A line that cannot be parsed is reported and dropped, and reading the
                        // output continues.
                        return;
                    }

                    // The cases test the runtime subtype that deserialization produced; an event
                    // of any other type is only logged below.
                    switch(ev)
                    {
                        case BootstrapVersionEvent bootstrapVersion:
                            this.BootstrapVersion = bootstrapVersion.bootstrapVersion;
                            // LauncherNameVersion changes only when the event carries a launcher
                            // version, and otherwise keeps its previous value.
                            if(bootstrapVersion.launcherVersion != null)
                            {
                                this.LauncherNameVersion = "TL " + bootstrapVersion.launcherVersion + " [" + App.BRAND + "]";
                            }
                            break;
                        case BootstrapTaskEvent bootstrapTask:
                            // Progress is a fraction scaled to a percent and truncated, e.g. 0.425
                            // becomes 42.
                            notifyProgress("BootstrapTask", bootstrapTask.localizedTaskName, (int)(bootstrapTask.progress * 100));
                            break;
                        case BootstrapAlertEvent bootstrapAlert:
                            switch(bootstrapAlert.alertType)
                            {
                                case BootstrapAlertType.ERROR:
                                    this.UserInterface.ShowError(bootstrapAlert.message);
                                    break;
                                case BootstrapAlertType.WARNING:
                                    this.UserInterface.ShowWarning(bootstrapAlert.message);
                                    break;
                                case BootstrapAlertType.MESSAGE:
                                    this.UserInterface.ShowMessage(bootstrapAlert.message);
                                    break;
                            }
                            break;
                        // Deletes the metadata file and sets waitFlag, so the wait loop returns
                        // without waiting for the process to exit.
                        case BootstrapDisposeEvent _:
                            if (this.UpdateMetaFile != null && File.Exists(this.UpdateMetaFile))
                            {
                                File.Delete(this.UpdateMetaFile);
                            }
                            waitFlag = true;
                            break;
                    }
                    LOGGER.Debug("Event passed: " + ev);
                    Sentry.Event("bootstrap",
                        new Extra { { "event", data } },
                        SharpRaven.Data.BreadcrumbLevel.Info
                    );
                } else
                {
                    Sentry.Event("bootstrap",
                        new Extra { { "line", line } },
                        SharpRaven.Data.BreadcrumbLevel.Debug
                    );
                }
            };
            // Error output is only logged and recorded as breadcrumbs; it does not change State.
            process.ErrorDataReceived += delegate (object sender, DataReceivedEventArgs e)
            {
                string line = e.Data;
                LOGGER.Debug("+ERROR+ " + line);
                Sentry.Event("bootstrap",
                    new Extra { { "error", line } },
                    SharpRaven.Data.BreadcrumbLevel.Error
                );
            };
            process.Start();
            // Asynchronous reading has to start after Start; from then on both handlers run while
            // this thread polls.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // Stored so that CancelAll can kill the process on Stop.
            this.BootstrapJavaProcess = process;

            // Polls once a second and checks for a cancel each round.
            while (!process.HasExited && !waitFlag)
            {
                CheckStopped();

                Thread.Sleep(1000);
            }

            // Catches a cancel that arrived during the last sleep, before the exit code is read.
            CheckStopped();

            // After a dispose event the exit code is not read, and the process may still be
            // running.
            if (waitFlag)
            {
                LOGGER.Debug("Disposed!");
                return;
            }

            LOGGER.Debug("Bootstrap starter exited with code: " + process.ExitCode);
            // Any non-zero exit code becomes BootstrapFailed carrying that code.
            if (process.ExitCode != 0)
            {
                throw new AppException("BootstrapFailed", process.ExitCode.ToString(), "bootstrap.jar exited with " + process.ExitCode);
            }
        }

        /// <summary>
        /// Checks the current working directory for bootargs files.
        /// </summary>
        /// <returns>Path of the bootargs file</returns>
        private string GetBootArgsFile()
        {
            List<string> possibleNames = new List<string>();
            // The most specific name comes first: for a 64-bit process, names ending in
            // -windows-x64 are tried before -windows and then before the plain name. The first
            // file that exists wins.
            AddPrefixedVariant("-windows-" + (Util.Is64BitProcess() ? "x64" : "x86"));
            AddPrefixedVariant("-windows");
            AddPrefixedVariant("");
            foreach(string possibleName in possibleNames)
            {
                if(File.Exists(possibleName))
                {
                    return possibleName;
                }
            }

            return null;

            void AddPrefixedVariant(string x)
            {
                // The short prefix is tried before the long one at the same level.
                possibleNames.Add("tl" + x + ".bootargs");
                possibleNames.Add("tlauncher" + x + ".bootargs");
            }
        }

        /// <summary>
        /// Cancels the whole procedure.
        /// </summary>
        public void Stop()
        {
            // Ignored after a cancel, before notifyStarted, or once State has stopped working.
            // Otherwise the flag is set before anything is cancelled, so the worker's next
            // CheckStopped throws even if it is between operations.
            if (this.Cancelled || this.State == null || !this.State.Working)
                return;
            LOGGER.Info("Cancelling");
            Sentry.Event("App", "Cancelling", SharpRaven.Data.BreadcrumbLevel.Debug);

            this.Cancelled = true;
            this.CancelAll();
        }

        private void CancelAll()
        {
            // The process stays referenced after a dispose event, so a Stop that arrives while the
            // run is still working kills it too.
            if (this.BootstrapJavaProcess != null && !this.BootstrapJavaProcess.HasExited)
            {
                LOGGER.Debug("Killing process");
                this.BootstrapJavaProcess.Kill();
            }

            if (this.CurrentFileDownloader != null)
            {
                LOGGER.Debug("Stopping File Downloader");
                this.CurrentFileDownloader.Cancel();
            }

            if (this.CurrentJavaManagerTask != null)
            {
                LOGGER.Debug("Cancelling java manager task: " + this.CurrentJavaManagerTask);
                this.CurrentJavaManagerTask.Cancel();
            }
        }

        /// <summary>
        /// Throws only while State is working, so the flag has no effect once the run has reached
        /// done or error.
        /// </summary>
        private void CheckStopped()
        {
            if (this.State == null || !this.State.Working)
                return;
            if (this.Cancelled)
            {
                throw new AppInterruptedException();
            }
        }

        private void notifyStarted()
        {
            lock(notifyLock)
            {
                // Unlike the other notify methods, this one sets State unconditionally, which is
                // what opens the working phase.
                this.State = new AppState(this, "Init", null, 0, true, null);
            }
        }

        private void notifyErrored(Exception e)
        {
            lock (notifyLock)
            {
                // The first matching case wins, so an exception matching more than one type gets
                // the earlier mapping. Each case stores a non-working State, which ends the run
                // and makes later progress calls do nothing.
                switch (e)
                {
                    case AppInterruptor appInterrupt:
                        LOGGER.Debug("Interrupted: ", e);
                        this.State = new AppState(this, appInterrupt.KeyMessage, e.Message , 0, false, appInterrupt);
                        break;
                    case DownloadException downloadException:
                        LOGGER.Debug("Download error notification: ", e);
                        this.State = new AppState(this, "DownloadError", e.Message, 0, false, e);
                        break;
                    case AppException appException:
                        LOGGER.Debug("App exception (known) notification: ", e);
                        this.State = new AppState(this, appException.LocaleKey, appException.AppendMessage, 0, false, e);
                        break;
                    default:
                        LOGGER.Error("Notifying error: ", e);
                        this.State = new AppState(this, "Error", e?.Message, 0, false, e);
                        break;
                }
            }
        }

        private void notifyProgress(string message, string appendMessage, int progress)
        {
            lock (notifyLock)
            {
                // Ignored once the run has ended, so a late progress event from the output thread
                // cannot revive a finished State.
                if (this.State == null || !this.State.Working)
                    return;
                this.State = new AppState(this, message, appendMessage, progress, true, null);
            }
        }

        private void notifyProgress(string message, int progress)
        {
            notifyProgress(message, null, progress);
        }

        private void notifyDone()
        {
            lock (notifyLock)
            {
                if (this.State == null || !this.State.Working)
                    return;
                // Sets the final working=false state at 100 percent.
                this.State = new AppState(this, "Success", null, 100, false, null);
            }
        }

        /// <summary>
        /// Only logs; a refresh error is not raised here, and an empty list is caught afterwards in
        /// GetProperJre.
        /// </summary>
        private void JavaManager_Refreshed(object sender, JavaManagerRefreshed e)
        {
            LOGGER.Debug("JavaManager refreshed");
            if(e.Error != null)
            {
                LOGGER.Error("... but error occurred", e.Error);
            } else
            {
                LOGGER.Debug("List: " + e.JavaList);
            }
        }

        private void JavaManager_Refreshing(object sender, JavaManagerRefreshing e)
        {
            LOGGER.Debug("JavaManager refreshing");
        }

        // Returns TL work directory
        public static string GetTLDir()
        {
            // The work directory in the user's roaming application data folder; the default jar,
            // JRE and logs paths are built under it.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                ".tlauncher"
            );
        }

        // Opens log folder
        public static void OpenLogsFolder()
        {
            // Does nothing if the logs folder is missing. Explorer is started on a separate thread
            // so that the caller is not held up by the process start.
            var tldir = App.GetTLDir();
            var sep = Path.DirectorySeparatorChar;
            var folder = tldir + sep + "logs";
            if (Directory.Exists(folder))
            {
                Thread t = new Thread(() =>
                {
                    var process = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            Arguments = folder,
                            FileName = "explorer.exe"
                        }
                    };
                    process.Start();
                });
                t.Start();
            }
        }

        private static string GetResource(string name)
        {
            // Reads the current WPF application's resources, so the static fields that call this
            // need Application.Current to exist when App is first touched. A missing key gives
            // null.
            return (string)Application.Current.Resources[name];
        }
    }
}
