/*
 * Wraps a COM converter that is created from a fixed class id and initialized in the constructor.
 * Dispose stops any conversion, disposes the converter, then releases the COM reference until its
 * count reaches zero. Errors from the stop and dispose calls are swallowed, so the release always
 * runs.
 */
using System;
using DirectShowLib;
using System.Runtime.InteropServices;

namespace dvr2wmv
{
	public class DVR2WMV : IDisposable
	{
		/// <summary>
		/// A public field that callers use directly to drive the conversion.
		/// </summary>
		public ICDvr2WMV Convertor;
		
		public DVR2WMV()
		{
			Convertor = (ICDvr2WMV)DirectShowLib.Utils.FilterGraphTools.CreateComObjectFromClsid(new Guid("3EBC8DFD-87ED-4E41-B02A-ADC97C0F8FC1"));
			// Initialize is called right away, so the converter is ready for use once construction
			// returns.
			Convertor.Initialize();
		}

        #region IDisposable Members
        private bool _disposed = false;

        /// <summary>
        /// Call to manually dispose of this class
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
        }
        #endregion

        #region Destructors
        /// <summary>
        /// Only the first Dispose(true) does any work, and _disposed blocks repeats.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (disposing && !this._disposed)
            {
                // ReleaseComObject returns the remaining reference count, so the loop below runs
                // until every reference held by this wrapper is released.
                if (this.Convertor != null)
                {
                    try 
                    { 
                        Convertor.StopConversion(); 
                    } 
                    catch {}
                    try
                    {
                        Convertor.Dispose();
                    }
                    catch {}
                    while (Marshal.ReleaseComObject(this.Convertor) > 0) ;
                }

                this._disposed = true;
            }

            // SuppressFinalize runs on every call, including repeated ones.
            GC.SuppressFinalize(this);
        }
        #endregion

    }
}
