using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using CONTROLInstaller;
using Microsoft.Win32;
using Xunit;

namespace CONTROL.Tests
{
    public class InstallerTests
    {
        // The package stands in as a script that records being started, in the current folder.
        private static void LayPackage(Sandbox sandbox)
        {
            string package = Path.Combine(sandbox.Folder, "CONTROL Package.msi");
            File.WriteAllText(package, "#!/bin/sh\ntouch started\n");
            Process.Start("chmod", "+x \"" + package + "\"").WaitForExit();
        }

        private static bool PackageStarted(Sandbox sandbox)
        {
            string marker = Path.Combine(sandbox.Folder, "started");
            for (int i = 0; i < 100 && !File.Exists(marker); i++)
            {
                Thread.Sleep(100);
            }
            return File.Exists(marker);
        }

        // Runs the program's Main; once its window is up, act gets the window.
        private static void RunInstaller(Action<Form> act)
        {
            EventHandler onIdle = null;
            onIdle = (sender, e) =>
            {
                Application.Idle -= onIdle;
                act(Application.OpenForms[0]);
            };
            Application.Idle += onIdle;
            typeof(Form1).Assembly.EntryPoint.Invoke(null, null);
        }

        // Runs the program's Main, agrees in its window and gives the window's type.
        private static Type RunInstallerAndAgree()
        {
            Type shown = null;
            RunInstaller(form =>
            {
                shown = form.GetType();
                form.AcceptButton.PerformClick();
            });
            return shown;
        }

        [Fact]
        public void InstallAgreedRecordsConsentAndStartsPackage()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                LayPackage(sandbox);
                Type shown = RunInstallerAndAgree();

                Assert.Equal(typeof(Form1), shown);
                Assert.Equal("True", Sandbox.UserAgreed());
                Assert.True(PackageStarted(sandbox));
            }
        }

        [Fact]
        public void InstallWindowClosedWritesNothingAndStartsNothing()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                LayPackage(sandbox);

                RunInstaller(form => form.Close());

                Assert.Null(Sandbox.UserAgreed());
                Assert.False(File.Exists(Path.Combine(sandbox.Folder, "started")));
            }
        }

        [Fact]
        public void InstalledShowsUninstallWindowAndStartsPackageOnAgreement()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                LayPackage(sandbox);
                Sandbox.SetValue(Registry.LocalMachine, Sandbox.ProductKey, "IsInstalled", "1");
                Type shown = RunInstallerAndAgree();

                Assert.Equal(typeof(Form2), shown);
                Assert.Equal("True", Sandbox.UserAgreed());
                Assert.True(PackageStarted(sandbox));
            }
        }

        [Fact]
        public void MissingPackageShowsErrorAndExitsWithOne()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                // A child process, since this path calls Environment.Exit; its registry lives in
                // the sandbox, so that nothing written there would show.
                ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + typeof(Form1).Assembly.Location + "\"")
                {
                    UseShellExecute = false,
                    WorkingDirectory = sandbox.Folder
                };
                start.EnvironmentVariables["HOME"] = Path.Combine(sandbox.Folder, "home");
                start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(sandbox.Folder, "registry");
                using (Process installer = Process.Start(start))
                {
                    // The error box is closed as a user would, with Enter.
                    for (int i = 0; i < 60 && !installer.WaitForExit(1000); i++)
                    {
                        Process.Start("xdotool", "key Return").WaitForExit();
                    }

                    if (!installer.HasExited)
                    {
                        installer.Kill();
                    }
                    Assert.Equal(1, installer.ExitCode);
                }
                Assert.Empty(Directory.GetFileSystemEntries(sandbox.Folder));
            }
        }
    }
}
