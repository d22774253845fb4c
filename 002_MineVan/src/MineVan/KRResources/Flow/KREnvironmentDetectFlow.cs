/*
 * Checks that two runtime components the game needs are present and reports the outcome through
 * tracking events. Exec sends a begin event on the caller's thread, then returns at once while a
 * thread-pool task runs the VC++ runtime detector and then the DirectX detector, collecting one
 * dictionary per component into a list. After both checks, or after an exception, the task sends a
 * result event carrying that list and an overall flag. Every event is built by CreateTrackEvent,
 * which attaches game context derived from the config passed to the constructor.
 */
using MineVan.KREnvironmentDetect;
using MineVan.KRTrack;

using KRLogModule;

using KRResources;
using KRTrackReportModule;
using static KRTrackReportModule.KRTrackReport;

namespace MineVan.KRResources.Flow
{
    public class KREnvironmentDetectFlow
    {
        public delegate void DetectCompleteCallback();

        private KRResourceConfig _configManager;

        private readonly KRLogger _logger = KRLog.Factory.CreateLogger<KREnvironmentDetectFlow>();

        public KREnvironmentDetectFlow(KRResourceConfig configManager)
        {
            _configManager = configManager;
        }

        /// <summary>
        /// Wraps an event id, name and payload with game context built from _configManager on each
        /// call.
        /// </summary>
        private KRTrackReportEvent CreateTrackEvent(int eventId, string eventName, Dictionary<string, object> payload)
        {
            return new KRTrackReportEvent(eventId, eventName, payload, KRTrackGameContextFactory.FromResourceConfig(_configManager));
        }

        public void Exec(DetectCompleteCallback onDetectCompleted)
        {
            const int ReportEventIdGameCheckNecessaryComponentsBegin = 40511;
            const int ReportEventIdGameCheckNecessaryComponentsResult = 40512;

            // The begin event is sent synchronously, before the detection task is queued, so it is
            // always sent ahead of the result event.
            KRTrackReport.Report(CreateTrackEvent(ReportEventIdGameCheckNecessaryComponentsBegin, "starter_game_checkNecessaryComponents_begin", new Dictionary<string, object>()));

            // Detection runs on the thread pool; Exec does not wait for it and does not keep the
            // returned task.
            Task.Run(() =>
            {
                Dictionary<string, object> reportPayload = new Dictionary<string, object>();
                // Filled step by step, so if a later check throws, the result event still lists
                // the components checked before the failure.
                List<Dictionary<string, object>> componentList = new List<Dictionary<string, object>>();

                try
                {
                    // detect vc++ runtime
                    {
                        Dictionary<string, object> componentReportData = new Dictionary<string, object>();
                        KRVcppRuntimeEnvironmentDetect vcppDetect = new KRVcppRuntimeEnvironmentDetect();

                        // Fixed key that identifies the component in the report, whatever the
                        // detector returns.
                        componentReportData["component_key"] = "VC++2015-2022 Redist x64";

                        bool detectOk = vcppDetect.Detect();
                        // On success the entry carries name and version, with error_code 0 and an
                        // empty error_msg. On failure, name and version are empty and the
                        // detector's error code and message are used instead. The entry is
                        // appended either way.
                        componentReportData["component_name"] = detectOk ? vcppDetect.ProgramName() : string.Empty;
                        componentReportData["component_version"] = detectOk ? vcppDetect.ProgramVersion() : string.Empty;
                        componentReportData["error_code"] = !detectOk ? vcppDetect.ErrorCode() : 0;
                        componentReportData["error_msg"] = !detectOk ? vcppDetect.ErrorMsg() : string.Empty;

                        if (!detectOk)
                        {
                            _logger.LogError("Fail to detect vcpp component, ErrorCode:{ErrorCode}, ErrorMsg:{ErrorMsg}", vcppDetect.ErrorCode(), vcppDetect.ErrorMsg());
                        }
                        componentList.Add(componentReportData);
                    }
                    // detect directX11
                    {
                        Dictionary<string, object> componentReportData = new Dictionary<string, object>();
                        KRDirectX11EnvironmentDetect dx11Detect = new KRDirectX11EnvironmentDetect();

                        componentReportData["component_key"] = "DirectX June 2010";

                        bool detectOk = dx11Detect.Detect();
                        componentReportData["component_name"] = detectOk ? dx11Detect.ProgramName() : string.Empty;
                        componentReportData["component_version"] = detectOk ? dx11Detect.ProgramVersion() : string.Empty;
                        componentReportData["error_code"] = !detectOk ? dx11Detect.ErrorCode() : 0;
                        componentReportData["error_msg"] = !detectOk ? dx11Detect.ErrorMsg() : string.Empty;

                        if (!detectOk)
                        {
                            _logger.LogError("Fail to detect dx11 component, ErrorCode:{ErrorCode}, ErrorMsg:{ErrorMsg}", dx11Detect.ErrorCode(), dx11Detect.ErrorMsg());
                        }
                        componentList.Add(componentReportData);
                    }

                    // True once both checks ran without throwing; a detector that returns false
                    // still leaves this true, and its entry's error fields carry the failure.
                    reportPayload["checkNecessaryComponents_result"] = true;
                }
                catch (Exception e)
                {
                    _logger.LogError("Fail to detect environment", exception: e);
                    reportPayload["checkNecessaryComponents_result"] = false;
                }
                // Assigned outside the try, so the list is present in both the success payload and
                // the exception payload.
                reportPayload["checkNecessaryComponents_list"] = componentList;

                KRTrackReport.Report(CreateTrackEvent(ReportEventIdGameCheckNecessaryComponentsResult, "starter_game_checkNecessaryComponents_result", reportPayload));
            });
        }


        private void detectEnvironment()
        {
            KRVcppRuntimeEnvironmentDetect vcppRuntimeDetect = new KRVcppRuntimeEnvironmentDetect();
            vcppRuntimeDetect.Detect();

            KRDirectX11EnvironmentDetect directX11Detect = new KRDirectX11EnvironmentDetect();
            directX11Detect.Detect();
        }
    }
}
