// Example host: does Windows Installer's part for ControlInstaller, the installer class that the
// setup package runs as a custom action. Started in the setup folder, it passes that folder as
// SrcDir, as the package's custom action data does.
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using UnInstaller_Create_Class;

namespace InstallerHost
{
    internal static class Program
    {
        static int Main(string[] args)
        {
            ControlInstaller installer = new ControlInstaller();
            installer.Context = new InstallContext(null, new[]
            {
                "SrcDir=" + Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar,
                "AssemblyPath=" + typeof(ControlInstaller).Assembly.Location
            });
            Hashtable state = new Hashtable();
            switch (args.Length > 0 ? args[0] : "")
            {
                case "install":
                    installer.Install(state);
                    installer.Commit(state);
                    return 0;
                case "rollback":
                    installer.Install(state);
                    installer.Rollback(state);
                    return 0;
                case "uninstall":
                    installer.Uninstall(state);
                    return 0;
            }
            Console.Error.WriteLine("usage: InstallerHost install|rollback|uninstall");
            return 1;
        }
    }
}
