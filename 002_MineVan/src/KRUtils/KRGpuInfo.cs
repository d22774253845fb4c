/*
 * Finds the name, dedicated memory and driver version of the machine's preferred GPU. It tries
 * DXGI adapter enumeration first and falls back to a WMI video-controller query only when DXGI
 * gave no usable answer. DXGI adapters are enumerated through raw COM vtable calls, filtered, and
 * reduced to the first non-integrated adapter or else the first one listed. An enumeration that
 * finished fully with no usable adapter yields an all-null result without touching WMI. The WMI
 * query runs on a background task shared through a static field under a lock, so concurrent
 * callers wait on the same query, each for at most three seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace KRUtils;

internal sealed record KRGpuInfo(
    string? Name,
    ulong? MemoryBytes,
    string? DriverVersion);

internal readonly record struct KRDxgiCollection(IReadOnlyList<KRGpuAdapterSnapshot> Adapters, bool IsComplete);

internal static class KRGpuInfoProvider
{
    private const uint MicrosoftBasicRenderVendorId = 0x1414;
    private const uint IntelVendorId = 0x8086;
    /// <summary>
    /// Negative HRESULT stored via an unchecked cast; enumeration treats it as the normal end past
    /// the last adapter, not as a failure.
    /// </summary>
    private const int DxgiErrorNotFound = unchecked((int)0x887a0002);

    private static readonly object WmiQuerySync = new();
    private static readonly Guid IdxgiFactory1Guid = new("770aae78-f26f-4dba-a829-253c83d1b387");
    private static readonly Guid IdxgiAdapter3Guid = new("645967a4-1392-4310-a798-8053ce3e93fd");
    /// <summary>
    /// Shared in-flight WMI query, guarded by WmiQuerySync; null when no query is running.
    /// </summary>
    private static Task<List<KRWmiGpuRecord>>? s_wmiQuery;

    [System.Runtime.InteropServices.DllImport("dxgi.dll", ExactSpelling = true)]
    private static extern int CreateDXGIFactory1(in Guid riid, out IntPtr factory);

    /// <summary>
    /// Wires the real DXGI, WMI and driver lookups into the overload below, which holds all the
    /// selection logic.
    /// </summary>
    internal static KRGpuInfo Collect(Action<KRGpuInfo>? publishReliableFields = null)
    {
        return Collect(
            CollectDxgiAdapters,
            CollectWmiRecords,
            KRGpuDriverInfoProvider.Query,
            publishReliableFields);
    }

    /// <summary>
    /// Each source is a delegate, and the order of calls is fixed here: DXGI, then WMI only if DXGI
    /// found nothing and was incomplete, then the driver query only once a name is known.
    /// </summary>
    internal static KRGpuInfo Collect(
        Func<KRDxgiCollection> collectDxgi,
        Func<IReadOnlyList<KRWmiGpuRecord>> collectWmi,
        Func<string?, string?> queryDriver,
        Action<KRGpuInfo>? publishReliableFields = null)
    {
        var dxgi = collectDxgi();
        if (SelectDxgiBest(dxgi.Adapters) is { } dxgiBest)
        {
            // Published before the driver query, so the caller gets the name and memory even if
            // that lookup is slow.
            publishReliableFields?.Invoke(dxgiBest);
            return dxgiBest with { DriverVersion = queryDriver(dxgiBest.Name) };
        }

        // A complete enumeration with no usable adapter is taken as a real absence of GPUs, so WMI
        // is not consulted.
        if (dxgi.IsComplete)
        {
            return new KRGpuInfo(null, null, null);
        }

        // With an empty adapter list, SelectBest reduces to taking the first WMI record that
        // passes IsRecognizedPciHardware; memory stays null because WMI supplies only names here.
        var selected = SelectBest([], collectWmi());
        if (selected.Name is null)
        {
            // No recognized WMI device: skip the callback and the driver query and return all
            // nulls.
            return selected;
        }

        publishReliableFields?.Invoke(selected);
        return selected with { DriverVersion = queryDriver(selected.Name) };
    }

    /// <summary>
    /// Enumerates adapters by increasing index until DXGI reports not-found. IsComplete is true
    /// only when that end was reached and no step failed or threw, so a factory failure, a bad
    /// enumeration result or a description failure each mark the list as partial.
    /// </summary>
    private static KRDxgiCollection CollectDxgiAdapters()
    {
        var adapters = new List<KRGpuAdapterSnapshot>();
        var factory = IntPtr.Zero;
        var reachedEnd = false;
        var incomplete = false;
        try
        {
            if (Failed(CreateDXGIFactory1(IdxgiFactory1Guid, out factory)) || factory == IntPtr.Zero)
            {
                return new KRDxgiCollection(adapters, false);
            }

            for (uint index = 0; ; index++)
            {
                var adapter = IntPtr.Zero;
                try
                {
                    var result = EnumAdapters(factory, index, out adapter);
                    if (result is DxgiErrorNotFound)
                    {
                        reachedEnd = true;
                        break;
                    }
                    // A failure other than not-found stops enumeration, since later indices cannot
                    // be relied on.
                    if (Failed(result) || adapter == IntPtr.Zero)
                    {
                        incomplete = true;
                        break;
                    }
                    // An unreadable description skips just this adapter but still marks the result
                    // partial.
                    if (Failed(GetDesc(adapter, out var description)))
                    {
                        incomplete = true;
                        continue;
                    }
                    if (IsExcludedLikeGame(description.VendorId, description.Description))
                    {
                        continue;
                    }

                    // Adapters built here always get false for IsSoftware; the basic-render vendor
                    // is removed earlier by IsExcludedLikeGame instead.
                    adapters.Add(new KRGpuAdapterSnapshot(
                        description.Description?.Trim(),
                        description.DedicatedVideoMemory.ToUInt64(),
                        IsIntegratedLikeGame(adapter, description.VendorId),
                        false,
                        ToUInt64(description.AdapterLuid)));
                }
                finally
                {
                    // Runs on break and continue too, so each enumerated adapter pointer is
                    // released.
                    ReleaseComPointer(adapter);
                }
            }
        }
        catch
        {
            incomplete = true;
        }
        finally
        {
            ReleaseComPointer(factory);
        }

        return new KRDxgiCollection(adapters, reachedEnd && !incomplete);
    }

    /// <summary>
    /// Drops adapters with the basic-render vendor ID, or whose description matches the given name
    /// case-insensitively.
    /// </summary>
    private static bool IsExcludedLikeGame(uint vendorId, string? description)
    {
        return vendorId == MicrosoftBasicRenderVendorId ||
               string.Equals(description, "NVIDIA PerfHUD", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only Intel adapters can count as integrated: an Intel adapter is integrated when its
    /// non-local memory budget is zero, cannot be read, or the read throws. Every other vendor is
    /// treated as discrete.
    /// </summary>
    private static bool IsIntegratedLikeGame(IntPtr adapter, uint vendorId)
    {
        if (vendorId != IntelVendorId)
        {
            return false;
        }

        try
        {
            return !TryGetNonLocalBudget(adapter, out var budget) || budget == 0;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Queries the adapter for the newer interface by GUID and reads the non-local segment for node
    /// 0. Returns false when the interface is unavailable or the query fails, leaving budget at 0.
    /// </summary>
    private static bool TryGetNonLocalBudget(IntPtr adapter, out ulong budget)
    {
        budget = 0;
        if (!TryQueryInterface(adapter, IdxgiAdapter3Guid, out var adapter3))
        {
            return false;
        }

        try
        {
            if (Failed(QueryVideoMemoryInfo(
                    adapter3,
                    0,
                    DXGI_MEMORY_SEGMENT_GROUP.NON_LOCAL,
                    out var memoryInfo)))
            {
                return false;
            }

            budget = memoryInfo.Budget;
            return true;
        }
        finally
        {
            // The queried interface pointer is owned here and is released whether or not the
            // memory query succeeded.
            ReleaseComPointer(adapter3);
        }
    }

    /// <summary>
    /// Reuses an in-flight query if one exists, but drops a finished one so each call after
    /// completion gets fresh data.
    /// </summary>
    private static List<KRWmiGpuRecord> CollectWmiRecords()
    {
        Task<List<KRWmiGpuRecord>> wmiTask;
        lock (WmiQuerySync)
        {
            if (s_wmiQuery?.IsCompleted == true)
            {
                s_wmiQuery = null;
            }

            s_wmiQuery ??= StartWmiQuery();
            wmiTask = s_wmiQuery;
        }

        // On timeout the caller gets an empty list while the query keeps running; the next call
        // waits on that same task instead of starting another.
        if (!wmiTask.Wait(TimeSpan.FromSeconds(3)))
        {
            return [];
        }

        try
        {
            // GetResult rethrows the task's exception unwrapped, and any failure becomes an empty
            // list.
            return wmiTask.GetAwaiter().GetResult();
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// The continuation clears the shared field on completion. It checks identity first, so it
    /// never removes a newer task stored by a later call.
    /// </summary>
    private static Task<List<KRWmiGpuRecord>> StartWmiQuery()
    {
        var task = Task.Run(CollectWmiRecordsCore);
        _ = task.ContinueWith(
            completedTask =>
            {
                lock (WmiQuerySync)
                {
                    if (ReferenceEquals(s_wmiQuery, completedTask))
                    {
                        s_wmiQuery = null;
                    }
                }
            },
            TaskScheduler.Default);
        return task;
    }

    private static List<KRWmiGpuRecord> CollectWmiRecordsCore()
    {
        var records = new List<KRWmiGpuRecord>();
        try
        {
            // ReturnImmediately with a three-second timeout bounds how long the enumeration may
            // wait for results inside the background task.
            var options = new System.Management.EnumerationOptions { ReturnImmediately = true, Timeout = TimeSpan.FromSeconds(3) };
            using var searcher = new ManagementObjectSearcher(
                new ManagementScope(@"\\.\root\cimv2"),
                new ObjectQuery("SELECT Name, PNPDeviceID FROM Win32_VideoController"),
                options);
            using var objects = searcher.Get();
            foreach (ManagementObject mo in objects)
            {
                // Each returned object is disposed as soon as its two properties are read.
                using var item = mo;
                records.Add(new KRWmiGpuRecord(
                    item["Name"]?.ToString()?.Trim(),
                    item["PNPDeviceID"]?.ToString()?.Trim()));
            }
        }
        catch
        {
            // Any failure discards partial results, so callers see either the full list or none.
            records.Clear();
        }

        return records;
    }

    private static KRGpuInfo SelectBest(IReadOnlyList<KRGpuAdapterSnapshot> adapters, IReadOnlyList<KRWmiGpuRecord> wmiRecords)
    {
        if (SelectDxgiBest(adapters) is { } dxgi)
        {
            return dxgi;
        }

        var wmi = wmiRecords.FirstOrDefault(IsRecognizedPciHardware);
        return new KRGpuInfo(wmi?.Name, null, null);
    }

    /// <summary>
    /// Picks the first non-software, non-integrated adapter, or else the first non-software one.
    /// For example, [integrated Intel, discrete card] yields the discrete card, and [integrated
    /// Intel] alone yields Intel. DriverVersion is left null for Collect to fill.
    /// </summary>
    private static KRGpuInfo? SelectDxgiBest(IReadOnlyList<KRGpuAdapterSnapshot> adapters)
    {
        KRGpuAdapterSnapshot? fallback = null;
        KRGpuAdapterSnapshot? discrete = null;
        foreach (var adapter in adapters)
        {
            if (adapter.IsSoftware)
            {
                continue;
            }

            fallback ??= adapter;
            if (!adapter.IsIntegrated)
            {
                discrete = adapter;
                break;
            }
        }

        return (discrete ?? fallback) is { } best
            ? new KRGpuInfo(best.Name, best.DedicatedVideoMemory, null)
            : null;
    }

    /// <summary>
    /// Accepts a WMI record only with a non-blank name, a device ID starting with PCI\ and no
    /// virtual or remote-display marker in the name. Markers are matched case-insensitively as
    /// substrings, so a name containing "Remote Display" is rejected even with a PCI ID.
    /// </summary>
    private static bool IsRecognizedPciHardware(KRWmiGpuRecord record)
    {
        if (string.IsNullOrWhiteSpace(record.Name) ||
            string.IsNullOrWhiteSpace(record.PnpDeviceId) ||
            !record.PnpDeviceId.StartsWith("PCI\\", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return !new[]
        {
            "Basic Render",
            "Indirect Display",
            "Remote Display",
            "RDP",
            "Virtual Display",
            "Virtual Graphics",
            "VMware",
            "VirtualBox",
            "Parallels"
        }.Any(marker => record.Name.Contains(marker, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// On success the caller owns target and must release it. On failure any non-zero pointer
    /// returned is released and target is reset to zero.
    /// </summary>
    private static bool TryQueryInterface(IntPtr source, in Guid interfaceId, out IntPtr target)
    {
        target = IntPtr.Zero;
        if (source == IntPtr.Zero)
        {
            return false;
        }

        if (Succeeded(Marshal.QueryInterface(source, in interfaceId, out target)) && target != IntPtr.Zero)
        {
            return true;
        }

        ReleaseComPointer(target);
        target = IntPtr.Zero;
        return false;
    }

    private static int EnumAdapters(IntPtr factory, uint index, out IntPtr adapter)
    {
        return GetVtableMethod<EnumAdaptersDelegate>(factory, 7)(factory, index, out adapter);
    }

    private static int GetDesc(IntPtr adapter, out DXGI_ADAPTER_DESC description)
    {
        return GetVtableMethod<GetDescDelegate>(adapter, 8)(adapter, out description);
    }

    private static int QueryVideoMemoryInfo(
        IntPtr adapter,
        uint nodeIndex,
        DXGI_MEMORY_SEGMENT_GROUP memorySegmentGroup,
        out DXGI_QUERY_VIDEO_MEMORY_INFO memoryInfo)
    {
        return GetVtableMethod<QueryVideoMemoryInfoDelegate>(adapter, 14)(adapter, nodeIndex, memorySegmentGroup, out memoryInfo);
    }

    /// <summary>
    /// Reads the object's vtable pointer, then the function pointer at slot times pointer size; for
    /// example, slot 8 in a 64-bit process reads offset 64.
    /// </summary>
    private static TDelegate GetVtableMethod<TDelegate>(IntPtr comObject, int slot) where TDelegate : Delegate
    {
        var vtable = Marshal.ReadIntPtr(comObject);
        var methodAddress = Marshal.ReadIntPtr(vtable, slot * IntPtr.Size);
        return Marshal.GetDelegateForFunctionPointer<TDelegate>(methodAddress);
    }

    private static void ReleaseComPointer(IntPtr pointer)
    {
        if (pointer != IntPtr.Zero)
        {
            Marshal.Release(pointer);
        }
    }

    /// <summary>
    /// HRESULTs signal failure with a negative value, so success is any non-negative code,
    /// including non-zero success codes.
    /// </summary>
    private static bool Succeeded(int hresult)
    {
        return hresult >= 0;
    }

    private static bool Failed(int hresult)
    {
        return hresult < 0;
    }

    /// <summary>
    /// Packs the high part into the top 32 bits; for example, HighPart 1 and LowPart 2 give
    /// 0x100000002. A negative HighPart sign-extends first, but the shift pushes those extra bits
    /// out.
    /// </summary>
    private static ulong ToUInt64(LUID luid)
    {
        return (ulong)luid.HighPart << 32 | luid.LowPart;
    }

    /// <summary>
    /// COM methods take the interface pointer as their first argument, so each delegate starts with
    /// self.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int EnumAdaptersDelegate(IntPtr self, uint index, out IntPtr adapter);

    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private delegate int GetDescDelegate(IntPtr self, out DXGI_ADAPTER_DESC description);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int QueryVideoMemoryInfoDelegate(
        IntPtr self,
        uint nodeIndex,
        DXGI_MEMORY_SEGMENT_GROUP memorySegmentGroup,
        out DXGI_QUERY_VIDEO_MEMORY_INFO memoryInfo);

    [StructLayout(LayoutKind.Sequential)]
    private struct LUID
    {
        internal uint LowPart;
        internal int HighPart;
    }

    /// <summary>
    /// Field order and sizes must match the native layout: Description is an inline buffer of 128
    /// UTF-16 characters and the memory sizes are pointer-sized.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DXGI_ADAPTER_DESC
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        internal string Description;
        internal uint VendorId;
        internal uint DeviceId;
        internal uint SubSysId;
        internal uint Revision;
        internal UIntPtr DedicatedVideoMemory;
        internal UIntPtr DedicatedSystemMemory;
        internal UIntPtr SharedSystemMemory;
        internal LUID AdapterLuid;
    }

    private enum DXGI_MEMORY_SEGMENT_GROUP
    {
        LOCAL = 0,
        NON_LOCAL = 1
    }

    private struct DXGI_QUERY_VIDEO_MEMORY_INFO
    {
        /// <summary>
        /// Budget is the only field read here, by TryGetNonLocalBudget.
        /// </summary>
        internal ulong Budget;
        internal ulong CurrentUsage;
        internal ulong AvailableForReservation;
        internal ulong CurrentReservation;
    }
}
