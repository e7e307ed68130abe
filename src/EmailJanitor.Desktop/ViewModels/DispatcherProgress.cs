using System;
using System.Windows.Threading;

namespace EmailJanitor.Desktop.ViewModels
{
    // An IProgress<T> that marshals every report onto the UI thread, synchronously, so the caller
    // cannot run ahead of it.
    //
    // Why synchronous: the caller may read the collection right after reporting. Invoke guarantees
    // the handler has run before Report returns, so whatever the caller reads next already
    // includes the reported value.
    internal sealed class DispatcherProgress<T> : IProgress<T>
    {
        private readonly Dispatcher _dispatcher;
        private readonly Action<T> _handler;

        public DispatcherProgress(Dispatcher dispatcher, Action<T> handler)
        {
            _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
            _handler = handler ?? throw new ArgumentNullException(nameof(handler));
        }

        public void Report(T value)
        {
            // Reports arriving during or after dispatcher shutdown are dropped, since Invoke could
            // no longer run the handler.
            if (_dispatcher.HasShutdownStarted || _dispatcher.HasShutdownFinished)
            {
                return;
            }

            // Already on the UI thread: a synchronous Invoke here is unnecessary, so the handler
            // runs directly.
            if (_dispatcher.CheckAccess())
            {
                _handler(value);
                return;
            }

            _dispatcher.Invoke(DispatcherPriority.DataBind, new Action(() => _handler(value)));

            // Wait for a render pass before the next report.
            _dispatcher.Invoke(DispatcherPriority.Render, RenderBarrier);
        }

        private static readonly Action RenderBarrier = static () =>
        {
        };
    }
}
