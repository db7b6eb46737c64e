/*
 * Carries an unrequested message to event handlers: its kind plus the low and high address bytes
 * taken from the frame. The one-argument constructor leaves both address bytes at 0.
 */
using System;

namespace XpressnetLib
{
    public enum XpressnetMessage {AnotherDevice}

    public class XpressnetArgs : EventArgs
    {
        private XpressnetMessage message;
        private byte addrLow;
        private byte addrHi;

        public XpressnetArgs(XpressnetMessage m, byte low, byte hi)
        {
            message = m;
            addrLow = low;
            addrHi = hi;
        }
        public XpressnetArgs(XpressnetMessage m)
        {
            message = m;
        }

        public XpressnetMessage Message()
        {
            return message;
        }
        public byte AddressLow()
        {
            return addrLow;
        }
        public byte AddressHi()
        {
            return addrHi;
        }
    }


}
