/*
 * Keeps a catalogue of Java runtimes by merging folders installed under one base directory with an
 * optional remote metadata list, and builds tasks that install, verify or delete one runtime by
 * name. One Monitor lock guards the catalogue: Refresh is skipped when another thread holds it,
 * while GetByName and installs throw instead of waiting. An install holds the lock throughout,
 * downloads from each listed URL in turn, unpacks, runs the integrity check (sizes, SHA-256
 * digests, a "-version" run), then writes meta.json and refreshes. Tasks report through their own
 * events, and Cancel makes the next cancellation check throw.
 */
using log4net;
using SharpRaven.Data;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using java_launcher_wpf.Classes;

namespace java_launcher_wpf
{
    public class JavaManager
    {
        /// <summary>
        /// True only while Refresh is running DoRefresh; volatile so IsRefreshing on another thread
        /// sees the current value without taking the lock.
        /// </summary>
        private volatile bool refreshing;

        private static ILog LOGGER = LogManager.GetLogger(typeof(JavaManager));

        public readonly DirectoryInfo Dir;
        public readonly UpdateMeta UpdateMeta;

        /// <summary>
        /// Monitor locks are reentrant, so a thread already holding this one (an install calling
        /// GetByName and Refresh) can take it again. Each successful acquire must be matched by
        /// exactly one ReleaseLock on the same thread.
        /// </summary>
        private readonly object workLock = new object();

        /// <summary>
        /// A wrapper over list rather than a copy, so readers see DoRefresh's changes, including
        /// the empty state while a refresh is rebuilding it.
        /// </summary>
        public readonly ReadOnlyCollection<JavaMetaSync> List;
        private List<JavaMetaSync> list = new List<JavaMetaSync>();
        /// <summary>
        /// Each entry is a folder name followed by the reason it was skipped in parentheses.
        /// </summary>
        public readonly ReadOnlyCollection<string> IgnoredFolders;
        private List<string> ignoredFolders = new List<string>();

        public event EventHandler<JavaManagerRefreshing> Refreshing;
        public event EventHandler<JavaManagerRefreshed> Refreshed;

        public JavaManager(DirectoryInfo directory, UpdateMeta updateMeta)
        {
            Dir = directory ?? throw new ArgumentNullException(nameof(directory));
            UpdateMeta = updateMeta;
            
            List = list.AsReadOnly();
            IgnoredFolders = ignoredFolders.AsReadOnly();
        }

        public bool IsRefreshing() => refreshing;

        /// <summary>
        /// Non-blocking: if another thread holds the lock this returns at once with no refresh and
        /// no events. Otherwise Refreshing fires first and Refreshed always fires afterwards,
        /// carrying any exception from DoRefresh instead of rethrowing it.
        /// </summary>
        public void Refresh()
        {
            if (TryAcquireLock("refresh"))
            {
                LOGGER.Debug("Refreshing");

                Exception exception = null;
                refreshing = true;
                Refreshing?.Invoke(this, new JavaManagerRefreshing());
                try
                {
                    DoRefresh();
                    
                }
                catch (Exception e)
                {
                    exception = e;
                }
                finally
                {
                    // The flag is cleared and Refreshed raised before the lock is released, so
                    // handlers run while this thread still owns the lock and can call GetByName
                    // without being refused.
                    refreshing = false;
                    Refreshed?.Invoke(this, new JavaManagerRefreshed(List, exception));
                    ReleaseLock();
                }
            }
        }

        /// <summary>
        /// These factories only construct tasks; nothing runs until the caller invokes the task's
        /// Run.
        /// </summary>
        public JavaInstallTask GetInstallTask(string name) => new JavaInstallTask(this, name);

        public JavaIntegrityCheckTask GetValidateTask(string name, bool fast) => new JavaIntegrityCheckTask(this, name, fast); 

        public JavaRemoveTask GetRemoveTask(string name) => new JavaRemoveTask(this, name);

        /// <summary>
        /// Linear, case-sensitive search under the lock. Returns null when no entry matches, and
        /// throws InvalidOperationException when another thread holds the lock instead of waiting
        /// for it.
        /// </summary>
        public JavaMetaSync GetByName(string name)
        {
            if (name == null)
                throw new ArgumentNullException(nameof(name));

            AcquireLock("get by name" + name);
            try
            {
                foreach (JavaMetaSync sync in list)
                {
                    if (name.Equals(sync.Name))
                        return sync;
                }
            } finally
            {
                ReleaseLock();
            }


            return null;
        }


        /// <summary>
        /// Local folders are read first so that remote entries can be merged into them by name. If
        /// Dir is missing the catalogue contains remote entries only. Because list is filled only
        /// by the final AddRange, an exception at any step leaves List empty until the next
        /// successful refresh.
        /// </summary>
        private void DoRefresh()
        {
            LOGGER.Debug("Clearing list");
            list.Clear();

            LOGGER.Debug("Clearing ignored folders");
            ignoredFolders.Clear();

            Dictionary<string, JavaMetaSync> listDict = new Dictionary<string, JavaMetaSync>();

            // locally
            if (Util.DirExists(Dir))
            {
                DoRefreshLocally(listDict);
            }

            // remote
            DoAppendRemote(listDict);

            // finalize
            list.AddRange(listDict.Values);
        }

        /// <summary>
        /// A subfolder is accepted only if it holds a meta.json that loads and whose name equals
        /// the folder name; every other folder is recorded in ignoredFolders with the reason. For
        /// example, folder "jre8" whose meta says "jre-8" becomes "jre8 (name mismatch: jre-8)".
        /// </summary>
        private void DoRefreshLocally(Dictionary<string, JavaMetaSync> dict)
        {
            LOGGER.Debug($"Refreshing locally in {Dir.FullName}");
            
            foreach (DirectoryInfo subdir in Dir.GetDirectories())
            {
                string filename = subdir.Name;
                LOGGER.Debug($"Directory: {filename}");

                FileInfo metaFile = new FileInfo(subdir.FullName + Path.DirectorySeparatorChar + "meta.json");
                if (!Util.FileExists(metaFile))
                {
                    LOGGER.Debug($"{filename} skipped: meta.json not found");

                    ignoredFolders.Add(filename + "(meta.json not found)");
                    continue;
                }

                LOGGER.Debug($"Reading: {metaFile.FullName}");
                LocalJavaMeta localMeta;

                try
                {
                    // A load failure is caught per folder so one broken meta.json does not abort
                    // the whole scan.
                    localMeta = LocalJavaMeta.Load(metaFile);
                }
                catch (Exception e)
                {
                    LOGGER.Debug($"{filename} skipped:", e);

                    ignoredFolders.Add(filename + " " + $"(meta.json: {Util.ToString(e)})");
                    continue;
                }


                // The other tasks locate a runtime by building Dir plus its name, so only folders
                // whose name equals the meta name can be found again.
                if (!subdir.Name.Equals(localMeta.name))
                {
                    LOGGER.Debug($"{filename} skipped due to name mismatch. Got: \"{localMeta.name}\"");

                    ignoredFolders.Add(filename + " " + $"(name mismatch: {localMeta.name})");
                    continue;
                }

                LOGGER.Debug($"Added: {filename}");

                dict[localMeta.name] = new JavaMetaSync(localMeta);
            }

            LOGGER.Debug("Refreshed locally");
        }

        /// <summary>
        /// For each remote entry, the remote meta is attached to the local entry of the same name,
        /// or a new remote-only entry is added. Nothing happens when UpdateMeta is null.
        /// </summary>
        private void DoAppendRemote(Dictionary<string, JavaMetaSync> dict)
        {

            LOGGER.Debug($"Appending remote");

            if (UpdateMeta == null)
            {
                LOGGER.Debug("... skipped, no remote data");
                return;
            }

            // Keys come from remoteMeta.name, not from the dictionary key of UpdateMeta.java.list.
            foreach (RemoteJavaMeta remoteMeta in UpdateMeta.java.list.Values)
            {
                if (dict.ContainsKey(remoteMeta.name))
                {
                    LOGGER.Debug($"Updated: {remoteMeta.name}");

                    dict[remoteMeta.name].SetRemote(remoteMeta);
                }
                else
                {
                    LOGGER.Debug($"Added: {remoteMeta.name}");

                    dict[remoteMeta.name] = new JavaMetaSync(remoteMeta);
                }
            }

            LOGGER.Debug("Done appending remote");
        }


        /// <summary>
        /// Monitor.TryEnter with no timeout returns immediately, so callers never block; the thread
        /// id is logged to trace which thread owns the lock.
        /// </summary>
        private bool TryAcquireLock(string purpose)
        {
            LOGGER.Debug($"#{Thread.CurrentThread.ManagedThreadId} tries to acquire the lock to {purpose}");
            if (Monitor.TryEnter(workLock))
            {
                LOGGER.Debug($"#{Thread.CurrentThread.ManagedThreadId} acquired the lock");
                return true;
            }

            LOGGER.Debug($"#{Thread.CurrentThread.ManagedThreadId} failed to acquire the lock");
            
            return false;
        }

        /// <summary>
        /// Visible to the task classes so an install can hold the lock across several manager
        /// calls; fails fast with "JavaManager is busy" when another thread owns it.
        /// </summary>
        protected internal void AcquireLock(string purpose)
        {
            if (!TryAcquireLock(purpose))
                throw new InvalidOperationException("JavaManager is busy");
        }

        /// <summary>
        /// Monitor.Exit throws SynchronizationLockException if the calling thread does not own the
        /// lock, so this must follow a successful acquire on the same thread.
        /// </summary>
        protected internal void ReleaseLock()
        {
            LOGGER.Debug($"#{Thread.CurrentThread.ManagedThreadId} released the lock");

            Monitor.Exit(workLock);
        }
    }

    public class JavaManagerRefreshing : EventArgs
    {
        public JavaManagerRefreshing() : base()
        {
        }
    }

    /// <summary>
    /// JavaList is the manager's live read-only view, not a snapshot; Error is null when the
    /// refresh succeeded.
    /// </summary>
    public class JavaManagerRefreshed : EventArgs
    {
        public readonly ReadOnlyCollection<JavaMetaSync> JavaList;
        public readonly Exception Error;

        protected internal JavaManagerRefreshed(ReadOnlyCollection<JavaMetaSync> syncList, Exception exception) : base()
        {
            JavaList = syncList;
            Error = exception;
        }
    }

    /// <summary>
    /// Cancellation is cooperative: Cancel only sets a flag, and the running code throws
    /// CancelledException at its next CheckCancelled call.
    /// </summary>
    public class JavaManagerTask : ICancellable
    {
        private bool Cancelled;

        public virtual void Cancel()
        {
            Cancelled = true;
        }

        protected internal void CheckCancelled()
        {
            if (Cancelled)
                throw new CancelledException();
        }
    }

    /// <summary>
    /// Checks one runtime folder against its digest.json and by running its executable with
    /// "-version". Problems are collected as strings; only unexpected errors are thrown.
    /// </summary>
    public class JavaIntegrityCheckTask : JavaManagerTask
    {
        private static ILog LOGGER = LogManager.GetLogger(typeof(JavaIntegrityCheckTask));

        public readonly DirectoryInfo Dir;

        /// <summary>
        /// Set by the constructor for the directory mode, or filled in DoRun from the manager's
        /// local meta in the name mode.
        /// </summary>
        public string ExecutableFullPath { get; private set; }

        public string RequireVersionMatch { get; private set; }

        public readonly bool Fast;
        private readonly JavaManager Manager;
        private readonly bool QueryManager;
        private readonly string Name;

        private string FoundVersion;
        /// <summary>
        /// Per task instance: after the first missing file that cannot be recovered, later missing
        /// files are reported without the retry delay.
        /// </summary>
        private bool WaitOnProblems = true;
        
        public event EventHandler<JavaIntegrityCheckTaskStart> Start;
        public event EventHandler<JavaIntegrityCheckTaskEntryEvent> EntryEvent;
        public event EventHandler<JavaIntegrityCheckTaskComplete> Complete;

        /// <summary>
        /// Captures the text between double quotes after "version ", e.g. the line java version
        /// "1.8.0_202" yields 1.8.0_202. At least one character must precede "version".
        /// </summary>
        private readonly Regex VersionPattern = new Regex("^.+version \\\"(.+)\\\".*$");

        /// <summary>
        /// Directory mode: the caller supplies the executable path relative to dir and the expected
        /// version, so the manager is never queried and its lock is not taken.
        /// </summary>
        protected internal JavaIntegrityCheckTask(DirectoryInfo dir, string executable, string matchVersion, bool fast)
        {
            Dir = dir;

            ExecutableFullPath = Dir.FullName + Path.DirectorySeparatorChar + executable;
            RequireVersionMatch = matchVersion;

            Fast = fast;
        }

        /// <summary>
        /// Name mode: executable and expected version are resolved in DoRun from the manager's
        /// installed entry.
        /// </summary>
        protected internal JavaIntegrityCheckTask(JavaManager manager, string name, bool fast)
        {
            Dir = new DirectoryInfo(manager.Dir.FullName + Path.DirectorySeparatorChar + name);

            Manager = manager;
            Name = name;

            Fast = fast;
            QueryManager = true;
        }

        /// <summary>
        /// Complete is raised on both paths. On an exception problemList is still null; the
        /// Complete constructor tolerates that because Valid short-circuits on the exception and
        /// the list is replaced by an empty one.
        /// </summary>
        public JavaIntegrityCheckTaskComplete Run()
        {
            LOGGER.Debug("Integrity check started: " + Dir.FullName);
            Start?.Invoke(this, new JavaIntegrityCheckTaskStart(Dir));

            List<string> problemList = null;
            try
            {
                problemList = DoRun();
            } catch (Exception e)
            {
                Complete?.Invoke(this, new JavaIntegrityCheckTaskComplete(Dir, problemList, e));
                throw Util.PreserveStackTrace(e);
            }
            
            JavaIntegrityCheckTaskComplete result = new JavaIntegrityCheckTaskComplete(Dir, problemList, null);
            Complete?.Invoke(this, result);

            return result;
        }

        /// <summary>
        /// Each early return stops further checks once a step makes the rest meaningless. An
        /// exception from GetByName, such as the manager being busy, propagates to Run.
        /// </summary>
        private List<string> DoRun()
        {
            List<string> problems = new List<string>();

            if (QueryManager)
            {
                LOGGER.Debug($"Querying JavaManager to get sync version");

                JavaMetaSync sync = Manager.GetByName(Name);
                if (sync == null)
                {
                    LOGGER.Debug($"Sync version not found: {Name}");

                    problems.Add($"Version not found: {Name}");
                    return problems;
                }

                LOGGER.Debug("Sync version found");

                // Only an installed entry has local meta to supply the executable and version used
                // below.
                if (!sync.IsInstalled())
                {
                    LOGGER.Debug($"Version not installed: {Name}");

                    problems.Add($"Not insatlled: {Name}");
                    return problems;
                }

                ExecutableFullPath = Dir.FullName + Path.DirectorySeparatorChar + sync.Local.executable;
                RequireVersionMatch = sync.Local.version;

            }

            LOGGER.Debug($"Executable: {ExecutableFullPath}");
            LOGGER.Debug($"Require version match: {RequireVersionMatch}");

            // no info => no sense to do anything
            if (!Util.DirExists(Dir))
            {
                LOGGER.Debug($"Directory not found: {Dir.FullName}");

                problems.Add("directory not found: " + Dir.FullName);
                return problems;
            }

            // ValidateFiles adds to problems directly; its return value is not needed. The test
            // run happens even if file problems were found.
            ValidateFiles(problems);

            try
            {
                ValidateRunOutput();
            }
            catch (Exception e)
            {
                LOGGER.Debug("Could not validate test process", e);

                problems.Add("test process: " + Util.ToString(e));
                return problems;
            }

            return problems;
        }

        /// <summary>
        /// Reads digest.json (name, size, sha256 per file) and checks each listed file for
        /// presence, then size, then, unless Fast, its SHA-256 hash. A missing digest.json is
        /// reported as a single problem and nothing else is checked.
        /// </summary>
        private List<string> ValidateFiles(List<string> problems)
        {
            CheckCancelled();

            FileInfo digestMeta = new FileInfo(Dir.FullName + Path.DirectorySeparatorChar + "digest.json");
            if (!Util.FileExists(digestMeta))
            {
                LOGGER.Debug($"Digest file not found: {digestMeta.FullName}");

                problems.Add("digest.json not found: " + digestMeta.FullName);
                return problems;
            }

            JavaDigestMetaList list = JsonUtil.Load<JavaDigestMetaList>(digestMeta);
            string dir = Dir.FullName + Path.DirectorySeparatorChar;

            Stopwatch watch = new Stopwatch();
            watch.Start();

            foreach (JavaDigestMeta meta in list.list)
            {
                CheckCancelled();

                FileInfo file = new FileInfo(dir + meta.name);

                // Raised before each file so listeners can show progress or call CheckCancelled to
                // abort.
                NotifyEntry(meta.name);

                LOGGER.Debug($"Probing: {file.FullName}");

                if (!Util.FileExists(file))
                {
                    LOGGER.Debug($"+++ Not found: {meta.name}" );
                    // Retry path for the first file that looks missing: up to four open attempts.
                    // An UnauthorizedAccessException sleeps 5 s and retries; a
                    // FileNotFoundException stops immediately. Four access failures mean about 20
                    // s of waiting and the problem "name: not found(after waiting)".
                    if (WaitOnProblems)
                    {
                        bool found = false;
                        int waitCount = 0;
                        for (int waitNum = 1; waitNum <= 4; waitNum++)
                        {
                            try
                            {
                                using (FileStream stream = file.Open(FileMode.Open))
                                {
                                    stream.ReadByte();
                                }
                                LOGGER.Debug($"^^^ File found!");
                                found = true;
                            } catch (UnauthorizedAccessException e)
                            {
                                LOGGER.Debug($"^^^ Probably locked by the system or something. Trying again...", e);
                                Thread.Sleep(5000);
                                waitCount++;
                            } catch (FileNotFoundException e)
                            {
                                LOGGER.Debug($"^^^ Not found after opening file stream", e);
                                break;
                            }
                        }

                        if (!found)
                        {
                            if (waitCount > 0)
                            {
                                Sentry.Capture("file was not unlocked", new Extra {
                                    { "file", file.FullName },
                                    { "waitCount", waitCount.ToString() },
                                }, ErrorLevel.Info);
                            }
                            problems.Add(meta.name + $": not found" + (waitCount > 0 ? "(after waiting)" : ""));
                            LOGGER.Debug("Will not wait on subsequent problems");
                            // Turning waiting off keeps a folder with many missing files from
                            // costing 20 s per file; later ones are reported as "not found (no
                            // waiting)".
                            WaitOnProblems = false;
                            continue;
                        }
                        // The file opened after all, so the event is reported to Sentry and the
                        // file goes on to the size check below.
                        Sentry.Capture("file was unlocked", new Extra {
                            { "file", file.FullName },
                        }, ErrorLevel.Info);
                    }
                    else
                    {
                        problems.Add(meta.name + ": not found (no waiting)");
                        continue;
                    }
                }

                // Fast mode stops at the size check; the hash is only computed when sizes match
                // and Fast is false.
                if (file.Length != meta.size)
                {
                    LOGGER.Debug($"+++ Invalid size: {meta.name}, expected: {meta.size}, given: {file.Length}");

                    problems.Add(meta.name + ": invalid size");
                }
                else if (!Fast)
                {
                    string hash;
                    try
                    {
                        hash = Sha256Hash.ComputeSha256Hash(file);
                    }
                    catch (Exception e)
                    {
                        LOGGER.Debug($"+++ Could compute hash for {file.FullName}" , e);

                        problems.Add(meta.name + ": hash error: " + Util.ToString(e));
                        // Skips the hash comparison since no hash was produced.
                        continue;
                    }

                    if (!Sha256Hash.CompareSha256(meta.sha256, hash))
                    {
                        LOGGER.Debug($"+++ Invalid hash: {meta.name}, expected: {meta.sha256}, given: {hash}");

                        problems.Add(meta.name + ": hash mismatch");
                    }
                }
            }

            watch.Stop();

            LOGGER.Debug($"{(Fast ? "Fast file size" : "Full file checksum")} validation completed in {watch.ElapsedMilliseconds} ms with {problems.Count} problems");

            return problems;
        }

        /// <summary>
        /// Both stdout and stderr go to OutputHandler, which records the first version string seen.
        /// The parameterless WaitForExit also waits for the redirected streams to finish, so
        /// FoundVersion is final when read below. There is no timeout, and the exit code is only
        /// logged.
        /// </summary>
        private void ValidateRunOutput()
        {
            CheckCancelled();

            LOGGER.Debug($"Starting {this.ExecutableFullPath}");

            NotifyEntry(Path.GetFileName(ExecutableFullPath) + " -version");

            ProcessStarter starter = new ProcessStarter(ExecutableFullPath);
            starter.AddArgument("-version");

            ProcessStartInfo startInfo = starter.Build();
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;

            Process process = new Process();
            process.StartInfo = startInfo;
            process.OutputDataReceived += OutputHandler;
            process.ErrorDataReceived += OutputHandler;

            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            process.WaitForExit();

            int exitCode = process.ExitCode;
            process.Dispose();

            LOGGER.Debug($"Exit code: {exitCode}");

            LOGGER.Debug($"Match version: " + FoundVersion);

            // java 9 (build 9-ea+region (NOT equal to 9!)) does not print version :(
            if (FoundVersion == null)
            {
                LOGGER.Debug($"Version not found in output. It's not okay, but we'll live with it");
                return;
            }

            // A mismatch throws InvalidDataException, which DoRun records as a "test process:"
            // problem.
            if (!FoundVersion.Equals(RequireVersionMatch))
            {
                LOGGER.Debug($"Found version doesn't match required: " + RequireVersionMatch);

                throw new InvalidDataException(FoundVersion + " found but required " + RequireVersionMatch);
            }

            return;
        }

        /// <summary>
        /// Called on thread-pool threads for both streams; a null Data marks the end of a stream.
        /// </summary>
        private void OutputHandler(object sender, DataReceivedEventArgs e)
        {
            string data = e.Data;
            LOGGER.Debug("+ " + data);

            if (data == null)
                return;

            // Only the first match is kept, so later output lines cannot overwrite the version.
            if (FoundVersion == null)
            {
                Match versionMatch;
                // A failed Regex.Match returns Match.Empty, so this tests for a successful match.
                if ((versionMatch = VersionPattern.Match(data)) != Match.Empty)
                {
                    FoundVersion = versionMatch.Groups[1].Value;
                    LOGGER.Debug("Found version: " + FoundVersion);
                }
            }
        }

        private void NotifyEntry(string entryName)
        {
            EntryEvent?.Invoke(this, new JavaIntegrityCheckTaskEntryEvent(entryName));
        }
    }

    public class JavaIntegrityCheckTaskStart : EventArgs
    {
        public readonly DirectoryInfo Dir;

        protected internal JavaIntegrityCheckTaskStart(DirectoryInfo dir) : base()
        {
            Dir = dir;
        }
    }

    /// <summary>
    /// CurrentEntry is a digest file name, or the executable's file name followed by " -version"
    /// for the test run.
    /// </summary>
    public class JavaIntegrityCheckTaskEntryEvent : EventArgs
    {
        public readonly string CurrentEntry;

        protected internal JavaIntegrityCheckTaskEntryEvent(string currentEntry) : base()
        {
            CurrentEntry = currentEntry;
        }
    }

    /// <summary>
    /// Valid holds only when no exception occurred and the problem list is empty.
    /// </summary>
    public class JavaIntegrityCheckTaskComplete : EventArgs
    {
        public readonly DirectoryInfo Dir;
        public readonly bool Valid;
        public readonly ReadOnlyCollection<string> ProblemList;
        public readonly Exception Error;

        protected internal JavaIntegrityCheckTaskComplete(DirectoryInfo dir, List<string> problems, Exception exception) : base()
        {
            Dir = dir;
            Valid = exception == null && problems.Count == 0;
            ProblemList = (problems ?? new List<string>()).AsReadOnly();
            Error = exception;
        }
    }



    /// <summary>
    /// Installs one runtime named in the manager's remote list into Dir plus its name, reporting
    /// progress from 0 to 100, or -1 while no percentage applies.
    /// </summary>
    public class JavaInstallTask : JavaManagerTask
    {
        private static ILog LOGGER = LogManager.GetLogger(typeof(JavaInstallTask));

        public readonly JavaManager Manager;
        public readonly string Name;

        private JavaMetaSync Sync;
        public int CurrentProgress { get; private set; }

        private FileDownloader Downloader;
        private JavaIntegrityCheckTask IntegrityCheckTask;

        public event EventHandler<JavaInstallTaskStart> Start;
        public event EventHandler<JavaInstallTaskFail> Fail;
        public event EventHandler<JavaInstallTaskProgress> Progress;
        public event EventHandler<JavaInstallTaskSuccess> Success;
        
        protected internal JavaInstallTask(JavaManager parent, string name)
        {
            Manager = parent;
            Name = name;
        }

        /// <summary>
        /// Errors raise Fail with the exception and are rethrown; a failed integrity check raises
        /// Fail with the check result and is returned, not thrown.
        /// </summary>
        public JavaInstallTaskResult Run()
        {
            LOGGER.Debug("Installing: " + Name);

            Start?.Invoke(this, new JavaInstallTaskStart(Name));

            JavaInstallTaskResult result;
            try
            {
                result = DoRun();

            } catch (Exception e)
            {
                Fail?.Invoke(this, new JavaInstallTaskFail(Name, null, e));
                throw Util.PreserveStackTrace(e);
            }

            if (result.Success)
                Success?.Invoke(this, new JavaInstallTaskSuccess(Name, result.LocalJavaMeta));
            else
                Fail?.Invoke(this, new JavaInstallTaskFail(Name, result.CheckTaskResult, null));

            return result;
        }

        /// <summary>
        /// Besides the flag, cancels whichever downloader or integrity check is in flight, since
        /// those do not see this task's flag.
        /// </summary>
        public override void Cancel()
        {
            LOGGER.Debug("javamanager install task cancel");

            base.Cancel();

            if (Downloader != null)
                Downloader.Cancel();

            if (IntegrityCheckTask != null)
                IntegrityCheckTask.Cancel();
        }

        /// <summary>
        /// Same layout the manager scans: one folder per runtime named after it.
        /// </summary>
        private DirectoryInfo GetJreDir()
        {
            return new DirectoryInfo(Manager.Dir.FullName + Path.DirectorySeparatorChar + Name);
        }

        /// <summary>
        /// Wipes any existing folder so each download attempt unpacks into an empty directory.
        /// </summary>
        private DirectoryInfo CreateJreDir()
        {
            DirectoryInfo jreDir = GetJreDir();
            if (Util.DirExists(jreDir))
            {
                jreDir.Delete(true);
            }
            jreDir.Create();

            return jreDir;
        }

        /// <summary>
        /// Holds the manager lock for the whole install. Because the lock is reentrant, GetByName
        /// and Refresh on this thread succeed, while other threads' GetByName calls throw and their
        /// refreshes are skipped. Requires an entry with remote meta that is not yet installed.
        /// </summary>
        private JavaInstallTaskResult DoRun()
        {
            Manager.AcquireLock("install " + Name);
            try
            {
                Sync = Manager.GetByName(Name);
                if (Sync == null || !Sync.HasRemote())
                {
                    LOGGER.Debug($"Sync: {Sync}");

                    throw new InvalidOperationException("not found: " + Name);
                }

                if (Sync.IsInstalled())
                {
                    LOGGER.Debug("Didn't you delete it?");
                    throw new InvalidOperationException("already installed: " + Name);
                }

                RemoteJavaMeta remote = Sync.Remote;

                // If the dir already exists, delete it including all files
                DirectoryInfo jreDir = GetJreDir();
                if (!Util.IsDirectoryEmpty(jreDir))
                {
                    jreDir.Delete(true);
                    jreDir.Create();
                }

                JavaInstallTaskResult result = null;

                // URLs are tried in order. An IOException while downloading moves on to the next
                // URL; any other exception, including CancelledException, aborts the install, with
                // the finally still deleting the temp file.
                foreach (Uri url in remote.url)
                {
                    CheckCancelled();
                    FileInfo tempFile = new FileInfo(Path.GetTempFileName());

                    LOGGER.Debug("URL: " + url);
                    LOGGER.Debug("File created: " + tempFile.FullName);

                    try
                    {
                        // Download
                        try
                        {
                            Download(url, remote.checksum, tempFile);
                        } catch (IOException e)
                        {
                            LOGGER.Debug($"Failed: " + url, e);

                            // continue inside try still runs the finally, so the failed download's
                            // temp file is deleted.
                            continue;
                        }

                        // If the dir already exists, delete it including all files
                        jreDir = CreateJreDir();

                        // Unpack and check
                        JavaIntegrityCheckTaskComplete checkResult = UnpackAndCheck(jreDir, tempFile);
                        if (checkResult.Error != null)
                        {
                            LOGGER.Error("Integrity task error reported", checkResult.Error);
                            throw Util.PreserveStackTrace(checkResult.Error); // our data is likely to be corrupted
                        }

                        result = new JavaInstallTaskResult(checkResult);
                        // The loop ends after the first successful download even if the check
                        // found problems; remaining URLs are not tried.
                        break;


                    }
                    finally
                    {
                        tempFile.Delete();
                        LOGGER.Debug("File deleted: " + tempFile.FullName);
                    }
                }

                // Reached when every URL failed to download, or when the URL list is empty.
                if (result == null)
                    throw new IOException("cannot download jre from different sources, see logs");

                // An invalid result returns without writing meta.json, so a later refresh lists
                // this folder under ignored folders as having no meta.json.
                if (!result.CheckTaskResult.Valid)
                    return result;

                // Write meta and reload
                LocalJavaMeta localMeta = new LocalJavaMeta(remote);

                FileInfo jreMeta = new FileInfo(jreDir.FullName + Path.DirectorySeparatorChar + "meta.json");
                // meta.json is what makes DoRefreshLocally accept the folder as installed.
                localMeta.Save(jreMeta);

                // Succeeds despite the held lock because Monitor is reentrant on this thread.
                Manager.Refresh();

                return new JavaInstallTaskResult(localMeta);
            }
            finally
            {
                Manager.ReleaseLock();
            }
        }

        /// <summary>
        /// Downloader is kept in a field only while Join blocks, so Cancel can reach it. A
        /// downloader error is rethrown, and if it is an IOException DoRun tries the next URL.
        /// </summary>
        private void Download(Uri url, string checksum, FileInfo tempFile)
        {
            CheckCancelled();
            LOGGER.Debug("Downloading: " + url);

            Downloader = new FileDownloader(url.AbsoluteUri, checksum, tempFile);

            // Maps download percent onto 0..100, e.g. 37 gives 0 + (int)(0.37 * 100) = 37.
            Downloader.ProgressChanged += 
                (sender, e) => UpdateProgress(0, 100, e.ProgressPercentage, Name);

            FileDownloaderCompleted downloaderResult = Downloader.Join();
            Downloader = null;

            if (downloaderResult.Error != null)
                throw downloaderResult.Error;
        }

        /// <summary>
        /// Progress is -1 during unpacking and checking, labelled "&gt;&gt; entry" and "** entry".
        /// Each callback checks cancellation so Cancel can interrupt both. The check runs in
        /// directory mode and full mode with the executable and version from Sync.Any.
        /// </summary>
        private JavaIntegrityCheckTaskComplete UnpackAndCheck(DirectoryInfo jreDir, FileInfo tempFile)
        {
            CheckCancelled();
            LOGGER.Debug("Unzipping: " + tempFile);
            UnZipper.Extract(tempFile, jreDir, (entry) =>
            {
                CheckCancelled();
                this.UpdateProgress(-1, ">> " + entry);
            });

            this.UpdateProgress(-1, "integrity check");

            IntegrityCheckTask = new JavaIntegrityCheckTask(jreDir, Sync.Any.executable, Sync.Any.version, false);
            IntegrityCheckTask.EntryEvent += (sender, e) =>
            {
                CheckCancelled();
                UpdateProgress(-1, "** " + e.CurrentEntry);
            };
            // Run rethrows failures itself, so the returned result reflects only the file and
            // version checks.
            JavaIntegrityCheckTaskComplete checkResult = IntegrityCheckTask.Run();
            UpdateProgress(100, null);
            IntegrityCheckTask = null;

            if (checkResult.Valid)
            {
                LOGGER.Debug("Integrity check is okay");
            }
            else
            {
                LOGGER.Debug("Integrity check IS NOT okay");
            }

            return checkResult;
        }

        /// <summary>
        /// Clamps to -1..100, e.g. 150 becomes 100 and -5 becomes -1; -1 signals progress without a
        /// percentage.
        /// </summary>
        private void UpdateProgress(int current, string fileName)
        {
            if (current < -1)
                current = -1;
            else if (current > 100)
                current = 100;

            CurrentProgress = current;

            Progress?.Invoke(this, new JavaInstallTaskProgress(Name, fileName, current));
        }

        /// <summary>
        /// Scales a 0..100 partial value into start..end, e.g. start 20, end 60, partial 50 gives
        /// 20 + (int)(0.5 * 40) = 40.
        /// </summary>
        private void UpdateProgress(int start, int end, int currentPartial, string fileName)
        {
            UpdateProgress(start + (int) (currentPartial / 100.0 * (end - start)), fileName);
        }
    }

    /// <summary>
    /// Success results carry LocalJavaMeta with CheckTaskResult null; failure results carry the
    /// check result with Success false and LocalJavaMeta null.
    /// </summary>
    public class JavaInstallTaskResult
    {
        public readonly bool Success;
        public readonly LocalJavaMeta LocalJavaMeta;
        public readonly JavaIntegrityCheckTaskComplete CheckTaskResult;

        protected internal JavaInstallTaskResult(LocalJavaMeta localJavaMeta)
        {
            this.LocalJavaMeta = localJavaMeta;
            this.Success = true;
        }

        protected internal JavaInstallTaskResult(JavaIntegrityCheckTaskComplete checkTaskResult)
        {
            this.CheckTaskResult = checkTaskResult;
        }
    }

    public class JavaInstallTaskStart : EventArgs
    {
        public readonly string Name;

        protected internal JavaInstallTaskStart(string name)
        {
            Name = name;
        }
    }

    /// <summary>
    /// Progress is -1 while no percentage applies.
    /// </summary>
    public class JavaInstallTaskProgress : EventArgs
    {
        public readonly string Name;
        public readonly string CurrentlyProcessingFile;
        public readonly int Progress;

        protected internal JavaInstallTaskProgress(string name, string file, int progress)
        {
            Name = name;
            CurrentlyProcessingFile = file;
            Progress = progress;
        }
    }

    public class JavaInstallTaskFail : EventArgs
    {
        public readonly string Name;
        public readonly JavaIntegrityCheckTaskComplete IntegrityCheckResult;
        public readonly Exception Error;

        protected internal JavaInstallTaskFail(string name, JavaIntegrityCheckTaskComplete integrityCheckResult, Exception e)
        {
            Name = name;
            IntegrityCheckResult = integrityCheckResult;
            Error = e;
        }
    }

    public class JavaInstallTaskSuccess : EventArgs
    {
        public readonly string Name;
        public readonly LocalJavaMeta Result;

        protected internal JavaInstallTaskSuccess(string name, LocalJavaMeta meta)
        {
            Name = name;
            Result = meta;
        }
    }

    /// <summary>
    /// Deletes one installed runtime's folder and refreshes the manager; the lock is taken only
    /// inside GetByName and Refresh, not across the whole removal.
    /// </summary>
    public class JavaRemoveTask : JavaManagerTask
    {
        public readonly JavaManager Manager;
        public readonly string Name;

        public event EventHandler<JavaRemoveTaskStart> Start;
        public event EventHandler<JavaRemoveTaskComplete> Complete;

        protected internal JavaRemoveTask(JavaManager manager, string name)
        {
            Manager = manager;
            Name = name;
        }

        /// <summary>
        /// Complete is raised with any error before that error is rethrown, so listeners see the
        /// outcome either way.
        /// </summary>
        public void Run()
        {
            Start?.Invoke(this, new JavaRemoveTaskStart(Name));
            Exception error = null;

            try
            {
                DoRun();
            } catch (Exception e)
            {
                error = Util.PreserveStackTrace(e);
            }

            Complete?.Invoke(this, new JavaRemoveTaskComplete(Name, error));

            if (error != null)
                throw error;
        }

        private void DoRun()
        {
            // locking is not required, the methods will do it themselves
            JavaMetaSync sync = Manager.GetByName(Name);
            // A remote-only entry counts as not installed and is refused.
            if (sync == null || !sync.IsInstalled())
                throw new ArgumentException("not installed: " + Name);

            // Relies on the folder name equaling the meta name, which DoRefreshLocally enforces.
            DirectoryInfo dir = new DirectoryInfo(Manager.Dir.FullName + Path.DirectorySeparatorChar + Name);
            if (!Util.DirExists(dir))
                throw new IOException("directory not found: " + dir.FullName);

            dir.Delete(true);

            // Skipped if another thread holds the lock, in which case List keeps the removed entry
            // until a later refresh.
            Manager.Refresh();
        }
    }

    public class JavaRemoveTaskStart : EventArgs
    {
        public readonly string Name;

        protected internal JavaRemoveTaskStart(string name)
        {
            Name = name;
        }
    }

    public class JavaRemoveTaskComplete : EventArgs
    {
        public readonly string Name;
        public readonly bool Success;
        public readonly Exception Error;

        protected internal JavaRemoveTaskComplete(string name, Exception error)
        {
            Name = name;
            // Success is derived solely from whether an error was passed.
            Success = error == null;
            Error = error;
        }
    }
}
