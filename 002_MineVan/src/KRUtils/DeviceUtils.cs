/*
 * Collects identifying and descriptive facts about the host machine: hardware UUID, serial
 * numbers, MAC address, OS version, screen metrics, boot and update times, CPU, GPU, RAM and
 * system drive size. It reads them through WMI queries, the registry, a COM object, Environment
 * and the WinForms/WPF screen APIs. Most getters catch their own exceptions, log them through the
 * shared logger and return null (or an empty list) instead of throwing. GetKRDeviceId combines
 * GetDeviceId and GetSoftDeviceId: it prefers the hardware UUID and falls back to a random GUID
 * kept in a JSON file when the UUID is missing or listed as invalid. Two static fields cache
 * results for the lifetime of the process.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Timers;
using System.Windows;
using KRSharedUtils;

namespace KRUtils
{
    public class DeviceUtils
    {
        static readonly KRLogModule.KRLogger _logger = KRLogModule.KRLog.Factory.CreateLogger<DeviceUtils>();
        /// <summary>
        /// Three states: null means not yet computed; true or false is the cached result of the
        /// first IsSteamDeckEnv call.
        /// </summary>
        private static bool? s_isSteamDeckEnv = null;
        /// <summary>
        /// Cached result of GetKRDeviceId. It stays null until the first call; once set, even to an
        /// empty string, later calls return it without running WMI or touching the file again.
        /// </summary>
        private static string? s_krDeviceId = null;
        /// <summary>
        /// Hardware UUIDs that GetKRDeviceId refuses to use on their own. The HashSet uses the
        /// default case-sensitive comparer and lookups use the upper-cased WMI value, so every
        /// entry must be written in upper case.
        /// </summary>
        private static HashSet<string> s_predefineInvalidUuids = new HashSet<string>(new string[]{ "03000200-0400-0500-0006-000700080009", 
                                                                                                     "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF", 
                                                                                                     "FEFEFEFE-FEFE-FEFE-FEFE-FEFEFEFEFEFE", 
                                                                                                     "41564E49-494C-0044-0000-000000000000", 
                                                                                                     "12345678-1234-5678-90AB-CDDEEFAABBCC", 
                                                                                                     "E53E3B78-02B0-11E6-235E-F812B50DC619", 
                                                                                                     "F0960000-0000-1000-8000-000000000000", 
                                                                                                     "F0960000-0000-1000-8000-888888888788", 
                                                                                                     "00000000-0000-0000-0000-000000000000", 
                                                                                                     "2E4F2079-2E45-0000-0000-000000000000", 
                                                                                                     "FFFFFFFF-FFFF-0000-0000-000000000000", 
                                                                                                     "B139AB2A-30C0-11E8-92F3-B2BCAE914800", 
                                                                                                     "03880288-0488-0588-8706-880700080009", 
                                                                                                     "D8A8A887-E5DE-0000-0000-000000000000" });

        /// <summary>
        /// True only when either environment variable is exactly "1". An unset variable returns
        /// null, which compares unequal, so it counts as false.
        /// </summary>
        public static bool IsSteamDeckEnv()
        {
            if (!s_isSteamDeckEnv.HasValue)
            {
                try
                {
                    s_isSteamDeckEnv = Environment.GetEnvironmentVariable("SteamDeck") == "1" || Environment.GetEnvironmentVariable("SteamOS") == "1";
                }
                catch (Exception ex)
                {
                    _logger.LogError("Failed to get Steam Deck environment", null, null, ex);
                    // Caching false on failure means the lookup is not retried on later calls.
                    s_isSteamDeckEnv = false;
                }
                _logger.LogInformation("isSteamDeckEnv: " + s_isSteamDeckEnv);
            }
            // Both branches above assign the field, so Value cannot be null here.
            return s_isSteamDeckEnv.Value;
        }


        /// <summary>
        /// Returns the UUID of the first Win32_ComputerSystemProduct instance that has a non-empty
        /// value. It returns null when there is no such instance or when the query throws.
        /// </summary>
        public static string? GetDeviceId()
        {
            try
            {
                var searcher = new ManagementObjectSearcher();
                string? uuid = null;
                searcher.Query = new SelectQuery("Win32_ComputerSystemProduct");
                foreach (var obj in searcher.Get())
                {
                    // If the property comes back null, ToString throws; the catch below then turns
                    // that into a null result.
                    var productUUID = obj["UUID"].ToString();
                    if (!string.IsNullOrEmpty(productUUID))
                    {
                        uuid = productUUID;
                        break;
                    }
                }
                return uuid;
            }
            catch (Exception ex)
            {
                _logger.LogWarning("GetDeviceId throw exception", null, null, ex);
            }
            return null;
        }

        /// <summary>
        /// Returns a persistent random id. It reads "did" from kr_starter_cached.json in the app
        /// data directory; if the file is missing, empty, unreadable or holds a blank id, it
        /// generates a new GUID and overwrites the file. It returns null only when resolving the
        /// path or writing the file throws.
        /// </summary>
        public static string? GetSoftDeviceId()
        {
            try
            {
                string deviceInfoFilePath = KRSharedUtils.PathUtils.Normalize(KRSharedUtils.PathUtils.Combine(MineVan.KRConfig.MineVanConfig.Get().AppDataDirPath, "kr_starter_cached.json"));
                // This inner try keeps read failures apart from write failures. A corrupt file or
                // a missing "did" property is only logged, and control falls through to generate a
                // fresh id.
                try
                {
                    if (File.Exists(deviceInfoFilePath))
                    {
                        using (StreamReader reader = new StreamReader(new FileStream(deviceInfoFilePath, FileMode.Open, FileAccess.Read)))
                        {
                            string jsonStr = reader.ReadToEnd();
                            if (jsonStr.Length > 0)
                            {
                                using var jsonObj = JsonDocument.Parse(jsonStr);
                                // GetProperty throws when "did" is absent, and GetString throws
                                // when the value is not a string or null. Both cases land in the
                                // inner catch.
                                string? oldDeviceId = jsonObj.RootElement.GetProperty("did").GetString();
                                if (!string.IsNullOrWhiteSpace(oldDeviceId))
                                    return oldDeviceId;
                            }
                        }
                    }
                }
                catch (Exception exRead)
                {
                    _logger.LogError("read soft device id failed: [{exHResult}][{exType}] {exMsg}", new object[] { exRead.HResult, exRead.GetType().Name, exRead.Message });
                }

                // Guid.ToString uses the default "D" format: 32 lower-case hex digits in five
                // hyphen-separated groups, 36 characters in all.
                string? deviceId = Guid.NewGuid().ToString();
                string jsonStrToWrite = new JsonObject
                {
                    ["did"] = deviceId
                }.ToJsonString();

                // FileMode.Create truncates an existing file or creates a new one. If the
                // directory does not exist, FileStream throws, the outer catch logs it and the
                // method returns null.
                using (StreamWriter writer = new StreamWriter(new FileStream(deviceInfoFilePath, FileMode.Create)))
                {
                    writer.Write(jsonStrToWrite);
                    writer.Flush();
                    return deviceId;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("GetSoftDeviceId throw exception", null, null, ex);
            }
            return null;
        }


        /// <summary>
        /// Decides the id in three cases. With no hardware UUID, it uses the soft id, or an empty
        /// string if that also fails. If the upper-cased UUID is in the invalid set, it returns
        /// "uuid-" followed by the soft id, or the listed UUID itself when no soft id can be had.
        /// Otherwise it uses the hardware UUID unchanged. Example: WMI returns
        /// "ffffffff-ffff-ffff-ffff-ffffffffffff", which upper-cases into the set, so with a soft
        /// id "abc" the result is "uuid-abc".
        /// </summary>
        public static string GetKRDeviceId()
        {
            if (s_krDeviceId == null)
            {
                var deviceHardId = GetDeviceId();
                if (string.IsNullOrEmpty(deviceHardId))
                {
                    s_krDeviceId = GetSoftDeviceId() ?? string.Empty;
                    return s_krDeviceId;
                }

                if (s_predefineInvalidUuids.Contains(deviceHardId.ToUpper()))
                {
                    var softDeviceId = GetSoftDeviceId();
                    s_krDeviceId = string.IsNullOrEmpty(softDeviceId) ? deviceHardId : "uuid-" + softDeviceId;
                    return s_krDeviceId;
                }

                s_krDeviceId = deviceHardId;
                return s_krDeviceId;
            }
            return s_krDeviceId ?? string.Empty;
        }

        /// <summary>
        /// Reads the MachineGuid value under HKLM\SOFTWARE\Microsoft\Cryptography. It can return
        /// null when the key or value is absent or the read throws, even though the declared return
        /// type is non-nullable.
        /// </summary>
        public static string GetMachineGuid()
        {
            string? machineGuid = null;
            try
            {
                // OpenSubKey returns null rather than throwing when the key does not exist, hence
                // the null check.
                var cryptographyKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                if (null != cryptographyKey)
                {
                    object? value = cryptographyKey.GetValue("MachineGuid");
                    if (null != value)
                        machineGuid = value.ToString();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to read MachineGuid", null, null, ex);
            }

            return machineGuid;
        }

        /// <summary>
        /// Follows the same first-non-empty pattern as GetDeviceId, applied to the SerialNumber of
        /// Win32_BaseBoard.
        /// </summary>
        public static string? GetBaseBoardSerialNumber()
        {
            try
            {
                var searcher = new ManagementObjectSearcher();
                string? sn = null;
                searcher.Query = new SelectQuery("Win32_BaseBoard");
                foreach (var obj in searcher.Get())
                {
                    var serialNumber = obj["SerialNumber"].ToString();
                    if (!string.IsNullOrEmpty(serialNumber))
                    {
                        sn = serialNumber;
                        break;
                    }
                }
                return sn;
            }
            catch (Exception ex)
            {
                _logger.LogWarning("GetBaseBoardSerialNumber throw exception", null, null, ex);
            }
            return null;
        }

        /// <summary>
        /// Returns the serial of the first disk whose value is non-blank after being cut at the
        /// first dot; disks with blank serials are skipped.
        /// </summary>
        public static string? GetFirstDiskSerialNum()
        {
            try
            {
                using (var ms = new ManagementObjectSearcher(new SelectQuery("Win32_DiskDrive")))
                {
                    foreach (var o in ms.Get())
                    {
                        var sn = o["SerialNumber"].ToString();
                        // Keeps only the text before the first dot, e.g. "ABC123.4" becomes
                        // "ABC123". A serial such as ".X" becomes empty and moves the search on to
                        // the next disk.
                        if (sn?.Contains('.') == true)
                        {
                            sn = sn.Split('.')?.First();
                        }
                        if (!string.IsNullOrWhiteSpace(sn))
                        {
                            return sn;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("GetFirstDiskSerialNum throw exception", null, null, ex);
            }
            return null;
        }


        /// <summary>
        /// Returns the MAC address of the first interface, in GetAllNetworkInterfaces order, whose
        /// description does not contain "virtual" in any letter case. The bytes are formatted as
        /// upper-case hex pairs joined by hyphens, e.g. 0x00, 0x1A, 0x2B gives "00-1A-2B". An
        /// interface with an empty physical address yields an empty string, not null, and still
        /// ends the search.
        /// </summary>
        public static string? GetMainNetworkInterfaceAddress()
        {
            try
            {
                var interfaces = NetworkInterface.GetAllNetworkInterfaces();
                foreach (var item in interfaces)
                {
                    if (!item.Description.ToLower().Contains("virtual"))
                    {
                        var hexPairs = item.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2"));
                        return string.Join("-", hexPairs);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("GetMainNetworkInterfaceAddress throw exception", null, null, ex);
            }
            return null;
        }

        /// <summary>
        /// Maps the version to a short label. Windows 11 still reports major version 10, so build
        /// 22000 is the dividing line: 10.0.19045 gives "win10" and 10.0.22631 gives "win11". Major
        /// 6 with minor 2 or higher gives "win8", minor 1 gives "win7" and minor 0 gives
        /// "winVista"; major 5 gives "winXP". Any other version falls through to the full
        /// VersionString.
        /// </summary>
        public static string? GetOsVersion()
        {
            try
            {
                // https://learn.microsoft.com/zh-cn/dotnet/api/system.environment.osversion?view=net-7.0
                Version osVersion = Environment.OSVersion.Version;
                if (osVersion.Major == 10)
                {
                    if (osVersion.Build < 22000)
                    {
                        return "win10";
                    }
                    else
                    {
                        return "win11";
                    }
                }
                else if (osVersion.Major == 6 && osVersion.Minor >= 2)
                {
                    return "win8";
                }
                else if (osVersion.Major == 6 && osVersion.Minor == 1)
                {
                    return "win7";
                }
                else if (osVersion.Major == 6 && osVersion.Minor == 0)
                {
                    return "winVista";
                }
                else if (osVersion.Major == 5)
                {
                    return "winXP";
                }

                return Environment.OSVersion.VersionString;
            }
            catch (Exception ex)
            {
                _logger.LogError("GetOsVersion throw exception", null, null, ex);
            }
            return null;
        }
        /// <summary>
        /// Returns the dotted version, e.g. "10.0.22631.0", without mapping it to a label.
        /// </summary>
        public static string? GetOsVersionDetail()
        {
            try
            {
                return Environment.OSVersion.Version.ToString();
            }
            catch (Exception ex)
            {
                _logger.LogError("GetOsVersion throw exception", null, null, ex);
            }
            return null;
        }

        /// <summary>
        /// Returns a scale factor rather than dots per inch. It divides the WinForms pixel width of
        /// the primary screen by the WPF device-independent width, so 96 DPI gives 1.0. For
        /// example, 2560 pixels over a WPF width of about 1706.67 gives 1.5.
        /// </summary>
        public static double? GetPrimaryScreenDpi()
        {
            try
            {
                var pScreen = System.Windows.Forms.Screen.PrimaryScreen;
                if (pScreen == null)
                {
                    return null;
                }
                return 1.0 * pScreen.Bounds.Width / SystemParameters.PrimaryScreenWidth;
            }
            catch (Exception ex)
            {
                _logger.LogError("GetPrimaryScreenDpi throw exception", null, null, ex);
            }
            return null;
        }

        /// <summary>
        /// Returns "WIDTHxHEIGHT" from the primary screen bounds, e.g. "1920x1080". It returns
        /// "0x0" when there is no primary screen and null only when an exception is thrown.
        /// </summary>
        public static string? GetPrimaryScreenSize()
        {
            try
            {
                var pScreen = System.Windows.Forms.Screen.PrimaryScreen;
                if (pScreen == null)
                {
                    return "0x0";
                }
                return $"{pScreen.Bounds.Width}x{pScreen.Bounds.Height}";
            }
            catch (Exception ex)
            {
                _logger.LogError("GetPrimaryScreenSize throw exception", null, null, ex);
            }
            return null;
        }

        public static string? GetDeviceName()
        {
            try
            {
                return Environment.MachineName;
            }
            catch (Exception ex)
            {
                _logger.LogError("GetDeviceName throw exception", null, null, ex);
            }
            return null;
        }

        /// <summary>
        /// Estimates boot time as the current time minus TickCount64, the milliseconds since system
        /// start. An uptime of 3,600,000 ms places the boot one hour before now. TickCount64 does
        /// not wrap the way the 32-bit TickCount does.
        /// </summary>
        public static long? GetDeviceOpenTs()
        {
            try
            {
                TimeSpan uptime = TimeSpan.FromMilliseconds(Environment.TickCount64);
                DateTimeOffset bootTime = DateTimeOffset.Now - uptime;
                return bootTime.ToUnixTimeMilliseconds();
            }
            catch (Exception ex)
            {
                _logger.LogError("GetDeviceOpenTs throw exception", null, null, ex);
            }
            return null;
        }

        /// <summary>
        /// Creates the COM object by ProgID and reads Results.LastInstallationSuccessDate through
        /// late binding with dynamic. It returns null when the ProgID is not registered, the date
        /// is null, or any COM call throws.
        /// </summary>
        public static long? GetLastOsUpdateTs()
        {
            try
            {
                Type? type = Type.GetTypeFromProgID("Microsoft.Update.AutoUpdate");
                if (type != null)
                {
                    dynamic? instance = Activator.CreateInstance(type);
                    dynamic? result = instance?.Results?.LastInstallationSuccessDate;
                    if (result != null)
                    {
                        // SpecifyKind only relabels the value as UTC; no time-zone conversion
                        // happens, so the returned milliseconds assume the COM date was already in
                        // UTC.
                        DateTimeOffset updateDate = DateTime.SpecifyKind(Convert.ToDateTime(result), DateTimeKind.Utc);
                        return updateDate.ToUnixTimeMilliseconds();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("GetLastOsUpdateTs throw exception", null, null, ex);
            }
            return null;
        }

        /// <summary>
        /// Returns only the first processor instance with a non-blank Name; on a machine with
        /// several processor instances, the others are ignored.
        /// </summary>
        public static string? GetCpuName()
        {
            try
            {
                using (var ms = new ManagementObjectSearcher(new SelectQuery("Win32_Processor")))
                {
                    foreach (var o in ms.Get())
                    {
                        var cpuName = o["Name"].ToString();
                        if (!string.IsNullOrWhiteSpace(cpuName))
                        {
                            return cpuName;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("GetFirstDiskSerialNum throw exception", null, null, ex);
            }
            return null;
        }

        /// <summary>
        /// Gathers the trimmed names of all video controllers that pass IsPhysicalGpu. An empty
        /// list means none passed. If an exception is thrown partway through the loop, the names
        /// collected so far are still returned.
        /// </summary>
        public static List<string> GetGpuNames()
        {
            var gpuNames = new List<string>();
            try
            {
                var gpuNameQuery = new SelectQuery("Win32_VideoController");
                using (var ms = new ManagementObjectSearcher(gpuNameQuery))
                {
                    foreach (var o in ms.Get())
                    {
                        var gpuName = o["Name"]?.ToString();
                        if (string.IsNullOrWhiteSpace(gpuName))
                            continue;

                        if (!IsPhysicalGpu(o))
                            continue;

                        gpuNames.Add(gpuName.Trim());
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("GetGpuNames throw exception", null, null, ex);
            }
            return gpuNames;
        }

        /// <summary>
        /// Rejects an adapter whose name contains any keyword below, compared case-insensitively,
        /// or whose PNPDeviceID is blank or does not start with "PCI\". For example, "Microsoft
        /// Basic Display Adapter" fails the keyword test, and an id like "ROOT\DISPLAY\0000" fails
        /// the prefix test. Keywords match anywhere in the name, so "RDP" inside a longer word also
        /// rejects it.
        /// </summary>
        private static bool IsPhysicalGpu(ManagementBaseObject obj)
        {
            string? name = obj["Name"]?.ToString();
            if (string.IsNullOrWhiteSpace(name))
                return false;


            string[] virtualKeywords =
            {
                "Oray",
                "IddDriver",
                "Indirect Display",
                "Microsoft Basic Display",
                "Microsoft Remote Display",
                "Basic Render",
                "Remote Display",
                "Virtual Display",
                "Virtual Graphics",
                "DisplayLink",
                "RDP",
                "VMware",
                "VirtualBox",
                "Parallels",
                "基本显示"
            };

            if (virtualKeywords.Any(k =>
                    name.Contains(k, StringComparison.OrdinalIgnoreCase)))
                return false;

            string? pnpId = obj["PNPDeviceID"]?.ToString();
            if (string.IsNullOrWhiteSpace(pnpId))
                return false;

            return pnpId.StartsWith("PCI\\", StringComparison.OrdinalIgnoreCase);
        }


        /// <summary>
        /// Environment.ProcessorCount gives the number of logical processors available to this
        /// process, not physical cores.
        /// </summary>
        public static int? GetCpuCore()
        {
            try
            {
                return Environment.ProcessorCount;
            }
            catch (Exception ex)
            {
                _logger.LogError("GetFirstDiskSerialNum throw exception", null, null, ex);
            }
            return null;
        }
        /// <summary>
        /// Adds up the Capacity in bytes of every Win32_PhysicalMemory module; two 8 GiB modules
        /// give 17,179,869,184. It returns 0 when there are no instances. The direct unboxing cast
        /// needs the property boxed as UInt64; any other type throws, and the catch turns that into
        /// null.
        /// </summary>
        internal static UInt64? GetTotalRam()
        {
            try
            {
                UInt64 totalMemory = 0;
                using (var ms = new ManagementObjectSearcher(new SelectQuery("Win32_PhysicalMemory")))
                {
                    foreach (var o in ms.Get())
                    {
                        // UInt64 addition is unchecked by default, so this sum would wrap rather
                        // than throw if it ever exceeded the type's range.
                        totalMemory += (UInt64)o["Capacity"];
                    }
                    return totalMemory;
                }

            }
            catch (Exception ex)
            {
                _logger.LogError("GetFirstDiskSerialNum throw exception", null, null, ex);
            }
            return null;
        }

        /// <summary>
        /// DriveInfo accepts a full path and uses its root, so a system folder such as
        /// C:\Windows\system32 measures drive C:. It returns the total size in bytes, or null when
        /// the drive is not ready.
        /// </summary>
        internal static Int64? GetSystemDriveTotalSpace()
        {
            try
            {
                var drive = new DriveInfo(Environment.GetFolderPath(Environment.SpecialFolder.System));
                if (drive.IsReady)
                {
                    return drive.TotalSize;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("GetFirstDiskSerialNum throw exception", null, null, ex);
            }
            return null;
        }
    }
}
