/*
 * Scans a linear space one sector at a time and asks every registered validator whether each
 * sector is a known file-system structure. FSScanner runs as a background job that takes filled
 * buffers from a ThreadedSpaceReader, walks each buffer in sector-sized windows and records hits
 * in a shared FSScannerContext. Hits are stored as file signatures, directory signatures,
 * structures grouped by class, and file or directory placements reported by
 * IFileInformationProvider validators. The context can be saved and loaded with BinaryFormatter,
 * with loading limited by a type-checking binder. Its Validate method re-reads up to 255 recorded
 * sectors and returns an invalid ratio scaled to 0–255. ResourceQueue is a bounded blocking queue
 * built from two semaphores.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace NetFSTools
{
    /// <summary>
    /// Bounded producer/consumer queue: __EnqueueSemaphore counts free slots and __DequeueSemaphore
    /// counts queued items. Enqueue therefore blocks while ResourceCount items are waiting, and
    /// Dequeue blocks while the queue is empty.
    /// </summary>
    public class ResourceQueue<T>
    {
        private Semaphore __EnqueueSemaphore;
        private Semaphore __DequeueSemaphore;
        private Queue<T> __RelatedQueue = new Queue<T>();

        public ResourceQueue(uint ResourceCount)
        {
            // Both semaphores share the same maximum, so the item count never exceeds
            // ResourceCount. A ResourceCount of 0 is refused by the Semaphore constructor, which
            // needs a maximum of at least 1.
            __EnqueueSemaphore = new Semaphore((int)ResourceCount, (int)ResourceCount);
            __DequeueSemaphore = new Semaphore(0, (int)ResourceCount);
        }

        public int Count
        {
            get 
            {
                return __RelatedQueue.Count;
            }
        }

        public void Enqueue(T Resource)
        {
            __EnqueueSemaphore.WaitOne();
            lock (__RelatedQueue)
            {
                __RelatedQueue.Enqueue(Resource);
            }
            // Released only after the item is in the queue, so a woken consumer always finds
            // something to dequeue.
            __DequeueSemaphore.Release();
        }

        public T Dequeue()
        {
            __DequeueSemaphore.WaitOne();
            T Item;
            lock (__RelatedQueue)
            {
                Item = __RelatedQueue.Dequeue();
            }
            // A slot is freed only after the item has left the queue, keeping the two counts in
            // step.
            __EnqueueSemaphore.Release();
            return Item;
        }
    }

    /// <summary>
    /// A sector number plus the index of the matching validator in a context's Validators list and
    /// the tag that validator produced. The index only has meaning against the context it was
    /// recorded in, because GetValidator looks it up there.
    /// </summary>
    [Serializable]
    public struct FSStructure
    {
        private uint __Sector;
        private uint __Tag;
        private int __ValidatorIndex;

        public FSStructure(uint Sector, int ValidatorIndex, uint TagValue)
        {
            __Sector = Sector;
            __Tag = TagValue;
            __ValidatorIndex = ValidatorIndex;
        }

        public uint Sector
        {
            get { return __Sector; }
        }

        public int ValidatorIndex
        {
            get { return __ValidatorIndex; }
        }

        public FSStructureValidator GetValidator(FSScannerContext Context)
        {
            return Context.Validators[__ValidatorIndex];
        }

        public uint Tag
        {
            get { return __Tag; }
            set { __Tag = value; }
        }
    }

    public class FSScannerContext
    { 
        /// <summary>
        /// Holds every persisted part of the context in one object for Save and the loading
        /// constructor. Both must assign the same fields.
        /// </summary>
        [Serializable]
        internal struct ScannerContextData
        {
            public Dictionary<EStructureClass, PooledStorage<FSStructure>> StructuresByClass;
            public Dictionary<int, PooledStorage<uint>> FileSignatureSectors;
            public Dictionary<int, PooledStorage<uint>> FilePlacementSectors;
            public Dictionary<int, PooledStorage<uint>> DirectoryPlacementSectors;
            public Dictionary<int, PooledStorage<FSDirectorySignatureInfo>> DirectorySignatures;
            public List<FSStructureValidator> Validators;
            public uint SectorSize;
            public PooledStorage<PartitionInfo> Partitions;
        }

        private ILinearSpace __Space;
        private uint __SectorSize;
        private List<FSStructureValidator> __Validators = new List<FSStructureValidator>();

        private PooledStorage<PartitionInfo> __Partitions = new PooledStorage<PartitionInfo>(32);

        private Dictionary<int, PooledStorage<uint>> __FileSignatureSectors = new Dictionary<int, PooledStorage<uint>>();
        private Dictionary<int, PooledStorage<uint>> __FilePlacementSectors = new Dictionary<int, PooledStorage<uint>>();

        private Dictionary<int, PooledStorage<uint>> __DirectoryPlacementSectors = new Dictionary<int, PooledStorage<uint>>();

        private Dictionary<int, PooledStorage<FSDirectorySignatureInfo>> __DirectorySignatures = new Dictionary<int, PooledStorage<FSDirectorySignatureInfo>>();

        private Dictionary<EStructureClass, PooledStorage<FSStructure>> __StructuresByClass = new Dictionary<EStructureClass, PooledStorage<FSStructure>>();
 
        public FSScannerContext(ILinearSpace Space, uint SectorSize)
        {
            __Space = Space;
            __SectorSize = SectorSize;
        }

        /// <summary>
        /// Rebuilds a context saved by Save. The linear space is not part of the stream and must be
        /// passed in. The sector size and all collections, validators included, come from the
        /// stream.
        /// </summary>
        public FSScannerContext(Stream LoadFrom, ILinearSpace Space)
        {
            __Space = Space;
            System.Runtime.Serialization.Formatters.Binary.BinaryFormatter F = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            F.Binder = new ScannerContextBinder();
            ScannerContextData SerializeData = (ScannerContextData)F.Deserialize(LoadFrom);
            __SectorSize = SerializeData.SectorSize;
            __StructuresByClass = SerializeData.StructuresByClass;
            __FileSignatureSectors = SerializeData.FileSignatureSectors;
            __FilePlacementSectors = SerializeData.FilePlacementSectors;
            __DirectoryPlacementSectors = SerializeData.DirectoryPlacementSectors;
            __DirectorySignatures = SerializeData.DirectorySignatures;
            __Validators = SerializeData.Validators;
            __Partitions = SerializeData.Partitions;

        }

        /// <summary>
        /// A loaded context may only hold this library's types, validators, and the collections and
        /// simple values they are kept in; any other type in the stream is refused.
        /// </summary>
        sealed class ScannerContextBinder : System.Runtime.Serialization.SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // A name that cannot be resolved, or that resolves to a type outside the allowed
                // set, throws and aborts the whole deserialization.
                Type T = Type.GetType(typeName + ", " + assemblyName, false);
                if (T == null || !__IsAllowed(T))
                    throw new System.Runtime.Serialization.SerializationException("Type not allowed in a scanner context: " + typeName);
                return T;
            }

            static bool __IsAllowed(Type T)
            {
                // Arrays are accepted when their element type is accepted, checked recursively, so
                // int[][] passes.
                if (T.IsArray)
                    return __IsAllowed(T.GetElementType());
                if (T.Assembly == typeof(FSScannerContext).Assembly || typeof(FSStructureValidator).IsAssignableFrom(T) || T.IsPrimitive || T == typeof(string))
                    return true;
                // Only the generic definition is compared here: List, Dictionary, KeyValuePair and
                // definitions whose name ends in EqualityComparer`1. This method does not look at
                // the type arguments.
                if (T.IsGenericType && T.Namespace == "System.Collections.Generic")
                {
                    Type G = T.GetGenericTypeDefinition();
                    return G == typeof(List<>) || G == typeof(Dictionary<,>) || G == typeof(KeyValuePair<,>) || G.Name.EndsWith("EqualityComparer`1");
                }
                return false;
            }
        }

        /// <summary>
        /// Validators are written along with the collections, so every registered validator must be
        /// serializable by BinaryFormatter. The linear space is not saved.
        /// </summary>
        public void Save(Stream SaveTo)
        {
            System.Runtime.Serialization.Formatters.Binary.BinaryFormatter F = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            ScannerContextData SerializeData = new ScannerContextData();
            SerializeData.StructuresByClass = __StructuresByClass;
            SerializeData.SectorSize = __SectorSize;
            SerializeData.FileSignatureSectors = __FileSignatureSectors;
            SerializeData.FilePlacementSectors = __FilePlacementSectors;
            SerializeData.DirectorySignatures = __DirectorySignatures;
            SerializeData.DirectoryPlacementSectors = __DirectoryPlacementSectors;
            SerializeData.Validators = __Validators;
            SerializeData.Partitions = __Partitions;
            F.Serialize(SaveTo, SerializeData);
        }

        public ILinearSpace Space
        {
            get 
            { 
                return __Space; 
            }
        }

        /// <summary>
        /// Matches the validator's exact runtime type, so subclasses of ValidatorType are not
        /// included. Sectors come out grouped per validator index, in dictionary key order.
        /// </summary>
        public IEnumerable<uint> EnumDirectoryPlacements(Type ValidatorType)
        {
            foreach (int DVI in __DirectoryPlacementSectors.Keys)
            {
                if (__Validators[DVI].GetType() == ValidatorType)
                {
                    PooledStorage<uint> Sectors = __DirectoryPlacementSectors[DVI];
                    for (int i = 0; i < Sectors.Count; i++)
                        yield return Sectors[i];
                }
            }
        }

        public IEnumerable<FSDirectorySignatureInfo> EnumDirectorySignatures(Type ValidatorType)
        {
            foreach (int DVI in __DirectorySignatures.Keys)
            {
                if (__Validators[DVI].GetType() == ValidatorType)
                {
                    PooledStorage<FSDirectorySignatureInfo> SignatureInfos = __DirectorySignatures[DVI];
                    for (int i = 0; i < SignatureInfos.Count; i++)
                        yield return SignatureInfos[i];
                }
            }
        }

        public Dictionary<EStructureClass, PooledStorage<FSStructure>> StructuresByClass
        {
            get { return __StructuresByClass; }
        }

        public uint SectorSize
        {
            get { return __SectorSize; }
        }

        public IEnumerable<FSStructure> EnumStructures(EStructureClass StructureClass)
        {
            PooledStorage<FSStructure> Structures;
            if (__StructuresByClass.TryGetValue(StructureClass, out Structures))
            {
                foreach (FSStructure S in Structures.EnumItems())
                    yield return S;
            }
        }

        /// <summary>
        /// Compares exact runtime types as EnumDirectoryPlacements does, and yields nothing when
        /// the class has no recorded structures.
        /// </summary>
        public IEnumerable<FSStructure> EnumStructures(EStructureClass Class, Type ValidatorType)
        {
            foreach (FSStructure S in EnumStructures(Class))
            {
                Type T = S.GetValidator(this).GetType();
                if (T == ValidatorType)
                    yield return S;
            }
        }

        /// <summary>
        /// The storage for a validator index is created on the first sector reported for it. The
        /// same lazy pattern is used by AddFilePlacement, AddDirectoryPlacement and
        /// AddDirectorySignature.
        /// </summary>
        public void AddFileSignatureSector(int ValidatorIndex, uint Sector)
        {
            PooledStorage<uint> Sectors = null;
            if (!__FileSignatureSectors.TryGetValue(ValidatorIndex, out Sectors))
            {
                Sectors = new PooledStorage<uint>(2000);
                __FileSignatureSectors[ValidatorIndex] = Sectors;
            }
            Sectors.AddItem(Sector);
        }

        public PooledStorage<PartitionInfo> Partitions
        {
            get { return __Partitions; }
        }

        public List<FSStructureValidator> Validators
        {
            get { return __Validators; }
        }

        public Dictionary<int, PooledStorage<uint>> FileSignatureSectors
        {
            get { return __FileSignatureSectors; }
        }

        public Dictionary<int, PooledStorage<uint>> FilePlacementSectors
        {
            get { return __FilePlacementSectors; }
        }

        public Dictionary<int, PooledStorage<uint>> DirectoryPlacementSectors
        {
            get { return __DirectoryPlacementSectors; }
        }

        public Dictionary<int, PooledStorage<FSDirectorySignatureInfo>> DirectorySignatires
        {
            get { return __DirectorySignatures; }
        }

        public void AddFilePlacement(int ValidatorIndex, uint Sector)
        {
            PooledStorage<uint> Sectors = null;
            if (!__FilePlacementSectors.TryGetValue(ValidatorIndex, out Sectors))
            {
                Sectors = new PooledStorage<uint>(2000);
                __FilePlacementSectors[ValidatorIndex] = Sectors;
            }
            Sectors.AddItem(Sector);
        }

        public void AddPartitionInfo(PartitionInfo PI)
        {
            __Partitions.AddItem(PI);
        }

        public void AddDirectoryPlacement(int ValidatorIndex, uint Sector)
        {
            PooledStorage<uint> Sectors = null;
            if (!__DirectoryPlacementSectors.TryGetValue(ValidatorIndex, out Sectors))
            {
                Sectors = new PooledStorage<uint>(1000);
                __DirectoryPlacementSectors[ValidatorIndex] = Sectors;
            }
            Sectors.AddItem(Sector);
        }

        public void AddDirectorySignature(int ValidatorIndex, uint Sector, uint Tag)
        {
            PooledStorage<FSDirectorySignatureInfo> SignatureInfos = null;
            if (!__DirectorySignatures.TryGetValue(ValidatorIndex, out SignatureInfos))
            {
                SignatureInfos = new PooledStorage<FSDirectorySignatureInfo>(1000);
                __DirectorySignatures[ValidatorIndex] = SignatureInfos;
            }
            FSDirectorySignatureInfo SI = new FSDirectorySignatureInfo();
            SI.Sector = Sector;
            SI.Tag = Tag;
            SignatureInfos.AddItem(SI);

        }


        public void AddStructureValidator(FSStructureValidator Validator)
        {
            __Validators.Add(Validator);
        }

        /// <summary>
        /// Structures are grouped by their validator's Class, and the first structure of a class
        /// creates that class's storage. Granularity is not used here.
        /// </summary>
        public void AddStructure(FSStructure Structure, ulong Granularity)
        { 
            // Finding already defined class
            PooledStorage<FSStructure> L;
            if (__StructuresByClass.TryGetValue(Structure.GetValidator(this).Class, out L))
            { 
                L.AddItem(Structure);
                return;
            }

            // If class is not found then create new one
            __StructuresByClass[Structure.GetValidator(this).Class] = L = new PooledStorage<FSStructure>(10000);
            L.AddItem(Structure);
        }

        /// <summary>
        /// Re-reads recorded file-signature sectors and then PartitionFS structures, validates each
        /// again, and counts the checks in Sc (capped at 255) and the non-Valid results in
        /// NewTotal. A read or validation that throws still counts as a check but not as invalid.
        /// </summary>
        public byte Validate()
        {
            byte NewTotal = 0;

            uint Sc = 0;

            // Passed by reference to every validator call and shared across them; its final value
            // is not used.
            uint ValidatedSize = 0;

            // One sector-sized buffer is reused for every read.
            Segment SectorSegment = new Segment(__SectorSize);

            // Validating file streams
            foreach (int ValidatorIndex in FileSignatureSectors.Keys)
            {
                PooledStorage<uint> SectorsList = FileSignatureSectors[ValidatorIndex];
                FSStructureValidator Validator = __Validators[ValidatorIndex];
                foreach (uint Sector in SectorsList.EnumItems())
                {
                    try
                    {
                        __Space.ReadData((ulong)Sector * __SectorSize, __SectorSize, SectorSegment);
                        if (Validator.Validate(SectorSegment, this, ref ValidatedSize) != EStructureValidationStatus.Valid)
                            if (NewTotal < 255) NewTotal++;
                    }
                    catch { }
                    Sc++;
                    // The 255-check cap ends the inner loop here and the outer loop just below, so
                    // Sc never exceeds 255.
                    if (Sc == 255)
                        break;
                }
                if (Sc == 255)
                    break;
            }

            // Validating partitions
            if ((Sc < 255) && (StructuresByClass.ContainsKey(EStructureClass.PartitionFS)))
            {
                foreach (FSStructure FSS in StructuresByClass[EStructureClass.PartitionFS].EnumItems())
                {
                    try
                    {
                        __Space.ReadData((ulong)FSS.Sector * __SectorSize, __SectorSize, SectorSegment);
                        FSStructureValidator Validator = __Validators[FSS.ValidatorIndex];
                        if (Validator.Validate(SectorSegment, this, ref ValidatedSize) != EStructureValidationStatus.Valid)
                            if (NewTotal < 255) NewTotal++;
                    }
                    catch { }
                    Sc++;
                    if (Sc == 255)
                        break;
                }
            }
            // With nothing to validate there is nothing found invalid.
            return (byte)(Sc == 0 ? 0 : (NewTotal * 255) / Sc);
        }
    }

    [ManageableJobPausable()]
    [ManageableJobStopable()]
    public class FSScanner : ReportableThreadJob
    {
        internal struct ScannerParameters
        {
            public ILinearSpace Space;
            public FSScannerContext Context;
            public uint Granularity;
            public FSScanner Scanner;
        }

        public delegate void OnScannerExceptionProc(FSScannerContext ScannerContext, FSScanner Scanner, ulong pos, Exception E);
        /// <summary>
        /// Subscription changes are synchronized. OnScanException always starts with the no-op
        /// handler, so reader exceptions can be forwarded without a null check.
        /// </summary>
        public event OnScannerExceptionProc OnScannerException
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                OnScanException += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                OnScanException -= value;
            }
        }
        OnScannerExceptionProc OnScanException;

        ThreadedSpaceReader __SpaceReader;
        ILinearSpace __ScannedSpace;
        uint __StructuresFound;

        uint __Granularity;

        FSScannerContext __ScannerContext;

        public FSScanner(FSScannerContext Context, int ReportingPeriod) : base(1, ReportingPeriod)
        {
            OnScanException = new OnScannerExceptionProc(_OnScanException);
            __ScannerContext = Context;
        }

        public uint StructuresFound
        {
            get { return __StructuresFound; }
        }

        protected void _OnScanException(FSScannerContext ScannerContext, FSScanner Scanner, ulong pos, Exception E)
        { 
        }

        public ulong CurrentScannerPosition
        {
            // Only usable after Start has created the reader.
            get { return __SpaceReader.CurrentReaderPosition; }
        }

       
        /// <summary>
        /// Walks the buffer in windows of __Granularity bytes. For each window, the first validator
        /// returning Valid is recorded and ends the search. Otherwise the LooksLike match with the
        /// highest complexity is kept, and because the comparison is &gt;=, a later validator wins
        /// a tie. The sector is (pos+i)/granularity: pos 10485760, i 1024 and granularity 512 give
        /// sector 20482.
        /// </summary>
        private void __ProcessBlock(Segment Buffer, ulong pos)
        {
            uint i = 0;
            uint SSize = (uint)Buffer.Size;

            while (i < SSize)
            {
                // Stop is checked before every window, so a stop request takes effect within one
                // window's work.
                if (IsStopping) break;

                // A pause blocks here. The finally block always leaves the section, including when
                // a validator throws; such an exception is not caught here and leaves
                // __ProcessBlock.
                EnterPausableSection();
                
                try
                {
                    Segment SSeg = new Segment(Buffer, i, __Granularity);
                    EStructureComplexity MaxOffendedComplexity = EStructureComplexity.Simple;
                    bool Offended = false;
                    FSStructure OffendedStruct;
                    OffendedStruct = new FSStructure();

                    for (int j = 0; j < __ScannerContext.Validators.Count; j++)
                    {
                        FSStructureValidator FSV = __ScannerContext.Validators[j];
                        EStructureComplexity Complexity = FSV.Complexity;

                        uint TagValue = 0;
                        EStructureValidationStatus VS = FSV.Validate(SSeg, __ScannerContext, ref TagValue);
                        if (VS == EStructureValidationStatus.Valid)
                        {
                            __AddStructure(new FSStructure((uint)(((pos + i) / __Granularity)), j, TagValue), __Granularity, Buffer, i);
                            // Clears any earlier LooksLike candidate, so a Valid hit is never
                            // recorded twice.
                            Offended = false;
                            break;
                        }
                        else if ((VS == EStructureValidationStatus.LooksLike) && (Complexity >= MaxOffendedComplexity))
                        {
                            OffendedStruct = new FSStructure((uint)(((pos + i) / __Granularity)), j, TagValue);
                            Offended = true;
                            MaxOffendedComplexity = Complexity;
                        }
                    }

                    // Only LooksLike winners go on to file-information extraction; Valid hits are
                    // recorded without it.
                    if (Offended)
                    {
                        __AddStructure(OffendedStruct, __Granularity, Buffer, i);
                        if (OffendedStruct.GetValidator(__ScannerContext) is IFileInformationProvider)
                        {
                            IFileInformationProvider FIP = (IFileInformationProvider)OffendedStruct.GetValidator(__ScannerContext);
                            bool IsDirectory = false;
                            bool IsDeleted = false;
                            string FileName = null;
                            ulong ResourceStart = 0;
                            uint ResourceSize = 0;
                            uint DSize = __Granularity;
                            int VIndex = -1;
                            // Accepted only with a name, not deleted, nonzero start and size, and
                            // a non-negative validator index. ResourceStart is a byte offset
                            // converted to a sector, so 1048576 with 512-byte sectors gives 2048.
                            if (FIP.GetFileBaseInformation(Buffer, i, __ScannerContext, ref IsDirectory, ref IsDeleted, ref FileName,
                                    ref ResourceStart, ref ResourceSize, ref DSize, ref VIndex)
                                && (FileName != null) && !IsDeleted && (ResourceSize != 0) && (ResourceStart != 0) && (VIndex >= 0))
                            {
                                // A placement is kept only when VIndex points to a validator of
                                // the matching kind: a file-signature validator for files, a
                                // DirectoryValidator for directories. Other combinations are
                                // dropped.
                                if ((!IsDirectory) && (__ScannerContext.Validators[VIndex] is BaseFileSignatureValidator))
                                {
                                    __AddFileInformation(VIndex, (uint)(ResourceStart / __ScannerContext.SectorSize));
                                }
                                else if (IsDirectory && (__ScannerContext.Validators[VIndex] is DirectoryValidator))
                                {
                                    __AddDirectoryInformation(VIndex, (uint)(ResourceStart / __ScannerContext.SectorSize));
                                }
                            }
                        }
                     }
                }
                finally
                {
                    LeavePausableSection();
                }
                i += __Granularity;
            }
        }

        protected override void DoOnPause(ManagableThreadJob Job)
        {
            base.DoOnPause(Job);
            // Forwarded so the reader stops filling buffers while scanning is paused.
            __SpaceReader.Pause();
        }

        protected override void DoOnResume(ManagableThreadJob Job)
        {
            base.DoOnResume(Job);
            __SpaceReader.Resume();
        }

        /// <summary>
        /// Takes filled buffers from the reader, processes them and hands them back for refilling.
        /// An empty dequeue loops again until the reader reports completion or a stop is requested.
        /// </summary>
        protected override void JobProc(object _Context)
        {
            SetupActionAndIncrement("Scanning drive");
            List<FSStructureValidator> LowLevelValidators = __ScannerContext.Validators;
            ulong ScanTo = __ScannedSpace.Size;
            __SpaceReader.Start();
            while (true)
            {
                if (IsStopping)
                {
                    __SpaceReader.Stop();
                    break;
                }

                ThreadedSpaceReader.SpaceReaderQueueElement SRQE = __SpaceReader.DequeueReadyBuffer();
                if (SRQE == null)
                {
                    if (__SpaceReader.ReadComplete) break;
                    continue;
                }
                // A chunk that could not be read comes without a buffer and was reported already.
                if (SRQE.Buffer == null)
                    continue;
                __ProcessBlock(SRQE.Buffer, SRQE.SpacePosition);
                // Each buffer goes back to the reader after processing so it can be refilled.
                __SpaceReader.EnqueueFreeBuffer(SRQE.Buffer);
            }

            // Reached after a stop as well as after a complete read.
            SetupPercent(100);

        }

        private void __SpaceReader_OnReaderProgress(ThreadedSpaceReader Reader, ulong BytesComplete)
        {
            // Scaled to a percentage of the whole space: 256 MiB done of 1 GiB gives 25.
            ulong Temp = BytesComplete * 100;
            Temp /= __ScannedSpace.Size;
            SetupPercent((uint)Temp);
        }

        private void __SpaceReader_OnReaderException(ThreadedSpaceReader Reader, ulong Pos, uint ReadSize, Exception InnerException)
        {
            // Reaches the default no-op handler and any subscribers of OnScannerException.
            OnScanException(__ScannerContext, this, Pos, InnerException);
        }

        /// <summary>
        /// File signatures and directory signatures go to their own per-validator lists. All other
        /// structures go into the class map, and only these are counted in StructuresFound.
        /// </summary>
        internal void __AddStructure(FSStructure Struc, ulong Granularity, Segment Buffer, uint Position)
        {
            if (Struc.GetValidator(__ScannerContext) is BaseFileSignatureValidator)
            {
                __ScannerContext.AddFileSignatureSector(Struc.ValidatorIndex, Struc.Sector);
            }
            else if (Struc.GetValidator(__ScannerContext) is DirectoryValidator)
            {
                __ScannerContext.AddDirectorySignature(Struc.ValidatorIndex, Struc.Sector, Struc.Tag);
            }
            else
            {
                __ScannerContext.AddStructure(Struc, Granularity);
                __StructuresFound++;
            }
        }

        internal void __AddDirectoryInformation(int ValidatorIndex, uint StartingSector)
        {
            __ScannerContext.AddDirectoryPlacement(ValidatorIndex, StartingSector);
        }

        internal void __AddFileInformation(int ValidatorIndex, uint StartingSector)
        {
            __ScannerContext.AddFilePlacement(ValidatorIndex, StartingSector);
        }

        /************************************************************
        *	Start the scan!
        *************************************************************/
        public void Start()
        {
            // Validators must be registered before starting, because every recorded structure
            // stores an index into this list.
            if (__ScannerContext.Validators.Count == 0)
                throw new Exception("There no validators to start scan process");

            // The 5 MiB read size is trimmed down to a whole number of sectors: with 520-byte
            // sectors, 5242880 % 520 = 240, giving 5242640.
            uint SegmentSize = 5 * 1024 * 1024;
            uint SegmentRest = SegmentSize % __ScannerContext.SectorSize;
            if (SegmentRest != 0)
                SegmentSize -= SegmentRest;
            __ScannedSpace = __ScannerContext.Space;
            // The window size equals the sector size, so every stored sector number is in sector
            // units.
            __Granularity = __ScannerContext.SectorSize;
            __SpaceReader = new ThreadedSpaceReader(__ScannedSpace, SegmentSize, 3);

            // Handlers are attached before the job starts, so no progress or read error is missed.
            __SpaceReader.OnReaderProgress += new ThreadedSpaceReader.OnReaderProgressProc(__SpaceReader_OnReaderProgress);
            __SpaceReader.OnReaderException += new ThreadedSpaceReader.OnReaderExceptionProc(__SpaceReader_OnReaderException);
            Start(null);
        }

        public void RegisterStructureValidator(FSStructureValidator Validator)
        { 
            __ScannerContext.AddStructureValidator(Validator);
        }
    }
}
