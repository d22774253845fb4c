using System;
using System.Management;

namespace KRUtils;

/// <summary>
/// Driver version of a display adapter, looked up by its name among the WMI video controllers.
/// </summary>
internal static class KRGpuDriverInfoProvider
{
    /// <summary>
    /// Null when the name is empty, no controller has that name, or WMI fails (as off Windows).
    /// </summary>
    internal static string? Query(string? gpuName)
    {
        if (string.IsNullOrWhiteSpace(gpuName) || !OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            using var searcher = new ManagementObjectSearcher(new SelectQuery("Win32_VideoController"));
            foreach (var item in searcher.Get())
            {
                if (string.Equals(item["Name"]?.ToString()?.Trim(), gpuName.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return item["DriverVersion"]?.ToString();
                }
            }
        }
        catch (Exception)
        {
        }
        return null;
    }
}
