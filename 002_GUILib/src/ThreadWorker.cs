/*
 * Base class for thread jobs whose Start takes no argument and forwards to the inherited Start
 * overload with null.
 */
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows;
using NetFSTools;

namespace GUILib
{
    public abstract class ThreadWorker : ManagableThreadJob
    {
        public void Start()
        {
            this.Start(null);
        }
    }
}
