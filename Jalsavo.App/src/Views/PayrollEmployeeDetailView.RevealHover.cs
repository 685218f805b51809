/*
 * Drives a timed reveal of sensitive payroll data on pointer hover: entering posts a reveal start
 * to the view model and schedules an end after 720 ms, while leaving ends it at once. Both
 * handlers share _hoverToken so only the latest hover's timer can fire.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace Jalsavo.App.Views;

public partial class PayrollEmployeeDetailView : UserControl
{
    private void OnSensitiveHoverIn(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ViewModels.PayrollEmployeeDetailViewModel vm)
        {
            return;
        }

        // Cancelling the previous hover's timer keeps it from ending the reveal this new hover
        // starts.
        _hoverToken?.Cancel();
        _hoverToken?.Dispose();
        _hoverToken = new CancellationTokenSource();
        var token = _hoverToken.Token;

        Dispatcher.UIThread.Post(() => vm.BeginRevealHover(), DispatcherPriority.Background);

        _ = Dispatcher.UIThread.InvokeAsync(
            async () =>
            {
                try
                {
                    // Cancellation makes the delay throw OperationCanceledException, which the
                    // empty catch below absorbs.
                    await Task.Delay(TimeSpan.FromMilliseconds(720), token);
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    await vm.EndRevealHoverAsync();
                }
                catch (OperationCanceledException)
                {
                }
            },
            DispatcherPriority.Background);
    }

    private void OnSensitiveHoverOut(object? sender, RoutedEventArgs e)
    {
        // Cancelling here stops the pending 720 ms end; nulling leaves the next hover-in nothing
        // stale to cancel or dispose.
        _hoverToken?.Cancel();
        _hoverToken?.Dispose();
        _hoverToken = null;

        if (DataContext is ViewModels.PayrollEmployeeDetailViewModel vm)
        {
            Dispatcher.UIThread.Post(() => vm.EndRevealHover(), DispatcherPriority.Background);
        }
    }
}
