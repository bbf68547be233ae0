/*
 * Subscribes this listener to a legacy text buffer's line and buffer events through COM connection
 * points. It forwards each line-text change, as start, old end and new end positions, to the
 * search of every view of the ViEmuBuffer. Advise must come first: it stores the buffer that
 * OnChangeLineText walks and the cookies that ReleaseResources hands back when unsubscribing.
 */
using System;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

namespace VSHub
{
    partial class ViEmuListener
    {
        /// <summary>
        /// Listens to the buffer's line and buffer events; without legacy lines there is nothing
        /// to listen to.
        /// </summary>
        public void Advise(ViEmuBuffer _qBuffer, IVsTextLines _qLines)
        {
            m_qBuffer = _qBuffer;
            m_qLines = _qLines;
            // Lines that are not a connection point container get no subscriptions, and both
            // cookies keep their earlier values.
            IConnectionPointContainer qContainer = _qLines as IConnectionPointContainer;
            if (qContainer != null)
            {
                m_iLinesEventsCookie = AdviseOn(qContainer, typeof(IVsTextLinesEvents).GUID);
                m_iBufferEventsCookie = AdviseOn(qContainer, typeof(IVsTextBufferEvents).GUID);
            }
        }

        /// <summary>
        /// Each change reaches the search of every view of the buffer, which keeps its highlights
        /// in step with the text.
        /// </summary>
        public virtual void OnChangeLineText(TextLineChange[] pTextLineChange, int fLast)
        {
            // An exception goes to ExceptionHandling instead of back to the event source. Changes
            // after the failing one in the same call are not forwarded.
            try
            {
                foreach (TextLineChange change in pTextLineChange)
                {
                    ViEmuPos start = new ViEmuPos((uint)change.iStartLine, (uint)change.iStartIndex);
                    ViEmuPos oldEnd = new ViEmuPos((uint)change.iOldEndLine, (uint)change.iOldEndIndex);
                    ViEmuPos newEnd = new ViEmuPos((uint)change.iNewEndLine, (uint)change.iNewEndIndex);
                    // ToArray copies the views, so a view added or removed while a search is
                    // notified does not break the loop.
                    foreach (ViEmuView qView in m_qBuffer.GetViews().ToArray())
                    {
                        qView.Search.NotifyBufferChange(start, oldEnd, newEnd);
                    }
                }
            }
            catch (Exception e)
            {
                ExceptionHandling.HandleException(e);
            }
        }

        /// <summary>
        /// Stops listening.
        /// </summary>
        private void ReleaseResources()
        {
            IConnectionPointContainer qContainer = m_qLines as IConnectionPointContainer;
            if (qContainer != null)
            {
                UnadviseOn(qContainer, typeof(IVsTextLinesEvents).GUID, ref m_iLinesEventsCookie);
                UnadviseOn(qContainer, typeof(IVsTextBufferEvents).GUID, ref m_iBufferEventsCookie);
            }
            m_qLines = null;
        }

        uint AdviseOn(IConnectionPointContainer _qContainer, Guid _guidEvents)
        {
            IConnectionPoint qPoint;
            // Stays 0 when the container has no point for these events; UnadviseOn reads 0 as not
            // subscribed.
            uint iCookie = 0;
            _qContainer.FindConnectionPoint(ref _guidEvents, out qPoint);
            if (qPoint != null)
            {
                qPoint.Advise(this, out iCookie);
            }
            return iCookie;
        }

        static void UnadviseOn(IConnectionPointContainer _qContainer, Guid _guidEvents, ref uint _iCookie)
        {
            IConnectionPoint qPoint;
            _qContainer.FindConnectionPoint(ref _guidEvents, out qPoint);
            if (qPoint != null && _iCookie != 0)
            {
                qPoint.Unadvise(_iCookie);
            }
            // The cookie is zeroed in every case, so a second ReleaseResources call unadvises
            // nothing.
            _iCookie = 0;
        }
    }
}
