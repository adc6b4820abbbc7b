using SysComp = System.ComponentModel;

namespace NetFSTools
{
}
