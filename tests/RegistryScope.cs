using Microsoft.Win32;

namespace ObreMex.Tests;

/// <summary>
/// Clears the driver's registry key for a test and puts back what was there when disposed.
/// Under Mono this is Mono's own registry.
/// </summary>
public sealed class RegistryScope : IDisposable
{
    private const string KeyPath = @"SOFTWARE\Talmetia\CardHotelDriver";
    /// <summary>
    /// Null when the key did not exist, so Dispose then leaves it deleted.
    /// </summary>
    private readonly List<(string Name, object Value, RegistryValueKind Kind)>? _saved;

    public RegistryScope()
    {
        using (var key = Registry.LocalMachine.OpenSubKey(KeyPath))
            _saved = key?.GetValueNames().Select(n => (n, key.GetValue(n)!, key.GetValueKind(n))).ToList();
        // false: a missing key is not an error.
        Registry.LocalMachine.DeleteSubKeyTree(KeyPath, false);
    }

    public void Set(string name, object value)
    {
        using var key = Registry.LocalMachine.CreateSubKey(KeyPath);
        key.SetValue(name, value);
    }

    public void Dispose()
    {
        // Removes whatever the test wrote before the saved values are put back.
        Registry.LocalMachine.DeleteSubKeyTree(KeyPath, false);
        if (_saved == null) return;
        using var key = Registry.LocalMachine.CreateSubKey(KeyPath);
        foreach (var (name, value, kind) in _saved)
            key.SetValue(name, value, kind);
    }
}
