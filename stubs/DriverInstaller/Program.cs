// Stand-in for the Talmetia Card Hotel driver installer, the vendor's program, which is not available
// here. It leaves what an install leaves for ObreMex's ProxyInstallChecker: the key
// HKLM\SOFTWARE\Talmetia\CardHotelDriver with InstallDir (a folder it creates), Version (its own
// assembly version), ProxyInstalled=0 and BrokerInstalled=1. Under Mono that is Mono's registry.
using Microsoft.Win32;

var installDir = Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Talmetia", "CardHotelDriver");
Directory.CreateDirectory(installDir);

var version = typeof(Program).Assembly.GetName().Version!.ToString();
using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Talmetia\CardHotelDriver"))
{
    key.SetValue("InstallDir", installDir);
    key.SetValue("Version", version);
    key.SetValue("ProxyInstalled", 0, RegistryValueKind.DWord);
    key.SetValue("BrokerInstalled", 1, RegistryValueKind.DWord);
}

Console.WriteLine($"Card Hotel driver {version} installed in {installDir}");
return 0;
