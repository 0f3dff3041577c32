// Stand-in for the WinRT types the Alarm's packaged startup path uses (Windows.ApplicationModel
// StartupTask and AppInstance, Windows.Foundation IAsyncOperation), which Windows projects into .NET
// and no package served here carries. It answers as Windows does for a process without package
// identity: every call needs the package's manifest, so each fails with APPMODEL_ERROR_NO_PACKAGE.
using System;
using System.Threading;

namespace Windows.Foundation
{
    public enum AsyncStatus { Started = 0, Completed = 1, Canceled = 2, Error = 3 }

    public delegate void AsyncOperationCompletedHandler<TResult>(IAsyncOperation<TResult> asyncInfo, AsyncStatus asyncStatus);

    public interface IAsyncOperation<TResult>
    {
        AsyncOperationCompletedHandler<TResult> Completed { get; set; }
        AsyncStatus Status { get; }
        Exception ErrorCode { get; }
        TResult GetResults();
        void Cancel();
    }

    // An operation that runs on the thread pool; a Completed handler set after it ended is called at
    // once, and GetResults throws the error of a failed one, as WinRT's do.
    internal sealed class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        private readonly object gate = new object();
        private AsyncOperationCompletedHandler<TResult> completed;
        private AsyncStatus status;
        private Exception error;
        private TResult result;

        public AsyncOperation(Func<TResult> work)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                AsyncStatus s;
                try { result = work(); s = AsyncStatus.Completed; }
                catch (Exception ex) { error = ex; s = AsyncStatus.Error; }
                AsyncOperationCompletedHandler<TResult> h;
                lock (gate) { if (status != AsyncStatus.Started) return; status = s; h = completed; }
                if (h != null) h(this, s);
            });
        }

        // A canceled operation ends at once as Canceled; its work's late result is dropped.
        public void Cancel()
        {
            AsyncOperationCompletedHandler<TResult> h;
            lock (gate) { if (status != AsyncStatus.Started) return; status = AsyncStatus.Canceled; h = completed; }
            if (h != null) h(this, AsyncStatus.Canceled);
        }

        public AsyncOperationCompletedHandler<TResult> Completed
        {
            get { return completed; }
            set
            {
                AsyncStatus s;
                lock (gate)
                {
                    if (completed != null) throw new InvalidOperationException("A method was called at an unexpected time.");
                    completed = value;
                    s = status;
                }
                if (s != AsyncStatus.Started && value != null) value(this, s);
            }
        }

        public AsyncStatus Status { get { lock (gate) return status; } }
        public Exception ErrorCode { get { lock (gate) return error; } }

        public TResult GetResults()
        {
            AsyncStatus s = Status;
            if (s == AsyncStatus.Error) throw error;
            if (s != AsyncStatus.Completed) throw new InvalidOperationException("A method was called at an unexpected time.");
            return result;
        }
    }
}

namespace Windows.ApplicationModel
{
    using Windows.ApplicationModel.Activation;
    using Windows.Foundation;

    public enum StartupTaskState { Disabled = 0, DisabledByUser = 1, Enabled = 2, DisabledByPolicy = 3, EnabledByPolicy = 4 }

    public sealed class StartupTask
    {
        private StartupTask() { }

        // The task is looked up in the package's manifest, which a process without identity has none of.
        public static IAsyncOperation<StartupTask> GetAsync(string taskId)
        {
            return new AsyncOperation<StartupTask>(delegate { throw Package.NoIdentity(); });
        }

        // Unreachable here: GetAsync never hands out a task without a package.
        public StartupTaskState State { get { throw Package.NoIdentity(); } }
        public IAsyncOperation<StartupTaskState> RequestEnableAsync() { throw Package.NoIdentity(); }
        public void Disable() { throw Package.NoIdentity(); }
    }

    public static class AppInstance
    {
        public static IActivatedEventArgs GetActivatedEventArgs() { throw Package.NoIdentity(); }
    }

    internal static class Package
    {
        private const int NoPackageHResult = unchecked((int)0x80073D54);   // HRESULT_FROM_WIN32(APPMODEL_ERROR_NO_PACKAGE)

        // This process has no package identity (the Windows API stand-in says the same); the .NET
        // projection turns this HRESULT into InvalidOperationException with the system's text.
        public static Exception NoIdentity()
        {
            Exception e = new InvalidOperationException("The process has no package identity. (Exception from HRESULT: 0x80073D54)");
            typeof(Exception).GetProperty("HResult").GetSetMethod(true).Invoke(e, new object[] { NoPackageHResult });
            return e;
        }
    }
}

namespace Windows.ApplicationModel.Activation
{
    public enum ActivationKind { Launch = 0, StartupTask = 1020 }

    public interface IActivatedEventArgs
    {
        ActivationKind Kind { get; }
    }
}
