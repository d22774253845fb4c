using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace KRUtils;

/// <summary>
/// The device facts the page asks for with kr_get_device_info: CPU, memory, system, the primary
/// GPU (collected once per process, it is slow) and the disk of the game's install folder.
/// </summary>
public sealed class KRDeviceInfoService
{
    public static KRDeviceInfoService Instance { get; } = new KRDeviceInfoService();

    private readonly object _lock = new object();
    private Task<KRGpuInfo>? _gpuQuery;

    public sealed class Snapshot
    {
        public string CpuName { get; init; } = "";
        public int? CpuCore { get; init; }
        public ulong? TotalRam { get; init; }
        public string OsVersion { get; init; } = "";
        public string GpuName { get; init; } = "";
        public ulong? GpuMemory { get; init; }
        public string GpuDriverVersion { get; init; } = "";
        public string InstallPath { get; init; } = "";
        public long? DiskAvailableSize { get; init; }
        public bool? IsSSD { get; init; }

        /// <summary>
        /// Unknown numbers are -1 and an unknown disk type is "unknown".
        /// </summary>
        public Dictionary<string, object> ToDictionary()
        {
            return new Dictionary<string, object>
            {
                ["cpuName"] = CpuName,
                ["cpuCore"] = CpuCore ?? -1,
                ["totalRam"] = TotalRam.HasValue ? (long)TotalRam.Value : -1L,
                ["osVersion"] = OsVersion,
                ["gpuName"] = GpuName,
                ["gpuMemory"] = GpuMemory.HasValue ? (long)GpuMemory.Value : -1L,
                ["gpuDriverVersion"] = GpuDriverVersion,
                ["installPath"] = InstallPath,
                ["diskAvailableSize"] = DiskAvailableSize ?? -1L,
                ["diskType"] = IsSSD == null ? "unknown" : IsSSD.Value ? "ssd" : "hdd",
            };
        }
    }

    /// <summary>
    /// resolvePath gives the install folder now; when it is missing or gives nothing, defaultPath
    /// is used.
    /// </summary>
    public async Task<Snapshot> QueryAsync(Func<string>? resolvePath, string defaultPath)
    {
        Task<KRGpuInfo> gpuQuery;
        lock (_lock)
        {
            gpuQuery = _gpuQuery ??= Task.Run(() => KRGpuInfoProvider.Collect());
        }

        var path = resolvePath?.Invoke();
        if (string.IsNullOrWhiteSpace(path))
        {
            path = defaultPath;
        }
        var diskQuery = new TaskCompletionSource<KRDiskUtils.Info>(TaskCreationOptions.RunContinuationsAsynchronously);
        KRDiskUtils.GetPathDiskInfoAsync(path, diskQuery.SetResult);

        var (cpuName, cpuCore, totalRam, osVersion) = await Task.Run(() =>
            (DeviceUtils.GetCpuName(), DeviceUtils.GetCpuCore(), DeviceUtils.GetTotalRam(), DeviceUtils.GetOsVersionDetail())).ConfigureAwait(false);
        var gpu = await gpuQuery.ConfigureAwait(false);
        var disk = await diskQuery.Task.ConfigureAwait(false);
        return new Snapshot
        {
            CpuName = cpuName ?? "",
            CpuCore = cpuCore,
            TotalRam = totalRam,
            OsVersion = osVersion ?? "",
            GpuName = gpu.Name ?? "",
            GpuMemory = gpu.MemoryBytes,
            GpuDriverVersion = gpu.DriverVersion ?? "",
            InstallPath = path,
            DiskAvailableSize = disk.AvailableSize,
            IsSSD = disk.IsSSD,
        };
    }
}
