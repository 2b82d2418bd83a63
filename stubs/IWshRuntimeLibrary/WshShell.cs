// Stand-in for the Windows Script Host object model (COM library IWshRuntimeLibrary), which
// neither COM nor a package registry gives here. It holds only what ControlInstaller calls:
// WshShell.CreateShortcut and IWshShortcut's TargetPath, WorkingDirectory, Description and Save.
// Save writes the shortcut as plain text lines instead of a Windows .lnk file.
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string TargetPath { get; set; }
        string WorkingDirectory { get; set; }
        string Description { get; set; }
        void Save();
    }

    public class WshShell
    {
        /// <summary>
        /// Nothing is written until Save is called on the returned shortcut.
        /// </summary>
        public object CreateShortcut(string pathLink)
        {
            return new WshShortcut(pathLink);
        }
    }

    internal class WshShortcut : IWshShortcut
    {
        private readonly string fullName;

        public WshShortcut(string pathLink)
        {
            fullName = pathLink;
        }

        public string TargetPath { get; set; }
        public string WorkingDirectory { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// Overwrites an existing file; a missing folder throws DirectoryNotFoundException.
        /// </summary>
        public void Save()
        {
            File.WriteAllLines(fullName, new[]
            {
                "TargetPath=" + TargetPath,
                "WorkingDirectory=" + WorkingDirectory,
                "Description=" + Description
            });
        }
    }
}
