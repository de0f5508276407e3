/*
 * Exercises JavaManager against a temporary directory. Each test zips fake JREs on disk together
 * with a digest.json listing every file's size and SHA-256. The zips go into an UpdateMeta
 * catalogue whose URLs are file URIs, and the tests then run install, validate and remove tasks on
 * them. The post-install check compares the version printed by the fake java.exe with the
 * catalogue's version, which lets tests make it fail on purpose.
 */
using ICSharpCode.SharpZipLib.Zip;
using java_launcher_wpf;
using Microsoft.CSharp;
using Newtonsoft.Json;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace tests
{
    public class JavaManagerTests
    {
        /// <summary>
        /// The version the fake runtime prints; remote entries default to it, so the install check
        /// passes unless a test asks for another.
        /// </summary>
        private const string JavaVersion = "1.8.0_202";

        /// <summary>
        /// A managed exe that prints what "java -version" prints; Mono starts it through Process.Start.
        /// </summary>
        private static readonly Lazy<byte[]> FakeJava = new Lazy<byte[]>(() =>
        {
            // Only the bytes are kept, and the static Lazy compiles the program once for all tests
            // in the process.
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".exe");
            var compiled = new CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters { GenerateExecutable = true, OutputAssembly = path },
                "class Java { static void Main() { System.Console.Error.WriteLine(\"java version \\\"" + JavaVersion + "\\\"\"); } }");
            Assert.Empty(compiled.Errors);
            return File.ReadAllBytes(path);
        });

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own random root and
        /// JRE folder.
        /// </summary>
        private readonly DirectoryInfo root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));

        private DirectoryInfo JreDir => new DirectoryInfo(Path.Combine(root.FullName, "jre"));

        private static RemoteJavaMeta Remote(string name, string version = JavaVersion)
        {
            // The executable path is relative to the JRE folder and matches the zip entry written
            // by Zipped.
            return new RemoteJavaMeta { name = name, version = version, displayVersion = "Java " + version, executable = "bin/java.exe" };
        }

        /// <summary>
        /// Zips a JRE with its digest.json and points the remote entry at it.
        /// </summary>
        private RemoteJavaMeta Zipped(RemoteJavaMeta remote, string checksum = null)
        {
            var files = new Dictionary<string, byte[]>
            {
                ["bin/java.exe"] = FakeJava.Value,
                ["lib/a.txt"] = Encoding.UTF8.GetBytes("runtime classes"),
                ["lib/b.txt"] = Encoding.UTF8.GetBytes("runtime resources")
            };
            // The digest covers the three runtime files but not digest.json itself, which is added
            // only after the digest has been built.
            var digest = new JavaDigestMetaList
            {
                list = files.Select(f => new JavaDigestMeta { name = f.Key, size = f.Value.Length, sha256 = UpdateTests.Sha256(f.Value) }).ToList()
            };
            files["digest.json"] = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(digest));

            var zip = Path.Combine(root.FullName, remote.name + ".zip");
            using (var stream = new ZipOutputStream(File.Create(zip)))
            {
                foreach (var file in files)
                {
                    stream.PutNextEntry(new ZipEntry(file.Key));
                    stream.Write(file.Value, 0, file.Value.Length);
                }
            }
            remote.url = new[] { new Uri(zip) };
            // By default the checksum is the real hash of the zip; a test passes another one to
            // force a mismatch.
            remote.checksum = checksum ?? UpdateTests.Sha256(File.ReadAllBytes(zip));
            return remote;
        }

        private JavaManager Manager(params RemoteJavaMeta[] remotes)
        {
            // The catalogue is keyed by each entry's name, so two remotes with the same name would
            // make ToDictionary throw.
            var updateMeta = new UpdateMeta { java = new RemoteJavaMetaList { list = remotes.ToDictionary(r => r.name) } };
            var manager = new JavaManager(JreDir, updateMeta);
            // Refresh reads JreDir, so List reflects the folders as they are at this point.
            manager.Refresh();
            return manager;
        }

        private string JreFile(string name, string file) => Path.Combine(JreDir.FullName, name, file);

        private JavaManager Installed()
        {
            var manager = Manager(Zipped(Remote("win64")));
            Assert.True(manager.GetInstallTask("win64").Run().Success);
            return manager;
        }

        [Fact]
        public void RefreshMergesLocalFoldersWithTheRemoteList()
        {
            // Three local folders: win64 with a meta.json matching its name, nometa without a
            // meta.json, and renamed whose meta.json names "other".
            Directory.CreateDirectory(JreFile("win64", ""));
            new LocalJavaMeta(Remote("win64")).Save(new FileInfo(JreFile("win64", "meta.json")));
            Directory.CreateDirectory(JreFile("nometa", ""));
            Directory.CreateDirectory(JreFile("renamed", ""));
            new LocalJavaMeta(Remote("other")).Save(new FileInfo(JreFile("renamed", "meta.json")));

            var manager = Manager(Remote("win64", "1.8.0_300"), Remote("win86"));

            // Two entries: win64 from both sides and win86 from the catalogue only. The two
            // folders with missing or mismatching meta are ignored rather than listed.
            Assert.Equal(2, manager.List.Count);
            var both = manager.GetByName("win64");
            Assert.True(both.IsInstalled() && both.HasRemote());
            // Local and remote versions are kept apart: 1.8.0_202 installed, 1.8.0_300 offered.
            Assert.Equal(JavaVersion, both.Local.version);
            Assert.Equal("1.8.0_300", both.Remote.version);
            Assert.False(manager.GetByName("win86").IsInstalled());
            Assert.Equal(2, manager.IgnoredFolders.Count);
            // StartsWith, since an ignored entry may carry more text after the folder name.
            Assert.Contains(manager.IgnoredFolders, folder => folder.StartsWith("nometa"));
            Assert.Contains(manager.IgnoredFolders, folder => folder.StartsWith("renamed"));
        }

        [Fact]
        public void InstallWritesMetaAndListsTheJreAsInstalled()
        {
            var manager = Installed();

            Assert.True(File.Exists(JreFile("win64", "meta.json")));
            Assert.True(File.Exists(JreFile("win64", "bin/java.exe")));
            Assert.True(manager.GetByName("win64").IsInstalled());
            Assert.Equal("Java " + JavaVersion, manager.GetByName("win64").Local.displayVersion);
        }

        [Fact]
        public void InstallFailsOnChecksumMismatchOrVersionMismatch()
        {
            // win64's checksum is the hash of a single zero byte, so its download cannot match.
            // win86's catalogue asks for 11.0.2 while the fake runtime prints 1.8.0_202.
            var manager = Manager(Zipped(Remote("win64"), checksum: UpdateTests.Sha256(new byte[1])), Zipped(Remote("win86", "11.0.2")));

            // A checksum mismatch surfaces as an IOException thrown from Run, not as a failed
            // result.
            Assert.Throws<IOException>(() => manager.GetInstallTask("win64").Run());
            Assert.False(manager.GetByName("win64").IsInstalled());

            // The runtime prints another version than the catalogue's: the check fails and no meta.json is written.
            var result = manager.GetInstallTask("win86").Run();
            Assert.False(result.Success);
            // The problem text reads "<found> found but required <wanted>".
            Assert.Contains(result.CheckTaskResult.ProblemList, problem => problem.Contains(JavaVersion + " found but required 11.0.2"));
            Assert.False(File.Exists(JreFile("win86", "meta.json")));
        }

        [Fact]
        public void InstallCancelledFromProgressThrowsCancelledException()
        {
            var manager = Manager(Zipped(Remote("win64")));
            var task = manager.GetInstallTask("win64");
            // Cancelling on the first progress event makes Run throw and leaves nothing installed.
            task.Progress += (sender, e) => task.Cancel();

            Assert.Throws<CancelledException>(() => task.Run());
            Assert.False(manager.GetByName("win64").IsInstalled());
        }

        [Fact]
        public void FullValidationReportsChangedAndMissingFiles()
        {
            var manager = Installed();
            // The freshly installed JRE passes the check before anything is changed.
            Assert.True(manager.GetValidateTask("win64", false).Run().Valid);

            // The new text has the same length as the old, so only a hash comparison can notice
            // the change.
            File.WriteAllText(JreFile("win64", "lib/a.txt"), "runtime CLASSES");
            File.Delete(JreFile("win64", "lib/b.txt"));
            var check = manager.GetValidateTask("win64", false).Run();

            Assert.False(check.Valid);
            // Problems come out in digest order, each as "<path>: <reason>".
            Assert.Equal(new[] { "lib/a.txt: hash mismatch", "lib/b.txt: not found" }, check.ProblemList);
        }

        [Fact]
        public void RemoveDeletesTheJreAndRefusesOneNotInstalled()
        {
            var manager = Installed();

            manager.GetRemoveTask("win64").Run();

            Assert.False(Directory.Exists(JreFile("win64", "")));
            Assert.False(manager.GetByName("win64").IsInstalled());
            // A second remove throws ArgumentException, since win64 is no longer installed.
            Assert.Throws<ArgumentException>(() => manager.GetRemoveTask("win64").Run());
        }
    }
}
