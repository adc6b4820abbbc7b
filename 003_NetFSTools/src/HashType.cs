/*
 * Names six digest algorithms: MD5, SHA-1 and four SHA-2 sizes.
 */
using SysComp = System.ComponentModel;

namespace NetFSTools
{
    public enum HashType
    {
        htMD5,
        htSHA1,
        htSHA224,
        htSHA256,
        htSHA384,
        htSHA512,
    }
}
