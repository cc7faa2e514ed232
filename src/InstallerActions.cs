using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.ComponentModel; // Required for RunInstaller
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32; // Required for Registry access
using System.ServiceProcess; // Required for ServiceController

namespace MyInstallerActions
{
    [RunInstaller(true)] // Designate this class as an installer
    public class InstallerActions : Installer
    {
        public InstallerActions() {
            // Default constructor
        }

        /// <summary>
        /// Returns null for a null or empty token, otherwise the Base64 text of the DPAPI blob; any
        /// encryption failure is logged and rethrown.
        /// </summary>
        public string DPAPIEncryptToken(string plainToken) {
            if (string.IsNullOrEmpty(plainToken)) {
                return null;
            }
            try {
                byte[] tokenBytes = Encoding.UTF8.GetBytes(plainToken);
                // LocalMachine scope lets any account on this machine decrypt the value, so the
                // service can read a token written by the installer's account; it cannot be
                // decrypted on another machine.
                byte[] encryptedBytes = ProtectedData.Protect(tokenBytes, null, DataProtectionScope.LocalMachine);
                return Convert.ToBase64String(encryptedBytes);
            } catch (Exception ex) {
                LogMessage("DPAPIEncryptToken Error: " + ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Appends to a fixed file in the temp folder of the account running the installer; any I/O
        /// error is swallowed so logging cannot fail a step.
        /// </summary>
        private void LogMessage(string message) {
            try {
                string logPath = Path.Combine(Path.GetTempPath(), "MyInstallerActionLog.txt");
                File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " - " + message + Environment.NewLine);
            } catch (Exception) {
                // Logging should not fail the install.
            }
        }

        public override void Install(IDictionary stateSaver) {
            base.Install(stateSaver);

            try {
                string plainTokenValue = Context.Parameters["TOKEN"];
                LogMessage("Plain Token received: " + (string.IsNullOrEmpty(plainTokenValue) ? "[empty]" : "[provided]"));

                string regKeyPath = @"SOFTWARE\BigLanService";

                // Encrypt the token using DPAPI
                if (!string.IsNullOrEmpty(plainTokenValue)) {
                    string encryptedTokenValue = DPAPIEncryptToken(plainTokenValue);
                    LogMessage("Encrypted Token: " + encryptedTokenValue); // Be cautious with logging encrypted tokens in production

                    // A null key here is treated as fatal and aborts the install, unlike the two
                    // flag writes below, which skip silently.
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(regKeyPath)) {
                        if (key != null) {
                            key.SetValue("Token", encryptedTokenValue);
                            LogMessage("Registry entry created: HKLM\\" + regKeyPath + "\\Token = " + encryptedTokenValue);
                        } else {
                            LogMessage("Failed to create Registry key: " + regKeyPath);
                            throw new InvalidOperationException("Could not create Registry key.");
                        }
                    }
                } else {
                    LogMessage("Plain token was empty. No Registry entry created for TOKEN.");
                }

                // IGNOREUNSAFESERVER and CLEARSPOOLER registry setting for ignoreUnsafeServer and clearSpooler
                string ignoreUnsafeServerValue = Context.Parameters["IGNOREUNSAFESERVER"];
                // A missing or empty parameter is stored as the string "0", so the value always
                // exists after install.
                if (string.IsNullOrEmpty(ignoreUnsafeServerValue)) {
                    ignoreUnsafeServerValue = "0";
                }
                // Runs whether or not a token was given, so a rerun without TOKEN leaves any
                // earlier Token value in place while resetting both flags.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(regKeyPath)) { // Reuse base reg key path
                    if (key != null) {
                        key.SetValue("IgnoreUnsafeServer", ignoreUnsafeServerValue);
                    }
                }

                string clearSpoolerValue = Context.Parameters["CLEARSPOOLER"];
                if (string.IsNullOrEmpty(clearSpoolerValue)) {
                    clearSpoolerValue = "0";
                }
                // Stored as a string (REG_SZ), like IgnoreUnsafeServer, not as a DWORD.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(regKeyPath)) { // Reuse base reg key path
                    if (key != null) {
                        key.SetValue("ClearSpooler", clearSpoolerValue);
                    }
                }

            } catch (Exception ex) {
                // Rethrowing makes the installer fail the install, and the service start below is
                // never reached.
                LogMessage("Install Custom Action Error: " + ex.ToString());
                throw;
            }

            // Start the service
            string serviceName = "BigLanService";
            // Runs outside the try, so a missing service or a start timeout throws without being
            // written to the log file.
            using (ServiceController sc = new ServiceController(serviceName)) {
                // Check if the service is already running
                if (sc.Status != ServiceControllerStatus.Running) {
                    // Start the service
                    sc.Start();
                    // Throws System.ServiceProcess.TimeoutException if the service is not running
                    // within 30 seconds.
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30)); // Wait for up to 30 seconds
                }
            }
        }

        // Uninstall method to delete the Registry key on uninstall
        public override void Uninstall(IDictionary savedState) {
            base.Uninstall(savedState); // Call base class Uninstall method

            try {
                // Path to the Registry key (must be the same as used in the Install method)
                string regKeyPath = @"SOFTWARE\BigLanService";

                // Open HKEY_LOCAL_MACHINE and delete the entire key
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default)) {
                    using (RegistryKey subKey = baseKey.OpenSubKey(regKeyPath)) {
                        if (subKey != null) {
                            // Deletes Token, both flags and any other values or subkeys under the
                            // key.
                            baseKey.DeleteSubKeyTree(regKeyPath, false); // false - don't throw if the key is missing
                            LogMessage("Registry key deleted on uninstall: HKLM\\" + regKeyPath);
                        } else {
                            LogMessage("Registry key not found on uninstall: HKLM\\" + regKeyPath);
                        }
                    }
                }

            } catch (Exception ex) {
                // Not rethrown, so a registry failure never blocks uninstall; it only shows in the
                // log.
                LogMessage("Uninstall Custom Action Error: " + ex.ToString());
                // Don't rethrow the exception unless uninstall truly fails (usually, uninstall should try to clean up as much as possible)
            }
        }
    }
}
