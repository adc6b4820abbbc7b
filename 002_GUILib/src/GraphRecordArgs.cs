/*
 * Carries the mouse button of a graph click together with the lba and timeout that the graph
 * reports for the clicked column. ScanGraph builds it, and the values are read-only afterwards.
 */
using System;
using System.Windows.Forms;

namespace GUILib
{
    public class GraphRecordArgs : EventArgs
    {
        private long lba;
        private int timeout_ms;
        private MouseButtons mouseButtons;
        public GraphRecordArgs(MouseButtons mb, long Lba, int TimeoutMs)
        {
            this.mouseButtons = mb;
            this.lba = Lba;
            this.timeout_ms = TimeoutMs;
        }

        public long Lba
        {
            get { return this.lba; }
        }
        public int TimeoutMs
        {
            get { return this.timeout_ms; }
        }

        public MouseButtons MouseButtons
        {
            get { return this.mouseButtons; }
        }
    }
}
