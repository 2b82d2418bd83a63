/*
 * Install-lifecycle hooks for Windows Installer that place, secure and later remove the product's
 * uninstaller copy, shortcuts, add-on files and registry values. Commit copies the uninstaller
 * executable and MSI package into a per-user local application data folder and adds a Start Menu
 * shortcut to it. It then creates a Program Files startup shortcut if none exists, grants the
 * Users group read-and-execute on it and on a desktop shortcut, and clears a per-user registry
 * flag. Rollback only clears that flag. Uninstall removes both shortcuts, deletes add-on files
 * under a directory read from a binary log, then clears the flag and a machine-wide Run entry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Text;
using IWshRuntimeLibrary;
using System.Collections;
using File = System.IO.File;
using Microsoft.Win32;

namespace UnInstaller_Create_Class
{
    /// <summary>
    /// The attribute set to true makes installer tools that scan this assembly create this class
    /// and call its overrides.
    /// </summary>
    [RunInstaller(true)]
    public class ControlInstaller : System.Configuration.Install.Installer
    {
        /// <summary>
        /// Returns true only when the subkey opens and the value reads as non-null. A missing
        /// subkey gives false instead of throwing, and the key is opened read-only and disposed by
        /// the using block.
        /// </summary>
        private static bool RegistryValueExists(RegistryKey baseKey, string subKeyPath, string valueName)
        {
            using (RegistryKey subKey = baseKey.OpenSubKey(subKeyPath))
            {
                if (subKey == null)
                    return false;

                return subKey.GetValue(valueName) != null;
            }
        }

        /// <summary>
        /// Adds nothing to the base behaviour, so all file, shortcut and registry work happens in
        /// Commit.
        /// </summary>
        public override void Install(IDictionary state)
        {
            base.Install(state);
            return;
        }

        public override void Commit(IDictionary state)
        {
            base.Commit(state);

            string installDir = Path.GetDirectoryName(Context.Parameters["AssemblyPath"]);
            // SrcDir must be supplied as an installer parameter. GetDirectoryName drops the last
            // path segment, so a value ending in a backslash, such as "C:\Setup\", yields
            // "C:\Setup".
            string srcDir = Path.GetDirectoryName(Context.Parameters["SrcDir"]);
            string unInstallerExe = srcDir + "\\CONTROLInstaller.exe";
            string msiFile = srcDir + "\\CONTROL Package.msi";

            // Both files must be present. Otherwise nothing is copied and no Start Menu shortcut
            // is made, and Uninstall's existence check then skips deleting one.
            if (File.Exists(unInstallerExe) && File.Exists(msiFile))
            {
                // This is the per-user Start Menu, the same folder Uninstall looks in for this
                // shortcut.
                string startMenuPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.StartMenu);
                string customPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                customPath = customPath + "\\NordeRex\\CONTROL\\UnInstaller";

                // CreateDirectory builds every missing level and does nothing if the folder
                // exists. The overwrite flag on both copies lets a repeated commit replace earlier
                // copies.
                Directory.CreateDirectory(customPath);
                File.Copy(msiFile, customPath + "\\CONTROL Package.msi", true);

                File.Copy(unInstallerExe, customPath + "\\CONTROLInstaller.exe", true);

                // CreateShortcut only builds the shortcut in memory; nothing is written to disk
                // until Save is called.
                WshShell wshShell = new WshShell();
                IWshRuntimeLibrary.IWshShortcut shortcutFile = (IWshRuntimeLibrary.IWshShortcut)wshShell.CreateShortcut(startMenuPath + "\\CONTROL UnInstaller.lnk");

                shortcutFile.TargetPath = customPath + "\\CONTROLInstaller.exe";
                shortcutFile.WorkingDirectory = customPath;
                shortcutFile.Description = "CONTROL UnInstaller Shortcut";
                shortcutFile.Save();
            }

            string programFilesDir = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

            // Uninstall deletes this same path, so the two methods must keep it identical.
            string shortcutPath = Path.Combine(programFilesDir, @"NordeRex\CONTROL\Desktop\Shortcut\StartupRun.lnk");

            // An existing shortcut is left untouched, including its permissions; only a newly
            // created one gets the Users rule below.
            if (!File.Exists(shortcutPath))
            {
                string startupRunFolderPath = Path.Combine(programFilesDir, @"NordeRex\CONTROL\StartUp");
                string startupRunExePath = Path.Combine(programFilesDir, @"NordeRex\CONTROL\StartUp\CONTROL StartupRun.exe");

                WshShell shell = new WshShell();
                IWshRuntimeLibrary.IWshShortcut shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(shortcutPath);

                shortcut.TargetPath = startupRunExePath;
                shortcut.WorkingDirectory = startupRunFolderPath;
                shortcut.Description = "Startup Shortcut";
                shortcut.Save();

                // The rule grants the Users group read-and-execute access to the new shortcut.
                // SetAccessControl is needed to write the changed security back to the file.
                System.Security.AccessControl.FileSecurity fileSecurity = File.GetAccessControl(shortcutPath);
                System.Security.AccessControl.FileSystemAccessRule accessRule = new System.Security.AccessControl.FileSystemAccessRule("Users",
                              System.Security.AccessControl.FileSystemRights.ReadAndExecute,
                              System.Security.AccessControl.AccessControlType.Allow);
                fileSecurity.AddAccessRule(accessRule);
                File.SetAccessControl(shortcutPath, fileSecurity);
            }

            // File locations
            string desktopDirectory = System.Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            string primaryShortcutPath = System.IO.Path.Combine(desktopDirectory, "CONTROL PRIMARY.lnk");

            // Check if file exists.
            if (File.Exists(primaryShortcutPath))
            {
                // Nothing here creates the desktop shortcut; it only gets the Users rule when
                // something else has already put it there.
                System.Security.AccessControl.FileSecurity fileSecurity = File.GetAccessControl(primaryShortcutPath);
                System.Security.AccessControl.FileSystemAccessRule accessRule = new System.Security.AccessControl.FileSystemAccessRule("Users",
                    System.Security.AccessControl.FileSystemRights.ReadAndExecute,
                    System.Security.AccessControl.AccessControlType.Allow);
                fileSecurity.AddAccessRule(accessRule);
                File.SetAccessControl(primaryShortcutPath, fileSecurity);
            }

            // The same value is cleared in Commit, Rollback and Uninstall, so the three paths must
            // use the same key and value names.
            string subKeyName = "SOFTWARE\\NordeRex\\CONTROL";
            string valueName = "UserAgreed";

            if (RegistryValueExists(Registry.CurrentUser, subKeyName, valueName))
            {
                try
                {
                    // The key is opened writable for DeleteValue. If the value is gone by then, or
                    // access is denied, the exception is caught.
                    using (RegistryKey subKey = Registry.CurrentUser.OpenSubKey(subKeyName, true))
                    {
                        subKey.DeleteValue(valueName);
                    }
                }
                catch (Exception ex)
                {
                    // A failure is shown to the user but does not stop the commit.
                    System.Windows.Forms.MessageBox.Show(ex.Message);
                }
            }

            return;
        }

        /// <summary>
        /// Clears only the per-user flag; Commit's files and shortcuts are not touched here.
        /// </summary>
        public override void Rollback(IDictionary state)
        {
            base.Rollback(state);

            string subKeyName = "SOFTWARE\\NordeRex\\CONTROL";
            string valueName = "UserAgreed";

            if (RegistryValueExists(Registry.CurrentUser, subKeyName, valueName))
            {
                try
                {
                    using (RegistryKey subKey = Registry.CurrentUser.OpenSubKey(subKeyName, true))
                    {
                        subKey.DeleteValue(valueName);
                    }
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show(ex.Message);
                }
            }

            return;
        }

        /// <summary>
        /// Each step is checked and guarded separately, so one failed deletion does not stop the
        /// later steps. The log-reading lines are not guarded.
        /// </summary>
        public override void Uninstall(IDictionary state)
        {
            base.Uninstall(state);

            string startMenuPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.StartMenu);
            string shortcutFilePath = startMenuPath + "\\CONTROL UnInstaller.lnk";

            if (File.Exists(shortcutFilePath))
            {
                try
                {
                    // Removes the shortcut Commit placed in the per-user Start Menu. The copied
                    // executable and package in local application data stay.
                    File.Delete(shortcutFilePath);
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show(ex.Message);
                }
            }

            string programFilesDir = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string shortcutPath = Path.Combine(programFilesDir, @"NordeRex\CONTROL\Desktop\Shortcut\StartupRun.lnk");

            if (File.Exists(shortcutPath))
            {
                try
                {
                    File.Delete(shortcutPath);
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show(ex.Message);
                }
            }

            // The content of this file names the directory whose add-on files are removed below.
            string drcLogPath = Path.Combine(programFilesDir, @"NordeRex\CONTROL\CONTROLwatch\DrcFolder\MQL5DrcLog.bin");
            if (File.Exists(drcLogPath))
            {
                // Read the .bin file as binary data
                byte[] binaryData = File.ReadAllBytes(drcLogPath);

                // Convert the binary data to a string
                string text = Encoding.Unicode.GetString(binaryData);

                // Remove the prefix
                string path = text.Substring(2);

                // Substring(2) drops two UTF-16 characters, which is four bytes of the file. If
                // the decoded text were "xxD:\Data", the path would be "D:\Data" and this would be
                // "D:\Data\Libraries\RuleDefender2.exe". A file shorter than four bytes makes
                // Substring throw, and that error leaves Uninstall.
                string addOnPath = Path.Combine(path, "Libraries\\RuleDefender2.exe");
                // Each add-on deletion swallows its error silently, so a locked or protected file
                // does not stop the next one.
                if (File.Exists(addOnPath))
                {
                    try
                    {
                        File.Delete(addOnPath);
                    }
                    catch (Exception)
                    {
                    }
                }
                addOnPath = Path.Combine(path, "Libraries\\RuleDefenderDLL.dll");
                if (File.Exists(addOnPath))
                {
                    try
                    {
                        File.Delete(addOnPath);
                    }
                    catch (Exception)
                    {
                    }
                }
                addOnPath = Path.Combine(path, "Indicators\\CONTROL.ex5");
                if (File.Exists(addOnPath))
                {
                    try
                    {
                        File.Delete(addOnPath);
                    }
                    catch (Exception)
                    {
                    }
                }
                addOnPath = Path.Combine(path, "Experts\\CONTROLMANAGER.ex5");
                if (File.Exists(addOnPath))
                {
                    try
                    {
                        File.Delete(addOnPath);
                    }
                    catch (Exception)
                    {
                    }
                }
                // This is a directory, not a file, so it is checked with Directory.Exists and
                // deleted recursively with everything in it.
                addOnPath = Path.Combine(path, "Libraries\\CONTROL");
                if (Directory.Exists(addOnPath))
                {
                    try
                    {
                        Directory.Delete(addOnPath, true);
                    }
                    catch (Exception)
                    {
                    }
                }
                // Both files under Files have no extension, and the path must match the name
                // exactly.
                addOnPath = Path.Combine(path, "Files\\CONTROLParamFile");
                if (File.Exists(addOnPath))
                {
                    try
                    {
                        File.Delete(addOnPath);
                    }
                    catch (Exception)
                    {
                    }
                }
                addOnPath = Path.Combine(path, "Files\\CONTROLSLFile");
                if (File.Exists(addOnPath))
                {
                    try
                    {
                        File.Delete(addOnPath);
                    }
                    catch (Exception)
                    {
                    }
                }

                // The log is removed only after every add-on deletion has been tried. Unlike those
                // deletions, a failure here is shown to the user.
                try
                {
                    File.Delete(drcLogPath);
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show(ex.Message);
                }
            }

            string subKeyName = "SOFTWARE\\NordeRex\\CONTROL";
            string valueName = "UserAgreed";

            if (RegistryValueExists(Registry.CurrentUser, subKeyName, valueName))
            {
                try
                {
                    using (RegistryKey subKey = Registry.CurrentUser.OpenSubKey(subKeyName, true))
                    {
                        subKey.DeleteValue(valueName);
                    }
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show(ex.Message);
                }
            }

            // The Run key lives under HKEY_LOCAL_MACHINE, so opening it writable needs
            // administrative rights. A denial lands in the catch below and appears as a message
            // instead of failing the uninstall.
            string runKeyName = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";
            string runValueName = "CONTROLwatch StartUp";

            if (RegistryValueExists(Registry.LocalMachine, runKeyName, runValueName))
            {
                try
                {
                    using (RegistryKey subKey = Registry.LocalMachine.OpenSubKey(runKeyName, true))
                    {
                        subKey.DeleteValue(runValueName);
                    }
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show(ex.Message);
                }
            }

            return;
        }
    }
}
