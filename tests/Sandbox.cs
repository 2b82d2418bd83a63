using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

// The tests share the current folder, the environment and Mono's registry.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CONTROL.Tests
{
    /// <summary>
    /// A fresh machine for one test: a temporary folder as the current folder (Mono's ProgramFiles
    /// is "", so the installer's paths under it land here), LocalApplicationData inside it, and
    /// none of the product's registry values. Dispose removes what the test made outside it.
    /// </summary>
    internal sealed class Sandbox : IDisposable
    {
        public const string ProductKey = @"SOFTWARE\NordeRex\CONTROL";
        public const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        public const string RunValue = "CONTROLwatch StartUp";

        public static readonly string StartMenuShortcut =
            Environment.GetFolderPath(Environment.SpecialFolder.StartMenu) + "\\CONTROL UnInstaller.lnk";

        public readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        public readonly string DataFolder;
        private readonly string oldFolder = Directory.GetCurrentDirectory();
        private readonly string oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        private readonly string createdRunKey;

        public Sandbox()
        {
            DataFolder = Path.Combine(Folder, "data");
            Directory.CreateDirectory(Folder);
            Directory.SetCurrentDirectory(Folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataFolder);
            DeleteProductKeysAndRunValue();
            createdRunKey = FirstMissingKey(Registry.LocalMachine, RunKey);
        }

        public static string UserAgreed()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ProductKey))
            {
                return key?.GetValue("UserAgreed") as string;
            }
        }

        public static void SetValue(RegistryKey root, string subKey, string name, object value)
        {
            using (RegistryKey key = root.CreateSubKey(subKey))
            {
                key.SetValue(name, value);
            }
        }

        /// <summary>
        /// Lays a file at a path under ProgramFiles as the installer names it. Under Mono such a
        /// path is relative with backslashes: File.Exists and File.Delete read it as one file name
        /// in the current folder, while FileStream maps it to folders, so the file is laid at both.
        /// </summary>
        public string UnderProgramFiles(string path, byte[] data)
        {
            path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), path);
            string mapped = Path.Combine(Folder, path);
            Directory.CreateDirectory(Path.GetDirectoryName(mapped));
            File.WriteAllBytes(mapped, data);
            File.Copy(mapped, Path.Combine(Folder, "laid"));
            File.Move("laid", path);
            return path;
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(oldFolder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldDataHome);
            File.Delete(StartMenuShortcut);
            DeleteProductKeysAndRunValue();
            if (createdRunKey != null)
            {
                Registry.LocalMachine.DeleteSubKeyTree(createdRunKey, false);
            }
            Directory.Delete(Folder, true);
        }

        private static void DeleteProductKeysAndRunValue()
        {
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\NordeRex", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\NordeRex", false);
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RunKey, true))
            {
                key?.DeleteValue(RunValue, false);
            }
        }

        // The shallowest key of the path that does not exist yet: deleting it removes all that a
        // test creates along the path. The product's keys need none: no test starts with them.
        private static string FirstMissingKey(RegistryKey root, string path)
        {
            string[] parts = path.Split('\\');
            for (int i = 1; i <= parts.Length; i++)
            {
                string subKey = string.Join("\\", parts, 0, i);
                using (RegistryKey key = root.OpenSubKey(subKey))
                {
                    if (key == null)
                    {
                        return subKey;
                    }
                }
            }
            return null;
        }
    }
}
