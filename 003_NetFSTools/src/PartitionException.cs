/*
 * Exception whose message always starts with "Invalid MBR sector: " followed by the given text.
 */
using System;

namespace NetFSTools
{
    public class PartitionException : Exception
    {
        public PartitionException(string Message): base("Invalid MBR sector: " + Message)
        {

        }
    }

}
