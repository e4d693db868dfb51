/*
 * Reads a machine-level environment variable from its registry key, returning null when the key or
 * the value is absent.
 */
using Microsoft.Win32;

namespace OssBrinoTraUploaderService;

public static class EnvReader
{
    public static string GetMachineVariable(string name)
    {
        using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Environment"))
        {
            return key?.GetValue(name)?.ToString();
        }
    }
}
