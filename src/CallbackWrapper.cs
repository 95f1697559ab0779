/*
 * Holds event flags and string, bool and int payloads for a Port. ChangeToMainThread has the
 * EventHandler shape, ignores both of its arguments and passes this wrapper to the parent Port's
 * DoEvent.
 */
using System;

namespace SerialNET
{
    internal class CallbackWrapper
    {
        internal bool DoOnRead;
        internal bool DoOnCTS;
        internal bool DoOnDSR;
        internal bool DoOnRI;
        internal bool DoOnDCD;
        internal bool DoOnForceClose;
        internal bool DoOnWritten;
        internal string StringData;
        internal bool BoolData;
        internal int IntData;

        private Port m_parent;
        internal CallbackWrapper(Port parent)
        {
            m_parent = parent;
        }

        internal void ChangeToMainThread(object o, EventArgs ea)
        {
            m_parent.DoEvent(this);
        }
    }
}
