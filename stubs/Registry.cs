// 替身：Windows 注册表（Microsoft.Win32.Registry）。仅在非 Windows 上编译进服务，
// 因为那里 Registry.LocalMachine 为 null。只有 Session Manager\Environment 键，读的是本进程的环境变量。
using System;

namespace Microsoft.Win32;

public static class Registry
{
    public static readonly RegistryKey LocalMachine = new RegistryKey(false);
}

public sealed class RegistryKey : IDisposable
{
    private const string EnvironmentKey = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";
    private readonly bool _isEnvironment;

    internal RegistryKey(bool isEnvironment)
    {
        _isEnvironment = isEnvironment;
    }

    public RegistryKey OpenSubKey(string name)
    {
        return !_isEnvironment && string.Equals(name, EnvironmentKey, StringComparison.OrdinalIgnoreCase)
            ? new RegistryKey(true)
            : null;
    }

    public object GetValue(string name)
    {
        // Reads this process's environment, not the machine-wide value the Windows key holds.
        return _isEnvironment ? Environment.GetEnvironmentVariable(name) : null;
    }

    public void Dispose()
    {
    }
}
