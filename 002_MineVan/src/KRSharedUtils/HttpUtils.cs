namespace KRSharedUtils;

public class KRHttpResponse
{
    public string Url { get; set; } = "";

    /// <summary>
    /// 0 on success; else the HTTP status code, the exception's HResult, or
    /// HttpUtils.ERROR_INVALID_RESPONSE when the caller's validator refused the body.
    /// </summary>
    public int ErrorCode { get; set; }

    public string ErrorMessage { get; set; } = "";

    /// <summary>
    /// The response body; "" when the request failed.
    /// </summary>
    public string Data { get; set; } = "";
}

/// <summary>
/// GET requests for text (config files) through one shared HttpClient.
/// </summary>
public static class HttpUtils
{
    public const int ERROR_INVALID_RESPONSE = -1;

    private static readonly HttpClient s_httpClient = new HttpClient();

    public static KRHttpResponse GetString(string url, TimeSpan? timeout = null)
    {
        return RequestAsync(url, timeout, CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Tries the main URL, then the backup URL, in up to retryCnt + 1 rounds (a negative retryCnt
    /// retries until a request succeeds); each request is bounded by timeout.
    /// </summary>
    public static KRHttpResponse GetStringWithBackUpUrl(string url, string backupUrl, int retryCnt, TimeSpan timeout)
    {
        return RequestWithBackUpUrlAsync(url, backupUrl, retryCnt, timeout, CancellationToken.None, null)
            .GetAwaiter().GetResult();
    }

    /// <summary>
    /// Runs the request on the thread pool and calls back there with success and the response.
    /// </summary>
    public static void GetStringAsync(string url, Action<bool, KRHttpResponse> callback, TimeSpan? timeout = null)
    {
        Task.Run(async () =>
        {
            var response = await RequestAsync(url, timeout, CancellationToken.None).ConfigureAwait(false);
            callback(response.ErrorCode == 0, response);
        });
    }

    /// <summary>
    /// As GetStringWithBackUpUrl, on the thread pool. Cancelling cancellationTokenSource ends the
    /// retries; a response the validator refuses counts as a failure, so the next URL is tried.
    /// </summary>
    public static void GetStringAsyncWithBackUpUrl(string url, string backupUrl, Action<bool, KRHttpResponse> callback,
        int retryCount, TimeSpan timeout, CancellationTokenSource? cancellationTokenSource = null,
        Func<KRHttpResponse, bool>? validator = null)
    {
        var token = cancellationTokenSource?.Token ?? CancellationToken.None;
        Task.Run(async () =>
        {
            var response = await RequestWithBackUpUrlAsync(url, backupUrl, retryCount, timeout, token, validator)
                .ConfigureAwait(false);
            callback(response.ErrorCode == 0, response);
        });
    }

    private static async Task<KRHttpResponse> RequestWithBackUpUrlAsync(string url, string backupUrl, int retryCount,
        TimeSpan timeout, CancellationToken token, Func<KRHttpResponse, bool>? validator)
    {
        var response = new KRHttpResponse { Url = url, ErrorCode = ERROR_INVALID_RESPONSE, ErrorMessage = "No url" };
        for (var round = 0; retryCount < 0 || round <= retryCount; round++)
        {
            if (round > 0)
            {
                try
                {
                    await Task.Delay(1000, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }

            foreach (var requestUrl in new[] { url, backupUrl })
            {
                if (string.IsNullOrEmpty(requestUrl) || token.IsCancellationRequested)
                {
                    continue;
                }

                response = await RequestAsync(requestUrl, timeout, token).ConfigureAwait(false);
                if (response.ErrorCode != 0)
                {
                    continue;
                }

                if (validator == null || validator(response))
                {
                    return response;
                }

                response.ErrorCode = ERROR_INVALID_RESPONSE;
                response.ErrorMessage = "Invalid response from " + requestUrl;
            }

            if (token.IsCancellationRequested || (string.IsNullOrEmpty(url) && string.IsNullOrEmpty(backupUrl)))
            {
                break;
            }
        }

        return response;
    }

    private static async Task<KRHttpResponse> RequestAsync(string url, TimeSpan? timeout, CancellationToken token)
    {
        var response = new KRHttpResponse { Url = url };
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
            if (timeout != null)
            {
                cts.CancelAfter(timeout.Value);
            }

            using var httpResponse = await s_httpClient.GetAsync(url, cts.Token).ConfigureAwait(false);
            if (!httpResponse.IsSuccessStatusCode)
            {
                response.ErrorCode = (int)httpResponse.StatusCode;
                response.ErrorMessage = $"HTTP {(int)httpResponse.StatusCode} {httpResponse.ReasonPhrase}";
                return response;
            }

            response.Data = await httpResponse.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            response.ErrorCode = e.HResult != 0 ? e.HResult : ERROR_INVALID_RESPONSE;
            response.ErrorMessage = e.Message;
        }

        return response;
    }
}
