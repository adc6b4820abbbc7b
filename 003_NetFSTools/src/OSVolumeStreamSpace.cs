using SysComp = System.ComponentModel;
using SDK = Microsoft.Win32.SafeHandles;

namespace NetFSTools
{
}
