/*
 * Event data carrying one USB COM port and a settable timestamp taken from the local clock when
 * the object is built.
 */
using System;

namespace ObreLin.Device
{
    public class GtPortEventArgs : EventArgs
    {
        public UsbComPort Port { get; }
        /// <summary>
        /// The Tick of calling DateTime.Now
        /// </summary>
        public long Timestamp { get; set; }

        public GtPortEventArgs(UsbComPort port)
        {
            Port = port;
            Timestamp = DateTime.Now.Ticks;
        }
    }
}
