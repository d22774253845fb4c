/*
 * Fetches the launcher server config from the configured URL, falls back to a backup URL, and
 * deserializes the body into MineVanServerConfig. A tracking event is sent before the request.
 * Afterwards either an end event or a fail event follows, depending on whether both the download
 * and the parse succeed. Failures are never thrown: they are logged, reported with their code and
 * message, and returned in a KRFetchResult.
 */
using MineVan.KRTrack;
using KRLogModule;
using KRSharedUtils;
using KRTrackReportModule;
using System;
using System.Collections.Generic;

namespace MineVan.KRConfig {
	public static class MineVanServerConfigFetcher {
		/// <summary>
		/// These are the ids for the begin, end and fail events that are passed to
		/// ReportLauncherInitEvent.
		/// </summary>
		private const int StarterInitBeginEventId = 40103;
		private const int StarterInitEndEventId = 40104;
		private const int StarterInitFailEventId = 40105;

		private static readonly KRLogger Logger = KRLog.Factory.CreateLogger(nameof(MineVanServerConfigFetcher));

		public static KRFetchResult<MineVanServerConfig> Fetch(int retryCnt, TimeSpan singleRequestTimeout) {
            MineVanConfig mineVanConfig = MineVanConfig.Get();

			ReportLauncherInitEvent(StarterInitBeginEventId, "starter_init_begin", new Dictionary<string, object>());

            var response = HttpUtils.GetStringWithBackUpUrl(mineVanConfig.LauncherConfigUrl, mineVanConfig.LauncherBackUpConfigUrl, retryCnt, singleRequestTimeout);
            if (response.ErrorCode != 0) {
                Logger.LogError($"Failed to fetch launcher server config, code: {response.ErrorCode}, msg: {response.ErrorMessage}");

                ReportLauncherInitFail(response.ErrorCode, response.ErrorMessage);

                return new KRFetchResult<MineVanServerConfig> {
                    ErrorCode = response.ErrorCode,
                    ErrorMessage = response.ErrorMessage
                };
            }

            try {
                MineVanServerConfig serverConfig = JsonUtils.Deserialize<MineVanServerConfig>(response.Data);

                // This is sent only after deserialization returns, so a parse exception produces a
                // fail event instead of an end event.
                ReportLauncherInitEvent(StarterInitEndEventId, "starter_init_end", new Dictionary<string, object>());

                return new KRFetchResult<MineVanServerConfig> {
                    ErrorCode = 0,
                    Data = serverConfig
                };
            } catch (Exception ex) {
                Logger.LogError("Failed to parse launcher server config", exception: ex);
                // The exception's HResult serves as the error code, in the same way that transport
                // failures pass through their own code.
                ReportLauncherInitFail(ex.HResult, ex.Message);
                return new KRFetchResult<MineVanServerConfig> {
                    ErrorCode = ex.HResult,
                    ErrorMessage = ex.Message
                };
            }
		}

		/// <summary>
		/// Puts the code and message under the error_code and error_msg keys of the fail event's
		/// payload.
		/// </summary>
		private static void ReportLauncherInitFail(int errorCode, string errorMessage) {
			ReportLauncherInitEvent(StarterInitFailEventId, "starter_init_fail", new Dictionary<string, object> {
				{ "error_code", errorCode },
				{ "error_msg", errorMessage}
			});
		}

		private static void ReportLauncherInitEvent(int eventId, string eventName, Dictionary<string, object> payload) {
            KRTrackReport.Report(new KRTrackReportEvent(eventId, eventName, payload));
        }
}
}
