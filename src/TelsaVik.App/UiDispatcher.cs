/*
 * Adapts Avalonia's UI-thread dispatcher to IUiDispatcher, so presentation code can check thread
 * access, queue work, or await work on that thread.
 */
using Avalonia.Threading;
using TelsaVik.Presentation.Platform;

namespace TelsaVik.App;

internal sealed class UiDispatcher : IUiDispatcher
{
    public bool CheckAccess() => Dispatcher.UIThread.CheckAccess();

    public void Post(Action action) => Dispatcher.UIThread.Post(action);

    public async Task InvokeAsync(Func<Task> action) => await Dispatcher.UIThread.InvokeAsync(action);
}
