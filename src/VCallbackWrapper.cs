/*
 * Holds open, close and data flags and a string payload for a VPort. ChangeToMainThread, shaped as
 * an EventHandler, passes this wrapper to the parent VPort's DoEvent.
 */
using System;

namespace SerialNET
{
    internal class VCallbackWrapper
    {
        internal bool DoOnOpened;
        internal bool DoOnClosed;
        internal bool DoOnDataFromPort;
        internal string StringData;

        private VPort m_parent;
        internal VCallbackWrapper(VPort parent)
        {
            m_parent = parent;
        }

        internal void ChangeToMainThread(object o, EventArgs ea)
        {
            m_parent.DoEvent(this);
        }
    }
}
