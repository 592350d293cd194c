// Stand-in for the Windows Runtime Bluetooth LE API (Windows.Foundation), so that GarvaTor builds
// and runs where there is no Windows. The Windows SDK replaces it on Windows.
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    public enum AsyncStatus { Started, Completed }

    public delegate void AsyncOperationCompletedHandler<TResult>(IAsyncOperation<TResult> asyncInfo, AsyncStatus asyncStatus);

    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public interface IAsyncOperation<TResult>
    {
        AsyncOperationCompletedHandler<TResult> Completed { get; set; }
        TResult GetResults();
        TaskAwaiter<TResult> GetAwaiter();
    }

    /// <summary>
    /// An operation of the stand-in: its result is there as soon as it is made, so a Completed
    /// handler runs at once and an await goes on without waiting.
    /// </summary>
    internal class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        readonly TResult result;
        AsyncOperationCompletedHandler<TResult> completed;

        public AsyncOperation(TResult result)
        {
            this.result = result;
        }

        public AsyncOperationCompletedHandler<TResult> Completed
        {
            get { return completed; }
            set
            {
                completed = value;
                value(this, AsyncStatus.Completed);
            }
        }

        public TResult GetResults()
        {
            return result;
        }

        public TaskAwaiter<TResult> GetAwaiter()
        {
            return Task.FromResult(result).GetAwaiter();
        }
    }
}
