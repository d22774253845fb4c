/*
 * Fetches the gray server config from a URL supplied by the caller, after appending deviceId,
 * appId and identify query parameters. The body is parsed as a MineVanGrayResponse envelope, and
 * the inner MineVanServerConfig is returned only when the envelope code is 0. A transport error, a
 * null parse result, a nonzero envelope code or a parse exception each becomes a failing
 * KRFetchResult with its own code, and none is thrown.
 */
using MineVan.KRSelfUpdate;
using KRLogModule;
using KRSharedUtils;
using KRUtils;
using System;
using System.Collections.Generic;

namespace MineVan.KRConfig {
	public class MineVanServerGrayConfigFetcher {
		private static readonly KRLogger Logger = KRLog.Factory.CreateLogger(nameof(MineVanServerGrayConfigFetcher));

		public static KRFetchResult<MineVanServerConfig> Fetch(string url) {
            var mineVanConfig = MineVanConfig.Get();

            // appId joins AppId and AppKey with an underscore, so AppId "a" and AppKey "b" give
            // "a_b".
            string finalUrl = UrlUtils.BuildUrl(url, new Dictionary<string, string> {
                {"deviceId", DeviceUtils.GetKRDeviceId()},
                {"appId", mineVanConfig.AppId + "_" + mineVanConfig.AppKey},
                {"identify", "installer"}
            });

			Logger.LogInformation("Gray url: " + finalUrl);
			// Makes a single request with no backup URL, retry count or timeout argument, unlike
			// the other fetchers.
			var response = HttpUtils.GetString(finalUrl);
			if (response.ErrorCode != 0) {
				Logger.LogError($"Failed to fetch launcher server gray config, code: {response.ErrorCode}, msg: {response.ErrorMessage}");
				return new KRFetchResult<MineVanServerConfig> {
					ErrorCode = response.ErrorCode,
					ErrorMessage = response.ErrorMessage
				};
			}

			try {
				var mineVanGrayResponse = JsonUtils.Deserialize<MineVanGrayResponse>(response.Data)!;
				if (mineVanGrayResponse == null) {
					Logger.LogError("Failed to parse launcher server gray config");
					return new KRFetchResult<MineVanServerConfig> {
						ErrorCode = KRSelfUpdateError.PARSE_LAUNCHER_GRAY_CONFIG_ERROR,
						ErrorMessage = "Failed to parse launcher server gray config"
					};
				}

				// A nonzero envelope code is passed through as the result's error code, together
				// with the server's message.
				if (mineVanGrayResponse.Code != 0) {
					Logger.LogError($"server response error, code: {mineVanGrayResponse.Code}, msg: {mineVanGrayResponse.Msg}");
					return new KRFetchResult<MineVanServerConfig> {
						ErrorCode = mineVanGrayResponse.Code,
						ErrorMessage = mineVanGrayResponse.Msg
					};
				}

				return new KRFetchResult<MineVanServerConfig> {
					ErrorCode = 0,
					Data = mineVanGrayResponse.Config
				};
			} catch (Exception ex) {
				Logger.LogError("Failed to parse launcher server gray config", exception: ex);
				return new KRFetchResult<MineVanServerConfig> {
					ErrorCode = ex.HResult,
					ErrorMessage = ex.Message
				};
			}
		}
	}
}
