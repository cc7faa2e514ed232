/*
 * Runs installers from an assembly. Command-line arguments become an uninstall flag, an assembly
 * path and name/value parameters held in one shared InstallContext. Every exported Installer type
 * marked RunInstaller(true) is then created, given that context, and either installed with a fresh
 * state Hashtable or uninstalled with null state.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Reflection;

namespace InstallUtil
{
    // Does InstallUtil.exe's part: InstallUtil [/u] [/NAME=value ...] ASSEMBLY
    public static class Program
    {
        public static void Main(string[] args) {
            bool uninstall = false;
            string assemblyPath = null;
            InstallContext context = new InstallContext();
            foreach (string arg in args) {
                // An argument naming an existing file, or lacking a / or - prefix, is the
                // assembly, and a later one replaces an earlier one.
                if (File.Exists(arg) || (!arg.StartsWith("/") && !arg.StartsWith("-"))) {
                    assemblyPath = arg;
                    continue;
                }
                string option = arg.Substring(1);
                int equals = option.IndexOf('=');
                if (equals >= 0) {
                    // For example, /TOKEN=abc sets Parameters["TOKEN"] to "abc". An option with no
                    // = other than u is ignored.
                    context.Parameters[option.Substring(0, equals)] = option.Substring(equals + 1);
                } else if (option.Equals("u", StringComparison.OrdinalIgnoreCase)) {
                    uninstall = true;
                }
            }

            foreach (Type type in Assembly.LoadFrom(assemblyPath).GetExportedTypes()) {
                RunInstallerAttribute runInstaller = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
                if (!typeof(Installer).IsAssignableFrom(type) || runInstaller == null || !runInstaller.RunInstaller) {
                    continue;
                }
                Installer installer = (Installer)Activator.CreateInstance(type);
                installer.Context = context;
                if (uninstall) {
                    installer.Uninstall(null);
                } else {
                    installer.Install(new Hashtable());
                }
            }
        }
    }
}
