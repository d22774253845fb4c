using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using KRLogModule;

namespace KRUtils
{
    /// <summary>
    /// Free space of the disk that holds a path, and whether the fixed drives are SSDs (Windows
    /// storage WMI; elsewhere the disk type stays unknown).
    /// </summary>
    public static class KRDiskUtils
    {
        private static readonly KRLogger _logger = KRLog.Factory.CreateLogger(nameof(KRDiskUtils));

        public class DriveDetail
        {
            public string DriveLetter { get; set; } = "";
            /// <summary>
            /// "ssd", "hdd" or "unknown".
            /// </summary>
            public string DiskType { get; set; } = "unknown";
            public long AvailableSize { get; set; }
            public long TotalSize { get; set; }
        }

        public class Info
        {
            public long? AvailableSize { get; set; }
            /// <summary>
            /// Null when the type of the path's disk can't be told.
            /// </summary>
            public bool? IsSSD { get; set; }
            /// <summary>
            /// Letters of the SSD drives, comma-separated.
            /// </summary>
            public string SSDDrives { get; set; } = "";
            public string? ErrorMsg { get; set; }
            public List<DriveDetail>? AllDrives { get; set; }
        }

        public static long? DiskAvailableSize(string path)
        {
            return DiskAvailableSize(path, out _);
        }

        /// <summary>
        /// The drive letter becomes its root, e.g. 'D' gives "D:\".
        /// </summary>
        public static long? DiskAvailableSize(char drive, out string errMsg)
        {
            return DiskAvailableSize(drive + ":\\", out errMsg);
        }

        /// <summary>
        /// The path is made full before its root is taken, so a relative path resolves against the
        /// current directory. Any failure gives null with the message in errMsg; on success errMsg
        /// is "".
        /// </summary>
        public static long? DiskAvailableSize(string path, out string errMsg)
        {
            errMsg = "";
            try
            {
                return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace;
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
                _logger.LogWarning($"DiskAvailableSize fail, Path: {path}, ErrorMessage: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Runs on the thread pool and calls back there with the path's free space and disk type and
        /// every fixed drive.
        /// </summary>
        public static void GetPathDiskInfoAsync(string path, Action<Info> callback)
        {
            // Fire and forget: the Task is not returned, so an exception thrown by the callback
            // itself goes unobserved.
            Task.Run(() =>
            {
                // A free-space failure lands in ErrorMsg even if the drive query below succeeds. A
                // later exception overwrites it.
                var info = new Info { AvailableSize = DiskAvailableSize(path, out var errMsg) };
                info.ErrorMsg = string.IsNullOrEmpty(errMsg) ? null : errMsg;
                try
                {
                    var types = QueryDriveTypes();
                    // Drives that are not ready are dropped before their sizes are read, since
                    // reading those sizes throws.
                    info.AllDrives = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).Select(d => new DriveDetail
                    {
                        DriveLetter = d.Name.TrimEnd('\\', ':'),
                        DiskType = types.GetValueOrDefault(d.Name.Substring(0, 1), "unknown"),
                        AvailableSize = d.AvailableFreeSpace,
                        TotalSize = d.TotalSize,
                    }).ToList();
                    info.SSDDrives = string.Join(",", info.AllDrives.Where(d => d.DiskType == "ssd").Select(d => d.DriveLetter));
                    var root = Path.GetPathRoot(Path.GetFullPath(path)) ?? "";
                    var type = root.Length > 0 ? types.GetValueOrDefault(root.Substring(0, 1), "unknown") : "unknown";
                    // Null, not false, when the type is unknown or the path has no root, so "not
                    // an SSD" stays distinct from "can't tell".
                    info.IsSSD = type == "unknown" ? null : type == "ssd";
                }
                catch (Exception ex)
                {
                    info.ErrorMsg = ex.Message;
                    _logger.LogWarning($"GetPathDiskInfo fail, Path: {path}, ErrorMessage: {ex.Message}");
                }
                // The callback always runs, even after a failure. Fields not reached keep their
                // defaults, e.g. AllDrives and IsSSD null.
                callback(info);
            });
        }

        /// <summary>
        /// Drive letter to "ssd"/"hdd"/"unknown", from the partitions' disks and their media types.
        /// </summary>
        private static Dictionary<string, string> QueryDriveTypes()
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Off Windows the map is empty, so every drive comes out "unknown".
            if (!OperatingSystem.IsWindows())
            {
                return result;
            }
            const string scope = @"\\.\root\Microsoft\Windows\Storage";
            var mediaTypes = new Dictionary<string, string>();
            using (var disks = new ManagementObjectSearcher(scope, "SELECT DeviceId, MediaType FROM MSFT_PhysicalDisk"))
            {
                foreach (var disk in disks.Get())
                {
                    // MediaType: 3 HDD, 4 SSD, others unspecified.
                    mediaTypes[disk["DeviceId"]?.ToString() ?? ""] = Convert.ToInt32(disk["MediaType"]) switch { 4 => "ssd", 3 => "hdd", _ => "unknown" };
                }
            }
            using (var partitions = new ManagementObjectSearcher(scope, "SELECT DriveLetter, DiskNumber FROM MSFT_Partition"))
            {
                foreach (var partition in partitions.Get())
                {
                    var letter = Convert.ToChar(partition["DriveLetter"]);
                    // Partitions without a letter come back as '\0' and are skipped.
                    if (letter != '\0')
                    {
                        // The disk is found by matching the partition's DiskNumber to a physical
                        // disk's DeviceId as text, e.g. both "0". A disk not listed gives
                        // "unknown".
                        result[letter.ToString()] = mediaTypes.GetValueOrDefault(partition["DiskNumber"]?.ToString() ?? "", "unknown");
                    }
                }
            }
            return result;
        }
    }
}
