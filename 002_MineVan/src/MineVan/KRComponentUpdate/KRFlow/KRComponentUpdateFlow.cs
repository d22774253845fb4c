/*
 * Drives a background update of the KRWebViewRuntime component. It fetches the experiment config
 * and either skips, fails, or builds download parameters, which it hands to a KRUpdateWorker whose
 * stage and progress events are translated and re-raised. When the worker reports FINISHED
 * successfully, the component's filechecklist.json entries are prefixed with KRWebViewRuntime and
 * merged, along with a record for that file itself, into the version directory's
 * filechecklist.json. Merge problems are only logged and the stage is still reported as successful
 * before the final FINISH event. Result holds the most recent outcome, and Pause, Resume, Stop and
 * Retry reach the worker only once it has been created.
 */
using MineVan.KRConfig;
using MineVan.KRComponentUpdate.KRCommon;
using KRLogModule;
using KRSharedUtils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace MineVan.KRComponentUpdate.KRFlow
{
    public class KRComponentUpdateFlow
    {
        /// <summary>
        /// These codes go into KRResult.Result alongside FETCH_COMPONENT_CONFIG_ERROR, so a
        /// listener can tell which config check failed.
        /// </summary>
        public enum FetchComponentError
        {
            /// <summary>
            /// 100011: 找不到实验信息
            /// </summary>
            NoExperimentInfoError = 100011,

            /// <summary>
            /// 100012：找不到webview2info
            /// </summary>
            NoWebViewRuntimeInfoError = 100012,
        }
        /// <summary>
        /// 阶段状态变化事件
        /// </summary>
        public event EventHandler<KRComponentUpdateStageStatusChangedEventArgs>? StageStatusChanged;

        /// <summary>
        /// 进度事件
        /// </summary>
        public event EventHandler<KRComponentUpdateProgressChangedEventArgs>? ProgressChanged;
        /// <summary>
        /// 启动事件
        /// </summary>
        public Action? StartedAction;

        /// <summary>
        /// 暂停事件
        /// </summary>
        public Action? PausedAction;

        /// <summary>
        /// 继续事件
        /// </summary>
        public Action? ResumedAction;

        /// <summary>
        /// 停止事件
        /// </summary>
        public Action? StopedAction;
        // 更新工作器
        private KRUpdateWorker? _updateWorker;
        // 当前webview2的版本，用于与实验配置中的版本列表比对
        private string _webView2Version;
        /// <summary>
        /// When true, OnComponentFetched consults the experiment's version list before going on;
        /// when false, that check is bypassed entirely.
        /// </summary>
        private bool _loaded;

        public KRComponentUpdateFlow(bool loaded, string webView2Version)
        {
            _webView2Version = webView2Version;
            _loaded = loaded;
        }

        /// <summary>
        /// Created once per flow instance and shared by every stage method below.
        /// </summary>
        private readonly KRLogger _logger = KRLog.Factory.CreateLogger<KRComponentUpdateFlow>();

        /// <summary>
        /// 运行的结果
        /// </summary>
        public KRResult Result { get; private set; } = new KRResult();

        /// <summary>
        /// Returns at once; StartedAction and every fetch-stage event fire on a thread-pool thread,
        /// so UI listeners must marshal back to their own thread.
        /// </summary>
        public void Start()
        {
            Task.Run(() =>
            {
                StartedAction?.Invoke();

                FetchComponent();
            });
        }

        /// <summary>
        /// During the fetch phase no worker exists yet, so only PausedAction runs and nothing is
        /// actually paused.
        /// </summary>
        public void Pause()
        {
            _updateWorker?.Pause();
            PausedAction?.Invoke();
        }

        public void Resume()
        {
            _updateWorker?.Resume();
            ResumedAction?.Invoke();
        }

        /// <summary>
        /// Before the worker exists this stops nothing; the fetch and the decision to download
        /// carry on.
        /// </summary>
        public void Stop()
        {
            _updateWorker?.Stop();
            StopedAction?.Invoke();
        }


        /// <summary>
        /// Once a worker exists, retry is delegated to it with the same parameters and the config
        /// is not fetched again; before that, the whole flow restarts from the fetch.
        /// </summary>
        public void Retry()
        {
            if (null != _updateWorker)
            {
                _updateWorker?.Retry();
            }
            else
            {
                Start();
            }
        }

        /// <summary>
        /// Reports false throughout the fetch phase, because the worker is only created when
        /// downloading starts.
        /// </summary>
        public bool IsRunning()
        {
            return null != _updateWorker && _updateWorker.IsRunning();
        }

        /// <summary>
        /// Runs on the thread started by Start and, on the success path, goes straight on through
        /// OnComponentFetched into DownloadComponent on the same thread.
        /// </summary>
        private void FetchComponent()
        {
            // 清除状态码，防止重试时状态码一直失败
            Result = new KRResult();
            StageStatusChanged?.Invoke(this, new KRComponentUpdateStageStatusChangedEventArgs
            {
                Stage = KRComponentUpdateStage.FETCH,
                Status = KRComponentUpdateStageStatus.PROCESSING,
            });

            // The call returns its result directly, so this thread blocks until the fetcher
            // finishes.
            KRFetchResult<MineVanExperimentConfig> fetchResult = MineVanExperimentConfigFetcher.Fetch(10, TimeSpan.FromSeconds(10));
            // A zero error code with missing data is also treated as failure; the fetcher's code
            // and message are copied into Result for the listener.
            if (fetchResult.ErrorCode != 0 || fetchResult.Data == null)
            {
                _logger.LogError($"Fetch component config failed, ErrorCode: {fetchResult.ErrorCode}, Data: {fetchResult.Data}");
                Result = new KRResult
                {
                    Error = KRError.FETCH_COMPONENT_CONFIG_ERROR,
                    Result = fetchResult.ErrorCode,
                    Message = fetchResult.ErrorMessage,
                };
                StageStatusChanged?.Invoke(this, new KRComponentUpdateStageStatusChangedEventArgs
                {
                    Stage = KRComponentUpdateStage.FETCH,
                    Status = KRComponentUpdateStageStatus.FAILED,
                    Result = Result
                });
                return;
            }
            OnComponentFetched(fetchResult.Data);
        }

        void OnComponentFetched(MineVanExperimentConfig experimentConfig)
        {
            // Either missing field ends the flow with NoExperimentInfoError, before the version
            // list or component list is read.
            if (experimentConfig.Experiment == null || experimentConfig.Experiment.ComponentList == null)
            {
                _logger.LogInformation($"Experimental fields are empty, Experiment: {experimentConfig.Experiment}");
                Result = new KRResult()
                {
                    Error = KRError.FETCH_COMPONENT_CONFIG_ERROR,
                    Result = (int)KRComponentUpdateFlow.FetchComponentError.NoExperimentInfoError,
                    Message = "Failed to fetch experiment info "
                };
                StageStatusChanged?.Invoke(this, new KRComponentUpdateStageStatusChangedEventArgs
                {
                    Stage = KRComponentUpdateStage.FETCH,
                    Status = KRComponentUpdateStageStatus.FAILED,
                    Result = Result
                });
                return;
            }
            // The version list is read unconditionally here, even when _loaded is false and it is
            // not used afterwards.
            _logger.LogInformation($"webview2BlackList size is {experimentConfig.Experiment.WebView2BlackList.Count}");
            List<string> webView2BlackList = experimentConfig.Experiment.WebView2BlackList;
            // 如果已加载过
            if (_loaded == true)
            {
                // String == is an exact ordinal comparison, so a configured entry "1.2" does not
                // match a current version "1.2.0".
                string? findStr = webView2BlackList.Find(item => item == _webView2Version);
                // 如果webView2BlackList配置中没有当前的版本，则说明当前禁止升级(默认是允许升级)
                if (findStr == null)
                {
                    _logger.LogInformation("TargetVersion is " + _webView2Version + ", but hit test failed");
                    // A skip jumps straight to FINISH/SKIP without a FETCH SUCCESSFUL event;
                    // Result stays as the empty one set at the start of FetchComponent.
                    StageStatusChanged?.Invoke(this, new KRComponentUpdateStageStatusChangedEventArgs
                    {
                        Stage = KRComponentUpdateStage.FINISH,
                        Status = KRComponentUpdateStageStatus.SKIP,
                    });
                    return;
                }
            }

            // 查找KRWebViewRuntime组件信息
            MineVanComponentResourceInfo? findInfo = experimentConfig.Experiment.ComponentList.Find(elt => { return elt.Id == "KRWebViewRuntime"; });
            // The id match is exact and case-sensitive; only the first matching entry is used.
            if (findInfo == null)
            {
                _logger.LogInformation("There is no KRWebViewRuntime in the ComponentList");
                Result = new KRResult()
                {
                    Error = KRError.FETCH_COMPONENT_CONFIG_ERROR,
                    Result = (int)KRComponentUpdateFlow.FetchComponentError.NoWebViewRuntimeInfoError,
                    Message = "Failed to fetch KRWebViewRuntime info"
                };
                StageStatusChanged?.Invoke(this, new KRComponentUpdateStageStatusChangedEventArgs
                {
                    Stage = KRComponentUpdateStage.FETCH,
                    Status = KRComponentUpdateStageStatus.FAILED,
                    Result = Result
                });
                return;
            }
            // webview2升级拉取配置成功
            Result = new KRResult();
            // This is the only place FETCH is reported as successful, and it happens just before
            // the download parameters are built.
            StageStatusChanged?.Invoke(this, new KRComponentUpdateStageStatusChangedEventArgs
            {
                Stage = KRComponentUpdateStage.FETCH,
                Status = KRComponentUpdateStageStatus.SUCCESSFUL,
            });
            // Filled in from two places: CDN addresses from the launcher resource, and package
            // details from the component entry.
            KRUpdateParam updateParam = new KRUpdateParam();
            // CDN URLs are added in the config's order.
            foreach (KRCdnConfig cdnConfig in experimentConfig.LauncherResource.CdnList)
            {
                updateParam.CdnList.Add(cdnConfig.Url);
            }

            // The unzip path built from this info must match componentDirPath in MergeCheckFile,
            // since the merge looks there for the component's filechecklist.json.
            MineVanAppInfo appInfo = MineVanAppInfo.Get();
            // 解压目录为 LauncherRootDirPath + "/" + Version + "/KRWebViewRuntime"
            updateParam.UnzipPath = PathUtils.Normalize(PathUtils.Combine(appInfo.LauncherRootDirPath, appInfo.Version, "KRWebViewRuntime"));
            // Path, size, MD5, check-list MD5 and version are copied unchanged from the component
            // entry.
            updateParam.Resource.Path = findInfo.Path;
            updateParam.Resource.Size = findInfo.Size;
            updateParam.Resource.Md5 = findInfo.Md5;
            updateParam.Resource.FileCheckListMd5 = findInfo.FileCheckListMd5;
            updateParam.Resource.Version = findInfo.Version;

            DownloadComponent(updateParam);
        }

        void DownloadComponent(KRUpdateParam updateParam)
        {
            _logger.LogInformation($"Start downloading components, updateParam: {updateParam}");

            // A new worker replaces any earlier reference, and its events are subscribed before
            // Start so the first stage events reach this flow.
            _updateWorker = new KRUpdateWorker(updateParam);
            _updateWorker.StageStatusChanged += OnStageStatusChanged;
            _updateWorker.ProgressChanged += OnProgressChanged;
            _updateWorker.Start();
        }

        /// <summary>
        /// Translates worker stages one to one; any stage not listed maps to FINISHED.
        /// </summary>
        private KRComponentUpdateStage UpdateStageToComponentUpdateStage(KRUpdateStage updateStage)
        {
            switch (updateStage)
            {
                case KRUpdateStage.PRECHECK:
                    return KRComponentUpdateStage.PRECHECK;
                case KRUpdateStage.DOWNLOAD:
                    return KRComponentUpdateStage.DOWNLOAD;
                case KRUpdateStage.DECOMPRESS:
                    return KRComponentUpdateStage.DECOMPRESS;
                case KRUpdateStage.VERIFICATION:
                    return KRComponentUpdateStage.VERIFICATION;
                case KRUpdateStage.REPLACE:
                    return KRComponentUpdateStage.REPLACE;
                case KRUpdateStage.FINISHING:
                    return KRComponentUpdateStage.FINISHING;
                case KRUpdateStage.FINISHED:
                    return KRComponentUpdateStage.FINISHED;
                default:
                    return KRComponentUpdateStage.FINISHED;
            }
        }

        /// <summary>
        /// Result is overwritten on every worker event, and a null result becomes an empty one.
        /// Only four cases are forwarded. A SUCCESSFUL status for any stage other than FINISHED is
        /// not re-raised, and neither is any other status.
        /// </summary>
        private void OnStageStatusChanged(object? sender, KRUpdateStageStatusChangedEventArgs e)
        {
            Result = e.Result ?? new KRResult();
            if (e.Status == KRUpdateStageStatus.FAILED)
            {
                _logger.LogError($"Download failed, e: {e}");
                StageStatusChanged?.Invoke(this, new KRComponentUpdateStageStatusChangedEventArgs
                {
                    Stage = UpdateStageToComponentUpdateStage(e.Stage),
                    Status = KRComponentUpdateStageStatus.FAILED,
                    Result = e.Result,
                });
            }
            else if (e.Status == KRUpdateStageStatus.SUCCESSFUL && e.Stage == KRUpdateStage.FINISHED)
            {
                StageStatusChanged?.Invoke(this, new KRComponentUpdateStageStatusChangedEventArgs
                {
                    Stage = UpdateStageToComponentUpdateStage(e.Stage),
                    Status = KRComponentUpdateStageStatus.SUCCESSFUL,
                    Result = e.Result,
                });
                // The merge runs synchronously inside this event handler, on whatever thread the
                // worker raised the event from.
                OnComponentDownloaded();
            }
            else if (e.Status == KRUpdateStageStatus.CANCELED)
            {
                _logger.LogError($"Download canceled, e: {e}");
                StageStatusChanged?.Invoke(this, new KRComponentUpdateStageStatusChangedEventArgs
                {
                    Stage = UpdateStageToComponentUpdateStage(e.Stage),
                    Status = KRComponentUpdateStageStatus.CANCELED,
                    Result = e.Result,
                });
            }
            else if (e.Status == KRUpdateStageStatus.PROCESSING)
            {
                StageStatusChanged?.Invoke(this, new KRComponentUpdateStageStatusChangedEventArgs
                {
                    Stage = UpdateStageToComponentUpdateStage(e.Stage),
                    Status = KRComponentUpdateStageStatus.PROCESSING,
                    Result = e.Result,
                });
            }
        }

        /// <summary>
        /// Totals and counts pass through unchanged; only the event-args type and the sender
        /// change.
        /// </summary>
        private void OnProgressChanged(object? sender, KREventArgs.KRProgressChangedEventArgs e)
        {
            ProgressChanged?.Invoke(this, new KRComponentUpdateProgressChangedEventArgs
            {
                Total = e.Total,
                Current = e.Current
            });
        }

        void OnComponentDownloaded()
        {
            MergeCheckFile();
        }

        /// <summary>
        /// Every path through this method ends in MERGE SUCCESSFUL followed by
        /// OnComponentCheckfileMerged, so merge problems never fail the update.
        /// </summary>
        void MergeCheckFile()
        {
            _logger.LogInformation($"Start merging checking file");
            Result = new KRResult();
            StageStatusChanged?.Invoke(this, new KRComponentUpdateStageStatusChangedEventArgs
            {
                Stage = KRComponentUpdateStage.MERGE,
                Status = KRComponentUpdateStageStatus.PROCESSING
            });

            MineVanAppInfo appInfo = MineVanAppInfo.Get();
            // This rebuilds the same directory used as UnzipPath in OnComponentFetched, where the
            // downloaded component was extracted.
            String componentDirPath = PathUtils.Normalize(PathUtils.Combine(appInfo.LauncherRootDirPath, appInfo.Version, "KRWebViewRuntime"));
            String fileCheckListPath = PathUtils.Normalize(PathUtils.Combine(componentDirPath, "filechecklist.json"));
            _logger.LogInformation($"checking file info, componentDirPath: {componentDirPath}, fileCheckListPath: {fileCheckListPath}");

            // An update without a component check list is still treated as complete; the version
            // list is left untouched.
            if (!Path.Exists(fileCheckListPath))
            {
                _logger.LogError($"filechecklist.json not exist, fileCheckListPath: {fileCheckListPath}");
                Result = new KRResult();
                StageStatusChanged?.Invoke(this, new KRComponentUpdateStageStatusChangedEventArgs
                {
                    Stage = KRComponentUpdateStage.MERGE,
                    Status = KRComponentUpdateStageStatus.SUCCESSFUL
                });
                OnComponentCheckfileMerged();
                return;
            }

            // Null means the list could not be read or parsed, and this case is treated the same
            // as a missing file.
            Dictionary<String, Tuple<String, String>>? checkListDict = ReadAndAdjustComponentCheckList(fileCheckListPath);
            if (null == checkListDict)
            {
                _logger.LogError($"ReadAndAdjustComponentCheckList return null, fileCheckListPath: {fileCheckListPath}");
                Result = new KRResult();
                StageStatusChanged?.Invoke(this, new KRComponentUpdateStageStatusChangedEventArgs
                {
                    Stage = KRComponentUpdateStage.MERGE,
                    Status = KRComponentUpdateStageStatus.SUCCESSFUL
                });
                OnComponentCheckfileMerged();
                return;
            }

            try
            {
                // The component's own check list is recorded too, with its MD5 and its byte length
                // written as text, matching how the other entries store size.
                String fileCheckListMd5 = KRComponentUpdate.KRCommon.KRUtils.GetFileMD5(fileCheckListPath);
                long fileCheckListSize = new FileInfo(fileCheckListPath).Length;
                String checkListKey = PathUtils.Normalize(PathUtils.Combine("KRWebViewRuntime", "filechecklist.json"));

                // If the component list already had an entry named filechecklist.json, the key
                // already exists and Add throws; the catch below then skips the merge.
                checkListDict.Add(checkListKey, Tuple.Create(fileCheckListMd5, fileCheckListSize.ToString()));
            }
            catch (Exception e)
            {
                _logger.LogError($"Failed to append filechecklist.json record, fileCheckListPath: {fileCheckListPath}, ex:{e}");
                Result = new KRResult();
                StageStatusChanged?.Invoke(this, new KRComponentUpdateStageStatusChangedEventArgs
                {
                    Stage = KRComponentUpdateStage.MERGE,
                    Status = KRComponentUpdateStageStatus.SUCCESSFUL
                });
                OnComponentCheckfileMerged();
                return;
            }

            // A failed append is only logged; the stage is still reported successful below.
            if (!AppendToVersionCheckFile(checkListDict))
            {
                _logger.LogError("Merge failed");
            }
            Result = new KRResult();
            StageStatusChanged?.Invoke(this, new KRComponentUpdateStageStatusChangedEventArgs
            {
                Stage = KRComponentUpdateStage.MERGE,
                Status = KRComponentUpdateStageStatus.SUCCESSFUL
            });
            OnComponentCheckfileMerged();
        }

        /// <summary>
        /// Returns null on a read or parse error, on an entry missing md5 or size, or on two names
        /// that normalize to the same key. For example, a property a.dll with {"md5": "...",
        /// "size": 123} becomes the normalized path of KRWebViewRuntime plus a.dll, mapped to the
        /// md5 text and "123".
        /// </summary>
        private Dictionary<String, Tuple<String, String>>? ReadAndAdjustComponentCheckList(String fileCheckListPath)
        {
            Dictionary<String, Tuple<String, String>>? checkListDict = null;
            try
            {
                String checkListData = File.ReadAllText(fileCheckListPath);
                JsonElement root = JsonDocument.Parse(checkListData).RootElement;

                // EnumerateObject throws when the root is not an object, and that throw is handled
                // by the catch below.
                JsonElement.ObjectEnumerator iter = root.EnumerateObject();

                checkListDict = new Dictionary<string, Tuple<String, String>>();
                foreach (JsonProperty jProp in iter)
                {
                    // 重定向路径，前缀追加"KRWebViewRuntime" + "/"
                    String checkListKey = PathUtils.Normalize(PathUtils.Combine("KRWebViewRuntime", jProp.Name));
                    checkListDict.Add(checkListKey, new Tuple<string, string>(
                                                        jProp.Value.GetProperty("md5").ToString(),
                                                        jProp.Value.GetProperty("size").ToString()));
                }
            }
            catch (Exception e)
            {
                _logger.LogError($"Failed to read filechecklist.json, fileCheckListPath: {fileCheckListPath}, ex:{e}");
                return null;
            }
            return checkListDict;
        }

        private bool AppendToVersionCheckFile(Dictionary<String, Tuple<String, String>> checkListDict)
        {
            MineVanAppInfo appInfo = MineVanAppInfo.Get();
            String versionCheckListPath = PathUtils.Normalize(PathUtils.Combine(appInfo.LauncherRootDirPath, appInfo.Version, "filechecklist.json"));
            _logger.LogInformation("Append record into version directory's filechecklist.json, fileCheckListPath: " + versionCheckListPath);
            try
            {
                String checkListData = File.ReadAllText(versionCheckListPath);
                // Clone detaches the element from the parsed document so the mutable JsonObject
                // can be built from it.
                JsonElement root = JsonDocument.Parse(checkListData).RootElement.Clone();
                // A null from Create ends the merge with false, and the version file is not
                // rewritten.
                JsonObject? rootObj = JsonObject.Create(root);
                if (null == rootObj)
                {
                    return false;
                }

                foreach (var item in checkListDict)
                {
                    JsonObject itemObj = new JsonObject();
                    itemObj["md5"] = item.Value.Item1;
                    itemObj["size"] = item.Value.Item2;

                    // Assigning through the indexer overwrites existing keys, so merging again
                    // after a retry updates entries instead of failing on duplicates.
                    rootObj[item.Key] = itemObj;
                }

                // The whole version file is replaced with the compact serialization, so its
                // original formatting is not kept.
                String newCheckListData = rootObj.ToJsonString();
                File.WriteAllText(versionCheckListPath, newCheckListData);
            }
            catch (Exception e)
            {
                _logger.LogError($"Failed to read version directory's filechecklist.json, fileCheckListPath: {versionCheckListPath}, ex:{e}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reached at the end of every merge path; Result is cleared and FINISH SUCCESSFUL is the
        /// last event of a completed update.
        /// </summary>
        private void OnComponentCheckfileMerged()
        {
            _logger.LogInformation($"Merge successful");
            Result = new KRResult();
            StageStatusChanged?.Invoke(this, new KRComponentUpdateStageStatusChangedEventArgs
            {
                Stage = KRComponentUpdateStage.FINISH,
                Status = KRComponentUpdateStageStatus.SUCCESSFUL
            });
        }
    }
}
