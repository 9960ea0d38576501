// Der UI-Thread des Stand-in-Geräts, wie Androids Main-Looper: eine Schlange von Aufgaben auf einem
// Thread, mit MAUIs Dispatcher und einem SynchronizationContext, damit await auf ihm weiterläuft.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace Android.Geraet
{
    public sealed class UiThread : IDispatcher, IDispatcherProvider
    {
        private readonly BlockingCollection<Action> schlange = [];
        private readonly Thread thread;

        public UiThread()
        {
            thread = new Thread(Schleife) { IsBackground = true, Name = "main" };
            thread.Start();
        }

        private void Schleife()
        {
            SynchronizationContext.SetSynchronizationContext(new Kontext(this));
            foreach (var aktion in schlange.GetConsumingEnumerable())
            {
                try
                {
                    aktion();
                }
                catch (Exception ex)
                {
                    // Logs the exception and keeps looping, where an uncaught exception on
                    // Android's main thread ends the app.
                    Console.Error.WriteLine("Fehler auf dem UI-Thread: " + ex);
                }
            }
        }

        public void Post(Action aktion) => schlange.Add(aktion);

        public T Invoke<T>(Func<T> funktion)
        {
            if (!IsDispatchRequired)
                return funktion();
            var ergebnis = new TaskCompletionSource<T>();
            Post(() =>
            {
                try
                {
                    ergebnis.SetResult(funktion());
                }
                catch (Exception ex)
                {
                    ergebnis.SetException(ex);
                }
            });
            return ergebnis.Task.GetAwaiter().GetResult();
        }

        public void Invoke(Action aktion) => Invoke(() => { aktion(); return true; });

        public bool IsDispatchRequired => Thread.CurrentThread != thread;

        public bool Dispatch(Action action)
        {
            Post(action);
            return true;
        }

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            Task.Delay(delay).ContinueWith(_ => Post(action));
            return true;
        }

        /// <summary>
        /// Throws, unlike MAUI's dispatchers, which return a timer.
        /// </summary>
        public IDispatcherTimer CreateTimer() => throw new NotSupportedException();

        public IDispatcher GetForCurrentThread() => IsDispatchRequired ? null : this;

        private sealed class Kontext(UiThread ui) : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => ui.Post(() => d(state));
        }
    }
}
