/*
 * Runs "CONTROL Package.msi" from the working directory as either an install or an uninstall step,
 * choosing the mode by whether an IsInstalled value exists under the machine-wide key. Each mode
 * shows its own form and goes on only if that form reports UserAgreed after it closes. On
 * agreement it writes UserAgreed under the same subkey path in the current user's hive, then hands
 * the package to the shell; any failure in either step shows an error and exits with code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CONTROLInstaller {
    // インストーラー + アンインストーラー

    internal static class Program {

        [STAThread]
        private static void Main() {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // The package path comes from the current working directory, not the executable's
            // folder, so starting the program from elsewhere fails the file check below.
            string dir = Directory.GetCurrentDirectory();

            var file = dir + "\\CONTROL Package.msi";

            if (!File.Exists(file)) {
                MessageBox.Show("インストーラーがありません。", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Exit ends the process here, so nothing below runs without the package.
                Environment.Exit(1);
            }

            const string subKeyPath = @"SOFTWARE\NordeRex\CONTROL";
            const string valueName = "IsInstalled";

            // Only presence matters: any data stored under IsInstalled selects the uninstall
            // branch.
            if (!RegistryValueExists(Registry.LocalMachine, subKeyPath, valueName)) {
                // インストール
                var form1 = new Form1();
                // Run blocks until the form closes, so UserAgreed is read only after the user has
                // answered.
                Application.Run(form1);
                if (form1.UserAgreed) {
                    const string subKeyPathWrite = @"SOFTWARE\NordeRex\CONTROL";
                    const string valueNameWrite = "UserAgreed";
                    var expectedValue = true;
                    try {
                        using var key = Registry.CurrentUser.CreateSubKey(subKeyPathWrite);
                        if (key != null) {
                            // A bool is not a type SetValue maps to a numeric kind, so it is
                            // stored as the string "True".
                            key.SetValue(valueNameWrite, expectedValue);

                            // インストーラーを起動
                            var processStartInfo = new ProcessStartInfo {
                                FileName = file,
                                UseShellExecute = true
                            };

                            var process = new Process {
                                StartInfo = processStartInfo
                            };

                            // The installer is started but not awaited, so Main returns while the
                            // package may still be running.
                            process.Start();
                        }
                    }
                    catch {
                        // 失敗
                        MessageBox.Show("インストールに失敗しました。", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        Environment.Exit(1);
                    }
                }
            }
            else {
                // アンインストール
                var form2 = new Form2();
                Application.Run(form2);
                if (form2.UserAgreed) {
                    const string subKeyPathWrite = @"SOFTWARE\NordeRex\CONTROL";
                    const string valueNameWrite = "UserAgreed";
                    var expectedValue = true;
                    try {
                        using var key = Registry.CurrentUser.CreateSubKey(subKeyPathWrite);
                        if (key != null) {
                            key.SetValue(valueNameWrite, expectedValue);

                            // インストーラーを起動
                            var processStartInfo = new ProcessStartInfo {
                                FileName = file,
                                UseShellExecute = true
                            };

                            var process = new Process {
                                StartInfo = processStartInfo
                            };

                            // The uninstall branch starts the same package file in the same way as
                            // the install branch.
                            process.Start();
                        }
                    }
                    catch {
                        // 失敗
                        MessageBox.Show("アンインストールに失敗しました。", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);

                        using var key = Registry.CurrentUser.OpenSubKey(subKeyPathWrite, writable: true);
                        if (key != null) {
                            // Removes a flag that may have been written before the failure;
                            // throwOnMissingValue false covers the case where the write itself
                            // never happened.
                            key.DeleteValue(valueNameWrite, throwOnMissingValue: false);
                        }
                        Environment.Exit(1);
                    }
                }
            }
        }

        private static bool RegistryValueExists(RegistryKey baseKey, string subKeyPath, string valueName) {
            // Opened read-only; a missing subkey gives null and so counts as not installed.
            using var subKey = baseKey.OpenSubKey(subKeyPath);
            if (subKey == null) return false;
            return subKey.GetValue(valueName) != null;
        }
    }
}
