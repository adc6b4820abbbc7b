using System.Windows.Forms;
using SDK = Microsoft.Win32.SafeHandles;

namespace NetFSTools
{
}
