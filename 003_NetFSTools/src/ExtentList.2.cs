/*
 * Keeps a sorted list of disjoint extents, each giving a VCN, a tag and a length, and keeps
 * running summaries beside it: lowest and highest VCN, total mapped length and fragment count.
 * AddMapping updates these summaries on every insert. Extend, MergeExtentLists,
 * CreateReversedByTag and ExtentsFromBitSpace all add through AddMapping, so sorting and overlap
 * rejection happen in one place. MappingIndexFor searches the sorted order by VCN, while Overlaps
 * scans linearly. Clone and the serialization pair copy the summaries as stored instead of
 * recomputing them, so these must stay consistent with the list.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Runtime.Serialization;

namespace NetFSTools
{
    [Serializable]
    public class ExtentList : System.Collections.Generic.IEnumerable<Extent>, System.ICloneable, ISerializable
    {
        /// <summary>
        /// Sorted by VCN with no two extents overlapping. AddMapping enforces this on insert, while
        /// Clone and deserialization fill it from a list that already holds it.
        /// </summary>
        private List<Extent> __Extents;
        /// <summary>
        /// Number of maximal runs of touching extents; an extent that ends exactly where the next
        /// begins does not start a new fragment. Example: [0,10) and [20,30) give 2, and adding
        /// [10,20) joins them into 1.
        /// </summary>
        private int __FragmentCount;
        /// <summary>
        /// Both stay INVALID_CLUSTER until the first extent is added. HighestVCN is inclusive, the
        /// last mapped VCN rather than one past it.
        /// </summary>
        private ulong __LowestVCN = ExtentList.INVALID_CLUSTER;
        private ulong __HighestVCN = ExtentList.INVALID_CLUSTER;
        /// <summary>
        /// Sum of all extent lengths, with gaps between extents not counted.
        /// </summary>
        private ulong __MappingLength;
        public const ulong INVALID_CLUSTER = ulong.MaxValue;
        public const ulong NONE_CLUSTER = ulong.MaxValue - 1;

        public ExtentList()
        {
            __Extents = new List<Extent>();
        }

        /// <summary>
        /// Sorts contained mapping by keys and creates a new list
        /// where keys and tags exchange places
        /// </summary>
        /// <returns>new sorted extent list with keys and tags reversed</returns>
        public ExtentList CreateReversedByTag()
        {
            // Each extent's tag becomes the key and its VCN the tag. Adding through AddMapping
            // sorts the result by former tag and throws ExtentException if two tag ranges overlap.
            ExtentList L = new ExtentList();

            foreach (Extent X in __Extents)
            {
                L.AddMapping(new Extent(X.Tag, X.VCN, X.Length));
            }

            return L;
        }

        public void AddMapping(ulong vcn, ulong tag, ulong length)
        {
            this.AddMapping(new Extent(vcn, tag, length));
        }

        public void AddMapping(Extent extent)
        {
            // Zero-length extents are rejected before any state changes.
            if (extent.Length == 0)
                throw new ExtentException("Invalid extent: " + extent);

            if (this.Count > 0)
            {
                // Check that the mapping is disjoint
                int i2 = Count - 1;
                // Walks back from the end while the new VCN is smaller, so after the increment i2
                // is the index of the first extent with a larger VCN. An equal VCN stops the walk,
                // and the extent with that VCN then fails the overlap check. Appending in
                // ascending order costs one comparison.
                while (i2 >= 0 && extent.VCN < __Extents[i2].VCN) 
                    i2--;
                i2++;

                if (i2 == 0)
                {
                    // new lowest key
                    ulong d = extent.VCN + extent.Length;
                    Extent k = __Extents[0];
                    if (d > k.VCN)
                        throw new ExtentException("Overlapping extents: " + extent + " and " + __Extents[0]);

                    __Extents.Insert(0, extent);
                    // A gap between the new end and the old first extent starts a new fragment; if
                    // the ends touch, the new extent joins the first fragment.
                    if (d != k.VCN)
                        this.__FragmentCount++;

                    this.__LowestVCN = extent.VCN;
                }
                else if (i2 >= this.Count)
                {
                    // new highest key
                    Extent X = __Extents[i2 - 1];
                    ulong P = X.VCN + X.Length;
                    if (P > extent.VCN)
                        throw new ExtentException("Overlapping extents: " + extent + " and " + X);

                    __Extents.Add(extent);
                    if (P != extent.VCN)
                        this.__FragmentCount++;

                    // Inclusive last VCN: VCN 100 with length 8 gives 107.
                    this.__HighestVCN = extent.VCN + extent.Length - 1;
                }
                else
                {
                    // new middle key
                    bool hole1 = false,
                        hole2 = false;

                    // ptr to key before
                    Extent X = __Extents[i2 - 1];
                    ulong c = X.VCN + X.Length;
                    if (c > extent.VCN)
                        throw new ExtentException("Overlapping extents: " + extent + " and " + X);
                    
                    // Despite their names, hole1 and hole2 are true when the new extent touches
                    // that neighbour with no gap.
                    if (c == extent.VCN)
                        hole1 = true;

                    // ptr to key after
                    X = __Extents[i2];
                    c = extent.VCN + extent.Length;
                    if (c > X.VCN)
                        throw new ExtentException("Overlapping extents: " + extent + " and " + X);
                    
                    if (c == X.VCN) 
                        hole2 = true;

                    __Extents.Insert(i2, extent);

                    // Touching both neighbours bridges two fragments into one, touching neither
                    // adds a fragment, and touching just one leaves the count unchanged.
                    if (hole1 && hole2)
                        this.__FragmentCount--;
                    else
                        if (!hole1 && !hole2)
                            this.__FragmentCount++;
                }
            }
            else
            {
                // The first extent is both lowest and highest and forms one fragment.
                this.__Extents.Add(extent);
                this.__LowestVCN = extent.VCN;
                this.__HighestVCN = extent.VCN + extent.Length - 1;
                this.__FragmentCount = 1;
            }

            // Reached only after every overlap check has passed, so a rejected extent leaves the
            // length unchanged.
            this.__MappingLength += extent.Length;
        }

        /// <summary>
        /// Adds extents one at a time. If one overlaps, ExtentException propagates and the extents
        /// already added stay in this list.
        /// </summary>
        public void Extend(ExtentList EL)
        {
            foreach (Extent X in EL) 
                this.AddMapping(X);
        }

        /// <summary>
        /// Returns the index of the extent holding VCN, or -1 when none does. For an empty list
        /// right starts at -1 and the loop never runs.
        /// </summary>
        public int MappingIndexFor(ulong VCN)
        {
            int left = 0;
            int right = this.Count - 1;
            
            // Each pass tests both ends, then the middle, then narrows from both sides. Example:
            // extents [0,10),[20,30),[40,50),[60,70) and VCN 45 test ends 0 and 3; middle 1 ends
            // at 30, so left becomes 1 and right 2, and the next pass tests extent 2 with HasVCN.
            while (left <= right)
            {
                if (__Extents[left].HasVCN(VCN))
                    return left;

                if (__Extents[right].HasVCN(VCN))
                    return right;

                int middle = (left + right) >> 1;
                
                // With two or fewer extents in range the middle equals an end that was just
                // tested, so nothing is left to search.
                if (middle == left || middle == right)
                    break;

                Extent middleEx = __Extents[middle];

                if (VCN > middleEx.VCN)
                    if (VCN < middleEx.VCN + middleEx.Length)
                        return middle;
                    else
                    {
                        left = middle;
                        right--;
                    }
                else
                    if (VCN < middleEx.VCN)
                    {
                        right = middle;
                        left++;
                    }
                    else
                        return middle;
            
            }

            return -1;
        }

        public int FragmentCount { get { return this.__FragmentCount; } }

        public ulong LowestVCN { get { return this.__LowestVCN; } }

        public ulong HighestVCN { get { return this.__HighestVCN; } }

        public ulong MappingLength { get { return this.__MappingLength; } }

        /// <summary>
        /// The two sentinel values are printed by name rather than as large numbers.
        /// </summary>
        public static string VcnToString(ulong vcn)
        {
            if (vcn == ExtentList.INVALID_CLUSTER)
                return "INVALID_CLUSTER";
            if (vcn == ExtentList.NONE_CLUSTER)
                return "NONE_CLUSTER";

            return vcn.ToString();
        }

        public override string ToString()
        {
            return "ExtentList(Count: " + Count + "; Fragments: "
                + FragmentCount + "; LVCN: " + VcnToString(LowestVCN) + "; HVCN: "
                + VcnToString(HighestVCN) + ")";
        }

        public int Count { get { return __Extents.Count; } }
        public Extent this[int index] { get { return __Extents[index]; } }

        /// <summary>
        /// Adds the extents of B to a copy of A
        /// </summary>
        /// <param name="A"></param>
        /// <param name="B"></param>
        /// <returns>A new sorted extent list</returns>
        public static ExtentList MergeExtentLists(ExtentList A, ExtentList B)
        {
            // Cloning leaves A unchanged. An overlap between A and B throws from AddMapping, and
            // the partly built copy is dropped.
            ExtentList AB = (ExtentList)A.Clone();

            foreach (Extent X in B)
                AB.AddMapping(X);

            return AB;
        }

        public static ExtentList operator +(ExtentList A, ExtentList B)
        {
            return MergeExtentLists(A, B);
        }
        
        public bool Overlaps(Extent E)
        {
            // Linear scan using Extent.Overlaps; the sorted order is not used here.
            foreach (Extent X in __Extents)
                if (X.Overlaps(E))
                    return true;

            return false;
        }

        public bool Overlaps(ExtentList EL)
        {
            foreach (Extent E in EL) 
                if (Overlaps(E))
                    return true;
            return false;
        }

        public static bool IsOverlapped(ExtentList A, ExtentList B)
        {
            return A.Overlaps(B);
        }

        /// <summary>
        /// Turns each run of bits equal to FilterValue into one extent keyed by the run's first bit
        /// index and tagged with TagValue. Example: bits 0011100 with FilterValue true give one
        /// extent at 2 of length 3.
        /// </summary>
        public static ExtentList ExtentsFromBitSpace(IBitSpace BitSpace, bool FilterValue, ulong TagValue)
        {
            ExtentList Result = new ExtentList();

            ulong i = 0, BitCount = BitSpace.BitCount;

            while (i < BitCount)
            {
                // Moves i to the next bit equal to FilterValue; if there is none the scan ends.
                if (!BitSpace.FindBitFrom(i, FilterValue, ref i))
                    break;

                ulong f = 0;
                // f becomes the next bit with the opposite value; if there is none the run extends
                // to BitCount.
                if (!BitSpace.FindBitFrom(i, !FilterValue, ref f))
                    f = BitSpace.BitCount;

                Result.AddMapping(
                    new Extent(i, TagValue, f - i)
                    );

                // The next search starts at f, which holds the opposite value, so runs are
                // separated by gaps. Each run is therefore added at the high end as its own
                // fragment.
                i = f;
            }

            return Result;
        }

        public override bool Equals(object obj)
        {
            ExtentList E = (ExtentList)obj;
            
            // Cheap summary fields are compared first, so the element loop runs only when they all
            // match.
            if (E.LowestVCN != this.LowestVCN || E.HighestVCN != this.HighestVCN || E.Count != Count || E.FragmentCount != FragmentCount
                || E.MappingLength != MappingLength)
                return false;
            
            for (int i = 0; i < Count; i++)
            {
                Extent A = this[i];
                Extent B = E[i];

                if (!A.Equals(B))
                    return false;
            }
            return true;
        }

        public IEnumerator<Extent> GetEnumerator()
        {
            return __Extents.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return __Extents.GetEnumerator();
        }

        public object Clone()
        {
            ExtentList New = new ExtentList();
            
            foreach (Extent extent in __Extents)
                New.__Extents.Add((Extent)extent.Clone());
            
            New.__FragmentCount = this.__FragmentCount;
            New.__HighestVCN = this.__HighestVCN;
            New.__LowestVCN = this.__LowestVCN;
            New.__MappingLength = this.__MappingLength;
            
            return New;
        }

        #region ISerializable Members

        /// <summary>
        /// Reads the same keys GetObjectData writes. Renaming a key on one side breaks reading data
        /// written by the other.
        /// </summary>
        public ExtentList(SerializationInfo information, StreamingContext context)
        {
            this.__FragmentCount = information.GetInt32("frgc");
            this.__HighestVCN = information.GetUInt64("hiv");
            this.__LowestVCN = information.GetUInt64("lov");
            this.__MappingLength = information.GetUInt64("mpln");
            
            this.__Extents = (List<Extent>)information.GetValue("extz", typeof(List<Extent>));
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("frgc", this.__FragmentCount);
            info.AddValue("hiv", this.__HighestVCN);
            info.AddValue("lov", this.__LowestVCN);
            info.AddValue("mpln", this.__MappingLength);

            info.AddValue("extz", __Extents);
        }

        #endregion
    }

    
}
