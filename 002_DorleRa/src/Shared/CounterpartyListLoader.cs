using DorleRa.Shared.UserFeedback;
using System.Threading.Tasks;
using System;

namespace DorleRa.Shared;

/// <summary>
/// Runs customer or supplier grid loads without starting overlapping requests
/// and reports failures through the feedback banner.
/// </summary>
internal sealed class CounterpartyListLoader
{
    /// <summary>
    /// Not thread-safe; it assumes calls arrive on one thread, such as the UI dispatcher.
    /// </summary>
    private bool _isLoading;

    public async Task RunAsync(
        FeedbackBanner? feedbackBanner,
        Func<Task> loadAction,
        string genericErrorMessage,
        Func<Exception, string?>? friendlyError = null)
    {
        // A call made while a load is running is dropped, not queued, and returns a completed task
        // without running its loadAction.
        if (_isLoading)
        {
            return;
        }

        _isLoading = true;
        try
        {
            await loadAction();
            // A successful load clears any earlier error banner.
            FeedbackHost.Clear(feedbackBanner);
        }
        catch (Exception exception)
        {
            // If friendlyError returns null for an exception, the generic message is shown
            // instead.
            var message = friendlyError?.Invoke(exception) ?? genericErrorMessage;
            FeedbackHost.Show(feedbackBanner, AppMessageKind.Error, message);
        }
        finally
        {
            // Reset in finally so a failed load does not block later loads.
            _isLoading = false;
        }
    }
}
