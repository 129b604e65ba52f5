/*
 * Drives StartMongo through its installer entry points the way setup would, and checks the batch
 * scripts it writes and the console output of the sc calls it makes. Each test gets a fresh temp
 * root holding a copy of the mongod.exe found on PATH, with SC_DIR set to root/sc. Console output
 * is captured per call by swapping Console.Out, and Dispose restores it and deletes the root.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using Xunit;

namespace QUALAVEX.Mongo.Start.Tests
{
    // One class: the tests share the console and the environment, and xunit runs classes in parallel.
    // stubs/ must be first on PATH, as the README's test command sets it.
    public class StartMongoTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "qx-test-" + Guid.NewGuid().ToString("N"));
        readonly TextWriter console = Console.Out;

        public StartMongoTests()
        {
            Environment.SetEnvironmentVariable("SC_DIR", root + "/sc");
            Directory.CreateDirectory(root + "/app/bin");
            Directory.CreateDirectory(root + "/data/logs");
            // PATH is split on ':' and the first directory holding mongod.exe wins; if none does,
            // First throws and the test fails before it runs.
            var mongod = Environment.GetEnvironmentVariable("PATH").Split(':')
                .Select(dir => Path.Combine(dir, "mongod.exe")).First(File.Exists);
            File.Copy(mongod, root + "/app/bin/mongod.exe");
        }

        public void Dispose()
        {
            Console.SetOut(console);
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Passing null leaves targetdir out of the parameters entirely, while commondata is always
        /// set under root.
        /// </summary>
        StartMongo Installer(string targetdir = "/app/|")
        {
            var installer = new StartMongo { Context = new InstallContext() };
            if (targetdir != null)
                installer.Context.Parameters["targetdir"] = root + targetdir;
            installer.Context.Parameters["commondata"] = root + "/data/|";
            return installer;
        }

        /// <summary>
        /// Returns everything written to the console while the action runs; Console.Out is left
        /// redirected until Dispose restores it.
        /// </summary>
        static string Run(Action<StartMongo> action, StartMongo installer)
        {
            var output = new StringWriter();
            Console.SetOut(output);
            action(installer);
            return output.ToString();
        }

        static void InstallAndCommit(StartMongo installer)
        {
            var state = new Hashtable();
            installer.Install(state);
            installer.Commit(state);
        }

        [Fact]
        public void CommitWithoutTargetdirSwallowsTheFailureAndWritesNothing()
        {
            // Commit must not throw here, and no .bat file may appear anywhere under root.
            InstallAndCommit(Installer(null));

            Assert.Empty(Directory.GetFiles(root, "*.bat", SearchOption.AllDirectories));
        }

        [Fact]
        public void CommitWritesBothScriptsAndStartsTheService()
        {
            var output = Run(InstallAndCommit, Installer());
            var setup = File.ReadAllText(root + "/app/setup.bat");
            // A second Install and Commit must leave setup.bat byte for byte the same, which the
            // last assertion checks; the uninstall then removes the service.
            Run(InstallAndCommit, Installer());
            Run(i => i.Uninstall(null), Installer());

            Assert.Equal("@echo off\n\"" + root + "/app/bin\\mongod.exe\" --install  --bind_ip=127.0.0.1"
                + " --serviceName=QUALAVEX.MongoDB --serviceDisplayName=QUALAVEX.MongoDB --dbpath=\"" + root
                + "/data/data\" --logpath=\"" + root + "/data/logs\\mongo.log\"\n"
                + "sc config QUALAVEX.MongoDB start= auto\nsc start QUALAVEX.MongoDB\n", setup);
            Assert.Equal("@echo off\nsc stop QUALAVEX.MongoDB\nsc delete QUALAVEX.MongoDB\n",
                File.ReadAllText(root + "/app/uninstall.bat"));
            Assert.Contains("RUNNING", output);
            Assert.Equal(setup, File.ReadAllText(root + "/app/setup.bat"));
        }

        [Fact]
        public void UninstallStopsAndDeletesTheServiceAndToleratesNoService()
        {
            Run(InstallAndCommit, Installer());

            var output = Run(i => i.Uninstall(null), Installer());
            // With the service already gone, Uninstall must still return normally, and the output
            // must contain 1060.
            var again = Run(i => i.Uninstall(null), Installer());

            Assert.Contains("STOPPED", output);
            Assert.Contains("DeleteService SUCCESS", output);
            Assert.Contains("1060", again);
        }
    }
}
