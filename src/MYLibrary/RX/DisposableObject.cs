using System;
using System.Reactive.Disposables;

namespace MYLibrary.RX
{
    /// <summary>
    /// Owns the disposables handed to it with DisposeWith and disposes them with itself.
    /// </summary>
    public class DisposableObject : IDisposable
    {
        internal CompositeDisposable Disposables { get; } = new CompositeDisposable();

        public virtual void Dispose()
        {
            Disposables.Dispose();
        }
    }
}
