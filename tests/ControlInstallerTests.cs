using System.IO;
using System.Reflection;
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace CONTROL.Tests
{
    // ControlInstaller as the example host drives it, with the current folder as the setup folder.
    public class ControlInstallerTests
    {
        private const string StartupRunShortcut = @"NordeRex\CONTROL\Desktop\Shortcut\StartupRun.lnk";

        private static void Host(string command)
        {
            Assembly.Load("InstallerHost").EntryPoint.Invoke(null, new object[] { new[] { command } });
        }

        [Fact]
        public void CommitCopiesUninstallerAndMakesItsShortcut()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                File.WriteAllText("CONTROL Package.msi", "package");
                File.WriteAllText("CONTROLInstaller.exe", "installer");
                // A reinstall: the first-time branch sets a Windows ACL, which Mono can't.
                sandbox.UnderProgramFiles(StartupRunShortcut, new byte[0]);
                Sandbox.SetValue(Registry.CurrentUser, Sandbox.ProductKey, "UserAgreed", true);

                Host("install");

                string uninstaller = sandbox.DataFolder + "\\NordeRex\\CONTROL\\UnInstaller";
                Assert.Equal("package", File.ReadAllText(uninstaller + "\\CONTROL Package.msi"));
                Assert.Equal("installer", File.ReadAllText(uninstaller + "\\CONTROLInstaller.exe"));
                Assert.Contains("TargetPath=" + uninstaller + "\\CONTROLInstaller.exe", File.ReadAllLines(Sandbox.StartMenuShortcut));
                Assert.Null(Sandbox.UserAgreed());
            }
        }

        [Fact]
        public void CommitWithoutSetupFilesCopiesNothingButClearsConsent()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                sandbox.UnderProgramFiles(StartupRunShortcut, new byte[0]);
                Sandbox.SetValue(Registry.CurrentUser, Sandbox.ProductKey, "UserAgreed", true);

                Host("install");

                Assert.False(Directory.Exists(sandbox.DataFolder));
                Assert.False(File.Exists(Sandbox.StartMenuShortcut));
                Assert.Null(Sandbox.UserAgreed());
            }
        }

        [Fact]
        public void RollbackClearsConsent()
        {
            using (new Sandbox())
            {
                Sandbox.SetValue(Registry.CurrentUser, Sandbox.ProductKey, "UserAgreed", true);

                Host("rollback");

                Assert.Null(Sandbox.UserAgreed());
            }
        }

        [Fact]
        public void UninstallRemovesAddOnFilesShortcutsConsentAndRunValue()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                string terminal = Path.Combine(sandbox.Folder, "terminal");
                string[] addOnFiles =
                {
                    "Libraries/RuleDefender2.exe", "Libraries/RuleDefenderDLL.dll", "Indicators/CONTROL.ex5",
                    "Experts/CONTROLMANAGER.ex5", "Files/CONTROLParamFile", "Files/CONTROLSLFile",
                    "Libraries/CONTROL/CONTROL.ex5"
                };
                foreach (string file in addOnFiles)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(terminal, file)));
                    File.WriteAllText(Path.Combine(terminal, file), "");
                }
                string drcLog = sandbox.UnderProgramFiles(@"NordeRex\CONTROL\CONTROLwatch\DrcFolder\MQL5DrcLog.bin",
                    Encoding.Unicode.GetBytes("\uFEFF\u0001" + terminal));
                string startupRun = sandbox.UnderProgramFiles(StartupRunShortcut, new byte[0]);
                File.WriteAllText(Sandbox.StartMenuShortcut, "");
                Sandbox.SetValue(Registry.CurrentUser, Sandbox.ProductKey, "UserAgreed", true);
                Sandbox.SetValue(Registry.LocalMachine, Sandbox.RunKey, Sandbox.RunValue, "CONTROLwatch.exe");

                Host("uninstall");

                foreach (string file in addOnFiles)
                {
                    Assert.False(File.Exists(Path.Combine(terminal, file)), file);
                }
                Assert.False(Directory.Exists(Path.Combine(terminal, "Libraries/CONTROL")));
                Assert.False(File.Exists(drcLog));
                Assert.False(File.Exists(startupRun));
                Assert.False(File.Exists(Sandbox.StartMenuShortcut));
                Assert.Null(Sandbox.UserAgreed());
                using (RegistryKey run = Registry.LocalMachine.OpenSubKey(Sandbox.RunKey))
                {
                    Assert.Null(run.GetValue(Sandbox.RunValue));
                }
            }
        }
    }
}
