/*
 * Talks to an update server over HTTP. GetJsonAsync and PostJsonAsync exchange JSON on a short
 * timeout through one client that accepts gzip/deflate. File work goes through a second client
 * that asks for uncompressed bytes, so Content-Length and byte ranges match what lands on disk.
 * DownloadFileAsync finds the expected size from the caller, from a HEAD request or from a
 * one-byte range probe, resumes an existing partial file when the server answers 206, and then
 * streams the body through PumpStreamToFileAsync. The pump paces reads against a configured KB/s
 * limit divided by SpeedLimitDivisor, re-reads that limit about once a second, restarts a stall
 * timer on every chunk and reports progress at a limited rate. If fewer bytes than expected
 * arrive, TryCompletePartialDownloadAsync makes one request for the missing tail, and failures
 * surface as the client's own exception types while the partial file stays on disk.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using LanriNor.Launcher.Interfaces;

namespace LanriNor.Launcher.Services
{
    /// <summary>
    /// HTTP client for communicating with the updater server.
    /// Supports JSON requests and file downloads.
    /// </summary>
    public class UpdateClient : IDisposable
    {
        private readonly ILogger<UpdateClient> _logger;
        /// <summary>
        /// Used for JSON calls; it accepts gzip/deflate and decompresses responses automatically.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Used for HEAD requests, size probes and file bodies. Decompression is off and every
        /// request asks for identity encoding, so byte counts and Range offsets refer to the bytes
        /// stored in the file.
        /// </summary>
        private readonly HttpClient _fileHttpClient;
        /// <summary>
        /// Base that BuildUrl resolves endpoints against; file downloads take full URLs and do not
        /// use it.
        /// </summary>
        private readonly string _baseUrl;
        /// <summary>
        /// May be null; GetDownloadSpeedLimit then treats the speed as unlimited.
        /// </summary>
        private readonly IConfigManager _configManager;
        /// <summary>
        /// Volatile so that a value set from another thread is seen on the next limit read.
        /// RefreshDownloadThrottle re-reads the limit about once a second, so an active download
        /// picks up a change within roughly a second.
        /// </summary>
        private volatile int _speedLimitDivisor = 1;
        /// <summary>
        /// Per-pump pacing state. Start and SessionDownloadedBytes give the average rate since the
        /// last reset, LastSpeedCheck controls how often the limit is re-read, and
        /// EffectiveReadSize caps each read.
        /// </summary>
        private sealed class DownloadThrottleState
        {
            public DateTime Start { get; set; }
            public DateTime LastSpeedCheck { get; set; }
            /// <summary>
            /// Counts only bytes read by this pump since the last reset, never bytes resumed from
            /// disk.
            /// </summary>
            public long SessionDownloadedBytes { get; set; }
            public long SpeedLimitBytesPerSecond { get; set; }
            /// <summary>
            /// With a limit, this equals the limit in bytes per second clamped between 4096 and the
            /// buffer length, so one read holds at most about one second's allowance.
            /// </summary>
            public int EffectiveReadSize { get; set; }
        }
        
        /// <summary>
        /// Divisor applied to the configured MaxDownloadSpeedKbps.
        /// </summary>
        public int SpeedLimitDivisor
        {
            get => _speedLimitDivisor;
            // Values of 1 or less leave the configured limit unchanged, because
            // GetDownloadSpeedLimit divides only when the divisor exceeds 1.
            set => _speedLimitDivisor = value;
        }

        /// <summary>
        /// Budget for each JSON GET or POST, covering the buffered body as well as the headers.
        /// </summary>
        public TimeSpan ShortTimeout { get; set; } = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Base overall budget for one file download. A configured speed limit can lengthen it but
        /// never shorten it.
        /// </summary>
        public TimeSpan LongTimeout { get; set; } = TimeSpan.FromMinutes(30);
        /// <summary>
        /// Longest gap allowed between body chunks before a download counts as stalled. Throttle
        /// waits do not count toward it, because the pump restarts the timer after each wait.
        /// </summary>
        public TimeSpan StallTimeout { get; set; } = TimeSpan.FromSeconds(30);

        /// <summary>
        /// baseUrl and logger must not be null. configManager may be omitted, which turns off speed
        /// limiting.
        /// </summary>
        public UpdateClient(string baseUrl, ILogger<UpdateClient> logger, IConfigManager? configManager = null)
        {
            _baseUrl = baseUrl ?? throw new ArgumentNullException(nameof(baseUrl));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            // The null-forgiving operator only silences the compiler; a null value is stored as is
            // and checked in GetDownloadSpeedLimit.
            _configManager = configManager!;

            _httpClient = CreateHttpClient(allowCompressedResponses: true, acceptHeader: "application/json, application/xml");
            _fileHttpClient = CreateHttpClient(allowCompressedResponses: false, acceptHeader: "*/*");
        }

        /// <summary>
        /// Builds one of the two clients. Compression and the default Accept header differ between
        /// them, and both send a User-Agent carrying the version from UpdateEngine.
        /// </summary>
        private HttpClient CreateHttpClient(bool allowCompressedResponses, string acceptHeader)
        {
            // Each client owns its handler, and Dispose releases both clients together.
            var httpClient = new HttpClient(new HttpClientHandler
            {
                AutomaticDecompression = allowCompressedResponses
                    ? System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
                    : System.Net.DecompressionMethods.None
            });

            // Set default request headers
            httpClient.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", $"Pelbelix-Launcher/{UpdateEngine.GetCurrentLauncherVersion()}");
            httpClient.DefaultRequestHeaders.Add("Accept", acceptHeader);
            if (allowCompressedResponses)
            {
                httpClient.DefaultRequestHeaders.Add("Accept-Encoding", "gzip, deflate");
            }

            // Disable request timeout - cancellation will be managed via CancellationToken
            httpClient.Timeout = Timeout.InfiniteTimeSpan;

            return httpClient;
        }

        /// <summary>
        /// Performs GET request and returns deserialized JSON response.
        /// </summary>
        /// <typeparam name="T">Response data type.</typeparam>
        /// <param name="endpoint">API endpoint (e.g., "/api/launcher/manifest").</param>
        /// <returns>Deserialized response object.</returns>
        public async Task<T> GetJsonAsync<T>(string endpoint) where T : class
        {
            // Declared outside the try so that the JSON catch can log the raw body that failed to
            // parse.
            string content = string.Empty;
            
            try
            {
                // GetAsync buffers the whole body before it returns, so this token bounds the full
                // transfer; ReadAsStringAsync then reads from memory.
                using var cts = new CancellationTokenSource(ShortTimeout);
                var url = BuildUrl(endpoint);
                
                _logger.LogDebug("GET request: {Url}", url);

                using var response = await _httpClient.GetAsync(url, cts.Token);
                // A non-2xx status throws from EnsureSuccessResponse, with the body text in the
                // message.
                await EnsureSuccessResponse(response);

                content = await response.Content.ReadAsStringAsync();
                _logger.LogDebug("Response received: {Length} chars", content.Length);
                // Logs the entire body at debug level, so large responses produce large log
                // entries.
                _logger.LogDebug("Response content: {ResponseContent}", content);

                var result = JsonConvert.DeserializeObject<T>(content);
                
                // A body such as the JSON literal null deserializes to null and is turned into an
                // UpdateClientException.
                if (result == null)
                {
                    throw new UpdateClientException($"Failed to deserialize response from {endpoint}");
                }

                return result;
            }
            catch (OperationCanceledException ex) when (ex.CancellationToken.IsCancellationRequested)
            {
                // The filter keeps only cancellations whose token was actually cancelled. Since
                // cts is the only token passed, that means ShortTimeout elapsed.
                _logger.LogError(ex, "Timeout on GET request to {Endpoint}", endpoint);
                throw new UpdateClientConnectionException($"Request timeout: {endpoint}", ex);
            }
            catch (HttpRequestException ex)
            {
                _logger.LogError(ex, "HTTP error on GET request to {Endpoint}", endpoint);
                // Transport failures such as refused or reset connections are rewrapped as
                // connection errors.
                throw new UpdateClientConnectionException($"Network connection error: {ex.Message}", ex);
            }
            catch (JsonException ex)
            {
                _logger.LogError(ex, "JSON deserialization error from {Endpoint}. Response content: {ResponseContent}", endpoint, content);
                // Malformed JSON becomes a general UpdateClientException rather than a connection
                // error.
                throw new UpdateClientException($"Server response processing error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Performs POST request with JSON body.
        /// </summary>
        /// <typeparam name="T">Response type.</typeparam>
        /// <param name="endpoint">API endpoint.</param>
        /// <param name="data">Object to send to server.</param>
        /// <returns>Deserialized response.</returns>
        public async Task<T> PostJsonAsync<T>(string endpoint, object data) where T : class
        {
            // Kept outside the try for the JSON catch's log, as in GetJsonAsync.
            string responseContent = string.Empty;
            
            try
            {
                using var cts = new CancellationTokenSource(ShortTimeout);
                var url = BuildUrl(endpoint);
                
                // Serialized without indentation; the request body is logged in full at debug
                // level below.
                var json = JsonConvert.SerializeObject(data, Formatting.None);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                _logger.LogDebug("POST request: {Url}", url);
                _logger.LogDebug("POST data: {Json}", json);

                // PostAsync also buffers the response body, so ShortTimeout covers sending,
                // waiting and reading.
                using var response = await _httpClient.PostAsync(url, content, cts.Token);
                await EnsureSuccessResponse(response);

                responseContent = await response.Content.ReadAsStringAsync();
                _logger.LogDebug("Response received: {Length} chars", responseContent.Length);
                _logger.LogDebug("Response content: {ResponseContent}", responseContent);

                var result = JsonConvert.DeserializeObject<T>(responseContent);
                
                if (result == null)
                {
                    throw new UpdateClientException($"Failed to deserialize response from {endpoint}");
                }

                return result;
            }
            catch (OperationCanceledException ex) when (ex.CancellationToken.IsCancellationRequested)
            {
                _logger.LogError(ex, "Timeout on POST request to {Endpoint}", endpoint);
                throw new UpdateClientConnectionException($"Request timeout: {endpoint}", ex);
            }
            catch (HttpRequestException ex)
            {
                _logger.LogError(ex, "HTTP error on POST request to {Endpoint}", endpoint);
                throw new UpdateClientConnectionException($"Network connection error: {ex.Message}", ex);
            }
            catch (JsonException ex)
            {
                _logger.LogError(ex, "JSON deserialization error from {Endpoint}. Response content: {ResponseContent}", endpoint, responseContent);
                throw new UpdateClientException($"Server response processing error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Downloads file from server to local path.
        /// Supports real-time download progress tracking.
        /// </summary>
        /// <param name="url">Full download URL.</param>
        /// <param name="destinationPath">Path to save file.</param>
        /// <param name="progress">Download progress callback.</param>
        public async Task DownloadFileAsync(string url, string destinationPath, IProgress<DownloadProgress>? progress = null)
        {
            // When no expected size is given, the size is looked up remotely, and both the final
            // size check and the range continuation are skipped.
            await DownloadFileAsync(url, destinationPath, progress, expectedSize: null);
        }

        /// <summary>
        /// Downloads file from server to local path with expected size verification.
        /// </summary>
        /// <param name="url">Full download URL.</param>
        /// <param name="destinationPath">Path to save file.</param>
        /// <param name="progress">Download progress callback.</param>
        /// <param name="expectedSize">Expected file size for verification.</param>
        /// <param name="enableStallDetection">Whether to enable stall detection (default: true).</param>
        public async Task DownloadFileAsync(string url, string destinationPath, IProgress<DownloadProgress>? progress, long? expectedSize, bool enableStallDetection = true)
        {
            // Use longer timeout for file downloads (downloads can be very large)
            var timeout = LongTimeout;
            
            // If download speed is limited, adjust timeout so file can download
            var speedLimit = GetDownloadSpeedLimit();
            // Only a known expectedSize can lengthen the timeout. For example, 1073741824 bytes at
            // 512 KB/s is 1073741824 / 524288 = 2048 s; times 1.5 that is 3072 s (51.2 min), which
            // replaces the 30-minute LongTimeout. Sizes learned later from HEAD do not feed into
            // this.
            if (speedLimit > 0 && expectedSize.HasValue && expectedSize.Value > 0)
            {
                // Estimated download time: file size / speed limit + 50% buffer
                var estimatedSeconds = (expectedSize.Value / (speedLimit * 1024.0)) * 1.5;
                var estimatedTimeout = TimeSpan.FromSeconds(estimatedSeconds);
                
                if (estimatedTimeout > timeout)
                {
                    timeout = estimatedTimeout;
                }
            }
            
            // Overall budget for headers, body and any range continuation. RefreshDownloadThrottle
            // may re-arm it mid-download when the limit changes.
            using var cts = new CancellationTokenSource(timeout);
            // Declared outside the try so that the HttpIOException handler can include it in the
            // exception.
            long downloadedBytes = 0;
            
            // Stall detection: cancel if no data for StallTimeout seconds
            using var stallCts = new CancellationTokenSource();
            
            try
            {
                _logger.LogDebug("Starting file download: {Url} -> {DestinationPath}", url, destinationPath);

                // First, get file size via HEAD request if not provided
                long totalBytes = expectedSize ?? await GetRemoteFileSizeAsync(url, cts.Token);
                if (totalBytes > 0)
                {
                    _logger.LogDebug("Expected download size: {TotalBytes} bytes", totalBytes);
                }

                long existingBytes = 0;
                // An existing file is treated as a partial download. If it is larger than the
                // known size it is discarded, if it is exactly equal nothing is fetched, and if it
                // is smaller or the size is unknown a resume is attempted below.
                if (File.Exists(destinationPath))
                {
                    existingBytes = new FileInfo(destinationPath).Length;

                    if (totalBytes > 0 && existingBytes > totalBytes)
                    {
                        _logger.LogWarning(
                            "Local file is larger than expected ({Existing} > {Total}), re-downloading",
                            existingBytes,
                            totalBytes);

                        File.Delete(destinationPath);
                        existingBytes = 0;
                    }
                    else if (totalBytes > 0 && existingBytes == totalBytes)
                    {
                        _logger.LogDebug("File already fully downloaded ({TotalBytes} bytes), skipping download", totalBytes);
                        // Returns without sending any request or reporting any progress.
                        return;
                    }
                }

                HttpResponseMessage? response = null;

                try
                {
                    if (existingBytes > 0)
                    {
                        // Asks for the open-ended range bytes=existingBytes-, meaning everything
                        // after what is already on disk.
                        using var resumeRequest = CreateFileRequest(HttpMethod.Get, url, rangeFrom: existingBytes);
                        var resumedResponse = await _fileHttpClient.SendAsync(
                            resumeRequest,
                            HttpCompletionOption.ResponseHeadersRead,
                            cts.Token);

                        // Only 206 shows that the server honoured the range. A 200 would resend
                        // the whole file, and appending it would duplicate the start.
                        if (resumedResponse.StatusCode == System.Net.HttpStatusCode.PartialContent)
                        {
                            response = resumedResponse;
                            downloadedBytes = existingBytes;

                            // Prefers the total from Content-Range, so bytes 500-999/1000 gives
                            // 1000. Otherwise it keeps the earlier value, not below 0.
                            totalBytes = resumedResponse.Content.Headers.ContentRange?.Length
                                ?? Math.Max(totalBytes, 0L);

                            _logger.LogDebug("Resuming download from {Existing} bytes", existingBytes);
                        }
                        else
                        {
                            _logger.LogDebug(
                                "Server did not support Range request (code {StatusCode}), restarting full download",
                                resumedResponse.StatusCode);

                            // Any other answer, including an error, discards both the response and
                            // the partial file. The full request below then writes from byte 0,
                            // and its status is checked there.
                            resumedResponse.Dispose();
                            File.Delete(destinationPath);
                            existingBytes = 0;
                        }
                    }

                    // Full download is started only if there is no valid partial file or resume is not supported
                    if (response == null)
                    {
                        // Plain GET without Range. Only the headers are awaited, so the body is
                        // streamed rather than buffered.
                        using var resumeRequest = CreateFileRequest(HttpMethod.Get, url);
                        response = await _fileHttpClient.SendAsync(
                            resumeRequest,
                            HttpCompletionOption.ResponseHeadersRead,
                            cts.Token);
                    }

                    _logger.LogDebug("Download response: {StatusCode}, Content-Length: {ContentLength}, Content-Range: {ContentRange}", 
                        response.StatusCode, 
                        response.Content.Headers.ContentLength,
                        response.Content.Headers.ContentRange);
                    
                    // Checked for both paths; on failure the body text goes into the exception
                    // message.
                    await EnsureSuccessResponse(response);

                    // If Range response, update totalBytes from Content-Range
                    if (response.StatusCode == System.Net.HttpStatusCode.PartialContent)
                    {
                        totalBytes = response.Content.Headers.ContentRange?.Length ?? totalBytes;
                    }
                    else if (response.Content.Headers.ContentLength.HasValue)
                    {
                        totalBytes = response.Content.Headers.ContentLength.Value;
                    }

                    // Create directory if it doesn't exist
                    var directory = Path.GetDirectoryName(destinationPath);
                    // Path.GetDirectoryName gives an empty result for a bare file name, and then
                    // the current directory is used as is.
                    if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }

                    using var contentStream = await response.Content.ReadAsStreamAsync();
                    // Append keeps the resumed prefix; Create truncates any leftover content when
                    // starting over.
                    var fileMode = downloadedBytes > 0 ? FileMode.Append : FileMode.Create;
                    // FileShare.None refuses any other open of the same path while the download
                    // runs.
                    using var fileStream = new FileStream(destinationPath, fileMode, FileAccess.Write, FileShare.None, 81920, useAsync: true);
                    
                    // Pooled buffer of at least 81920 bytes, possibly more. It is also used by any
                    // range continuation and is returned in the finally below, even when the
                    // download throws.
                    var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(81920);
                    
                    try
                    {
                        // Start stall detection
                        if (enableStallDetection)
                        {
                            // Starts the stall countdown just before the first read.
                            stallCts.CancelAfter(StallTimeout);
                        }
                        
                        // Use linked cancellation token for stall detection
                        using var linkedCts = enableStallDetection
                            ? CancellationTokenSource.CreateLinkedTokenSource(cts.Token, stallCts.Token)
                            : CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
                        
                        // Report current resume position BEFORE starting download
                        if (progress != null && downloadedBytes > 0 && totalBytes > 0)
                        {
                            progress.Report(new DownloadProgress
                            {
                                BytesDownloaded = downloadedBytes,
                                TotalBytes = totalBytes,
                                PercentComplete = (int)((downloadedBytes / (double)totalBytes) * 100),
                                BytesPerSecond = 0
                            });
                        }
                        
                        // Action to reset stall timeout (called on each data chunk received)
                        var resetStallAction = enableStallDetection
                            ? new Action(() => stallCts.CancelAfter(StallTimeout))
                            : null;
                        
                        // Returns the cumulative count, including resumed bytes. Passing cts lets
                        // the pump extend the overall timeout.
                        downloadedBytes = await PumpStreamToFileAsync(
                            contentStream,
                            fileStream,
                            buffer,
                            downloadedBytes,
                            totalBytes,
                            progress,
                            linkedCts.Token,
                            cts.Token,
                            resetStallAction,
                            cts);
                        
                        // Stop stall detection after download completes
                        if (enableStallDetection)
                        {
                            // Disarms the timer so this source stays uncancelled during the size
                            // check and any continuation; the continuation uses its own stall
                            // source.
                            stallCts.CancelAfter(Timeout.InfiniteTimeSpan);
                        }
                        
                        // Judge completion by actual bytes collected, not just total HTTP content-length.
                        if (expectedSize.HasValue &&
                            expectedSize.Value > 0 &&
                            downloadedBytes != expectedSize.Value)
                        {
                            if (downloadedBytes < expectedSize.Value)
                            {
                                downloadedBytes = await TryCompletePartialDownloadAsync(
                                    url,
                                    fileStream,
                                    buffer,
                                    downloadedBytes,
                                    expectedSize.Value,
                                    progress,
                                    enableStallDetection,
                                    cts);
                            }

                            // After a continuation that reached the expected size, reports 100%
                            // against that size.
                            if (downloadedBytes == expectedSize.Value)
                            {
                                progress?.Report(new DownloadProgress
                                {
                                    BytesDownloaded = downloadedBytes,
                                    TotalBytes = expectedSize.Value,
                                    PercentComplete = 100,
                                    BytesPerSecond = 0,
                                    EstimatedTimeRemaining = TimeSpan.Zero
                                });
                            }
                        }

                        // A mismatch reaches this point only when the continuation fell short or
                        // the file overshot. The file stays on disk, so a later call resumes it,
                        // or deletes it if it is larger than expected.
                        if (expectedSize.HasValue &&
                            expectedSize.Value > 0 &&
                            downloadedBytes != expectedSize.Value)
                        {
                            throw new DownloadIncompleteException(
                                $"Download incomplete: expected {expectedSize.Value} bytes, got {downloadedBytes} bytes for {url}",
                                expectedSize.Value,
                                downloadedBytes);
                        }
                        
                        // Final log
                        if (totalBytes > 0)
                        {
                            var finalPercent = (int)((downloadedBytes / (double)totalBytes) * 100);
                            _logger.LogDebug("Download complete: {Percent}% ({Downloaded}/{Total} bytes)", finalPercent, downloadedBytes, totalBytes);
                        }
                        else
                        {
                            _logger.LogDebug("Download complete: {Downloaded} bytes (size unknown)", downloadedBytes);
                        }

                        _logger.LogDebug("File successfully downloaded: {DownloadedBytes} bytes to {DestinationPath}", downloadedBytes, destinationPath);
                        
                    }
                    finally
                    {
                        System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
                    }
                }
                finally
                {
                    // Disposes whichever response was used; a rejected resume response was already
                    // disposed above.
                    response?.Dispose();
                }
            }
            catch (OperationCanceledException ex)
            {
                // Classifies the cancellation in order. A fired stall source wins even if the
                // overall timeout also fired, then the overall timeout is checked, and any other
                // cancellation is also raised as DownloadStalledException.
                if (enableStallDetection && stallCts.IsCancellationRequested)
                {
                    _logger.LogWarning(ex, "Download stalled (no data for {StallTimeout} sec) for {Url}", StallTimeout.TotalSeconds, url);
                    throw new DownloadStalledException(
                        $"Download stalled (no data for {StallTimeout.TotalSeconds} sec): {url}", 
                        ex);
                }
                
                // Overall timeout exceeded
                if (cts.IsCancellationRequested)
                {
                    _logger.LogError(ex, "Overall timeout exceeded downloading file {Url}", url);
                    throw new UpdateClientConnectionException($"File download timeout exceeded: {url}", ex);
                }
                
                // External cancellation or unknown?
                _logger.LogWarning(ex, "Unknown cancellation downloading {Url}, treating as stall", url);
                throw new DownloadStalledException($"Download cancelled (unknown source): {url}", ex);
            }
            catch (HttpRequestException ex)
            {
                // Transport failures from HEAD, the size probe or the GET become connection
                // errors.
                _logger.LogError(ex, "HTTP error downloading file {Url}", url);
                throw new UpdateClientConnectionException($"File download error: {ex.Message}", ex);
            }
            catch (HttpIOException ex)
            {
                // HttpIOException derives from IOException, so this handler has to come before the
                // IOException one. The partial file is left in place for a resume.
                _logger.LogWarning(ex, "Response ended prematurely for {Url}; preserving temp file for retry/resume", url);
                // expectedSize is reported as 0 here when the caller gave none.
                throw new DownloadIncompleteException(
                    $"Response ended prematurely while downloading {url}: {ex.Message}",
                    expectedSize ?? 0,
                    downloadedBytes,
                    ex);
            }
            catch (IOException ex)
            {
                // Other IOExceptions, such as a failure to create, open, write or delete the local
                // file, become UpdateClientException.
                _logger.LogError(ex, "File write error: {DestinationPath}", destinationPath);
                throw new UpdateClientException($"File save error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Copies source into destination until the stream ends and returns startBytes plus the
        /// bytes copied. Reads use readToken, while writes and throttle waits use writeToken, and
        /// timeoutCts lets a limit change re-arm the overall timeout. Progress goes out at most
        /// every 100 ms, with one final report after the loop.
        /// </summary>
        private async Task<long> PumpStreamToFileAsync(
            Stream source,
            FileStream destination,
            byte[] buffer,
            long startBytes,
            long totalBytes,
            IProgress<DownloadProgress>? progress,
            CancellationToken readToken,
            CancellationToken writeToken,
            Action? resetStallTimer,
            CancellationTokenSource? timeoutCts)
        {
            long downloadedBytes = startBytes;
            // Pacing starts fresh for every pump, so resumed bytes (startBytes) never count toward
            // the rate.
            var throttle = CreateDownloadThrottleState(buffer.Length);
            var lastProgressReport = DateTime.UtcNow;
            // Starting at -10 makes the first report with a known total always log, since every
            // percent is at least -5.
            int lastLoggedPercent = -10;
            long lastLoggedBytes = 0;

            // The speed shown to the user is measured over windows of at least 5 seconds. Until
            // the first window closes, the session average is used instead.
            var speedWindowStart = DateTime.UtcNow;
            long speedWindowBytes = 0;
            double currentSpeed = 0;

            int bytesRead;
            // A read of 0 marks the end of the body. Reads never ask for more than
            // EffectiveReadSize, which the throttle may shrink.
            while ((bytesRead = await source.ReadAsync(buffer, 0, throttle.EffectiveReadSize, readToken)) > 0)
            {
                // Each received chunk restarts the stall countdown.
                resetStallTimer?.Invoke();

                await destination.WriteAsync(buffer.AsMemory(0, bytesRead), writeToken);
                downloadedBytes += bytesRead;
                throttle.SessionDownloadedBytes += bytesRead;
                speedWindowBytes += bytesRead;

                // RefreshDownloadThrottle acts at most about once a second, and
                // ApplyDownloadThrottleAsync may then sleep up to 2 s. After a sleep the stall
                // countdown restarts, so the wait is not counted as a stall.
                RefreshDownloadThrottle(throttle, downloadedBytes, totalBytes, timeoutCts, buffer.Length);
                if (await ApplyDownloadThrottleAsync(throttle, writeToken))
                {
                    resetStallTimer?.Invoke();
                }

                var speedWindowElapsed = (DateTime.UtcNow - speedWindowStart).TotalSeconds;
                if (speedWindowElapsed >= 5)
                {
                    // Example: 10485760 bytes over 5.2 s gives about 2016492 bytes/s, and then the
                    // window starts over.
                    currentSpeed = speedWindowBytes / speedWindowElapsed;
                    speedWindowStart = DateTime.UtcNow;
                    speedWindowBytes = 0;
                }

                // At most one report per 100 ms, checked only when a chunk arrives.
                if (progress != null && (DateTime.UtcNow - lastProgressReport) > TimeSpan.FromMilliseconds(100))
                {
                    var elapsedSeconds = (DateTime.UtcNow - throttle.Start).TotalSeconds;
                    var speed = currentSpeed > 0
                        ? currentSpeed
                        : elapsedSeconds > 0
                            ? throttle.SessionDownloadedBytes / elapsedSeconds
                            : 0;

                    // With an unknown total, remaining is 0, so the ETA below is null.
                    var remainingBytes = totalBytes > 0 ? totalBytes - downloadedBytes : 0;
                    // Example: 52428800 bytes left at 2097152 bytes/s gives an ETA of 25 s.
                    TimeSpan? eta = speed > 0 && remainingBytes > 0
                        ? TimeSpan.FromSeconds(remainingBytes / speed)
                        : null;

                    // Percent truncates, so 999 of 1000 bytes shows 99; it stays 0 while the total
                    // is unknown.
                    var downloadProgress = new DownloadProgress
                    {
                        BytesDownloaded = downloadedBytes,
                        TotalBytes = totalBytes,
                        PercentComplete = totalBytes > 0 ? (int)((downloadedBytes / (double)totalBytes) * 100) : 0,
                        BytesPerSecond = speed,
                        EstimatedTimeRemaining = eta
                    };

                    progress.Report(downloadProgress);
                    lastProgressReport = DateTime.UtcNow;

                    if (totalBytes > 0)
                    {
                        // Debug log about every 5 percentage points: after logging 37%, the next
                        // log comes at 42% or above.
                        if (downloadProgress.PercentComplete >= lastLoggedPercent + 5)
                        {
                            _logger.LogDebug(
                                "Download {Percent}% ({Downloaded}/{Total} bytes)",
                                downloadProgress.PercentComplete,
                                downloadedBytes,
                                totalBytes);
                            lastLoggedPercent = downloadProgress.PercentComplete;
                        }
                    }
                    else
                    {
                        // With an unknown size, logs every 50 MiB (52428800 bytes) instead.
                        if (downloadedBytes - lastLoggedBytes >= 50 * 1024 * 1024)
                        {
                            _logger.LogDebug("Downloaded {Downloaded} bytes (size unknown)", downloadedBytes);
                            lastLoggedBytes = downloadedBytes;
                        }
                    }
                }
            }

            // Final report: speed is the session average, and an unknown total is shown as 100%.
            if (progress != null)
            {
                var elapsedSeconds = (DateTime.UtcNow - throttle.Start).TotalSeconds;
                var speed = elapsedSeconds > 0 ? throttle.SessionDownloadedBytes / elapsedSeconds : 0;
                progress.Report(new DownloadProgress
                {
                    BytesDownloaded = downloadedBytes,
                    TotalBytes = totalBytes,
                    PercentComplete = totalBytes > 0 ? (int)((downloadedBytes / (double)totalBytes) * 100) : 100,
                    BytesPerSecond = speed,
                    EstimatedTimeRemaining = TimeSpan.Zero
                });
            }

            return downloadedBytes;
        }

        /// <summary>
        /// Captures the current limit and the start time for a new pump. EffectiveReadSize stays
        /// fixed until the first refresh, more than a second later.
        /// </summary>
        private DownloadThrottleState CreateDownloadThrottleState(int bufferSize)
        {
            var start = DateTime.UtcNow;
            var speedLimitBytesPerSecond = GetDownloadSpeedLimitBytesPerSecond();

            return new DownloadThrottleState
            {
                Start = start,
                LastSpeedCheck = start,
                SpeedLimitBytesPerSecond = speedLimitBytesPerSecond,
                EffectiveReadSize = CalculateEffectiveReadSize(speedLimitBytesPerSecond, bufferSize)
            };
        }

        private void RefreshDownloadThrottle(
            DownloadThrottleState throttle,
            long downloadedBytes,
            long totalBytes,
            CancellationTokenSource? timeoutCts,
            int bufferSize)
        {
            var now = DateTime.UtcNow;
            // Refresh runs only after more than one second has passed since the last check.
            if (now - throttle.LastSpeedCheck <= TimeSpan.FromSeconds(1))
            {
                return;
            }

            var updatedLimit = GetDownloadSpeedLimitBytesPerSecond();
            // On a change the pacing window restarts, so bytes paced under the old limit leave no
            // debt or credit under the new one.
            if (updatedLimit != throttle.SpeedLimitBytesPerSecond)
            {
                throttle.SpeedLimitBytesPerSecond = updatedLimit;
                throttle.Start = now;
                throttle.SessionDownloadedBytes = 0;

                // Only a nonzero limit with a known total re-arms the timeout; switching to
                // unlimited leaves the current deadline in place.
                if (updatedLimit > 0 && totalBytes > 0)
                {
                    var remainingBytes = totalBytes - downloadedBytes;
                    if (remainingBytes > 0)
                    {
                        // Example: 614400000 bytes left at 102400 B/s is 6000 s, times 1.5 = 9000
                        // s. The result never drops below LongTimeout, and CancelAfter counts from
                        // now, replacing the previous deadline.
                        var newTimeout = TimeSpan.FromSeconds(remainingBytes / (double)updatedLimit * 1.5);
                        if (newTimeout < LongTimeout)
                        {
                            newTimeout = LongTimeout;
                        }

                        timeoutCts?.CancelAfter(newTimeout);
                    }
                }
            }

            throttle.LastSpeedCheck = now;
            // The read size follows the current limit on every refresh, whether or not the limit
            // changed.
            throttle.EffectiveReadSize = CalculateEffectiveReadSize(throttle.SpeedLimitBytesPerSecond, bufferSize);
        }

        /// <summary>
        /// Sleeps just long enough for the session's average rate to drop back to the limit, and
        /// returns whether it slept. Example: at 102400 B/s, 204800 bytes after 1.5 s need 2 s, so
        /// it waits 500 ms. Each wait is capped at 2000 ms, and any remainder is caught up after
        /// later chunks.
        /// </summary>
        private static async Task<bool> ApplyDownloadThrottleAsync(
            DownloadThrottleState throttle,
            CancellationToken cancellationToken)
        {
            // A limit of 0 means unlimited.
            if (throttle.SpeedLimitBytesPerSecond <= 0)
            {
                return false;
            }

            var downloadElapsedSeconds = (DateTime.UtcNow - throttle.Start).TotalSeconds;
            var neededSeconds = throttle.SessionDownloadedBytes / (double)throttle.SpeedLimitBytesPerSecond;

            if (downloadElapsedSeconds >= neededSeconds)
            {
                return false;
            }

            var delayMs = (int)((neededSeconds - downloadElapsedSeconds) * 1000);
            // Truncating to whole milliseconds can give 0 for a shortfall under 1 ms, and then no
            // delay runs.
            if (delayMs <= 0)
            {
                return false;
            }

            await Task.Delay(Math.Min(delayMs, 2000), cancellationToken);
            return true;
        }

        /// <summary>
        /// Converts KB/s to bytes/s using 1024, so 512 gives 524288; 0 or a negative value means
        /// unlimited.
        /// </summary>
        private long GetDownloadSpeedLimitBytesPerSecond()
        {
            var speedLimitKb = GetDownloadSpeedLimit();
            if (speedLimitKb <= 0)
            {
                return 0;
            }

            // Multiplying as long keeps very large configured limits from overflowing int.
            return speedLimitKb * 1024L;
        }

        /// <summary>
        /// Unlimited reads fill the whole buffer. Limited reads ask for one second's allowance,
        /// clamped: 2048 B/s reads 4096 bytes, and 1048576 B/s reads the buffer length. Clamp
        /// requires the buffer to hold at least 4096 bytes, which the 81920-byte rental ensures.
        /// </summary>
        private static int CalculateEffectiveReadSize(long speedLimitBytesPerSecond, int bufferSize)
        {
            if (speedLimitBytesPerSecond <= 0)
            {
                return bufferSize;
            }

            return (int)Math.Clamp(speedLimitBytesPerSecond, 4096, bufferSize);
        }

        /// <summary>
        /// Makes one attempt to fetch exactly bytes currentBytes to expectedBytes-1 and append them
        /// to the open file stream. It returns the new count, or currentBytes unchanged when the
        /// answer is a 2xx other than 206 or has a missing or mismatched Content-Range or
        /// Content-Length; the caller then raises DownloadIncompleteException. Stalls raise
        /// DownloadStalledException, and transport errors and timeouts raise
        /// DownloadIncompleteException carrying the counts.
        /// </summary>
        private async Task<long> TryCompletePartialDownloadAsync(
            string url,
            FileStream destinationStream,
            byte[] buffer,
            long currentBytes,
            long expectedBytes,
            IProgress<DownloadProgress>? progress,
            bool enableStallDetection,
            CancellationTokenSource timeoutCts)
        {
            var cancellationToken = timeoutCts.Token;
            // A fresh stall source, separate from the caller's, which was disarmed before this
            // call.
            using var stallCts = new CancellationTokenSource();

            if (enableStallDetection)
            {
                stallCts.CancelAfter(StallTimeout);
            }

            using var linkedCts = enableStallDetection
                ? CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, stallCts.Token)
                : CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            try
            {
                long downloadedBytes = currentBytes;

                // Closed range bytes=current-(expected-1), for example 700-999 for a 1000-byte
                // file.
                using var rangeRequest = CreateFileRequest(HttpMethod.Get, url, rangeFrom: currentBytes, rangeTo: expectedBytes - 1);
                using var rangeResponse = await _fileHttpClient.SendAsync(
                    rangeRequest,
                    HttpCompletionOption.ResponseHeadersRead,
                    linkedCts.Token);

                // Headers have arrived, so the countdown restarts before the response is checked;
                // the header wait itself fell under the same stall timer.
                if (enableStallDetection)
                {
                    stallCts.CancelAfter(StallTimeout);
                }

                // Any status other than 206 ends the attempt: 408 and 429 as a retryable
                // incomplete download, other 4xx as a permanent failure, 3xx and 5xx through
                // EnsureSuccessResponse, and a 2xx such as 200 by returning the count unchanged.
                if (rangeResponse.StatusCode != System.Net.HttpStatusCode.PartialContent)
                {
                    _logger.LogWarning(
                        "Range request for {Url} returned {StatusCode}, cannot continue partial download",
                        url,
                        rangeResponse.StatusCode);

                    if (IsRetryableRangeStatusCode(rangeResponse.StatusCode))
                    {
                        throw CreateRangeCompletionException(
                            url,
                            expectedBytes,
                            downloadedBytes,
                            new UpdateClientConnectionException(
                                $"Server temporarily rejected range request ({(int)rangeResponse.StatusCode}) for {url}"));
                    }

                    if ((int)rangeResponse.StatusCode >= 400 && (int)rangeResponse.StatusCode < 500)
                    {
                        throw new UpdateClientPermanentException(
                            $"Server permanently rejected range request ({(int)rangeResponse.StatusCode}) for {url}");
                    }

                    // 3xx and 5xx throw UpdateClientConnectionException here, and the matching
                    // catch below rewraps it with the counts.
                    await EnsureSuccessResponse(rangeResponse);
                    return currentBytes;
                }

                var contentRange = rangeResponse.Content.Headers.ContentRange;
                if (contentRange == null)
                {
                    _logger.LogWarning("Range response for {Url} is missing Content-Range header", url);
                    return currentBytes;
                }

                // The range must start at the requested byte and report the expected total;
                // otherwise appending could misalign the data or mix in a file of a different
                // size.
                if (contentRange.From != currentBytes || contentRange.Length != expectedBytes)
                {
                    _logger.LogWarning(
                        "Range response for {Url} has unexpected Content-Range {ContentRange}; expected start {Start} and total {Total}",
                        url,
                        contentRange,
                        currentBytes,
                        expectedBytes);
                    return currentBytes;
                }

                var expectedRemainingBytes = expectedBytes - currentBytes;
                // When present, Content-Length must equal the number of missing bytes, for example
                // 300 when 700 of 1000 are on disk.
                if (rangeResponse.Content.Headers.ContentLength.HasValue)
                {
                    var contentLength = rangeResponse.Content.Headers.ContentLength.Value;
                    if (contentLength != expectedRemainingBytes)
                    {
                        _logger.LogWarning(
                            "Range response for {Url} has unexpected Content-Length {ContentLength}; expected {ExpectedLength}",
                            url,
                            contentLength,
                            expectedRemainingBytes);
                        return currentBytes;
                    }
                }

                _logger.LogWarning(
                    "Continuing partial download for {Url}: {Start}-{End}",
                    url,
                    currentBytes,
                    expectedBytes - 1);

                using var rangeStream = await rangeResponse.Content.ReadAsStreamAsync(linkedCts.Token);
                var resetStallAction = enableStallDetection
                    ? new Action(() => stallCts.CancelAfter(StallTimeout))
                    : null;

                // Appends through the same pump as the main download, with pacing, progress and
                // stall resets. The file stream's position is already at the end of the bytes
                // written so far.
                downloadedBytes = await PumpStreamToFileAsync(
                    rangeStream,
                    destinationStream,
                    buffer,
                    downloadedBytes,
                    expectedBytes,
                    progress,
                    linkedCts.Token,
                    cancellationToken,
                    resetStallAction,
                    timeoutCts);

                // The flush is bounded by the overall timeout only, not by the stall timer.
                await destinationStream.FlushAsync(cancellationToken);
                return downloadedBytes;
            }
            catch (OperationCanceledException ex) when (enableStallDetection && stallCts.IsCancellationRequested)
            {
                _logger.LogWarning(
                    ex,
                    "Range continuation stalled (no data for {StallTimeout} sec) for {Url}",
                    StallTimeout.TotalSeconds,
                    url);

                throw new DownloadStalledException(
                    $"Download stalled while continuing partial file: {url}",
                    ex);
            }
            catch (UpdateClientConnectionException ex)
            {
                // Connection failures here, including statuses rejected by EnsureSuccessResponse,
                // are rewrapped with the count from before the continuation.
                _logger.LogWarning(
                    ex,
                    "Range continuation failed for {Url}; preserving partial download for retry/resume",
                    url);
                throw CreateRangeCompletionException(url, expectedBytes, currentBytes, ex);
            }
            catch (HttpRequestException ex)
            {
                _logger.LogWarning(
                    ex,
                    "HTTP error during range continuation for {Url}; preserving partial download for retry/resume",
                    url);
                throw CreateRangeCompletionException(url, expectedBytes, currentBytes, ex);
            }
            catch (HttpIOException ex)
            {
                _logger.LogWarning(
                    ex,
                    "Range response ended prematurely for {Url}; preserving partial download for retry/resume",
                    url);
                throw CreateRangeCompletionException(url, expectedBytes, currentBytes, ex);
            }
            catch (OperationCanceledException ex) when (cancellationToken.IsCancellationRequested)
            {
                // Cancellation by the overall timeout becomes an incomplete download rather than a
                // timeout error, and the partial file is kept.
                _logger.LogWarning(
                    ex,
                    "Range continuation cancelled for {Url}; preserving partial download for retry/resume",
                    url);
                throw CreateRangeCompletionException(url, expectedBytes, currentBytes, ex);
            }
        }

        /// <summary>
        /// Wraps the cause together with the expected and received byte counts.
        /// </summary>
        private static DownloadIncompleteException CreateRangeCompletionException(
            string url,
            long expectedBytes,
            long downloadedBytes,
            Exception innerException)
        {
            return new DownloadIncompleteException(
                $"Download incomplete while continuing partial file: expected {expectedBytes} bytes, got {downloadedBytes} bytes for {url}",
                expectedBytes,
                downloadedBytes,
                innerException);
        }

        /// <summary>
        /// Only 408 Request Timeout and 429 Too Many Requests count as temporary rejections of a
        /// range request.
        /// </summary>
        private static bool IsRetryableRangeStatusCode(System.Net.HttpStatusCode statusCode)
        {
            return statusCode == System.Net.HttpStatusCode.RequestTimeout
                || statusCode == System.Net.HttpStatusCode.TooManyRequests;
        }

        /// <summary>
        /// Gets remote file size using HEAD request, falling back to Range: bytes=0-0.
        /// Many static manifest CDNs do not support HEAD and return 401/405/403.
        /// Use same Accept-Encoding: identity as GET so Content-Length matches the body.
        /// </summary>
        private async Task<long> GetRemoteFileSizeAsync(string url, CancellationToken cancellationToken)
        {
            // HEAD transport errors, cancellations and client exceptions are swallowed, and an
            // error status is only logged; in every such case the range probe below is the
            // fallback.
            try
            {
                using var headRequest = CreateFileRequest(HttpMethod.Head, url);
                using var response = await _fileHttpClient.SendAsync(
                    headRequest,
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken);

                if (response.IsSuccessStatusCode)
                {
                    var contentLength = response.Content.Headers.ContentLength;
                    // A zero-length file reports 0 here, which DownloadFileAsync treats the same
                    // as an unknown size.
                    if (contentLength.HasValue && contentLength.Value >= 0)
                    {
                        _logger.LogDebug("File size via HEAD: {Length}", contentLength.Value);
                        return contentLength.Value;
                    }
                }
                else
                {
                    _logger.LogDebug("HEAD {Url} returned status {Status}", url, response.StatusCode);
                }
            }
            catch (Exception ex) when (ex is HttpRequestException
                or TaskCanceledException
                or UpdateClientException)
            {
                // HEAD request failed — fall through to Range
                _logger.LogDebug(ex, "HEAD {Url} failed, falling back to Range", url);
            }

            try
            {
                // Asks for byte 0 only (bytes=0-0). A 206 answer carries the full size after the
                // slash, so bytes 0-0/12345 gives 12345.
                using var headRequest = CreateFileRequest(
                    HttpMethod.Get,
                    url,
                    rangeFrom: 0,
                    rangeTo: 0);

                using var rangeResponse = await _fileHttpClient.SendAsync(
                    headRequest,
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken);

                // An error status throws UpdateClientConnectionException from here, which ends the
                // size lookup.
                await EnsureSuccessResponse(rangeResponse);

                var contentRange = rangeResponse.Content.Headers.ContentRange;
                // A server that ignores Range and answers 200 sends no Content-Range; its body is
                // not read, and the method falls through to return 0.
                if (contentRange != null && contentRange.HasLength && contentRange.Length.HasValue)
                {
                    _logger.LogDebug("File size via Range: {Length}", contentRange.Length.Value);
                    return contentRange.Length.Value;
                }

                // Second attempt that parses the header text directly when the typed ContentRange
                // value gave no total.
                if (rangeResponse.Content.Headers.TryGetValues("Content-Range", out var rawContentRangeValues))
                {
                    foreach (var rawContentRange in rawContentRangeValues)
                    {
                        if (TryParseContentRangeTotal(rawContentRange, out var totalBytes))
                        {
                            _logger.LogDebug("File size via raw Content-Range: {Length}", totalBytes);
                            return totalBytes;
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                _logger.LogError(ex, "Range request error for {Url}", url);
                // Unlike HEAD failures, probe failures are fatal and stop the download.
                throw new UpdateClientConnectionException($"Failed to determine file size: {url}", ex);
            }

            // Neither answer gave a size: 0 stands for unknown, and the download runs to the end of the stream.
            return 0;
        }

        /// <summary>
        /// Every file request asks for any media type and identity encoding, replacing any defaults
        /// on the request, so Content-Length and byte ranges count the stored bytes. A null rangeTo
        /// gives an open-ended range such as bytes=500-, and rangeTo is ignored without rangeFrom.
        /// </summary>
        private static HttpRequestMessage CreateFileRequest(
            HttpMethod method,
            string url,
            long? rangeFrom = null,
            long? rangeTo = null)
        {
            var request = new HttpRequestMessage(method, url);
            request.Headers.Accept.Clear();
            request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("*/*"));
            request.Headers.AcceptEncoding.Clear();
            request.Headers.AcceptEncoding.Add(new System.Net.Http.Headers.StringWithQualityHeaderValue("identity"));

            if (rangeFrom.HasValue)
            {
                request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(rangeFrom, rangeTo);
            }

            return request;
        }

        /// <summary>
        /// Takes the text after the last slash, so bytes 0-0/12345 gives 12345. A missing slash, a
        /// trailing slash, an unknown total (*) or a non-number returns false with total 0.
        /// </summary>
        private static bool TryParseContentRangeTotal(string? headerValue, out long total)
        {
            total = 0;

            if (string.IsNullOrWhiteSpace(headerValue))
            {
                return false;
            }

            var slashIndex = headerValue.LastIndexOf('/');
            if (slashIndex < 0 || slashIndex + 1 >= headerValue.Length)
            {
                return false;
            }

            var lengthPart = headerValue[(slashIndex + 1)..].Trim();
            if (lengthPart == "*" || !long.TryParse(lengthPart, out var parsedLength))
            {
                return false;
            }

            total = parsedLength;
            return true;
        }

        /// <summary>
        /// Checks server availability (health check).
        /// </summary>
        public async Task<bool> IsServerAvailableAsync()
        {
            // Uses the JSON client with a fixed 10-second budget. Any 2xx status counts as
            // available, and every exception, including timeouts and a malformed base URL, maps to
            // false.
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                var url = BuildUrl("/health");
                using var response = await _httpClient.GetAsync(url, cts.Token);
                return response.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        private string BuildUrl(string endpoint)
        {
            // Standard URI resolution. An endpoint starting with / replaces the whole path of the
            // base, a relative one replaces only the base's last segment unless the base ends with
            // /, and an absolute endpoint URL is used as given.
            return new Uri(new Uri(_baseUrl), endpoint).ToString();
        }

        private async Task EnsureSuccessResponse(HttpResponseMessage response)
        {
            if (response.IsSuccessStatusCode)
                return;

            // Reading the error body is best effort; if it fails, the message carries only the
            // status.
            var content = string.Empty;
            try
            {
                content = await response.Content.ReadAsStringAsync();
            }
            catch { }

            // The message shows the numeric code and then the enum name, such as 404 NotFound,
            // followed by the body if there is one.
            var message = $"Server responded with error {(int)response.StatusCode} {response.StatusCode}";
            if (!string.IsNullOrEmpty(content))
            {
                message += $". Details: {content}";
            }

            _logger.LogError("HTTP error: {Message}", message);
            throw new UpdateClientConnectionException(message);
        }

        /// <summary>
        /// Returns maximum download speed limit in KB/s.
        /// Returns 0 if no limit is configured.
        /// </summary>
        private int GetDownloadSpeedLimit()
        {
            try
            {
                if (_configManager == null)
                    return 0;

                var config = _configManager.GetConfig();
                var limit = config?.UpdateSettings?.MaxDownloadSpeedKbps ?? 0;
                // Example: 1000 KB/s with divisor 3 gives 333, while 2 KB/s with divisor 4 gives
                // 0, which is raised to 1 so a limit never turns into unlimited.
                if (limit > 0 && SpeedLimitDivisor > 1)
                {
                    limit = Math.Max(1, limit / SpeedLimitDivisor);
                }
                return limit;
            }
            catch (Exception ex)
            {
                // Any exception while reading the configuration means unlimited, so a
                // configuration problem never blocks a download.
                _logger.LogWarning(ex, "Error getting speed limit, using unlimited");
                return 0;
            }
        }

        /// <summary>
        /// Disposes both clients and their handlers; requests made after this fail with
        /// ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            _httpClient?.Dispose();
            _fileHttpClient?.Dispose();
        }
    }
}
