/*
 * Fetches the launcher experiment config over HTTP. It tries the configured launcher URL and then
 * its backup URL, using the given retry count and per-request timeout, and deserializes the JSON
 * body into a MineVanExperimentConfig. No outcome is thrown to the caller: a transport error
 * passes its code and message through, and a parse exception maps to the exception's HResult and
 * message.
 */
using KRLogModule;
using KRSharedUtils;
using System;

namespace MineVan.KRConfig {
	public static class MineVanExperimentConfigFetcher {
		private static readonly KRLogger Logger = KRLog.Factory.CreateLogger(nameof(MineVanServerConfigFetcher));

		public static KRFetchResult<MineVanExperimentConfig> Fetch(int retryCnt, TimeSpan singleRequestTimeout) {
            MineVanConfig mineVanConfig = MineVanConfig.Get();
            var response = HttpUtils.GetStringWithBackUpUrl(mineVanConfig.LauncherConfigUrl, mineVanConfig.LauncherBackUpConfigUrl, retryCnt, singleRequestTimeout);
            // Any nonzero code counts as failure, and Data stays unset on this path.
            if (response.ErrorCode != 0) {
                Logger.LogError($"Failed to fetch launcher experimental config, code: {response.ErrorCode}, msg: {response.ErrorMessage}");
                return new KRFetchResult<MineVanExperimentConfig> {
                    ErrorCode = response.ErrorCode,
                    ErrorMessage = response.ErrorMessage
                };
            }

            try {
                MineVanExperimentConfig experimentConfig = JsonUtils.Deserialize<MineVanExperimentConfig>(response.Data);
                return new KRFetchResult<MineVanExperimentConfig> {
                    ErrorCode = 0,
                    Data = experimentConfig
                };
            } catch (Exception ex) {
                Logger.LogError("Failed to parse launcher experimental config", exception: ex);
                return new KRFetchResult<MineVanExperimentConfig> {
                    ErrorCode = ex.HResult,
                    ErrorMessage = ex.Message
                };
            }
		}
	}
}
