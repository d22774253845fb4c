/*
 * Receives JSON call strings from the web page, turns each into a KRH5CallClientModel and queues
 * it on the view model for dispatch. The event_id and cb_id fields become the model's id and
 * callback number. The params field is kept as raw text for kr_get_device_info; for every other id
 * it is parsed into a dictionary and serialized again. Any parse failure is swallowed, so the call
 * is dropped without a reply from here.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using MineVan.KRWebView.Model;
using MineVan.KRWebView.ViewModel;
using KRSharedUtils;

namespace MineVan.KRWebView
{
    /// <summary>
    /// webview2 调用外部
    /// </summary>
    public class KRWebViewJSHandler
    {
        public required KRWebViewVM _webViewVM { get; set; }

        public void kr_h5_call_client_async(string strJsonData)
        {
            try
            {
                if (string.IsNullOrEmpty(strJsonData))
                {
                    return;
                }

                var jsonObj = JsonSerializer.Deserialize<Dictionary<string, object>>(strJsonData);
                if (jsonObj != null)
                {
                    KRH5CallClientModel model = new KRH5CallClientModel();
                    if (jsonObj.ContainsKey("event_id"))
                    {
                        model.EventId = jsonObj["event_id"].ToString() ?? "";
                    }

                    if (jsonObj.ContainsKey("cb_id"))
                    {
                        // Int64.Parse throws on a value such as "abc", and the catch then drops
                        // the whole call. If cb_id is absent, CbId stays at its default of -1.
                        model.CbId = Int64.Parse(jsonObj["cb_id"].ToString());
                    }


                    /* kr_get_device_info 接口为V2版本 ,params必须为JSON字符串*/
                    if (model.EventId == "kr_get_device_info")
                    {
                        // The values are JsonElements, so for an object ToString gives its raw
                        // JSON text, and {"a":1} stays the string {"a":1}. A missing params gives
                        // an empty string.
                        model.Params = jsonObj.TryGetValue("params", out var paramsObj)
                            ? paramsObj?.ToString() ?? ""
                            : "";
                    }
                    else
                    {
                        { // 兼容旧版本，将params 转为JSON字符串
                            if (jsonObj.ContainsKey("params"))
                            {
                                // A string element's ToString gives its unquoted contents, so
                                // params may be a JSON object or a string that holds one. Any
                                // other form throws here, and the call is dropped.
                                var paramsMap = JsonSerializer.Deserialize<Dictionary<string, object>>(
                                    jsonObj["params"].ToString() ?? "");
                                model.Params = KRSharedUtils.JsonUtils.SafeSerialize(paramsMap);
                            }
                        }
                    }

                    _webViewVM?.AddEventMsg(model);
                }
            }
            catch (Exception ex)
            {
            }
        }
    }
}
