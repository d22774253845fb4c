/*
 * Immutable records holding GPU details read from DXGI and WMI.
 */
namespace KRUtils;

internal sealed record KRGpuAdapterSnapshot(
    string? Name,
    ulong? DedicatedVideoMemory,
    bool IsIntegrated,
    bool IsSoftware,
    ulong Luid);

internal sealed record KRWmiGpuRecord(string? Name, string? PnpDeviceId);
