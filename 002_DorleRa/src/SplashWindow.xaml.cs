/*
 * Splash window for application startup. Report moves the five step markers and the status text,
 * and a one-second timer reveals elapsed time and recovery actions once startup passes eight
 * seconds. ShowFailureAsync returns a task: Retry completes it with true, and closing the window
 * completes it with false. Closing the window before Complete cancels the exposed Cancellation
 * token. The _finished and _failed flags decide whether timer ticks and reports may still change
 * the UI.
 */
using GarviLio.Pro.Core.Runtime;
using DorleRa.Shared.UserFeedback;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace DorleRa;

public partial class SplashWindow
{
    /// <summary>
    /// Cancelled in OnClosed only when the window closes without Complete, and disposed there in
    /// every case.
    /// </summary>
    private readonly CancellationTokenSource _cancellation = new();
    private readonly Stopwatch _elapsed = Stopwatch.StartNew();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Pending retry decision, replaced on each ShowFailureAsync call; Retry_Click sets true and
    /// OnClosed sets false.
    /// </summary>
    private TaskCompletionSource<bool>? _decision;
    private bool _finished;
    private bool _failed;

    public SplashWindow()
    {
        Cancellation = _cancellation.Token;
        InitializeComponent();
        VersionText.Text = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            Text("ShellStatus.VersionFormat"),
            typeof(App).Assembly.GetName().Version?.ToString(3));
        _timer.Tick += (_, _) => UpdateElapsed(_elapsed.Elapsed);
        // The timer starts only if neither Complete nor a failure came before the window finished
        // loading.
        Loaded += (_, _) =>
        {
            if (!_finished && !_failed)
            {
                _timer.Start();
            }
        };
    }

    public CancellationToken Cancellation { get; }

    public void Report(StartupProgress progress)
    {
        // Reports that arrive after Complete, or after a close has cancelled startup, leave the UI
        // untouched.
        if (_finished || Cancellation.IsCancellationRequested)
        {
            return;
        }

        UpdateSteps(progress.Stage, progress.Completed);
        // A completed stage only updates the step markers, so the status text and any error stay
        // as they were.
        if (progress.Completed)
        {
            return;
        }

        // A new in-progress report clears a shown failure. It hides the error and Retry, restores
        // the indeterminate bar and restarts the timer that ShowFailureAsync stopped.
        _failed = false;
        FeedbackHost.Clear(StartupError);
        RetryButton.Visibility = Visibility.Collapsed;
        LoadingProgress.Visibility = Visibility.Visible;
        LoadingProgress.IsIndeterminate = true;
        StatusText.Text = Text(progress.Stage switch
        {
            StartupStage.License => "Startup.Status.License",
            StartupStage.Api => "Startup.Status.Api",
            StartupStage.Network => "Startup.Status.Network",
            StartupStage.Login => "Startup.Status.Finalizing",
            _ => "Startup.Status.Checking"
        });
        _timer.Start();
    }

    private void UpdateSteps(StartupStage stage, bool completed)
    {
        // Steps are matched by position to the integer value of StartupStage. For example, stage
        // value 2 not completed gives done, done, current, pending, pending. With completed true,
        // step 2 also becomes done.
        var steps = new[] { SystemStep, LicenseStep, DataStep, ServerStep, ReadyStep };
        for (var index = 0; index < steps.Length; index++)
        {
            steps[index].Tag = index < (int)stage || index == (int)stage && completed
                ? "done"
                : index == (int)stage ? "current" : "pending";
        }
    }

    public void UpdateElapsed(TimeSpan elapsed)
    {
        // Nothing shows before eight seconds, during a failure, or after completion. At 12.7
        // seconds the cast truncates the value and the text shows 12.
        if (_failed || _finished || elapsed < TimeSpan.FromSeconds(8))
        {
            return;
        }
        ElapsedText.Text = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            Text("Startup.Elapsed"), (int)elapsed.TotalSeconds);
        ElapsedText.Visibility = RecoveryActions.Visibility = Visibility.Visible;
    }

    public Task<bool> ShowFailureAsync(string message, bool canRetry)
    {
        // Once the window is closed, this returns false at once without touching any controls.
        if (Cancellation.IsCancellationRequested) return Task.FromResult(false);
        _failed = true;
        _timer.Stop();
        ElapsedText.Visibility = Visibility.Collapsed;
        LoadingProgress.IsIndeterminate = false;
        LoadingProgress.Visibility = Visibility.Collapsed;
        StatusText.Text = Text("Startup.Failed");
        FeedbackHost.Show(StartupError, AppMessageKind.Error, message);
        RecoveryActions.Visibility = Visibility.Visible;
        RetryButton.Visibility = canRetry ? Visibility.Visible : Visibility.Collapsed;
        RetryButton.IsEnabled = true;
        // RunContinuationsAsynchronously keeps the awaiting startup code from running inline
        // inside Retry_Click or OnClosed.
        _decision = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (canRetry) RetryButton.Focus();
        else CloseButton.Focus();
        return _decision.Task;
    }

    public void Complete()
    {
        _finished = true;
        Close();
    }

    private void Retry_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled until the next ShowFailureAsync enables it again. A second
        // completion is ignored by TrySetResult.
        RetryButton.IsEnabled = false;
        _decision?.TrySetResult(true);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Escape acts like the Close button, so it cancels startup unless Complete already ran.
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Close();
        }
        base.OnPreviewKeyDown(e);
    }

    private void OpenLog_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // With shell execute on, the log path opens in the program the system associates with
            // it.
            Process.Start(new ProcessStartInfo(StartupDiagnostics.LogPath) { UseShellExecute = true });
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception
            or InvalidOperationException or IOException)
        {
            // A failure to open the log is recorded and shown in the error area rather than
            // thrown.
            StartupDiagnostics.LogException("startup_open_log_failed", exception);
            FeedbackHost.Show(StartupError, AppMessageKind.Error, Text("Startup.LogUnavailable"));
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        _timer.Stop();
        // Only a close that does not come from Complete cancels startup.
        if (!_finished)
        {
            _cancellation.Cancel();
        }
        // Releases any awaiting ShowFailureAsync caller with false, meaning no retry.
        _decision?.TrySetResult(false);
        _cancellation.Dispose();
        base.OnClosed(e);
    }

    private static string Text(string key) =>
        Application.Current.TryFindResource(key) as string ?? key;
}
