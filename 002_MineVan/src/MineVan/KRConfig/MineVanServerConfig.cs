/*
 * Describes the JSON shape of the launcher server config, mapping camelCase keys to properties
 * through System.Text.Json attributes. MineVanServerConfig is the root. It groups the default
 * resource (CDN list, resource info and changelog), an optional gray section, updater experiment
 * flags and two integer switches. MineVanGrayResponse wraps the same root in a code, message and
 * data envelope.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MineVan.KRConfig {
	public class MineVanResource {
		[JsonPropertyName("cdnList")] public List<KRCdnConfig> CdnList { get; set; } = new();

		[JsonPropertyName("resource")] public MineVanComponentResourceInfo ResourceInfo { get; set; } = new();

		[JsonPropertyName("changelog")] public Dictionary<string, string> ChangeLog { get; set; } = new();
	}

	public class MineVanGrayConfig {
		[JsonPropertyName("graySwitch")] public int Switch { get; set; }

		[JsonPropertyName("grayUrl")] public string Url { get; set; } = string.Empty;
	}

	public class KRUpdaterExperiment {
		[JsonPropertyName("enableForceRemoveOldVersionDirectory")] public bool EnableForceRemoveOldVersionDirectory { get; set; } = false;
		[JsonPropertyName("enableCDNSelect")] public bool EnableCDNSelect { get; set; } = true;
		/// <summary>
		/// The initializer value of 3000 applies whenever the key is absent from the JSON.
		/// </summary>
		[JsonPropertyName("CDNTestDuration")] public long CDNTestDuration { get; set; } = 3000;
	}

	public class KRExperiment {
		[JsonPropertyName("updater")] public KRUpdaterExperiment UpdaterExperiment { get; set; } = new();
	}

	public class MineVanServerConfig {
		[JsonPropertyName("default")] public MineVanResource LauncherResource { get; set; } = new();

		/// <summary>
		/// Unlike the other object members it has no initializer, so it stays null when the key is
		/// missing.
		/// </summary>
		[JsonPropertyName("resourcesGray")] public MineVanGrayConfig GrayConfig { get; set; }

		[JsonPropertyName("experiment")] public KRExperiment Experiment { get; set; } = new();

		[JsonPropertyName("crashInitSwitch")] public int CrashInitSwitch { get; set; }

		/// <summary>
		/// Defaults to 1 when absent, whereas CrashInitSwitch defaults to 0.
		/// </summary>
		[JsonPropertyName("nativeUpdateDialogSwitch")] public int NativeUpdateDialogSwitch { get; set; } = 1;
	}

	/// <summary>
	/// Response of the gray (trial) config endpoint, shaped as KRGameGrayServerConfig: all three
	/// members are required.
	/// </summary>
	public class MineVanGrayResponse {
		[JsonPropertyName("code")] public required int Code { get; set; }

		[JsonPropertyName("message")] public required string Msg { get; set; }

		[JsonPropertyName("data")] public required MineVanServerConfig Config { get; set; }
	}
}
