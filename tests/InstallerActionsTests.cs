/*
 * Tests InstallerActions against a registry and service stub kept in a scratch temp folder. Each
 * test builds an installer with its own parameters and drives Install or Uninstall. It then checks
 * the results: values under HKLM\SOFTWARE\BigLanService, read back and DPAPI-decrypted where
 * encrypted, the service status file, and the uninstall log text. Tests that need a known starting
 * point reset the key or status file first.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace MyInstallerActions.Tests
{
    public class InstallerActionsTests
    {
        private const string RegKeyPath = @"SOFTWARE\BigLanService";
        /// <summary>
        /// The GUID suffix gives each test run its own folder, so leftovers from earlier runs
        /// cannot affect the registry or service state.
        /// </summary>
        private static readonly string Scratch = Path.Combine(Path.GetTempPath(), "MyInstallerActionsTests-" + Guid.NewGuid().ToString("N"));
        private static readonly string ServicePath = Path.Combine(Scratch, "services", "BigLanService");

        /// <summary>
        /// The static constructor runs before any test touches the class, so both environment
        /// variables are set before any registry access or ServiceController is created. The stub
        /// reads SERVICE_CONTROL_PATH when it is constructed.
        /// </summary>
        static InstallerActionsTests() {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Scratch, "registry"));
            // The stub joins this folder with the service name, which makes ServicePath the status
            // file for BigLanService.
            Environment.SetEnvironmentVariable("SERVICE_CONTROL_PATH", Path.GetDirectoryName(ServicePath));
            Directory.CreateDirectory(Path.GetDirectoryName(ServicePath));
        }

        private static InstallerActions NewInstaller(params string[] parameters) {
            InstallerActions installer = new InstallerActions { Context = new InstallContext() };
            // Parameters come as alternating name and value, e.g. ("TOKEN", "x", "CLEARSPOOLER",
            // "1") sets two entries.
            for (int i = 0; i < parameters.Length; i += 2) {
                installer.Context.Parameters[parameters[i]] = parameters[i + 1];
            }
            return installer;
        }

        private static string Decrypt(object base64) {
            // Reverses base64 plus DPAPI with LocalMachine scope and no extra entropy, giving back
            // the UTF-8 text.
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String((string)base64), null, DataProtectionScope.LocalMachine));
        }

        private static object ReadValue(string name) {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegKeyPath)) {
                // Returns null when the key is absent, not an exception.
                return key == null ? null : key.GetValue(name);
            }
        }

        [Fact]
        public void DPAPIEncryptToken_ReturnsNullForEmptyAndUnprotectableBase64Otherwise() {
            InstallerActions installer = NewInstaller();
            Assert.Null(installer.DPAPIEncryptToken(null));
            Assert.Null(installer.DPAPIEncryptToken(""));
            Assert.Equal("Tökén-ß-令牌", Decrypt(installer.DPAPIEncryptToken("Tökén-ß-令牌")));
        }

        [Fact]
        public void Install_StoresTokenAndFlagsAndStartsService_RerunResetsFlagsOnly() {
            Registry.LocalMachine.DeleteSubKeyTree(RegKeyPath, false);
            // The stub's Start only moves a service out of Stopped, so Running afterwards shows
            // Install started it.
            File.WriteAllText(ServicePath, "Stopped");

            NewInstaller("TOKEN", "secret-token", "IGNOREUNSAFESERVER", "1", "CLEARSPOOLER", "1").Install(new Hashtable());
            object token = ReadValue("Token");
            Assert.Equal("secret-token", Decrypt(token));
            Assert.Equal("1", ReadValue("IgnoreUnsafeServer"));
            Assert.Equal("1", ReadValue("ClearSpooler"));
            Assert.Equal("Running", File.ReadAllText(ServicePath));

            // A rerun without parameters leaves the stored ciphertext untouched but writes both
            // flags back as "0".
            NewInstaller().Install(new Hashtable());
            Assert.Equal(token, ReadValue("Token"));
            Assert.Equal("0", ReadValue("IgnoreUnsafeServer"));
            Assert.Equal("0", ReadValue("ClearSpooler"));
            Assert.Equal("Running", File.ReadAllText(ServicePath));
        }

        [Fact]
        public void Install_WithoutService_ThrowsAfterRegistryWrites() {
            Registry.LocalMachine.DeleteSubKeyTree(RegKeyPath, false);
            // With no status file, the stub's Status throws InvalidOperationException. The values
            // still present afterwards show the registry writes happen before the service is
            // touched.
            File.Delete(ServicePath);

            Assert.Throws<InvalidOperationException>(() => NewInstaller("TOKEN", "secret-token", "CLEARSPOOLER", "1").Install(new Hashtable()));
            Assert.Equal("secret-token", Decrypt(ReadValue("Token")));
            Assert.Equal("0", ReadValue("IgnoreUnsafeServer"));
            Assert.Equal("1", ReadValue("ClearSpooler"));
        }

        [Fact]
        public void Uninstall_DeletesWholeKey_AndLogsWhenAlreadyGone() {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RegKeyPath)) {
                key.SetValue("Token", "x");
                key.SetValue("IgnoreUnsafeServer", "1");
                key.SetValue("ClearSpooler", "1");
            }

            NewInstaller().Uninstall(null);
            Assert.Null(Registry.LocalMachine.OpenSubKey(RegKeyPath));

            string logPath = Path.Combine(Path.GetTempPath(), "MyInstallerActionLog.txt");
            // The log file outlives tests and runs, so only text appended by the second uninstall
            // is checked.
            string logBefore = File.Exists(logPath) ? File.ReadAllText(logPath) : "";
            NewInstaller().Uninstall(null);
            string appended = File.ReadAllText(logPath).Substring(logBefore.Length);
            Assert.Contains("Registry key not found on uninstall: HKLM\\" + RegKeyPath, appended);
        }
    }
}
