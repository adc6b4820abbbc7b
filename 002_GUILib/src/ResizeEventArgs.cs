/*
 * Carries a control's new width and height to ResizeEvent subscribers; ScanGraph raises it only
 * for nonzero sizes.
 */
using System;
using System.Windows.Forms;

namespace GUILib
{
    public class ResizeEventArgs : EventArgs
    {
        private int width;
        private int height;

        public ResizeEventArgs(int Width, int Height)
        {
            this.width = Width;
            this.height = Height;
        }

        public int Width
        {
            get { return this.width; }
        }

        public int Height
        {
            get { return this.height; }
        }
    }
}
