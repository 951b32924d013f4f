using Microsoft.Win32;
using Serilog;
using System.Diagnostics;
using System.IO;

namespace ObreMex.Services
{
    /// <summary>
    /// Service for checking if the proxy driver is installed
    /// </summary>
    public static class ProxyInstallChecker
    {
        private const string RegistryKey64 = @"SOFTWARE\Talmetia\CardHotelDriver";
        private const string RegistryKey32 = @"SOFTWARE\WOW6432Node\Talmetia\CardHotelDriver";

        /// <summary>
        /// Checks if the proxy driver is installed by looking for the installation registry key
        /// </summary>
        /// <returns>True if proxy is installed, false otherwise</returns>
        public static bool IsProxyInstalled()
        {
            try
            {
                // Check 64-bit registry first (on 64-bit systems)
                using var key64 = Registry.LocalMachine.OpenSubKey(RegistryKey64);
                if (key64 != null)
                {
                    var installDir = key64.GetValue("InstallDir")?.ToString();
                    if (!string.IsNullOrEmpty(installDir) && Directory.Exists(installDir))
                        return true;
                    if (installDir == null)
                        return true;
                }

                // Check 32-bit registry (WOW64 redirection)
                using var key32 = Registry.LocalMachine.OpenSubKey(RegistryKey32);
                if (key32 != null)
                {
                    var installDir = key32.GetValue("InstallDir")?.ToString();
                    if (!string.IsNullOrEmpty(installDir) && Directory.Exists(installDir))
                        return true;
                    if (installDir == null)
                        return true;
                }

                // Fallback: check the default installation directories
                var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

                var possiblePaths = new[]
                {
                    Path.Combine(programFilesX86, "Talmetia", "CardHotelDriver"),
                    Path.Combine(programFiles, "Talmetia", "CardHotelDriver")
                };

                foreach (var path in possiblePaths)
                {
                    if (Directory.Exists(path))
                        return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Error checking proxy installation status");
                return false;
            }
        }

        /// <summary>
        /// Checks whether C:\Windows\System32\winscard.dll is the Talmetia proxy
        /// rather than the real Windows winscard (the check is version-info based,
        /// the file is not signature-verified).
        /// A winscard.dll whose version info cannot be read counts as proxy.
        /// </summary>
        /// <returns>True if the proxy version info is found</returns>
        public static bool IsProxyActiveInSystem32()
        {
            try
            {
                var winscardPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "winscard.dll");
                if (!File.Exists(winscardPath))
                    return false;

                var versionInfo = FileVersionInfo.GetVersionInfo(winscardPath);
                return versionInfo.ProductName?.Contains("Talmetia", StringComparison.OrdinalIgnoreCase) == true;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Error reading System32\\winscard.dll version info");
                return true;
            }
        }

        /// <summary>
        /// Checks if the proxy component was installed by looking for the proxy marker in the installation registry key
        /// </summary>
        /// <returns>True if proxy componentis installed, false otherwise</returns>
        public static bool IsProxyComponentInstalled()
        {
            try
            {
                // Check 64-bit registry first (on 64-bit systems)
                using var key64 = Registry.LocalMachine.OpenSubKey(RegistryKey64);
                var proxyInstalled = key64?.GetValue("ProxyInstalled");
                if (proxyInstalled != null)
                {
                    return Convert.ToInt32(proxyInstalled) != 0;
                }

                // Check 32-bit registry (WOW64 redirection)
                using var key32 = Registry.LocalMachine.OpenSubKey(RegistryKey32);
                proxyInstalled = key32?.GetValue("ProxyInstalled");
                if (proxyInstalled != null)
                {
                    return Convert.ToInt32(proxyInstalled) != 0;
                }

                // No registry marker - an installation predating it, fall back to
                // the files
                return IsProxyInstalled();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Error checking proxy component status");
                return IsProxyInstalled();
            }
        }

        /// <summary>
        /// Checks if the proxy needs to be reinstalled after a system file replacement.
        /// This happens when the proxy component is installed but winscard.dll in System32
        /// has been replaced by a Windows update (since it's a protected system file).
        /// </summary>
        /// <returns>True if reinstallation is needed, false otherwise</returns>
        public static bool NeedsReinstallation()
        {
            return IsProxyComponentInstalled() && !IsProxyActiveInSystem32();
        }

        /// <summary>
        /// Checks if the broker component is installed via the registry marker
        /// </summary>
        /// <returns>True if broker is installed, false otherwise</returns>
        public static bool IsBrokerInstalled()
        {
            try
            {
                // Check 64-bit registry first (on 64-bit systems)
                using var key64 = Registry.LocalMachine.OpenSubKey(RegistryKey64);
                var brokerInstalled = key64?.GetValue("BrokerInstalled");
                if (brokerInstalled != null)
                {
                    return Convert.ToInt32(brokerInstalled) != 0;
                }

                // Check 32-bit registry (WOW64 redirection)
                using var key32 = Registry.LocalMachine.OpenSubKey(RegistryKey32);
                brokerInstalled = key32?.GetValue("BrokerInstalled");
                if (brokerInstalled != null)
                {
                    return Convert.ToInt32(brokerInstalled) != 0;
                }

                return false;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Error checking broker component status");
                return false;
            }
        }

        /// <summary>
        /// Gets version information from registry if available
        /// </summary>
        /// <returns>Version string if available, null otherwise</returns>
        public static string? GetInstalledVersion()
        {
            try
            {
                // Check 64-bit registry first
                using var key64 = Registry.LocalMachine.OpenSubKey(RegistryKey64);
                var version = key64?.GetValue("Version")?.ToString();
                if (version != null)
                    return version;

                // Check 32-bit registry
                using var key32 = Registry.LocalMachine.OpenSubKey(RegistryKey32);
                return key32?.GetValue("Version")?.ToString();
            }
            catch
            {
                return null;
            }
        }
    }
}
