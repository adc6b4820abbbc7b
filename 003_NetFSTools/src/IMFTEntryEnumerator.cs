/*
 * Supplies MFT records one at a time as NTFSFileEntry objects.
 */
using System.Collections.Generic;

namespace NetFSTools
{
    public interface IMFTEntryEnumerator
    {
        IEnumerable<NTFSFileEntry> EnumEntries ();
    }
}
