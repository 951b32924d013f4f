/*
 * Checks ProxyInstallChecker's static queries against registry values that each test writes inside
 * a RegistryScope, which is disposed when the test ends. The Registry collection stops xUnit from
 * running these tests in parallel with others in that collection, because they share one registry
 * key.
 */
using ObreMex.Services;
using Xunit;

namespace ObreMex.Tests;

[Collection("Registry")]
public class DriverStatusTests
{
    [Fact]
    public void NothingInstalled_ReportsNotInstalled()
    {
        // With no values written, every query reports nothing installed, and the version is null
        // rather than empty.
        using var registry = new RegistryScope();

        Assert.False(ProxyInstallChecker.IsProxyInstalled());
        Assert.False(ProxyInstallChecker.IsBrokerInstalled());
        Assert.False(ProxyInstallChecker.NeedsReinstallation());
        Assert.Null(ProxyInstallChecker.GetInstalledVersion());
    }

    [Fact]
    public void InstallDirThatIsGone_CountsAsNotInstalled()
    {
        using var registry = new RegistryScope();
        // A fresh GUID path under temp does not exist, so an InstallDir that points to it must not
        // count as an install.
        registry.Set("InstallDir", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));

        Assert.False(ProxyInstallChecker.IsProxyInstalled());
    }

    [Fact]
    public void BrokerInstall_IsInstalledWithBrokerAndVersion()
    {
        using var registry = new RegistryScope();
        // The temp folder exists, so the InstallDir check passes. The flags match what
        // stubs/DriverInstaller writes.
        registry.Set("InstallDir", Path.GetTempPath());
        registry.Set("Version", "1.2.3");
        registry.Set("ProxyInstalled", 0);
        registry.Set("BrokerInstalled", 1);

        Assert.True(ProxyInstallChecker.IsProxyInstalled());
        Assert.True(ProxyInstallChecker.IsBrokerInstalled());
        Assert.False(ProxyInstallChecker.NeedsReinstallation());
        Assert.Equal("1.2.3", ProxyInstallChecker.GetInstalledVersion());
    }

    [Fact]
    public void ProxyComponentWithoutProxyWinscard_NeedsReinstallation()
    {
        using var registry = new RegistryScope();
        registry.Set("InstallDir", Path.GetTempPath());
        // BrokerInstalled is left unset here, so the broker reads as not installed.
        registry.Set("ProxyInstalled", 1);

        // System32's winscard.dll is not the Talmetia proxy on this machine
        Assert.False(ProxyInstallChecker.IsProxyActiveInSystem32());
        Assert.True(ProxyInstallChecker.NeedsReinstallation());
        Assert.False(ProxyInstallChecker.IsBrokerInstalled());
    }
}
