/*
 * Downloads the game server config from a primary or backup URL, validates it, and may replace it
 * with a gray config from a second URL. InitGameServerConfig reports through an
 * InitGameConfigCallBack, with the parsed config only on success. TryGetGrayConfig then compares
 * primary versions and hands its callback the gray config only when that version is strictly
 * newer; otherwise the caller's config is passed on. Both methods read `_configManager` at call
 * time, for the cache dir and for the query parameters of the gray request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Windows;
using MineVan;
using MineVan.KRExtendCommand;
using KRLogModule;

namespace KRResources {
    public partial class KRCheckUpdateFlow {
        /// <summary>
        /// Assigned only in the constructor, though not readonly; every path reads it at call
        /// time, so all steps of one check share whatever instance is current.
        /// </summary>
        private KRResourceConfig _configManager;
        private readonly KRResUpdateModule _resUpdateModule;
        private readonly KRLogger _logger = KRLog.Factory.CreateLogger<KRCheckUpdateFlow>();
        /// <summary>
        /// Budget in seconds for the batch download of index files when TryFillUpdateSizes is given
        /// no timeout, as when CheckLocalState runs the check.
        /// </summary>
        private const int DEFAULT_INDEX_DOWNLOAD_TIMEOUT_SECONDS = 30;

        public KRCheckUpdateFlow(KRResourceConfig configManager, KRResUpdateModule module) {
            this._configManager = configManager;
            this._resUpdateModule = module;
        }

        /// <summary>
        /// Receives whichever config should be used: the fetched gray config or the one passed in.
        /// </summary>
        public delegate void GetGrayConfigCallBack(KRGameServerConfig gameServerConfig);

        /// <summary>
        /// The gray request is skipped, and the given config is passed straight on, when GrayConfig
        /// is null, Switch is not 1, the URL is empty, or the official config has no primary
        /// version. The timeout goes unchanged to the HTTP request.
        /// </summary>
        private void TryGetGrayConfig(KRGameServerConfig gameServerConfig, GetGrayConfigCallBack callback, TimeSpan? timeout = null) {
            var grayConfig = gameServerConfig.GrayConfig;
            var version = gameServerConfig.GetPrimaryVersion();
            if (grayConfig == null || grayConfig.Switch != 1 || string.IsNullOrEmpty(grayConfig.Url) ||
                version == null) {
                callback(gameServerConfig);
                return;
            }

            // The query adds the device id, game id and server code (when known), and appId built
            // from ResId and ResSecret, so the server can pick a gray config for this client.
            var url = BuildGrayConfigUrl(grayConfig.Url);
            _logger.LogInformation("Gray Config Request Url: " + url);
            KRSharedUtils.HttpUtils.GetStringAsync(url, (succ, response) => {
                if (succ) {
                    var result = response.Data;
                    if (result != null) {
                        _logger.LogInformation("Gray Config: " + result);

                        // A response that is not the expected envelope yields null here and falls
                        // back to the official config below.
                        var responseConfig = DeserializeGrayConfigResponse(result);
                        if (responseConfig != null) {
                            string grayConfigVersion = responseConfig.GetPrimaryVersion();
                            if (!string.IsNullOrEmpty(grayConfigVersion)) {
                                _logger.LogInformation("GrayConfig Exist, Version: " + grayConfigVersion);

                                // Only a strictly greater version wins. With official "1.2.0",
                                // gray "1.3.0" gives Compare > 0, so the gray config is used. A
                                // gray version of "1.2.0" falls to the official branch, even
                                // though the log calls it smaller.
                                if (KRSharedUtils.VersionUtils.Compare(grayConfigVersion, version) > 0) {
                                    _logger.LogInformation($"Gray Version: {grayConfigVersion} Bigger Than Official Version: {version}, Use Gray Config");
                                    callback(responseConfig);
                                    return;
                                }
                                _logger.LogInformation($"Gray Version: {grayConfigVersion} Smaller Than Official Version: {version}, Use Official Config");

                                callback(gameServerConfig);
                                return;
                            }

                            _logger.LogError("Gray Config Version Empty, Content: " + result);
                            callback(gameServerConfig);
                            return;
                        }

                        _logger.LogError("Gray Config Response Wrong, Content: " + result);
                        callback(gameServerConfig);
                        return;
                    }
                } else {
                    _logger.LogError($"Gray Config Request Fail, Url: {url}, ErrorCode: {response.ErrorCode}, ErrorMessage: {response.ErrorMessage}");
                    callback(gameServerConfig);
                    return;
                }
            }, timeout);
        }

        /// <summary>
        /// Expects an envelope whose integer `code` is 0 and whose `data` is a JSON object. The
        /// inner object is handed to the same adapter used for the official config. A missing or
        /// non-integer code, a non-zero code, non-object data, or malformed JSON all give null.
        /// Exceptions other than JsonException from the adapter are not caught here.
        /// </summary>
        private static KRGameServerConfig DeserializeGrayConfigResponse(string responseContent) {
            try {
                using var document = JsonDocument.Parse(responseContent);
                var root = document.RootElement;
                if (!root.TryGetProperty("code", out var codeElement) ||
                    !codeElement.TryGetInt32(out var code) ||
                    code != 0 ||
                    !root.TryGetProperty("data", out var dataElement) ||
                    dataElement.ValueKind != JsonValueKind.Object) {
                    return null;
                }

                return KRGameServerConfigAdapter.Deserialize(dataElement.GetRawText());
            } catch (JsonException) {
                return null;
            }
        }

        private string BuildGrayConfigUrl(string url) {
            var parameterDictionary = new Dictionary<string, string>();
            parameterDictionary.Add("deviceId", KRUtils.DeviceUtils.GetKRDeviceId());

            // gameId and serverCode are added only when GameExtInfo is set. The remaining keys are
            // always present, and all keys are distinct, so Dictionary.Add cannot throw on a
            // duplicate.
            if (_configManager.GameExtInfo != null) {
                parameterDictionary.Add("gameId", _configManager.GameExtInfo.GameId);
                parameterDictionary.Add("serverCode", _configManager.GameExtInfo.ServerCode);
            }

            parameterDictionary.Add("appId", _configManager.ResId + "_" + _configManager.ResSecret);
            parameterDictionary.Add("identify", "game");

            return KRSharedUtils.UrlUtils.BuildUrl(url, parameterDictionary);
        }

        /// <summary>
        /// On failure the config argument is left at its default of null. On success errCode is 0
        /// and errMsg is empty.
        /// </summary>
        public delegate void InitGameConfigCallBack(bool succ, int errCode, string errMsg, KRGameServerConfig gameConfig = null);

        // 获得下载配置文件的URL并下载
        private void InitGameServerConfig(string configUrl, string backUpConfigUrl, InitGameConfigCallBack callback, TimeSpan? timeout = null) {
            // Precondition: the config manager and its cache dir must exist before any request is
            // sent. Otherwise the callback fires synchronously with GAME_CONFIG_INIT_FAIL.
            if (this._configManager == null || this._configManager.ResCacheDirPath == null) {
                callback(false, KRResourceError.GAME_CONFIG_INIT_FAIL, "cache dir not init");
                return;
            }

            // 创建一个与本次下载操作相关的CancellationTokenSource
            CancellationTokenSource cts = null;
            // A cancellation source is created only when the caller gave a timeout, and it cancels
            // itself when that time elapses. Every completion path of the response callback
            // disposes it.
            if (timeout != null) {
                cts = new CancellationTokenSource(timeout.Value);
            }

            // Without a caller timeout, each request still gets a 10-second limit.
            var requestTimeout = timeout ?? TimeSpan.FromSeconds(10);

            // The final delegate judges each response: true only for non-empty content that
            // deserializes and passes CheckConfigValid. The completion callback deserializes the
            // data again on its own rather than reusing that result.
            KRSharedUtils.HttpUtils.GetStringAsyncWithBackUpUrl(configUrl, backUpConfigUrl, (succ, response) => {
                if (succ) {
                    var data = response.Data;
                    if (string.IsNullOrEmpty(data)) {
                        callback(false, KRResourceError.GAME_CONFIG_PARSE_ERROR,
                            "Parse Index File Content Fail, Because response is Empty");
                        // Disposed here because this early return skips the dispose at the end of
                        // the callback.
                        cts?.Dispose();
                        return;
                    }

                    // A null result reports GAME_CONFIG_PARSE_ERROR with the raw content attached
                    // for diagnosis.
                    var config = KRGameServerConfigAdapter.Deserialize(data);
                    if (config == null) {
                        callback(false, KRResourceError.GAME_CONFIG_PARSE_ERROR,
                            "Parse Index File Content Fail, Parse Content Fail, Content: " + data);
                    } else {
                        callback(true, 0, "", config);
                    }
                } else {
                    callback(false, response.ErrorCode, response.ErrorMessage);
                }

                cts?.Dispose();
            }, -1, requestTimeout, cts, response => {
                        // Logs the full response body and its length before validation, with null
                        // content logged as empty.
                        var data = response.Data;
                        var contentLength = data == null ? 0 : data.Length;
                        _logger.LogInformation($"Game Config Response Content, Url: {response.Url}, Length: {contentLength}, Content: {data ?? ""}");

                        if (string.IsNullOrEmpty(data)) {
                            return false;
                        }

                        // Exceptions from deserialization or from CheckConfigValid turn into a
                        // rejection with a log entry, so the delegate itself does not throw.
                        try {
                            var config = KRGameServerConfigAdapter.Deserialize(data);
                            if (config == null) {
                                return false;
                            }

                            return config.CheckConfigValid();
                        } catch (Exception e) {
                            _logger.LogError("Deserialize KRGameServerConfig failed: " + e.Message + "\n" + data);
                            return false;
                        }
                    });
        }
    }
}
