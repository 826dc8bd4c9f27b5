using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace Wellenor.Common
{
    /// <summary>
    /// Collects what a piece of work must release and releases it in reverse order on Dispose:
    /// COM objects with Marshal.ReleaseComObject, IDisposables with Dispose. Anything else (and null)
    /// is taken and left alone.
    /// </summary>
    public class DisposalCleanup : IDisposable
    {
        private Stack _items = new Stack();

        public void Add(object toDispose)
        {
            if (toDispose != null)
            {
                _items.Push(toDispose);
            }
        }

        /// <summary>
        /// Releases everything even when one item fails; the first failure is thrown at the end.
        /// </summary>
        public void Dispose()
        {
            Exception first = null;
            while (_items.Count > 0)
            {
                object item = _items.Pop();
                try
                {
                    if (Marshal.IsComObject(item))
                    {
                        Marshal.ReleaseComObject(item);
                    }
                    else if (item is IDisposable)
                    {
                        ((IDisposable)item).Dispose();
                    }
                }
                catch (InvalidComObjectException)
                {
                    // Already separated from its COM object: nothing is left to release.
                }
                catch (Exception e)
                {
                    if (first == null)
                    {
                        first = e;
                    }
                }
            }
            if (first != null)
            {
                throw first;
            }
        }
    }
}
