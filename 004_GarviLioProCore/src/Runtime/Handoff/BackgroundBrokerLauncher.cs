/*
 * Starts the approved background installer elevated, with a fixed argument list for each
 * operation. It returns the running process together with the hash-checked executable stream.
 * LaunchAsync, RenewMobileAsync and UpgradeCurrentPayloadAsync all go through LaunchApprovedAsync,
 * which gets the verified stream on the thread pool. They then go through LaunchPinnedAsync, which
 * starts the file that stream names.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.ComponentModel;
using System.Threading;
using System.Runtime.Versioning;

namespace GarviLio.Pro.Core.Runtime.Handoff;

[SupportedOSPlatform("windows")]
public static class BackgroundBrokerLauncher
{
    public static async Task<BackgroundBrokerLaunch> LaunchAsync(string operationId, CancellationToken token = default)
    {
        // Called with operationId before anything else; its return value is not used here.
        RuntimeHandoffFrames.PipeName(operationId);
        var sourceSid = RuntimeHandoffWindows.OriginalUser().Value;
        using var current = Process.GetCurrentProcess();
        // Passes the current process id, its start time as UTC ticks in invariant digits, and the
        // SID from OriginalUser.
        return await LaunchApprovedAsync([
            "--handoff", operationId,
            "--source-pid", current.Id.ToString(CultureInfo.InvariantCulture),
            "--source-start", current.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture),
            "--source-sid", sourceSid], token);
    }

    public static async Task RenewMobileAsync(CancellationToken token = default)
    {
        using var launch = await LaunchApprovedAsync(["--renew-mobile"], token);
        // The wait ends after 32 minutes or when the caller cancels. Either way the broker's
        // result is unknown, so this is reported as background_installer_result_unknown rather
        // than as a cancellation.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromMinutes(32));
        try { await launch.Process.WaitForExitAsync(deadline.Token); }
        catch (OperationCanceledException) { throw new InvalidOperationException("background_installer_result_unknown"); }
        if (launch.Process.ExitCode != 0) throw new InvalidOperationException("mobile_retry_renewal_failed");
    }

    /// <summary>
    /// Asks the approved background broker to upgrade machine references to the
    /// payload in the current application directory and waits for it to finish.
    /// </summary>
    public static async Task UpgradeCurrentPayloadAsync(CancellationToken token = default)
    {
        using var launch = await LaunchApprovedAsync(
            ["--upgrade-payload", AppContext.BaseDirectory], token);
        await launch.Process.WaitForExitAsync();
        if (launch.Process.ExitCode != 0)
            throw new InvalidOperationException("background_update_service_failed");
    }

    private static async Task<BackgroundBrokerLaunch> LaunchApprovedAsync(string[] arguments, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Approval blocks on file reads and hashing, so it runs on the thread pool. From here on,
        // LaunchPinnedAsync owns the returned stream.
        var executable = await Task.Run(() =>
            BackgroundBrokerApproval.OpenApprovedExecutable(BackgroundBrokerApproval.ProductVersion), token);
        return await LaunchPinnedAsync(executable, arguments, token);
    }

    internal static async Task<BackgroundBrokerLaunch> LaunchPinnedAsync(FileStream executable, string[] arguments, CancellationToken token)
    {
        Process? process = null;
        try
        {
            token.ThrowIfCancellationRequested();
            // Refuses to launch while any of these five variables is non-empty in this process.
            foreach (var variable in new[] { "DOTNET_STARTUP_HOOKS", "DOTNET_ADDITIONAL_DEPS", "DOTNET_SHARED_STORE", "COR_ENABLE_PROFILING", "CORECLR_ENABLE_PROFILING" })
                if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable(variable)))
                    throw new InvalidOperationException("background_installer_unsafe_environment");
            // Shell execution with the runas verb asks for elevation. The path and working
            // directory come from the already-open stream.
            var startInfo = new ProcessStartInfo(executable.Name)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = Path.GetDirectoryName(executable.Name)!
            };
            foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
            var completion = new TaskCompletionSource<Process>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Process.Start runs on a dedicated STA background thread, and the completion source
            // carries back its result or exception. RunContinuationsAsynchronously keeps the
            // awaiting code off that thread.
            var starter = new Thread(() =>
            {
                try { completion.SetResult(Process.Start(startInfo) ?? throw new InvalidOperationException("background_installer_launch_failed")); }
                catch (Exception exception) { completion.SetException(exception); }
            })
            {
                IsBackground = true
            };
            starter.SetApartmentState(ApartmentState.STA);
            token.ThrowIfCancellationRequested();
            starter.Start();
            process = await completion.Task;
            token.ThrowIfCancellationRequested();
            return new BackgroundBrokerLaunch(process, executable);
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            // Native error 1223 becomes background_installer_cancelled. Both handlers dispose the
            // stream here, since ownership moves to BackgroundBrokerLaunch only on success.
            process?.Dispose();
            executable.Dispose();
            throw new InvalidOperationException("background_installer_cancelled");
        }
        catch
        {
            process?.Dispose();
            executable.Dispose();
            throw;
        }
    }
}

/// <summary>
/// Owns the started process and the pinned stream. Dispose releases both handles but does not stop
/// the process.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class BackgroundBrokerLaunch : IDisposable
{
    private readonly FileStream _executable;
    public Process Process { get; }
    internal BackgroundBrokerLaunch(Process process, FileStream executable) { Process = process; _executable = executable; }
    public void Dispose() { Process.Dispose(); _executable.Dispose(); }
}
