/*
 * A bit array addressed by position; FindBitFrom reports through Pos a bit equal to Value.
 */
namespace NetFSTools
{
    public interface IBitSpace
    {
        ulong BitCount { get; }

        bool BitState (ulong BitPos);
        void SetBitState (ulong BitPos, bool BitState);
        bool FindBitFrom (ulong StartPos, bool Value, ref ulong Pos);
    }
}
