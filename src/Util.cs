using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Security.Principal;

namespace java_launcher_wpf
{
    public static class Util
    {
        private static readonly Random random = new Random();

        /// <summary>
        /// Full path of the running exe, the assembly this class is compiled into.
        /// </summary>
        public static string GetCurrentExe() => typeof(Util).Assembly.Location;

        public static string GetCurrentExeSha256() => Sha256Hash.ComputeSha256Hash(new FileInfo(GetCurrentExe()));

        public static string ToString(Exception e) => e.GetType().Name + ": " + e.Message;

        public static bool IsUserAdministrator()
        {
            using (var identity = WindowsIdentity.GetCurrent())
            {
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        /// <summary>
        /// Opens the existing file for writing and closes it at once; access and IO errors pass through.
        /// </summary>
        public static void TryWrite(string path)
        {
            using (new FileStream(path, FileMode.Open, FileAccess.Write)) { }
        }

        public static bool Is64BitProcess() => Environment.Is64BitProcess;

        /// <summary>
        /// A shuffled copy; the input keeps its order.
        /// </summary>
        public static T[] RandomizeArray<T>(T[] array)
        {
            var copy = (T[])array.Clone();
            lock (random)
            {
                for (var i = copy.Length - 1; i > 0; i--)
                {
                    var j = random.Next(i + 1);
                    var swap = copy[i];
                    copy[i] = copy[j];
                    copy[j] = swap;
                }
            }
            return copy;
        }

        public static bool FileExists(FileInfo file)
        {
            file.Refresh();
            return file.Exists;
        }

        public static bool DirExists(DirectoryInfo dir)
        {
            dir.Refresh();
            return dir.Exists;
        }

        public static void MkDir(FileInfo file) => Directory.CreateDirectory(file.DirectoryName);

        public static bool IsDirectoryEmpty(DirectoryInfo dir) => !DirExists(dir) || !dir.EnumerateFileSystemInfos().Any();

        /// <summary>
        /// Returns e, for any exception type, and never throws. Keeps e's stack trace across a later "throw e":
        /// the serialization round trip that remoting uses moves the current trace into the part the next throw
        /// leaves in place. Where the round trip fails (a type with no deserializing constructor), e comes back
        /// unchanged and a later "throw e" starts its trace anew.
        /// </summary>
        public static Exception PreserveStackTrace(Exception e)
        {
            try
            {
                var context = new StreamingContext(StreamingContextStates.CrossAppDomain);
                var info = new SerializationInfo(e.GetType(), new FormatterConverter());
                e.GetObjectData(info, context);
                var manager = new ObjectManager(null, context);
                manager.RegisterObject(e, 1, info);
                manager.DoFixups();
            }
            catch (Exception) { }
            return e;
        }
    }

    public static class Sha256Hash
    {
        public static string ComputeSha256Hash(FileInfo file)
        {
            using (var sha = SHA256.Create())
            using (var stream = file.OpenRead())
            {
                return string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2")));
            }
        }

        public static bool CompareSha256(string a, string b)
        {
            return a != null && b != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    public static class JsonUtil
    {
        public static T Load<T>(FileInfo file) => JsonConvert.DeserializeObject<T>(File.ReadAllText(file.FullName));

        public static void Save(FileInfo file, object value) => File.WriteAllText(file.FullName, JsonConvert.SerializeObject(value));
    }

    public static class UnZipper
    {
        /// <summary>
        /// Calls onEntry with each entry's name before writing it; folders inside the target are created as needed.
        /// </summary>
        public static void Extract(FileInfo zip, DirectoryInfo target, Action<string> onEntry)
        {
            using (var zipFile = new ZipFile(zip.FullName))
            {
                foreach (ZipEntry entry in zipFile)
                {
                    onEntry(entry.Name);
                    var path = Path.Combine(target.FullName, entry.Name);
                    if (entry.IsDirectory)
                    {
                        Directory.CreateDirectory(path);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    using (var input = zipFile.GetInputStream(entry))
                    using (var output = File.Create(path))
                    {
                        input.CopyTo(output);
                    }
                }
            }
        }
    }
}
