/*
 * Wraps a native list of mount points for a device path from LLHelpers.dll: the constructor gets a
 * handle, Count and MountPoint(index) query it, and the finalizer frees it.
 */
namespace NetFSTools
{
  using System;
  using System.Runtime.InteropServices;

  public class MountPoints
  {
    [DllImport("LLHelpers.dll", CallingConvention=CallingConvention.Cdecl, CharSet=CharSet.Ansi)]
    private static extern IntPtr GetDiskMountPoints(string devicePath);

    [DllImport("LLHelpers.dll", CallingConvention=CallingConvention.Cdecl)]
    private static extern void FreeDiskMountPoints(IntPtr mountPointsObj);

    [DllImport("LLHelpers.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern uint MountPointCount(IntPtr mountPointsObj);

    /// <summary>
    /// Strings come back as Unicode, while the device path is passed in as ANSI.
    /// </summary>
    [DllImport("LLHelpers.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private static extern string MountPoint(IntPtr mountPointsObj, uint index);


    private IntPtr mountPointsObj;

    public MountPoints(string devicePath)
    {
      mountPointsObj = GetDiskMountPoints(devicePath);
    }

    /// <summary>
    /// The handle is freed only when the garbage collector finalizes the object; there is no
    /// explicit dispose.
    /// </summary>
    ~MountPoints()
    {
      FreeDiskMountPoints(mountPointsObj);
    }

    public uint Count => MountPointCount(mountPointsObj);

    public string MountPoint(uint index)
    {
      string resultPath = MountPoint(mountPointsObj, index);
      return resultPath;
    }
  }

}
