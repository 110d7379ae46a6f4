// Stand-in for the Windows Runtime's async operations (Windows.Foundation) and the AsTask and
// GetAwaiter extensions that CsWinRT puts in System; each operation runs on a .NET Task.
using System.Runtime.CompilerServices;
using Windows.Foundation;

namespace Windows.Foundation
{
    public interface IAsyncInfo
    {
        void Cancel();
    }

    public interface IAsyncAction : IAsyncInfo;

    public interface IAsyncOperation<TResult> : IAsyncInfo;

    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    internal sealed class Operation<T> : IAsyncOperation<T>, IAsyncAction
    {
        private readonly CancellationTokenSource cancellation = new();

        internal Operation(Func<CancellationToken, Task<T>> start) => Task = start(cancellation.Token);

        internal Task<T> Task { get; }

        public void Cancel() => cancellation.Cancel();
    }

    internal static class Operation
    {
        internal static Operation<T> From<T>(T value) => new(_ => Task.FromResult(value));

        internal static Operation<T> Run<T>(Func<CancellationToken, Task<T>> start) => new(start);

        internal static Operation<bool> Action(Func<CancellationToken, Task> start) =>
            new(async cancel => { await start(cancel); return true; });
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        /// <summary>
        /// Only casts to this stub's own Operation, so any other implementation throws
        /// InvalidCastException, whereas CsWinRT's AsTask adapts any operation.
        /// </summary>
        public static Task<T> AsTask<T>(this IAsyncOperation<T> operation) => ((Operation<T>)operation).Task;

        public static Task AsTask(this IAsyncAction action) => ((Operation<bool>)action).Task;

        public static TaskAwaiter<T> GetAwaiter<T>(this IAsyncOperation<T> operation) => operation.AsTask().GetAwaiter();

        public static TaskAwaiter GetAwaiter(this IAsyncAction action) => action.AsTask().GetAwaiter();
    }
}
