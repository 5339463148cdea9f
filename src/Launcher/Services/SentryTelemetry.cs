/*
 * Wraps the Sentry SDK for the launcher. Initialize reads environment variables and assembly
 * metadata to set the SDK up, and after that every public method returns early while the SDK is
 * disabled. The capture methods for exceptions, API failures and download failures build a string
 * dictionary of endpoint, exception and classification details, record it as a breadcrumb, and
 * then send a warning event whose scope is filled by ApplyScope. Data passes through SanitizeData
 * and ScrubText, which drop sensitive keys and redact credential-like text, and ScrubEvent strips
 * user and request details before sending. The static environment and release fields are shared by
 * initialization, scope updates and the before-send hook, and a locked dictionary throttles
 * repeated download events and background flushes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Cls;
using RestSharp;
using Sentry;

namespace Launcher.Services
{
    /// <summary>
    /// Static facade, so all state is process-wide and every method may be called from any thread.
    /// </summary>
    static class SentryTelemetry
    {
        /// <summary>
        /// Used only when neither DSN environment variable holds a non-blank value.
        /// </summary>
        private const string DefaultDsn =
            "https://YOUR_SENTRY_PUBLIC_KEY@sentry.example/24";
        /// <summary>
        /// These defaults hold until Initialize runs. ScrubEvent copies the current values onto
        /// every outgoing event, so later changes made by SetServer or SetAppHash affect all events
        /// sent afterwards.
        /// </summary>
        private static string _environment = "production";
        private static string _release = "launcher@unknown";
        /// <summary>
        /// Set by ResolveReleaseName. When true, SetAppHash keeps the release from the environment
        /// instead of rebuilding it from the assembly version and the hash.
        /// </summary>
        private static bool _releaseFromEnvironment = false;
        /// <summary>
        /// Maps each throttle key to the UTC time it was last let through. Download-failure
        /// throttling and FlushSoon both use it, and access goes through _throttleLock.
        /// </summary>
        private static readonly Dictionary<string, DateTime> _throttledEvents
            = new Dictionary<string, DateTime>();
        private static readonly object _throttleLock = new object();

        /// <summary>
        /// Call this before the other members. Until SentrySdk.Init succeeds, SentrySdk.IsEnabled
        /// stays false and every other public method does nothing.
        /// </summary>
        public static void Initialize()
        {
            // The GALBERIA_ name wins over the generic one, and both win over the built-in DSN. A
            // blank result leaves the SDK disabled, so every IsEnabled check returns early.
            string dsn =
                GetEnvironmentValue("GALBERIA_SENTRY_DSN", "SENTRY_DSN") ?? DefaultDsn;

            if (string.IsNullOrWhiteSpace(dsn))
                return;

            try
            {
                // If reading settings throws, GetConfiguredServer returns null, and the
                // environment falls back to "production" unless an environment variable overrides
                // it.
                _environment = ResolveEnvironmentName(GetConfiguredServer());
                _release = ResolveReleaseName(out _releaseFromEnvironment);

                SentrySdk.Init(options =>
                {
                    options.Dsn = dsn;
                    options.Debug = IsSentryDebugEnabled();
                    // PII stays off, and a trace rate of zero turns off performance tracing, so
                    // only errors and messages are sent. Cancellations are filtered out so that
                    // aborted work is not reported as a failure.
                    options.SendDefaultPii = false;
                    options.AttachStacktrace = true;
                    // Global mode shares one scope across all threads, so tags set through
                    // ConfigureScope apply to events captured on any thread.
                    options.IsGlobalModeEnabled = true;
                    options.AutoSessionTracking = true;
                    options.MaxBreadcrumbs = 60;
                    options.Release = _release;
                    options.Environment = _environment;
                    options.TracesSampleRate = 0.0;
                    options.AddExceptionFilterForType<OperationCanceledException>();
                    // Every event goes through ScrubEvent just before it is sent.
                    options.SetBeforeSend(ScrubEvent);
                });

                // This runs after Init because scope configuration has no effect while the SDK is
                // disabled.
                SetRuntimeTags();
                AddBreadcrumb("app.startup", "sentry initialized");
            }
            catch
            {
                // Telemetry must never block application startup.
            }
        }

        /// <summary>
        /// Recomputes the environment for the chosen server, although an environment-variable
        /// override still wins. The static field is updated as well as the scope, so ScrubEvent
        /// stamps the new environment on later events.
        /// </summary>
        public static void SetServer(Dictionary.EServer server)
        {
            if (!SentrySdk.IsEnabled)
                return;

            try
            {
                SentrySdk.ConfigureScope(scope =>
                {
                    _environment = ResolveEnvironmentName(server);
                    scope.Environment = _environment;
                    scope.SetTag("sentry_environment", _environment);
                    scope.SetTag("server", server.ToString());
                    scope.SetTag("server_name", CApi.GetServerName(server));
                    scope.SetExtra("server_base_url", CApi.GetBaseUrl(server));
                });
            }
            catch
            {
                // Ignore scope update failures.
            }
        }

        /// <summary>
        /// Returns true whenever a debugger is attached. Otherwise the variable must be exactly "1"
        /// or "true", ignoring case, and any other value such as "yes" gives false.
        /// </summary>
        public static bool IsStagingAllowed()
        {
            if (Debugger.IsAttached)
                return true;

            string value = Environment.GetEnvironmentVariable("GALBERIA_ALLOW_STAGING");
            return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }

        public static void SetAppHash(string hash)
        {
            if (!SentrySdk.IsEnabled || string.IsNullOrWhiteSpace(hash))
                return;

            try
            {
                string appHash = Trim(hash.ToLowerInvariant(), 32);
                if (!_releaseFromEnvironment)
                    _release = GetAssemblyReleaseName() + "+" + Trim(appHash, 12);

                SentrySdk.ConfigureScope(scope =>
                {
                    scope.SetTag("app_hash", appHash);
                    scope.SetTag("release", _release);
                });
            }
            catch
            {
                // Ignore scope update failures.
            }
        }

        /// <summary>
        /// The message is capped at 180 characters and the category at 80, after line breaks and
        /// tabs become spaces. Data goes through SanitizeData, but the message text itself is not
        /// scrubbed here. Any SDK exception is swallowed.
        /// </summary>
        public static void AddBreadcrumb(
            string category,
            string message,
            IDictionary<string, string> data = null,
            BreadcrumbLevel level = BreadcrumbLevel.Info)
        {
            if (!SentrySdk.IsEnabled)
                return;

            try
            {
                SentrySdk.AddBreadcrumb(
                    Trim(message, 180),
                    Trim(category, 80),
                    "default",
                    SanitizeData(data),
                    level);
            }
            catch
            {
                // Breadcrumbs are auxiliary diagnostics.
            }
        }

        /// <summary>
        /// Blank messages and Trace entries are dropped. The message is scrubbed before
        /// AddBreadcrumb trims it. Only Warning and Error map to matching breadcrumb levels; every
        /// other log type becomes Info, and the original type name is kept under "level".
        /// </summary>
        public static void AddLogBreadcrumb(string message, Cls.Enums.ELogType type)
        {
            if (!SentrySdk.IsEnabled || string.IsNullOrWhiteSpace(message) || type == Cls.Enums.ELogType.Trace)
                return;

            string sanitized = ScrubText(message);
            var data = new Dictionary<string, string> { ["level"] = type.ToString() };
            BreadcrumbLevel level = type switch
            {
                Cls.Enums.ELogType.Warning => BreadcrumbLevel.Warning,
                Cls.Enums.ELogType.Error => BreadcrumbLevel.Error,
                _ => BreadcrumbLevel.Info
            };

            AddBreadcrumb("log", sanitized, data, level);
        }

        /// <summary>
        /// Returns true only after the event was queued and a blocking flush of up to two seconds
        /// was attempted. It returns false when the SDK is disabled, when the test is not allowed,
        /// or when capture throws.
        /// </summary>
        public static bool CaptureSmokeTest(Dictionary.EServer server)
        {
            if (!SentrySdk.IsEnabled || !IsSmokeTestAllowed())
                return false;

            try
            {
                AddBreadcrumb("smoke", "manual sentry smoke hotkey pressed", new Dictionary<string, string>
                {
                    ["server"] = server.ToString(),
                    ["process"] = Path.GetFileName(Process.GetCurrentProcess().MainModule?.FileName ?? ""),
                    ["cwd"] = Environment.CurrentDirectory
                }, BreadcrumbLevel.Warning);
                AddBreadcrumb("smoke", "breadcrumb sanitizer check: login=<redacted> token=<redacted>");

                SentrySdk.CaptureMessage("launcher sentry smoke test", scope =>
                {
                    ApplyScope(scope, "sentry.smoke_test", server, new Dictionary<string, string>
                    {
                        ["server"] = server.ToString(),
                        ["release"] = _release,
                        ["environment"] = _environment,
                        ["machine_time_utc"] = DateTime.UtcNow.ToString("O")
                    });
                    scope.SetTag("smoke_test", "true");
                }, SentryLevel.Warning);
                // The flush blocks so that the test event leaves before the caller continues,
                // unlike the background FlushSoon used by the failure paths.
                Flush(TimeSpan.FromSeconds(2));
                return true;
            }
            catch
            {
                // Smoke test capture should never affect normal launcher UI.
                return false;
            }
        }

        /// <summary>
        /// When server is null, ApplyScope skips the server tag and the base URL.
        /// </summary>
        public static void CaptureException(
            Exception exception,
            string operation,
            Dictionary.EServer? server = null,
            IDictionary<string, string> data = null)
        {
            if (!SentrySdk.IsEnabled)
                return;

            try
            {
                SentrySdk.CaptureException(exception, scope =>
                {
                    ApplyScope(scope, operation, server, data);
                });
            }
            catch
            {
                // Telemetry must never crash the app.
            }
        }

        /// <summary>
        /// Builds the event data from endpoint details, exception details and a classification.
        /// Caller data is copied in last, so its keys, including network_error_kind, overwrite
        /// computed ones. The breadcrumb is added before the capture, so this event carries it in
        /// its trail.
        /// </summary>
        public static void CaptureApiFailure(
            string operation,
            Dictionary.EServer server,
            string endpoint,
            int? statusCode,
            string error,
            Exception exception = null,
            IDictionary<string, string> data = null)
        {
            if (!SentrySdk.IsEnabled)
                return;

            // The raw endpoint placed here is replaced with its sanitized form by AddEndpointData
            // on the next line.
            var eventData = new Dictionary<string, string>
            {
                ["endpoint"] = endpoint,
                ["status_code"] = statusCode?.ToString(),
                ["error"] = error
            };
            AddEndpointData(eventData, endpoint);
            AddExceptionData(eventData, exception);
            // No REST response status exists on this path, so only the status code, the exception
            // and the error text feed the classification.
            eventData["network_error_kind"] = ClassifyNetworkFailure(statusCode, null, exception, error);

            if (data != null)
            {
                foreach (var item in data)
                    eventData[item.Key] = item.Value;
            }

            AddBreadcrumb("network.failure", "api failure: " + operation, eventData, BreadcrumbLevel.Warning);

            try
            {
                SentrySdk.CaptureMessage("launcher api failure: " + operation, scope =>
                {
                    ApplyScope(scope, operation, server, eventData);
                }, SentryLevel.Warning);
                FlushSoon();
            }
            catch
            {
                // Telemetry must never crash the app.
            }
        }

        public static void CaptureApiFailure(
            string operation,
            Dictionary.EServer server,
            string endpoint,
            RestResponse response,
            Exception exception = null,
            IDictionary<string, string> data = null)
        {
            // The explicit exception takes precedence over response.ErrorException. Because
            // responseData is passed on as the data argument, its classification, which included
            // ResponseStatus, overwrites the one the core overload recomputes without it.
            var responseData = BuildRestResponseData(response, endpoint, exception ?? response.ErrorException);

            if (data != null)
            {
                foreach (var item in data)
                    responseData[item.Key] = item.Value;
            }

            CaptureApiFailure(
                operation,
                server,
                responseData.TryGetValue("endpoint", out var stateEndpoint) ? stateEndpoint : endpoint,
                GetStatusCode(response),
                responseData.TryGetValue("error", out var stateError) ? stateError : null,
                exception ?? response.ErrorException,
                responseData);
        }

        /// <summary>
        /// The caller's dictionary is copied so that it is never modified. With no status code and
        /// no exception, classification relies on the message text. A message such as "bad request"
        /// matches no keyword and so becomes "transport", because a missing status code counts as
        /// zero.
        /// </summary>
        public static void CaptureApiFailure(
            string operation,
            Dictionary.EServer server,
            string endpoint,
            Cls.Errors.UError error,
            IDictionary<string, string> data = null)
        {
            var eventData = data == null
                ? new Dictionary<string, string>()
                : new Dictionary<string, string>(data);

            if (error != null)
            {
                eventData["error_code"] = error.Code.ToString();
                eventData["error_ucode"] = error.GetUCode().ToString();
            }

            CaptureApiFailure(
                operation,
                server,
                endpoint,
                statusCode: null,
                error: error?.Message,
                exception: null,
                data: eventData);
        }

        /// <summary>
        /// The breadcrumb message joins operation and stage, so "login" and "send" give
        /// "login.send". The enabled check happens inside AddBreadcrumb, after this data is built.
        /// </summary>
        public static void AddNetworkBreadcrumb(
            string operation,
            string endpoint,
            string stage,
            Dictionary.EServer? server = null,
            IDictionary<string, string> data = null,
            BreadcrumbLevel level = BreadcrumbLevel.Info)
        {
            var eventData = new Dictionary<string, string>
            {
                ["operation"] = operation,
                ["stage"] = stage
            };
            AddEndpointData(eventData, endpoint);

            if (server.HasValue)
            {
                eventData["server"] = server.Value.ToString();
                eventData["server_name"] = CApi.GetServerName(server.Value);
            }

            if (data != null)
            {
                foreach (var item in data)
                    eventData[item.Key] = item.Value;
            }

            AddBreadcrumb("network.request", operation + "." + stage, eventData, level);
        }

        /// <summary>
        /// Only when throttle is given are repeats suppressed. The key uses the sanitized endpoint,
        /// so URLs that differ only in their query share a key. With a 30-second throttle, a second
        /// failure for the same key within 30 seconds is dropped entirely, including its
        /// breadcrumb.
        /// </summary>
        public static void CaptureDownloadFailure(
            string operation,
            string endpoint,
            string stage,
            int? statusCode = null,
            string error = null,
            Exception exception = null,
            IDictionary<string, string> data = null,
            TimeSpan? throttle = null)
        {
            if (!SentrySdk.IsEnabled)
                return;

            string safeEndpoint = SanitizeEndpoint(endpoint);
            if (throttle.HasValue && ShouldThrottle($"{operation}:{stage}:{safeEndpoint}", throttle.Value))
                return;

            var eventData = new Dictionary<string, string>
            {
                ["endpoint"] = safeEndpoint,
                ["stage"] = stage,
                ["status_code"] = statusCode?.ToString(),
                ["error"] = error
            };
            AddEndpointData(eventData, endpoint);
            AddExceptionData(eventData, exception);
            // Stage keywords are checked before any network analysis.
            eventData["network_error_kind"] = ClassifyDownloadFailure(stage, statusCode, null, exception, error);

            if (data != null)
            {
                foreach (var item in data)
                    eventData[item.Key] = item.Value;
            }

            AddBreadcrumb("network.failure", "download failure: " + operation + "." + stage, eventData, BreadcrumbLevel.Warning);

            try
            {
                SentrySdk.CaptureMessage("launcher download failure: " + operation + "." + stage, scope =>
                {
                    // No server is passed, so the stage is added as its own tag instead.
                    ApplyScope(scope, operation, null, eventData);
                    scope.SetTag("download_stage", Trim(stage, 80));
                }, SentryLevel.Warning);
                FlushSoon();
            }
            catch
            {
                // Telemetry must never crash the app.
            }
        }

        public static void CaptureDownloadFailure(
            string operation,
            string endpoint,
            string stage,
            RestResponse response,
            Exception exception = null,
            IDictionary<string, string> data = null,
            TimeSpan? throttle = null)
        {
            // The classification computed below includes the stage and the REST response status.
            // The core overload copies responseData over its own result, so this value is the one
            // that is sent. The throttle check happens only after this data is built.
            var responseData = BuildRestResponseData(response, endpoint, exception ?? response.ErrorException);
            if (data != null)
            {
                foreach (var item in data)
                    responseData[item.Key] = item.Value;
            }

            responseData["network_error_kind"] = ClassifyDownloadFailure(
                stage,
                GetStatusCode(response),
                response.ResponseStatus.ToString(),
                exception ?? response.ErrorException,
                responseData.TryGetValue("error", out var errorString) ? errorString : null);

            CaptureDownloadFailure(
                operation,
                responseData.TryGetValue("endpoint", out var eventEndpoint) ? eventEndpoint : endpoint,
                stage,
                GetStatusCode(response),
                responseData.TryGetValue("error", out errorString) ? errorString : null,
                exception ?? response.ErrorException,
                responseData,
                throttle);
        }

        /// <summary>
        /// A blank endpoint falls back to the response URI. For the error entry, the exception
        /// message comes first, then ErrorMessage, then the scrubbed body. Both status keys hold
        /// the number, or null when no status was received, while http_status_name holds the enum
        /// name. content_length counts characters and raw_bytes counts bytes. Only the exception
        /// argument feeds AddExceptionData and the classification.
        /// </summary>
        public static Dictionary<string, string> BuildRestResponseData(
            RestResponse response,
            string endpoint = null,
            Exception exception = null)
        {
            endpoint = string.IsNullOrWhiteSpace(endpoint)
                ? response.ResponseUri?.ToString()
                : endpoint;

            int? statusCode = GetStatusCode(response);
            var data = new Dictionary<string, string>
            {
                ["endpoint"] = SanitizeEndpoint(endpoint),
                ["http_status_code"] = statusCode?.ToString(),
                ["http_status_name"] = response.StatusCode.ToString(),
                ["status_code"] = statusCode?.ToString(),
                ["status_description"] = response.StatusDescription,
                ["rest_response_status"] = response.ResponseStatus.ToString(),
                ["error"] = response.ErrorException?.Message ?? response.ErrorMessage ?? GetContentPreview(response.Content),
                ["error_message"] = response.ErrorMessage,
                ["content_length"] = response.Content?.Length.ToString(),
                ["raw_bytes"] = response.RawBytes?.Length.ToString()
            };
            AddEndpointData(data, endpoint);
            AddExceptionData(data, exception);
            data["network_error_kind"] = ClassifyNetworkFailure(statusCode, response.ResponseStatus.ToString(), exception, data.TryGetValue("error", out var err) ? err : null);
            return data;
        }

        /// <summary>
        /// Blocks the calling thread for up to the timeout while the SDK sends queued events. Any
        /// failure is swallowed.
        /// </summary>
        public static void Flush(TimeSpan timeout)
        {
            if (!SentrySdk.IsEnabled)
                return;

            try
            {
                SentrySdk.FlushAsync(timeout).GetAwaiter().GetResult();
            }
            catch
            {
                // No-op.
            }
        }

        /// <summary>
        /// All callers share one key, so at most one background flush starts every two seconds.
        /// Events captured in between are left to the SDK's normal background sending.
        /// </summary>
        private static void FlushSoon()
        {
            if (!SentrySdk.IsEnabled || ShouldThrottle("sentry.flush", TimeSpan.FromSeconds(2)))
                return;

            try
            {
                Task.Run(() => Flush(TimeSpan.FromSeconds(2)));
            }
            catch
            {
                // No-op.
            }
        }

        /// <summary>
        /// Tag values are capped at 80 characters. status_code is set after http_status_code and
        /// maps onto the same tag, so it wins when both are present. BuildRestResponseData fills
        /// both with the same number. Every sanitized entry is also stored as an extra.
        /// </summary>
        private static void ApplyScope(
            Scope scope,
            string operation,
            Dictionary.EServer? server,
            IDictionary<string, string> data)
        {
            scope.SetTag("operation", Trim(operation, 80));

            if (server.HasValue)
            {
                scope.SetTag("server", server.Value.ToString());
                scope.SetExtra("server_base_url", CApi.GetBaseUrl(server.Value));
            }

            var sanitized = SanitizeData(data);
            SetTagIfPresent(scope, sanitized, "network_error_kind", "network_error_kind");
            SetTagIfPresent(scope, sanitized, "endpoint_host", "endpoint_host");
            SetTagIfPresent(scope, sanitized, "http_status_code", "http_status_code");
            SetTagIfPresent(scope, sanitized, "status_code", "http_status_code");
            SetTagIfPresent(scope, sanitized, "rest_response_status", "rest_response_status");
            SetTagIfPresent(scope, sanitized, "socket_error_code", "socket_error_code");

            foreach (var item in sanitized)
                scope.SetExtra(item.Key, item.Value);
        }

        /// <summary>
        /// Runs for each event through SetBeforeSend. It forces the current static environment and
        /// release so that changes made after Init apply. It also removes the user, the machine
        /// name, request cookies, the request body, and the Authorization and Cookie headers.
        /// </summary>
        private static SentryEvent ScrubEvent(SentryEvent sentryEvent)
        {
            sentryEvent.Environment = _environment;
            sentryEvent.Release = _release;
            sentryEvent.User = null;
            sentryEvent.ServerName = null;

            if (sentryEvent.Request != null)
            {
                sentryEvent.Request.Cookies = null;
                sentryEvent.Request.Data = null;
                sentryEvent.Request.Headers?.Remove("Authorization");
                sentryEvent.Request.Headers?.Remove("Cookie");
            }

            return sentryEvent;
        }

        /// <summary>
        /// Null input gives an empty dictionary. Blank or sensitive keys are skipped, and keys are
        /// capped at 80 characters. Values are scrubbed and capped at 300 characters, with null
        /// values becoming "". Keys that become equal after trimming collide, and the later one
        /// wins.
        /// </summary>
        private static Dictionary<string, string> SanitizeData(IDictionary<string, string> data)
        {
            var sanitized = new Dictionary<string, string>();
            if (data == null)
                return sanitized;

            foreach (var item in data)
            {
                if (string.IsNullOrWhiteSpace(item.Key) || IsSensitiveKey(item.Key))
                    continue;

                sanitized[Trim(item.Key, 80)] = Trim(ScrubText(item.Value ?? ""), 300);
            }

            return sanitized;
        }

        /// <summary>
        /// This is a case-insensitive substring match, so keys such as "access_token" or
        /// "SessionId" are dropped. Keys named "login" or "email" are kept, although ScrubText
        /// redacts those words inside text.
        /// </summary>
        private static bool IsSensitiveKey(string key)
        {
            return key.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0
                || key.IndexOf("session", StringComparison.OrdinalIgnoreCase) >= 0
                || key.IndexOf("authorization", StringComparison.OrdinalIgnoreCase) >= 0
                || key.IndexOf("token", StringComparison.OrdinalIgnoreCase) >= 0
                || key.IndexOf("cookie", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string ScrubText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "";

            value = Regex.Replace(value, @"(?i)\b(password|pass|token|session|authorization|cookie|login|email)\s*[:=]\s*[^,\s;]+", "$1=<redacted>");
            value = Regex.Replace(value, @"(?i)""(password|pass|token|session|authorization|cookie|login|email)""\s*:\s*""[^""]*""", "\"$1\":\"<redacted>\"");
            value = Regex.Replace(value, @"(?i)\bBearer\s+[A-Za-z0-9._\-]+", "Bearer <redacted>");
            value = Regex.Replace(value, @"(?<url>https?://[^\s?]+)\?[^\s]+", "${url}?<redacted>");
            return value;
        }

        /// <summary>
        /// Returns true, meaning skip, when the key was let through within the window. Otherwise it
        /// records the current time and returns false, so the first call always passes. Skipped
        /// calls do not refresh the time: with a two-second window, calls at 0, 1 and 2.5 seconds
        /// pass, skip, then pass.
        /// </summary>
        private static bool ShouldThrottle(string key, TimeSpan throttle)
        {
            lock (_throttleLock)
            {
                DateTime now = DateTime.UtcNow;
                if (_throttledEvents.TryGetValue(key, out DateTime lastSent)
                    && now - lastSent < throttle)
                {
                    return true;
                }

                _throttledEvents[key] = now;

                // Cleanup only removes entries older than one hour, so the dictionary can stay
                // above 500 entries when many keys are recent.
                if (_throttledEvents.Count > 500)
                {
                    foreach (string oldKey in _throttledEvents
                        .Where(x => now - x.Value > TimeSpan.FromHours(1))
                        .Select(x => x.Key)
                        .ToList())
                    {
                        _throttledEvents.Remove(oldKey);
                    }
                }

                return false;
            }
        }

        private static string SanitizeEndpoint(string endpoint)
        {
            if (string.IsNullOrWhiteSpace(endpoint))
                return "";

            try
            {
                var uri = new Uri(endpoint, UriKind.RelativeOrAbsolute);
                if (uri.IsAbsoluteUri)
                    return Trim(uri.Scheme + "://" + uri.Host + uri.AbsolutePath, 300);
            }
            catch
            {
                // Keep original below.
            }

            return Trim(endpoint, 300);
        }

        /// <summary>
        /// Always overwrites "endpoint" with the sanitized form. The original is parsed first so
        /// that a non-default port survives. The sanitized form is tried only when the original is
        /// not absolute. Relative endpoints get no scheme, host, port or path entries.
        /// </summary>
        private static void AddEndpointData(IDictionary<string, string> data, string endpoint)
        {
            string safeEndpoint = SanitizeEndpoint(endpoint);
            data["endpoint"] = safeEndpoint;

            if (!Uri.TryCreate(endpoint, UriKind.Absolute, out Uri uri)
                && !Uri.TryCreate(safeEndpoint, UriKind.Absolute, out uri))
            {
                return;
            }

            data["endpoint_scheme"] = uri.Scheme;
            data["endpoint_host"] = uri.Host;
            data["endpoint_port"] = uri.IsDefaultPort ? "" : uri.Port.ToString();
            data["endpoint_path"] = uri.AbsolutePath;
        }

        /// <summary>
        /// HResults are written as eight hex digits, so -2147467259 becomes "0x80004005".
        /// Base-exception entries are added only when the base differs from the exception itself.
        /// HttpRequestError is read by reflection, which yields null wherever that property does
        /// not exist.
        /// </summary>
        private static void AddExceptionData(IDictionary<string, string> data, Exception exception)
        {
            if (exception == null)
                return;

            data["exception_type"] = exception.GetType().FullName;
            data["exception_message"] = exception.Message;
            data["exception_hresult"] = $"0x{exception.HResult:X8}";

            Exception baseException = exception.GetBaseException();
            if (!ReferenceEquals(baseException, exception))
            {
                data["base_exception_type"] = baseException.GetType().FullName;
                data["base_exception_message"] = baseException.Message;
                data["base_exception_hresult"] = $"0x{baseException.HResult:X8}";
            }

            var socketException = FindException<SocketException>(exception);
            if (socketException != null)
            {
                data["socket_error_code"] = socketException.SocketErrorCode.ToString();
                data["socket_native_error_code"] = socketException.NativeErrorCode.ToString();
            }

            var win32Exception = FindException<Win32Exception>(exception);
            if (win32Exception != null)
                data["win32_native_error_code"] = win32Exception.NativeErrorCode.ToString();

            var httpRequestException = FindException<HttpRequestException>(exception);
            if (httpRequestException != null)
            {
                data["http_request_exception_status"] = httpRequestException.StatusCode?.ToString();

                var property = httpRequestException.GetType().GetProperty("HttpRequestError");
                data["http_request_error"] = property?.GetValue(httpRequestException)?.ToString();
            }

            var tlsException = FindException<AuthenticationException>(exception);
            if (tlsException != null)
                data["tls_exception_type"] = tlsException.GetType().FullName;
        }

        /// <summary>
        /// Stage keywords are matched case-insensitively in a fixed order, and the first match
        /// wins, so "decode_write" gives "asset_decode". A stage without a keyword falls through to
        /// network classification.
        /// </summary>
        private static string ClassifyDownloadFailure(
            string stage,
            int? statusCode,
            string responseStatus,
            Exception exception,
            string error)
        {
            if (stage.IndexOf("empty", StringComparison.OrdinalIgnoreCase) >= 0)
                return "empty_response";
            if (stage.IndexOf("decode", StringComparison.OrdinalIgnoreCase) >= 0)
                return "asset_decode";
            if (stage.IndexOf("write", StringComparison.OrdinalIgnoreCase) >= 0
                || stage.IndexOf("saved_file", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "file_io";
            }
            if (stage.IndexOf("start", StringComparison.OrdinalIgnoreCase) >= 0)
                return "process_start";

            return ClassifyNetworkFailure(statusCode, responseStatus, exception, error);
        }

        /// <summary>
        /// The checks run in priority order: the socket error code, a TLS exception, timeouts, HTTP
        /// status ranges, then keywords in the combined text. The result is "transport" when no
        /// status was received or the status is Error or Aborted, and "unknown" otherwise. For
        /// example, 404 gives "http_4xx", while 302 with no keyword gives "unknown".
        /// </summary>
        private static string ClassifyNetworkFailure(
            int? statusCode,
            string responseStatus,
            Exception exception,
            string error)
        {
            var socketException = FindException<SocketException>(exception);
            if (socketException != null)
            {
                return socketException.SocketErrorCode switch
                {
                    SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData => "dns",
                    SocketError.TimedOut => "tcp_timeout",
                    SocketError.ConnectionRefused => "connection_refused",
                    SocketError.ConnectionAborted or SocketError.ConnectionReset => "connection_reset",
                    SocketError.NetworkUnreachable or SocketError.HostUnreachable => "network_unreachable",
                    _ => "tcp"
                };
            }

            if (FindException<AuthenticationException>(exception) != null)
                return "tls";
            // The timeout exception types are checked only on the top-level exception, not its
            // inner chain.
            if (exception is TaskCanceledException or TimeoutException
                || string.Equals(responseStatus, "TimedOut", StringComparison.OrdinalIgnoreCase))
            {
                return "timeout";
            }
            if (statusCode.HasValue && statusCode.Value >= 500)
                return "http_5xx";
            if (statusCode.HasValue && statusCode.Value >= 400)
                return "http_4xx";

            // Any message that mentions "authentication" counts as "tls", because that keyword is
            // checked first.
            string text = $"{responseStatus} {error} {exception?.Message} {exception?.GetBaseException().Message}".ToLowerInvariant();
            if (text.Contains("ssl") || text.Contains("tls") || text.Contains("certificate") || text.Contains("authentication"))
                return "tls";
            if (text.Contains("dns") || text.Contains("no such host") || text.Contains("host not found") || text.Contains("name resolution"))
                return "dns";
            if (text.Contains("timed out") || text.Contains("timeout"))
                return "timeout";
            if (text.Contains("connection refused"))
                return "connection_refused";
            if (text.Contains("connection reset") || text.Contains("connection aborted"))
                return "connection_reset";
            if (statusCode.GetValueOrDefault() == 0 || string.Equals(responseStatus, "Error", StringComparison.OrdinalIgnoreCase)
                || string.Equals(responseStatus, "Aborted", StringComparison.OrdinalIgnoreCase))
            {
                return "transport";
            }

            return "unknown";
        }

        /// <summary>
        /// Searches depth-first, starting with the exception itself, then each inner exception of
        /// an AggregateException, then the InnerException chain. It returns the first match, or
        /// null.
        /// </summary>
        private static T FindException<T>(Exception exception) where T : Exception
        {
            if (exception == null)
                return null;
            if (exception is T match)
                return match;
            if (exception is AggregateException aggregateException)
            {
                foreach (Exception inner in aggregateException.InnerExceptions)
                {
                    T result = FindException<T>(inner);
                    if (result != null)
                        return result;
                }
            }

            return FindException<T>(exception.InnerException);
        }

        /// <summary>
        /// A numeric status of 0 means no status was received, and it is returned as null so that
        /// it is never reported as a code.
        /// </summary>
        private static int? GetStatusCode(RestResponse response)
        {
            int statusValue = (int)response.StatusCode;
            return statusValue == 0 ? null : statusValue;
        }

        /// <summary>
        /// The body is scrubbed but not shortened here; SanitizeData caps it at 300 characters when
        /// it reaches a breadcrumb or scope.
        /// </summary>
        private static string GetContentPreview(string content)
        {
            return string.IsNullOrWhiteSpace(content)
                ? null
                : ScrubText(content);
        }

        /// <summary>
        /// Blank values are skipped so that no empty tags are created.
        /// </summary>
        private static void SetTagIfPresent(Scope scope, IDictionary<string, string> data, string dataKey, string tagKey)
        {
            if (data.TryGetValue(dataKey, out string value) && !string.IsNullOrWhiteSpace(value))
                scope.SetTag(tagKey, Trim(value, 80));
        }

        /// <summary>
        /// Sets tags that apply to every later event, including the scope environment so it matches
        /// the options. Failures are ignored.
        /// </summary>
        private static void SetRuntimeTags()
        {
            try
            {
                SentrySdk.ConfigureScope(scope =>
                {
                    scope.SetTag("app", "launcher");
                    scope.Environment = _environment;
                    scope.SetTag("sentry_environment", _environment);
                    scope.SetTag("process_arch", RuntimeInformation.ProcessArchitecture.ToString());
                    scope.SetTag("os_arch", RuntimeInformation.OSArchitecture.ToString());
                    scope.SetExtra("entry_file", Path.GetFileName(Process.GetCurrentProcess().MainModule?.FileName ?? ""));
                });
            }
            catch
            {
                // No-op.
            }
        }

        /// <summary>
        /// A release from the environment is capped at 200 characters and flagged, so SetAppHash
        /// leaves it alone.
        /// </summary>
        private static string ResolveReleaseName(out bool fromEnvironment)
        {
            string env = GetEnvironmentValue("GALBERIA_SENTRY_RELEASE", "SENTRY_RELEASE");
            if (!string.IsNullOrWhiteSpace(env))
            {
                fromEnvironment = true;
                return Trim(env, 200);
            }

            fromEnvironment = false;
            return GetAssemblyReleaseName();
        }

        private static string GetAssemblyReleaseName()
        {
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                string informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                    ?.InformationalVersion;
                string version = !string.IsNullOrWhiteSpace(informational)
                    ? informational
                    : assembly.GetName().Version?.ToString();

                return "launcher@" + (string.IsNullOrWhiteSpace(version) ? "unknown" : version);
            }
            catch
            {
                return "launcher@unknown";
            }
        }

        /// <summary>
        /// An environment override, capped at 64 characters, wins. Otherwise only the staging
        /// server maps to "staging", and any other server or null maps to "production".
        /// </summary>
        private static string ResolveEnvironmentName(Dictionary.EServer? server)
        {
            string env = GetEnvironmentValue("GALBERIA_SENTRY_ENVIRONMENT", "SENTRY_ENVIRONMENT");
            if (!string.IsNullOrWhiteSpace(env))
                return Trim(env, 64);

            return server.HasValue && server.Value == Dictionary.EServer.staging
                ? "staging"
                : "production";
        }

        private static Dictionary.EServer? GetConfiguredServer()
        {
            try
            {
                return Cls.Settings.Instance.Network;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Uses the same "1" or "true" rule as the other flags.
        /// </summary>
        private static bool IsSentryDebugEnabled()
        {
            string env = GetEnvironmentValue("GALBERIA_SENTRY_DEBUG", "SENTRY_DEBUG");
            return string.Equals(env, "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(env, "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Any one of these is enough: the smoke flag, a current environment of staging, or
        /// IsStagingAllowed through a debugger or its own variable.
        /// </summary>
        private static bool IsSmokeTestAllowed()
        {
            string env = GetEnvironmentValue("GALBERIA_SENTRY_SMOKE", "SENTRY_SMOKE");
            return string.Equals(env, "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(env, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(_environment, "staging", StringComparison.OrdinalIgnoreCase)
                || IsStagingAllowed();
        }

        /// <summary>
        /// Returns the first non-blank value in the given order, or null when none is set, so
        /// callers can apply defaults with ??.
        /// </summary>
        private static string GetEnvironmentValue(params string[] names)
        {
            foreach (string name in names)
            {
                string value = Environment.GetEnvironmentVariable(name);
                if (!string.IsNullOrWhiteSpace(value))
                    return value;
            }

            return null;
        }

        /// <summary>
        /// Carriage returns, line feeds and tabs become spaces, the ends are trimmed, and the
        /// result is cut to maxLength characters. For example, "a\nb " with a limit of 2 becomes "a
        /// b" and then "a ".
        /// </summary>
        private static string Trim(string value, int maxLength)
        {
            value = value.Replace("\r", " ").Replace("\n", " ").Replace("\t", " ").Trim();
            return value.Length <= maxLength
                ? value
                : value.Substring(0, maxLength);
        }
    }
}
