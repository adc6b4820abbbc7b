/*
 * Holds the device a page works with, fixed at construction and read-only after; nothing stops it
 * from being null.
 */
using System.Windows;
using ATADevices;

namespace GUILib
{
    public class PageContext
    {
        private ATADevice currentDevice = null;

        public PageContext(ATADevice CurrentDevice)
        {
            this.currentDevice = CurrentDevice;
        }

        public ATADevice CurrentDevice
        {
            get { return this.currentDevice; }
        }
    }

}
