/*
 * Reads a linear space in fixed-size chunks on a worker job, passing buffers through two queues.
 * Free buffers are taken from one queue and filled, then tagged with their position and put into
 * the other. The consumer calls DequeueReadyBuffer and gives buffers back with EnqueueFreeBuffer,
 * so the Buffers count sets how many chunks exist at once. A failed read is reported through
 * OnReaderException and queued as an element with no buffer. A stop request puts null into the
 * free queue, which ends the read loop.
 */
using System;

namespace NetFSTools
{
	[ManageableJobPausable]
	[ManageableJobStopable]
	public class ThreadedSpaceReader : ManagableThreadJob
	{
		public	class	SpaceReaderQueueElement
		{
			public	UInt64		SpacePosition;
			/// <summary>
			/// Null marks a chunk that failed to read.
			/// </summary>
			public	Segment		Buffer;
		};

		//------------------------------------------------------------------

		private		ResourceQueue<SpaceReaderQueueElement>	__ReadyBuffers;
		private		ResourceQueue<Segment>					__FreeBuffers;
		private		ILinearSpace							__Space;
		private		UInt64									__CurrentReaderPosition;
		/// <summary>
		/// Written by the worker and polled by the consumer thread.
		/// </summary>
		private		volatile bool							__ReadComplete;

		//------------------------------------------------------------------

		public	delegate	void OnReaderExceptionProc(ThreadedSpaceReader Reader, UInt64 Pos, UInt32 ReadSize, Exception InnerException);
		public	delegate	void OnReaderProgressProc(ThreadedSpaceReader Reader, UInt64 BytesComplete);

		public	event		OnReaderExceptionProc	OnReaderException;
		public	event		OnReaderProgressProc	OnReaderProgress;

		//------------------------------------------------------------------

		public ThreadedSpaceReader(ILinearSpace Space, UInt32 BufferSize, UInt32 Buffers)
		{
			__ReadyBuffers				= new ResourceQueue<SpaceReaderQueueElement>(Buffers);
			__FreeBuffers				= new ResourceQueue<Segment>(Buffers);
			__Space						= Space;

			// Fills the free queue with Buffers segments of BufferSize bytes each.
			for (UInt32 i=0 ; i<Buffers ; ++i)
				__FreeBuffers.Enqueue(new Segment(BufferSize));

			// The events start with the overridable no-op handlers.
			OnReaderException			= DoOnReaderException;
			OnReaderProgress			= DoOnReaderProgress;

			__CurrentReaderPosition		= 0;
		}

		//------------------------------------------------------------------
		
		protected override void DoOnStopQuery(ManagableThreadJob Job)
		{
			base.DoOnStopQuery(Job);

			// A null free buffer makes JobProc leave its loop.
			__FreeBuffers.Enqueue(null);
		}

		//------------------------------------------------------------------

		protected virtual void DoOnReaderException(ThreadedSpaceReader Reader,
													UInt64				Pos, 
													UInt32				ReadSize,	
													Exception			InnerException){}

		protected virtual void DoOnReaderProgress(	ThreadedSpaceReader Reader,
													UInt64				BytesComplete) {}

		//------------------------------------------------------------------

		protected override void JobProc(object Context)
		{
			__CurrentReaderPosition			=	0;

			bool		readNextFree		= true;

			Segment		buffer				= null;

			while (__CurrentReaderPosition < __Space.Size)
			{
				if (IsStopping)
					break;

				// After a failed read the same buffer is reused, because it was never queued.
				if (readNextFree)
					buffer						= (Segment)__FreeBuffers.Dequeue();

				if (buffer == null)
					break;
				else
				{
					UInt32		readSize		= (UInt32)buffer.Size;

					// The last chunk is shorter: with a size of 10000 and 4096-byte buffers, the
					// read at 8192 uses a new 1808-byte segment.
					if ((__CurrentReaderPosition + readSize) > __Space.Size)
					{
						readSize	= (UInt32)(__Space.Size - __CurrentReaderPosition);

						buffer		= new Segment(readSize);
					};

					EnterPausableSection();

					try
					{
						__Space.ReadData(	__CurrentReaderPosition, 
											readSize,
											buffer);

						SpaceReaderQueueElement	el	= new SpaceReaderQueueElement();

						el.Buffer					= buffer;
						el.SpacePosition			= __CurrentReaderPosition;

						__ReadyBuffers.Enqueue(el);

						readNextFree				= true;
					}
					catch (Exception Ex)
					{
						SyncronizedCall(OnReaderException, this, __CurrentReaderPosition, readSize, Ex);

						// On failure an element without a buffer is queued, so the consumer can tell
						// that the chunk at this position is missing.
						SpaceReaderQueueElement	missing	= new SpaceReaderQueueElement();

						missing.SpacePosition		= __CurrentReaderPosition;

						__ReadyBuffers.Enqueue(missing);

						readNextFree				= false;
					}
					finally
					{
						LeavePausableSection();
					};
					
					// The position advances even after a failure, so a failed chunk is skipped,
					// not retried.
					__CurrentReaderPosition			+= readSize;

					SyncronizedCall(OnReaderProgress, this, __CurrentReaderPosition);
				};
			};

			// Set after the last element is queued, so the consumer finds every element before it
			// sees completion.
			__ReadComplete				= true;
		}

		//------------------------------------------------------------------

		public bool ReadComplete
			{get {return __ReadComplete;}}

		//------------------------------------------------------------------

		public void Start()
		{
			// Starts the job with a null context.
			Start(null);
		}

		//------------------------------------------------------------------

		public UInt64 CurrentReaderPosition
			{get {return __CurrentReaderPosition;}}

		//------------------------------------------------------------------

		public void EnqueueFreeBuffer(Segment Buffer)
		{
			// Returns a processed buffer so the reader can fill it again.
			__FreeBuffers.Enqueue(Buffer);
		}

		//------------------------------------------------------------------

		public SpaceReaderQueueElement DequeueReadyBuffer()
		{
			lock (__ReadyBuffers)
			{
				// Buffers still queued are handed out after reading is complete; completion is
				// read before the queue, so a buffer queued just before it is not missed.
				while (true)
				{
					bool		complete	= ReadComplete;

					if (__ReadyBuffers.Count > 0)
						return __ReadyBuffers.Dequeue();

					if (complete)
						return null;

					// Polls every millisecond until a buffer arrives or reading completes.
					System.Threading.Thread.Sleep(1);
				};
			};
		}

		//------------------------------------------------------------------


	}; // end of class ThreadedSpaceReader


}; // end of namespace NetFSTools
