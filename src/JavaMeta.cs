using System;
using System.Collections.Generic;
using System.IO;

namespace java_launcher_wpf
{
    public interface ICancellable
    {
        void Cancel();
    }

    /// <summary>
    /// The fields every JRE description shares.
    /// </summary>
    public abstract class JavaMeta
    {
        /// <summary>
        /// Also the JRE's folder name under the JRE directory.
        /// </summary>
        public string name;
        /// <summary>
        /// What "java -version" prints between quotes.
        /// </summary>
        public string version;
        public string displayVersion;
        /// <summary>
        /// Path of the java executable inside the JRE folder.
        /// </summary>
        public string executable;
    }

    /// <summary>
    /// meta.json of an installed JRE.
    /// </summary>
    public class LocalJavaMeta : JavaMeta
    {
        public LocalJavaMeta() { }

        public LocalJavaMeta(RemoteJavaMeta remote)
        {
            name = remote.name;
            version = remote.version;
            displayVersion = remote.displayVersion;
            executable = remote.executable;
        }

        public static LocalJavaMeta Load(FileInfo file) => JsonUtil.Load<LocalJavaMeta>(file);

        public void Save(FileInfo file) => JsonUtil.Save(file, this);
    }

    /// <summary>
    /// A JRE of the update info's catalogue.
    /// </summary>
    public class RemoteJavaMeta : JavaMeta
    {
        /// <summary>
        /// Mirrors of the zip, tried in order.
        /// </summary>
        public Uri[] url;
        /// <summary>
        /// sha256 of the zip.
        /// </summary>
        public string checksum;
    }

    /// <summary>
    /// One JRE as it is installed, as the catalogue has it, or both.
    /// </summary>
    public class JavaMetaSync
    {
        public LocalJavaMeta Local { get; }
        public RemoteJavaMeta Remote { get; private set; }

        public JavaMetaSync(LocalJavaMeta local)
        {
            Local = local;
        }

        public JavaMetaSync(RemoteJavaMeta remote)
        {
            Remote = remote;
        }

        public string Name => Any.name;

        /// <summary>
        /// Local when installed, else Remote.
        /// </summary>
        public JavaMeta Any => (JavaMeta)Local ?? Remote;

        public void SetRemote(RemoteJavaMeta remote) => Remote = remote;

        public bool IsInstalled() => Local != null;

        public bool HasRemote() => Remote != null;
    }

    /// <summary>
    /// digest.json inside each JRE zip.
    /// </summary>
    public class JavaDigestMetaList
    {
        public List<JavaDigestMeta> list;
    }

    public class JavaDigestMeta
    {
        /// <summary>
        /// Path relative to the JRE folder.
        /// </summary>
        public string name;
        public long size;
        public string sha256;
    }
}
