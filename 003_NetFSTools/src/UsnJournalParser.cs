using System.Security.Cryptography;

namespace NetFSTools
{
}
