// Stand-in for MvvmCross's DisposeIfDisposable extension (MvvmCross.Base).
using System;

namespace MvvmCross.Base
{
    public static class MvxDisposableExtensions
    {
        public static void DisposeIfDisposable(this object thing)
        {
            (thing as IDisposable)?.Dispose();
        }
    }
}
