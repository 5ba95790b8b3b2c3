/*
 * Runs work on the add-in's UI thread from any thread and hands the outcome back as a Task.
 * NeedsUiMarshal decides whether the caller is already on that thread. If so, the work runs
 * inline; if not, PostToUi queues it through the agent's SynchronizationContext, or else its
 * Control. A TaskCompletionSource carries the result, exception or cancellation back. Whichever of
 * these settles first wins, and later attempts are ignored.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ExcelAddIn1
{
    internal static class ExcelAgentUiBridge
    {
        /// <summary>
        /// Wraps the Action so it returns null and reuses the generic path.
        /// </summary>
        public static Task RunOnUiAsync(Action work, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (work == null)
            {
                throw new ArgumentNullException(nameof(work));
            }

            return InvokeOnUiAsync(new Func<object>(() =>
            {
                work.Invoke();
                return null;
            }), cancellationToken);
        }

        public static Task<T> InvokeOnUiAsync<T>(Func<T> work, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (work == null)
            {
                throw new ArgumentNullException(nameof(work));
            }

            // Already on the UI thread, so the work runs synchronously; an exception is thrown
            // straight from this call rather than returned as a faulted task.
            if (!NeedsUiMarshal())
            {
                return Task.FromResult(work());
            }

            TaskCompletionSource<T> tcs = new TaskCompletionSource<T>();
            // The task is cancelled as soon as the token fires, even if the queued work later
            // runs; the TrySet calls make sure only the first outcome counts.
            if (cancellationToken.CanBeCanceled)
            {
                cancellationToken.Register(new Action(() => { tcs.TrySetCanceled(cancellationToken); }));
            }

            PostToUi(new Action(() =>
            {
                // A token already cancelled before the queued work starts means the work is never
                // run.
                if (cancellationToken.IsCancellationRequested)
                {
                    tcs.TrySetCanceled(cancellationToken);
                    return;
                }

                try
                {
                    tcs.TrySetResult(work());
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            }));

            return tcs.Task;
        }

        public static Task<T> InvokeOnUiAsync<T>(Func<Task<T>> work, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (work == null)
            {
                throw new ArgumentNullException(nameof(work));
            }

            if (!NeedsUiMarshal())
            {
                // Inline case: the work's own task is returned as it is, with no cancellation
                // wiring.
                return work();
            }

            TaskCompletionSource<T> tcs = new TaskCompletionSource<T>();
            if (cancellationToken.CanBeCanceled)
            {
                cancellationToken.Register(new Action(() => { tcs.TrySetCanceled(cancellationToken); }));
            }

            // The async lambda is posted as an Action; ConfigureAwait(true) resumes on the UI
            // context after the await, and results or exceptions reach the caller only through
            // tcs.
            PostToUi(new Action(async () =>
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    tcs.TrySetCanceled(cancellationToken);
                    return;
                }

                try
                {
                    T result = await work().ConfigureAwait(true);
                    tcs.TrySetResult(result);
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            }));

            return tcs.Task;
        }

        /// <summary>
        /// The context is preferred over the control; with neither available, the work runs on the
        /// calling thread. Null work is ignored.
        /// </summary>
        public static void PostToUi(Action work)
        {
            if (work == null)
            {
                return;
            }

            ThisAddIn addIn = Globals.ThisAddIn;
            SynchronizationContext context = addIn != null ? addIn.AgentUiContext : null;
            if (context != null)
            {
                context.Post(_ => work(), null);
                return;
            }

            Control control = addIn != null ? addIn.AgentUiControl : null;
            if (control != null)
            {
                // BeginInvoke queues the work without waiting for it; on the control's own thread
                // the work runs at once.
                if (control.InvokeRequired)
                {
                    control.BeginInvoke(work);
                }
                else
                {
                    work();
                }

                return;
            }

            work();
        }

        /// <summary>
        /// Checks the control first, then compares the context by reference with the current one.
        /// With no add-in, no marshalling is needed.
        /// </summary>
        private static bool NeedsUiMarshal()
        {
            ThisAddIn addIn = Globals.ThisAddIn;
            if (addIn == null)
            {
                return false;
            }

            Control control = addIn.AgentUiControl;
            if (control != null)
            {
                return control.InvokeRequired;
            }

            SynchronizationContext context = addIn.AgentUiContext;
            return context != null && SynchronizationContext.Current != context;
        }
    }
}
