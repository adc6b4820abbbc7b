/*
 * Abstract threaded job that builds a file system block. Start packs the block, scanner context,
 * provider and a user-chosen cluster size into one struct and passes it to the base job's
 * Start(object). JobProc casts the object it receives back to that struct and calls the subclass's
 * _BuilderThreadProc.
 */
namespace NetFSTools
{
    public abstract class FSBlockBuilder : ReportableThreadJob
    {
        public FSBlockBuilder(uint TotalStages, int ReportingInterval) : base(TotalStages, ReportingInterval)
        {
            
        }
        protected struct FSBlockBuilderParameters
        {
            public FileSystemBlock FSBlock;
            public FSScannerContext Context;
            public FSProvider Provider;

            public uint UserManuallySelectedClusterSize;
        };

        protected abstract void _BuilderThreadProc(FSBlockBuilderParameters Params);

        protected override void JobProc(object Context)
        {
            // This unboxing cast throws InvalidCastException if the job was started with any
            // object other than this struct.
            FSBlockBuilderParameters FSParams = (FSBlockBuilderParameters)Context;

            _BuilderThreadProc(FSParams);
        }

        public void Start(FileSystemBlock FSBlock, FSScannerContext Context, FSProvider Provider, uint UserManuallySelectedClusterSize)
        {
            FSBlockBuilderParameters FSParams = new FSBlockBuilderParameters();

            FSParams.Context = Context;
            FSParams.FSBlock = FSBlock;
            FSParams.UserManuallySelectedClusterSize = UserManuallySelectedClusterSize;
            FSParams.Provider = Provider;

            this.Start((object)FSParams);
        }


    }

}
