/*
 * Listens for line and buffer events on one text buffer and keeps that buffer, its lines and the
 * event cookies. It also holds an optional ViEmuSense set from outside. Helper methods read the
 * line count and line lengths from the lines and return fallback values when the lines are missing
 * or a call fails. Disposing runs ReleaseResources only on the explicit disposing path.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio;

namespace VSHub
{
    partial class ViEmuListener : IVsTextLinesEvents, Microsoft.VisualStudio.TextManager.Interop.IVsTextBufferEvents, IDisposable
    {
        #region Attributes
        private ViEmuBuffer m_qBuffer;
        private IVsTextLines m_qLines;

        private uint m_iLinesEventsCookie;
        private uint m_iBufferEventsCookie;

        private unsafe nglib.cc* m_pvMarkBanks;

        private ViEmuSense m_qSense;
        #endregion Attributes
        #region Construction
        public ViEmuListener()
        {
            m_qBuffer = null;
            m_qLines = null;
            m_iLinesEventsCookie = 0;
            m_iBufferEventsCookie = 0;

            m_qSense = null;
        }
        #endregion Construction
        #region Accessors
        public IVsTextLines GetLines() { return m_qLines; }
        /*************************************************************
         * Delegation
         ************************************************************/
        public void SetVSSense(ViEmuSense _qSense)
        {
            m_qSense = _qSense;
        }
        public ViEmuSense GetVSSense()
        {
            return m_qSense;
        }
        /// <summary>
        /// Clears only when the given instance is the one held, so removing an older sense leaves a
        /// newer one in place.
        /// </summary>
        public void RemoveVSSense(ViEmuSense _qSense)
        {
            if (m_qSense == _qSense)
            {
                m_qSense = null;
            }
        }
        #endregion Accessors
        #region IVsTextLinesEvents
        public virtual void OnChangeLineAttributes(int iFirstLine, int iLastLine)
        {
            
        }
        #endregion IVsTextLinesEvents
        #region IVsTextBufferEvents
        public virtual void OnNewLanguageService(ref Guid sidLangServiceID)
        {
            try
            {
            }
            catch (Exception e)
            {
                ExceptionHandling.HandleException(e);
            }
        }
        #endregion IVsTextBufferEvents
        #region Helpers
        private uint GetNumLines()
        {
            int iLines;
            uint iRet;
            // The field is read once into a local, so the null check and the call use the same
            // reference.
            IVsTextLines qLines = m_qLines;
            // If there are no lines or the call fails, this reports 1 line rather than 0, so
            // callers always get at least one line.
            iRet = qLines!=null&&qLines.GetLineCount(out iLines)==VSConstants.S_OK?(uint)iLines:1;
            return iRet;
        }
        private uint GetLineLength(uint line)
        {
            int iLen;
            uint iRet;
            IVsTextLines qLines = m_qLines;
            // If there are no lines or the call fails, the length is 0.
            iRet = qLines!=null&&qLines.GetLengthOfLine((int)line,out iLen)==VSConstants.S_OK?(uint)iLen:0;
            return iRet;
        }
        #endregion Helpers
        #region IDisposable
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // With disposing false, as on a finalizer path, nothing is released.
            if (disposing)
            {
                ReleaseResources();
                return;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Resources are already released here, so finalization is suppressed.
            GC.SuppressFinalize(this);
        }
        #endregion IDisposable
    }
}
