/*
 * Checks the bootstrapper's private Program logic in two ways: by calling its static methods
 * through reflection, and by running the built assembly under mono against a shell-script
 * installer. The reflection tests cover parameter parsing, installer lookup and addin search, plus
 * ReflectionHelper property access on plain fake objects. The end-to-end test checks the exit
 * code, the installer's side effect and the order of the console messages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

namespace AddinMarshallingBootstrapper.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Program is found by name in the same assembly as ReflectionHelper, so the tests can
        /// reach it without naming the type in code.
        /// </summary>
        private static readonly Type program = typeof(ReflectionHelper).Assembly.GetType("AddinMarshallingBootstrapper.Program");

        private static object Call(string method, params object[] args)
        {
            try
            {
                // Only non-public static methods match, so a public or instance method name makes
                // GetMethod return null and fails here.
                return program.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
            }
            catch (TargetInvocationException ex)
            {
                // Rethrows the inner exception so that Assert.Throws<Exception>, which needs the
                // exact type, sees the method's own exception and not the reflection wrapper.
                throw ex.InnerException;
            }
        }

        private static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void RunWaitsForInstallerAndGoesOnWithoutAddin()
        {
            string folder = NewFolder();
            string marker = Path.Combine(folder, "installed");
            // The script sleeps one second, creates the marker and exits with 3, yet the
            // bootstrapper is expected to exit with 0. So the installer's exit code does not reach
            // the bootstrapper's exit code.
            File.WriteAllText(Path.Combine(folder, "setup.exe"), "#!/bin/sh\nsleep 1\ntouch \"" + marker + "\"\nexit 3\n");
            // Without the execute bit, the script could not be started as setup.exe.
            Process.Start("chmod", "+x \"" + Path.Combine(folder, "setup.exe") + "\"").WaitForExit();

            var start = new ProcessStartInfo("mono", "\"" + program.Assembly.Location + "\" /addin Sample Addin /installer setup")
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (Process p = Process.Start(start))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();

                Assert.Equal(0, p.ExitCode);
                Assert.True(File.Exists(marker), output);
                Assert.Contains("crm addin is null", output);
                Assert.Contains("installer: setup.exe", output);
                // The installer-done message must be present and must come before "finished",
                // which shows the bootstrapper waited for the installer.
                int done = output.IndexOf("install process is done");
                Assert.True(done > -1 && done < output.IndexOf("finished"), output);
            }
        }

        [Fact]
        public void ParametersAreSplitOnSlashesAndFirstValueWins()
        {
            // The cast to object passes the array as one argument instead of spreading it over the
            // params array.
            var res = (Dictionary<string, string>)Call("getParameters",
                (object)new[] { "/addin", "My", "Addin", "/installer", "setup", "/addin", "Other" });

            // The words after a slash key are joined with a space. The later "/addin Other" does
            // not replace the first value.
            Assert.Equal("My Addin", res["addin"]);
            Assert.Equal("setup", res["installer"]);
        }

        [Fact]
        public void SinglePieceIsRefused()
        {
            var ex = Assert.Throws<Exception>(() => Call("getParameters", (object)new[] { "/addin", "My", "Addin" }));
            Assert.Equal("Updating bootstrapper needs correct parameters", ex.Message);
        }

        [Fact]
        public void InstallerGetsExeSuffixAndMustExist()
        {
            string folder = NewFolder();
            File.WriteAllText(Path.Combine(folder, "setup.exe"), "");
            // Two files whose names differ only in case, so the check shows that an existing
            // upper-case .EXE path is kept and gets no second suffix.
            File.WriteAllText(Path.Combine(folder, "SETUP.EXE"), "");

            Assert.Equal(Path.Combine(folder, "setup.exe"),
                Call("getInstaller", new Dictionary<string, string> { { "installer", Path.Combine(folder, "setup") } }));
            Assert.Equal(Path.Combine(folder, "SETUP.EXE"),
                Call("getInstaller", new Dictionary<string, string> { { "installer", Path.Combine(folder, "SETUP.EXE") } }));
            var ex = Assert.Throws<Exception>(() =>
                Call("getInstaller", new Dictionary<string, string> { { "installer", Path.Combine(folder, "other") } }));
            Assert.Equal("Installer is missing", ex.Message);
        }

        public class FakeAddin
        {
            public string Description { get; set; }
            public bool Connect { get; set; } = true;
        }

        public class FakeAddins
        {
            public FakeAddin[] Items;
            public int Count { get { return Items.Length; } }
            /// <summary>
            /// Item is 1-based, so Item(1) returns Items[0].
            /// </summary>
            public FakeAddin Item(int index) { return Items[index - 1]; }
        }

        [Fact]
        public void AddinIsFoundByExactDescriptionAndDisconnected()
        {
            var addins = new FakeAddins { Items = new[] {
                new FakeAddin { Description = "sample addin" },
                new FakeAddin { Description = "Sample Addin" } } };

            // Only the second item matches, so the match is exact and case-sensitive. A partial
            // name such as "Sample" yields null.
            var found = Call("getCurrentAddin", "Sample Addin", addins);
            Assert.Same(addins.Items[1], found);
            Assert.Null(Call("getCurrentAddin", "Sample", addins));

            ReflectionHelper.SetProperty(found, "Connect", false);
            Assert.False(addins.Items[1].Connect);
            var ex = Assert.Throws<Exception>(() => ReflectionHelper.GetProperty(found, "Missing"));
            Assert.StartsWith("Unable to get property Missing", ex.Message);
        }
    }
}
