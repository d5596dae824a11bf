/*
 * Hosts the WPF application's lifetime from process entry to exit. Main prepares updates,
 * diagnostics and culture, then OnStartup claims a session-wide named mutex so only one copy runs,
 * shows a splash and runs the staged startup loop (settings and endpoint, license, API host,
 * network compatibility, login), retrying failed attempts when the user asks. After the login
 * window appears it starts telemetry. Every shutdown path goes through RequestShutdown, which arms
 * a 30-second forced-exit watchdog and calls Shutdown on the UI thread. OnExit and the fallback
 * paths share CleanupRuntime, which a flag keeps from running its steps twice.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using GarviLio.Pro.Core;
using GarviLio.Pro.Core.Auth;
using GarviLio.Pro.Core.Localization;
using GarviLio.Pro.Core.Network;
using GarviLio.Pro.Core.Runtime;
using GarviLio.Pro.Core.Ops;
using DorleRa.Ops;
using DorleRa.Runtime;
using DorleRa.Shared;
using DorleRa.Shared.UserFeedback;
using Velopack;

namespace DorleRa
{
    public partial class App : Application, IDisposable
    {
        /// <summary>
        /// The "Local\" prefix puts the name in the current session's namespace, so copies in other
        /// sessions are not blocked.
        /// </summary>
        private const string SingleInstanceMutexName = "Local\\DorleRa_Client";
        private Mutex _singleInstanceMutex;
        /// <summary>
        /// True only when this process created the mutex, which also gives it initial ownership;
        /// release is attempted only in that case.
        /// </summary>
        private bool _ownsSingleInstanceMutex;
        private ApiHostManager _apiHost;
        /// <summary>
        /// These flags are volatile because the shutdown watchdog reads them from a thread-pool
        /// thread while the UI thread writes them.
        /// </summary>
        private volatile bool _shutdownRequested;
        private volatile bool _shutdownFallbackScheduled;
        private volatile bool _exitCompleted;
        private volatile bool _runtimeDisposed;
        private volatile bool _unexpectedErrorDialogShown;
        public OpsTelemetryService OpsTelemetry { get; private set; }

        [STAThread]
        private static void Main(string[] args)
        {
            // Velopack's startup hooks run before anything else; with auto-apply off, pending
            // updates are not applied during launch.
            VelopackApp.Build().SetAutoApplyOnStartup(false).Run();
            StartupDiagnostics.ResetForNewRun();
            // Culture is set before InitializeComponent so resources and windows created
            // afterwards see it.
            UiCulture.Initialize(new UiLanguageStore().Load());
            using App app = new App();
            app.InitializeComponent();
            // Handlers are attached before Run so exceptions raised while OnStartup is dispatched
            // are already logged.
            app.RegisterGlobalExceptionHandlers();
            int exitCode = app.Run();
            StartupDiagnostics.Log("run_returned: exitCode=" + exitCode);
            // The process ends explicitly with Run's exit code after the dispatcher loop returns.
            Environment.Exit(exitCode);
        }

        /// <summary>
        /// This is async void, so the outer catch handles every startup failure rather than letting
        /// it escape to the dispatcher.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            try
            {
                CoreLocalizer.Instance = new WpfLocalizer();
                StartupDiagnostics.Log("startup_begin");
                ApplyUiLanguage();
                base.OnStartup(e);
                // Explicit mode keeps the app alive while the splash and license windows open and
                // close; RunStartupAsync switches to OnMainWindowClose only after the login window
                // is shown.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;

                // createdNew is false when another process in this session already holds the name;
                // that process keeps running and this one only shows a notice and shuts down.
                _singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out bool createdNew);
                _ownsSingleInstanceMutex = createdNew;
                if (!createdNew)
                {
                    StartupDiagnostics.Log("already_running");
                    AppDialog.ShowInfo(Text("App.AlreadyRunning"), Text("Login.Brand"));
                    RequestShutdown();
                    return;
                }

                var splash = new SplashWindow();
                splash.Show();
                try
                {
                    // A null result means the user cancelled from the splash or declined to retry
                    // a failure.
                    AppSettings settings = await RunStartupAsync(splash);
                    if (settings == null)
                    {
                        RequestShutdown();
                        return;
                    }
                    // Yielding at background priority lets the login window render before
                    // telemetry starts, and a shutdown requested in the meantime skips telemetry
                    // entirely.
                    await Dispatcher.Yield(DispatcherPriority.Background);
                    if (!_shutdownRequested)
                    {
                        try
                        {
                            OpsTelemetry = new OpsTelemetryService(settings);
                            StartupDiagnostics.Log("ops_start_begin");
                            await OpsTelemetry.StartAsync();
                            StartupDiagnostics.Log("ops_start_done");
                        }
                        catch (Exception opsEx)
                        {
                            // Telemetry failure is logged but not fatal; the login window stays
                            // open.
                            StartupDiagnostics.LogException("ops_start_failed", opsEx);
                        }
                    }
                }
                catch
                {
                    // The splash is closed before rethrowing so the outer catch's error dialog is
                    // not shown behind it.
                    if (splash.IsVisible) splash.Close();
                    throw;
                }
            }
            catch (Exception ex)
            {
                StartupDiagnostics.LogException("startup_failed", ex);
                AppDialog.ShowError(
                    StartupFailureMessage(ex),
                    Text("Login.Brand"));
                RequestShutdown();
            }
        }
        /// <summary>
        /// Repeated calls only log. The watchdog is armed before Shutdown is attempted, so a hang
        /// inside Shutdown still ends the process.
        /// </summary>
        public void RequestShutdown()
        {
            StartupDiagnostics.Log("shutdown_requested");
            if (_shutdownRequested)
            {
                StartupDiagnostics.Log("shutdown_already_requested");
                return;
            }

            _shutdownRequested = true;
            ScheduleShutdownFallback();
            // Shutdown must run on the UI thread; callers on other threads are marshalled with
            // BeginInvoke, and if that throws, cleanup runs here and the process exits directly.
            if (Dispatcher.CheckAccess())
            {
                ShutdownFromDispatcher();
                return;
            }
            try
            {
                Dispatcher.BeginInvoke(new Action(ShutdownFromDispatcher));
            }
            catch
            {
                CleanupRuntime();
                Environment.Exit(0);
            }
        }
        private void ShutdownFromDispatcher()
        {
            try
            {
                StartupDiagnostics.Log($"shutdown_call_begin: windows={Windows.Count}");
                // While windows are still open and OnExit has not run, the mode is reset to
                // explicit; the catch covers the framework rejecting the change once shutdown is
                // under way.
                if (!_exitCompleted && Windows.Count > 0)
                {
                    try
                    {
                        ShutdownMode = ShutdownMode.OnExplicitShutdown;
                    }
                    catch (InvalidOperationException)
                    {
                        // The process is already completing framework shutdown.
                    }
                }
                // Shutdown leads to OnExit, which runs CleanupRuntime and marks the exit complete.
                Shutdown();
                StartupDiagnostics.Log("shutdown_call_returned");
            }
            catch (Exception ex)
            {
                StartupDiagnostics.LogException("shutdown_call_failed", ex);
                CleanupRuntime();
                Environment.Exit(0);
            }
        }
        /// <summary>
        /// Arms the watchdog at most once. It waits 30 seconds on the thread pool, and unless
        /// OnExit has set _exitCompleted by then it cleans up and exits with code 0.
        /// </summary>
        private void ScheduleShutdownFallback()
        {
            if (_shutdownFallbackScheduled)
            {
                return;
            }
            _shutdownFallbackScheduled = true;
            _ = Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(30));
                if (_exitCompleted)
                {
                    return;
                }
                StartupDiagnostics.Log("shutdown_fallback_exit");
                CleanupRuntime();
                Environment.Exit(0);
            });
        }

        /// <summary>
        /// Each loop pass is one attempt at the whole sequence. Locals declared outside the loop
        /// survive retries, so stages already done are skipped: settings load once, the endpoint
        /// resolves only while null, the license is not checked again once granted, and the API
        /// host object is reused.
        /// </summary>
        private async Task<AppSettings> RunStartupAsync(SplashWindow splash)
        {
            StartupSequence sequence = new StartupSequence();
            AppSettings settings = null;
            ApiEndpointResolver endpointResolver = new ApiEndpointResolver();
            ApiEndpointResolution endpoint = null;
            var licensed = false;
            CancellationToken startupToken = splash.Cancellation;
            // The loop has no braces; its body is the try below. It ends by returning on success,
            // cancellation or a declined retry, and returns null after the loop if the splash
            // token is cancelled between attempts.
            while (!startupToken.IsCancellationRequested)
            try
            {
                await sequence.RunAsync(async (stage, cancellation) =>
                {
                    switch (stage)
                    {
                        case StartupStage.Settings:
                            if (endpoint == null)
                            {
                                settings ??= AppSettings.Load();
                                StartupDiagnostics.Log("settings_loaded");
                                // The linked source cancels when the splash is cancelled or after
                                // 8 seconds, whichever comes first.
                                using var endpointTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                                endpointTimeout.CancelAfter(TimeSpan.FromSeconds(8));
                                bool firstRuntimeClient = !string.Equals(settings.AppMode, "Client", StringComparison.OrdinalIgnoreCase)
                                    && Uri.TryCreate(settings.Api.BaseUrl, UriKind.Absolute, out Uri configured)
                                    && configured.IsLoopback
                                    && BackgroundApiHosting.IsManaged();
                                endpoint = await endpointResolver.ResolveAsync(settings, endpointTimeout.Token, firstRuntimeClient);
                                // The resolved URL goes both to the static runtime setting and
                                // into this settings object, so later stages such as Network read
                                // it from settings.Api.BaseUrl.
                                AppSettings.SetRuntimeApiBaseUrl(endpoint.BaseUrl);
                                settings.UseResolvedApiEndpoint(endpoint.BaseUrl);
                                StartupDiagnostics.Log($"api_endpoint_resolved: mode={endpoint.Mode}; localStart={endpoint.ShouldStartLocalApi}");
                            }
                            break;
                        case StartupStage.License:
                            // With licensing disabled the stage is marked done without contacting
                            // the gate.
                            if (!settings.Licensing.Enabled) licensed = true;
                            if (!licensed)
                            {
                                using var licenseTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                                // A 15-second timeout raises cancellation, but the catch at the
                                // end of the attempt treats it as a cancel only when the splash
                                // token fired; otherwise it goes to the retryable failure path.
                                licenseTimeout.CancelAfter(TimeSpan.FromSeconds(15));
                                var gate = new ClientLicenseGateService(settings);
                                var decision = await gate.EvaluateOrStartTrialAsync(licenseTimeout.Token);
                                cancellation.ThrowIfCancellationRequested();
                                if (!decision.Authorized)
                                {
                                    // The splash is hidden while the modal license picker is
                                    // shown, and the picker is made MainWindow during that time.
                                    splash.Hide();
                                    var picker = new LicenseGateWindow(settings);
                                    MainWindow = picker;
                                    if (!picker.ShowDialog().GetValueOrDefault())
                                    {
                                        splash.Close();
                                        cancellation.ThrowIfCancellationRequested();
                                    }
                                    splash.Show();
                                }
                                // Once set, licensed stays true for later retries within this
                                // startup run.
                                licensed = true;
                            }
                            break;
                        case StartupStage.Api:
                            // The host is created on the first attempt that reaches this stage and
                            // reused after that; ShouldStartLocalApi from the resolved endpoint
                            // decides whether a local API is started.
                            _apiHost ??= new ApiHostManager(settings);
                            await _apiHost.EnsureReadyAsync(endpoint.ShouldStartLocalApi, cancellation);
                            break;
                        case StartupStage.Network:
                            using (var networkVerifier = new NetworkCompatibilityService(settings.Api.BaseUrl))
                            {
                                using var networkTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                                networkTimeout.CancelAfter(TimeSpan.FromSeconds(8));
                                var compatibility = await networkVerifier.VerifyAsync(networkTimeout.Token);
                                cancellation.ThrowIfCancellationRequested();
                                // An incompatible result becomes an InvalidOperationException
                                // whose message is the error code, and the catch below maps that
                                // code to display text.
                                if (!compatibility.IsCompatible)
                                {
                                    throw new InvalidOperationException(compatibility.ErrorCode);
                                }
                                // The verified URL is stored with whatever server identity values
                                // came back; each may be null when no server details were
                                // returned.
                                endpointResolver.SaveVerified(
                                    settings.Api.BaseUrl,
                                    compatibility.Server?.SiteId,
                                    compatibility.Server?.ServerNodeId,
                                    compatibility.Server?.ServerPublicKeyFingerprint);
                            }
                            break;
                        case StartupStage.Login:
                            // This window becomes MainWindow, so once the mode switches to
                            // OnMainWindowClose, closing it ends the application.
                            var loginWindow = new LoginWindow();
                            MainWindow = loginWindow;
                            loginWindow.Show();
                            StartupDiagnostics.Log("login_shown");
                            break;
                    }
                }, progress =>
                {
                    // Each progress report is logged with its stage and elapsed milliseconds and
                    // is then forwarded to the splash.
                    StartupDiagnostics.Log($"startup_stage: stage={progress.Stage}; completed={progress.Completed}; elapsed_ms={progress.Elapsed.TotalMilliseconds:F0}");
                    splash.Report(progress);
                }, startupToken);
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                splash.Complete();
                return settings;
            }
            catch (OperationCanceledException) when (startupToken.IsCancellationRequested)
            {
                StartupDiagnostics.Log("startup_cancelled");
                return null;
            }
            catch (Exception attemptError)
            {
                StartupDiagnostics.LogException("startup_attempt_failed", attemptError);
                // Codes starting with "network_" use network texts: "network_server_unavailable"
                // maps to Network.ServerUnavailable, and "network_app_version_mismatch" maps to
                // Network.Compatibility.AppVersionMismatch. All other errors go through
                // StartupFailureMessage.
                string message = attemptError is InvalidOperationException networkError
                    && networkError.Message.StartsWith("network_", StringComparison.Ordinal)
                    ? Text(networkError.Message == "network_server_unavailable"
                        ? "Network.ServerUnavailable" : NetworkCompatibilityTextKey(networkError.Message))
                    : StartupFailureMessage(attemptError);
                // The splash offers retry only when CanRetryStartup allows it; a false answer ends
                // startup with null, and a true one starts the next pass.
                if (!await splash.ShowFailureAsync(message, CanRetryStartup(attemptError)))
                {
                    return null;
                }
                StartupDiagnostics.Log("startup_retry_requested");
            }
            return null;
        }
        /// <summary>
        /// Transport errors, timeouts, cancellation and the listed codes can be retried. For
        /// example "api_process_exited: code 1" matches by prefix, while
        /// "network_client_update_required" is not retryable.
        /// </summary>
        private static bool CanRetryStartup(Exception error)
        {
            if (error is HttpRequestException || error is TimeoutException
                || error is OperationCanceledException)
            {
                return true;
            }
            return error is InvalidOperationException invalid
                && (invalid.Message is "api_startup_timeout"
                    or "api_database_unavailable"
                    or "api_service_maintenance"
                    or "network_server_unavailable"
                    or "network_compatibility_unavailable"
                    || invalid.Message.StartsWith("api_process_exited", StringComparison.Ordinal));
        }

        /// <summary>
        /// A key missing from the application resources is returned unchanged, so a dialog shows
        /// the raw key instead of failing.
        /// </summary>
        private static string Text(string key)
        {
            return Application.Current.TryFindResource(key) as string ?? key;
        }

        /// <summary>
        /// Codes not listed fall back to the generic unavailable text.
        /// </summary>
        private static string NetworkCompatibilityTextKey(string code)
        {
            return code switch
            {
                "network_api_contract_mismatch" => "Network.Compatibility.ApiContractMismatch",
                "network_client_update_required" => "Network.Compatibility.ClientUpdateRequired",
                "network_app_version_mismatch" => "Network.Compatibility.AppVersionMismatch",
                "network_server_identity_invalid" => "Network.Compatibility.IdentityInvalid",
                "network_server_identity_mismatch" => "Network.Compatibility.IdentityMismatch",
                _ => "Network.Compatibility.Unavailable"
            };
        }

        /// <summary>
        /// Most texts are format strings whose {0} placeholder receives the diagnostics log path.
        /// For example "api_startup_timeout" gives Startup.TimeoutWithLog with that path, while
        /// "network_server_unavailable" returns a text without it. Unmatched errors get
        /// App.StartupFailedWithLog.
        /// </summary>
        private static string StartupFailureMessage(Exception ex)
        {
            if (ex is InvalidOperationException invalid)
            {
                var key = invalid.Message switch
                {
                    "background_installer_result_unknown" => "Settings.BackgroundSetupUnknown",
                    "background_update_service_failed" or "background_update_package_invalid" => "Updates.ManagedUpgradeFailed",
                    "background_installer_cancelled" => "Settings.BackgroundSetupCancelled",
                    "background_installer_not_approved" => "Settings.BackgroundSetupPackageRequired",
                    "api_database_unavailable" => "App.StartupDatabaseUnavailableWithLog",
                    "api_database_schema_not_ready" => "App.StartupDatabaseNotReadyWithLog",
                    "api_service_maintenance" => "App.StartupMaintenanceWithLog",
                    "api_health_protocol_required" => "App.StartupApiUpdateWithLog",
                    "api_startup_timeout" => "Startup.TimeoutWithLog",
                    _ => null
                };
                if (key != null)
                {
                    return string.Format(CultureInfo.CurrentCulture, Text(key), StartupDiagnostics.LogPath);
                }
            }
            if (ex is InvalidOperationException networkFailure && networkFailure.Message == "network_server_unavailable")
            {
                return Text("Network.ServerUnavailable");
            }
            if (ex is TimeoutException || ex is OperationCanceledException)
            {
                return string.Format(CultureInfo.CurrentCulture, Text("Startup.TimeoutWithLog"), StartupDiagnostics.LogPath);
            }
            if (ex is InvalidOperationException invalidOperation
                && invalidOperation.Message.StartsWith("api_process_exited", StringComparison.Ordinal))
            {
                return string.Format(CultureInfo.CurrentCulture, Text("Startup.ServiceStoppedWithLog"), StartupDiagnostics.LogPath);
            }
            if (ex is InvalidOperationException missingApi
                && missingApi.Message.StartsWith("api_executable_missing", StringComparison.Ordinal))
            {
                return string.Format(CultureInfo.CurrentCulture, Text("App.StartupApiMissingWithLog"), StartupDiagnostics.LogPath);
            }
            return string.Format(CultureInfo.CurrentCulture, Text("App.StartupFailedWithLog"), StartupDiagnostics.LogPath);
        }

        /// <summary>
        /// UI-thread exceptions are marked handled so they do not end the app. AppDomain exceptions
        /// are only logged, because that event cannot stop termination. Unobserved task exceptions
        /// are logged and marked observed.
        /// </summary>
        private void RegisterGlobalExceptionHandlers()
        {
            DispatcherUnhandledException += (_, args) =>
            {
                StartupDiagnostics.LogException("dispatcher_unhandled", args.Exception);
                args.Handled = true;
                if (TryShowApiError(args.Exception))
                {
                    return;
                }
                ShowUnexpectedErrorOnce();
            };
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            {
                if (args.ExceptionObject is Exception ex)
                {
                    StartupDiagnostics.LogException("appdomain_unhandled", ex);
                }
                else
                {
                    StartupDiagnostics.Log($"appdomain_unhandled: {args.ExceptionObject}");
                }
            };
            TaskScheduler.UnobservedTaskException += (_, args) =>
            {
                StartupDiagnostics.LogException("task_unobserved", args.Exception);
                args.SetObserved();
            };
        }

        /// <summary>
        /// API errors are recognised by a type name ending in "ApiException", not by a type
        /// reference. It returns true even if the dialog fails, so the generic error dialog is not
        /// shown as well.
        /// </summary>
        private static bool TryShowApiError(Exception ex)
        {
            if (!ex.GetType().Name.EndsWith("ApiException", StringComparison.Ordinal))
            {
                return false;
            }
            var key = ex.Message switch
            {
                "Forbidden" => "App.Error.Forbidden",
                "Unauthorized" => "App.Error.Unauthorized",
                _ => "App.Error.Api"
            };
            try
            {
                AppDialog.ShowError(Text(key), Text("Login.Brand"));
            }
            catch
            {
                // The exception and handled flag are already recorded/isolated.
            }
            return true;
        }

        /// <summary>
        /// Shows the generic error dialog at most once per run, so a burst of exceptions does not
        /// stack dialogs; any failure to show it is ignored.
        /// </summary>
        private void ShowUnexpectedErrorOnce()
        {
            if (_unexpectedErrorDialogShown)
            {
                return;
            }
            _unexpectedErrorDialogShown = true;
            try
            {
                AppDialog.ShowError(
                    string.Format(CultureInfo.CurrentCulture, Text("App.UnexpectedErrorWithLog"), StartupDiagnostics.LogPath),
                    Text("Login.Brand"));
            }
            catch
            {
            }
        }

        /// <summary>
        /// The mutex is released first so a new instance can start even if later steps stall. Each
        /// stop and dispose runs under its own time cap: the telemetry stop waits up to 4 seconds
        /// around an internal 2-second stop, dispose gets 2 seconds and the API host 6.
        /// </summary>
        private void CleanupRuntime()
        {
            if (_runtimeDisposed)
            {
                return;
            }
            _runtimeDisposed = true;
            StartupDiagnostics.Log("cleanup_begin");
            ReleaseSingleInstanceMutex();
            if (OpsTelemetry != null)
            {
                var telemetry = OpsTelemetry;
                RunCleanupAction("ops_stop", () => telemetry.StopAsync(TimeSpan.FromSeconds(2)).GetAwaiter().GetResult(), TimeSpan.FromSeconds(4));
                RunCleanupAction("ops_dispose", telemetry.Dispose, TimeSpan.FromSeconds(2));
            }
            if (_apiHost != null)
            {
                var apiHost = _apiHost;
                RunCleanupAction("api_dispose", apiHost.Dispose, TimeSpan.FromSeconds(6));
            }
            if (_singleInstanceMutex != null)
            {
                try
                {
                    _singleInstanceMutex.Dispose();
                }
                catch
                {
                    // The owning process is exiting; the OS releases the handle.
                }
            }
            // Fields are cleared so the follow-up dispose calls in Dispose find nothing left to
            // dispose after cleanup.
            OpsTelemetry = null;
            _apiHost = null;
            _singleInstanceMutex = null;
            StartupDiagnostics.Log("cleanup_done");
        }

        public void Dispose()
        {
            CleanupRuntime();
            _apiHost?.Dispose();
            OpsTelemetry?.Dispose();
            _singleInstanceMutex?.Dispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The action runs on the thread pool and is waited on for at most the timeout. On timeout
        /// it is left running and only logged; faults are logged as "{name}_failed" and never
        /// rethrown, so one stuck step does not block the ones after it.
        /// </summary>
        private static void RunCleanupAction(string name, Action action, TimeSpan timeout)
        {
            StartupDiagnostics.Log($"{name}_begin");
            try
            {
                var task = Task.Run(action);
                if (!task.Wait(timeout))
                {
                    StartupDiagnostics.Log($"{name}_timeout");
                    return;
                }
                if (task.IsFaulted && task.Exception != null)
                {
                    StartupDiagnostics.LogException($"{name}_failed", task.Exception);
                    return;
                }
                StartupDiagnostics.Log($"{name}_done");
            }
            catch (Exception ex)
            {
                StartupDiagnostics.LogException($"{name}_failed", ex);
            }
        }

        private void ReleaseSingleInstanceMutex()
        {
            // ReleaseMutex from a thread that does not own the mutex throws, so it is attempted
            // only when this process took ownership.
            if (!_ownsSingleInstanceMutex)
            {
                return;
            }
            try
            {
                _singleInstanceMutex?.ReleaseMutex();
            }
            catch
            {
                // The operating system owns abnormal process termination cleanup.
            }
            _ownsSingleInstanceMutex = false;
        }

        /// <summary>
        /// Only "ar-DZ" changes anything: it merges the Arabic string dictionary, makes
        /// right-to-left the default flow direction for every FrameworkElement, and mirrors the
        /// logo with a horizontal scale of -1.
        /// </summary>
        private void ApplyUiLanguage()
        {
            var language = new UiLanguageStore().Load();
            if (language != "ar-DZ")
            {
                return;
            }

            Resources.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri("Resources/Strings.ar-DZ.xaml", UriKind.Relative)
            });
            FrameworkElement.FlowDirectionProperty.OverrideMetadata(
                typeof(FrameworkElement),
                new FrameworkPropertyMetadata(FlowDirection.RightToLeft));
            Resources["Brand.LogoScaleX"] = -1.0;
        }

        /// <summary>
        /// _exitCompleted is set only after cleanup, which stops the watchdog from forcing an exit
        /// once this path has finished.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            StartupDiagnostics.Log("exit_begin");
            CleanupRuntime();
            StartupDiagnostics.Log("exit_done");
            _exitCompleted = true;
            base.OnExit(e);
        }

        /// <summary>
        /// Both flags read false while no API host exists, which is the case before the Api stage
        /// runs and after cleanup.
        /// </summary>
        internal bool BackgroundSetupInProgress => _apiHost?.BackgroundSetupInProgress == true;

        internal bool CanInstallBackgroundApi => _apiHost?.CanInstallBackgroundApi == true;

        /// <summary>
        /// Without a host, the call returns a task that is already faulted rather than throwing at
        /// the call site.
        /// </summary>
        internal Task InstallBackgroundApiAsync(AuthSession session)
        {
            return _apiHost?.InstallBackgroundApiAsync(session)
                ?? Task.FromException(new InvalidOperationException("background_installer_local_request_required"));
        }
    }
}
