/*
 * Gives each repository one composite disposable: subclasses register items at its front or back,
 * and disposing the repository disposes the whole composite.
 */
using System;
using Telbenix.Utility;

namespace Telbenix.Root {
  public abstract class RootRepositoryBase : IDisposable {
    private readonly SafeCompositeDisposable _safeCompositeDisposable = new();

    /// <summary>
    /// Implemented explicitly, so callers must go through an IDisposable reference to dispose a
    /// repository.
    /// </summary>
    void IDisposable.Dispose() {
      _safeCompositeDisposable.Dispose();
    }

    protected void AddToFirstDisposable(IDisposable disposable) {
      _safeCompositeDisposable.AddFirst(disposable);
    }

    protected void AddToLastDisposable(IDisposable disposable) {
      _safeCompositeDisposable.AddLast(disposable);
    }
  }
}
