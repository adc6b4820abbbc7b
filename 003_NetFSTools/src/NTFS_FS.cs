/*
 * Gives typed views over NTFS on-disk records held in a Segment's unmanaged buffer: attribute
 * headers (resident and non-resident), $FILE_NAME and $STANDARD_INFORMATION values, and attribute
 * lists. Each view stores only the segment and an offset, and reads fields from memory on every
 * property access. The buffer must therefore stay alive and unchanged while a view is in use. Most
 * constructors bound-check the record against the segment size and throw on bad layouts.
 * NTFSNonResidentTransport decodes the mapping-pairs run list into an ExtentList on first access
 * and caches it.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace NetFSTools
{
	public class NTFSException : Exception
	{
		public NTFSException( String Message)
			:
			base( Message )
		{}
	}

	/// <summary>
	/// Common attribute header. The constructor checks the type and that both the whole attribute
	/// and its name fit in the segment; subclasses then check residency.
	/// </summary>
	public abstract class NTFSTransport
	{
		public NTFSTransport( Segment ASegment, uint AOffset )
		{
			// These must be assigned before the checks, because Type, Length and the name
			// properties read from them.
			__Segment = ASegment;
			__Offset = AOffset;
			UInt32 DataSize = (UInt32)ASegment.Size;

			if (!is_valid_attr_type( this.Type ))
			{
 				throw new NTFSException( "Invalid attribute type: " + this.Type );
			}

			if (AOffset + this.Length > DataSize)
			{
				throw new NTFSException( "Invalid attribute length: " + this.Length );
			}

			// The name is UTF-16, so NameLength counts characters: a 4-character name takes 8
			// bytes.
			if (AOffset + this.NameOffset + this.NameLength * 2 > DataSize)
			{
				throw new NTFSException( "Invalid attribute name offset/length: " + this.NameOffset + "/" + this.NameLength );
			}
		}

		public ATTR_TYPES	Type
		{
			get
			{
				return (ATTR_TYPES)Marshal.ReadInt32( __Segment.Data, (int)__Offset );
			}
		}

		public ATTR_FLAGS	Flags
		{
			get
			{
				return (ATTR_FLAGS)Marshal.ReadInt32( __Segment.Data, (int)__Offset + 12 );
			}
		}

		public UInt32	Length
		{
			get
			{
				return (UInt32)Marshal.ReadInt32( __Segment.Data, (int)(__Offset + 4) );
			}
		}

		public Boolean	Resident
		{
			get
			{
				// Byte 8 is the non-resident flag; zero means the value is stored inside the
				// attribute.
				return Marshal.ReadByte( __Segment.Data, (int)(__Offset + 8) ) == 0;
			}
		}

		public UInt16	NameOffset
		{
			get
			{
				return (UInt16)Marshal.ReadInt16( __Segment.Data, (int)(__Offset + 10) );
			}
		}

		public Byte	NameLength
		{
			get
			{
				return Marshal.ReadByte( __Segment.Data, (int)(__Offset + 9) );
			}
		}

		public String	Name
		{
			get
			{
				IntPtr DataPos = __Segment.Data;

				IntPtr NamePtr = IntPtr.Add( DataPos, (int)(__Offset + NameOffset) );
				String NameStr;

				// The length argument is in characters, matching NameLength.
				NameStr = Marshal.PtrToStringUni( NamePtr, NameLength);

				return NameStr;
			}
		}

		/// <summary>
		/// Used both by the header constructor and by the attribute-list parser. AT_END is accepted
		/// so a list terminator passes the check and callers can stop on it.
		/// </summary>
		public static bool is_valid_attr_type( ATTR_TYPES type )
		{
			switch (type)
			{
				case ATTR_TYPES.AT_UNUSED:
				case ATTR_TYPES.AT_STANDARD_INFORMATION:
				case ATTR_TYPES.AT_ATTRIBUTE_LIST:
				case ATTR_TYPES.AT_FILE_NAME:
				case ATTR_TYPES.AT_OBJECT_ID:
				case ATTR_TYPES.AT_SECURITY_DESCRIPTOR:
				case ATTR_TYPES.AT_VOLUME_NAME:
				case ATTR_TYPES.AT_VOLUME_INFORMATION:
				case ATTR_TYPES.AT_DATA:
				case ATTR_TYPES.AT_INDEX_ROOT:
				case ATTR_TYPES.AT_INDEX_ALLOCATION:
				case ATTR_TYPES.AT_BITMAP:
				case ATTR_TYPES.AT_REPARSE_POINT:
				case ATTR_TYPES.AT_EA_INFORMATION:
				case ATTR_TYPES.AT_EA:
				case ATTR_TYPES.AT_PROPERTY_SET:
				case ATTR_TYPES.AT_LOGGED_UTILITY_STREAM:
				case ATTR_TYPES.AT_FIRST_USER_DEFINED_ATTRIBUTE:
				case ATTR_TYPES.AT_END:
					return ( true );
				default:
					return ( false );
			}
		}

		public Segment	Segment
		{
			get
			{
				return __Segment;
			}
		}

		public UInt32	Offset
		{
			get
			{
				return __Offset;
			}
		}

		/// <summary>
		/// Resident attributes return null; non-resident ones return their extent list.
		/// </summary>
		public abstract Object	ContentDescriptor
		{
			get;
		}

		private Segment		__Segment;
		private UInt32		__Offset;
	}

	public class NTFSResidentTransport : NTFSTransport
	{
		public NTFSResidentTransport( Segment ASegment, UInt32 AOffset )
			:
			base( ASegment, AOffset)
		{
			// The base constructor has already validated the header; this only confirms the
			// subclass matches the residency flag.
			if (!this.Resident)
				throw new NTFSException( "Internal parser error" );

			// The sum is widened to 64 bits so it cannot wrap. Both values are relative to the
			// attribute start and must stay inside Length.
			if ((UInt64)this.ValueOffset + (UInt64)this.ValueLength > (UInt64)this.Length)
			{
				throw new NTFSException( "Invalid resident attribute value offset/length: " + this.ValueOffset + "/" + this.ValueLength );
			}
		}

		public override Object ContentDescriptor
		{
			get 
			{
				return	null;
			}
		}

		public UInt32	ValueLength
		{
			get
			{
				return (UInt32)Marshal.ReadInt32( Segment.Data, (int)Offset + 16);
			}
		}

		public UInt16	ValueOffset
		{
			get
			{
				return (UInt16)Marshal.ReadInt16( this.Segment.Data, (int)Offset + 20); 
			}
		}

		/// <summary>
		/// Each access allocates and fills a new managed array.
		/// </summary>
		public Byte[]	Value
		{
			get
			{
				UInt32 DataSize = ValueLength;
				Byte[] RetVal = new Byte[DataSize];

				Marshal.Copy( IntPtr.Add( Segment.Data, (int)Offset + ValueOffset ), RetVal, 0, (int)DataSize );

				return RetVal;
			}
		}
	}

	/// <summary>
	/// View of a $FILE_NAME value; the offset points at the value, not the attribute header.
	/// Layout: parent reference at 0, four times at 8 to 0x20, sizes at 0x28 and 0x30, flags at
	/// 0x38, name length at 0x40, type at 0x41, UTF-16 name from 0x42.
	/// </summary>
	public class NTFSFileNameAttr : IFileNameInfo, IFileAttributes
	{
		public NTFSFileNameAttr( Segment ASegment, UInt32 AOffset, UInt32 AAttrSize, UInt64 AMFTRef )
		{
			__Segment = ASegment;
			__MFTRef = AMFTRef;
			__Offset = AOffset;
			__AttrSize = AAttrSize;

			if (AOffset + AAttrSize > ASegment.Size)
				throw new Exception( "FILE_NAME_ATTR overflows segment" );

			// Any bit outside the mask formed by FILE_NAME_POSIX and FILE_NAME_WIN32_AND_DOS is
			// rejected.
			if ((this.FileNameType & ~(FILE_NAME_TYPE_FLAGS.FILE_NAME_POSIX | FILE_NAME_TYPE_FLAGS.FILE_NAME_WIN32_AND_DOS)) != 0)
				throw new Exception( "FILE_NAME_ATTR invalid file name type" );

			// A 12-character name needs 0x42 + 24 = 90 bytes from the offset.
			if (__Offset + 0x42 + FileNameLength * 2 > ASegment.Size)
				throw new Exception( "FILE_NAME_ATTR invalid file name length" );

			if (this.FileNameLength == 0)
				throw new Exception( "FILE_NAME_ATTR zero file name length" );
		}

		public UInt64		ParentDirectoryMFTRef
		{
			get
			{
				return (UInt64)Marshal.ReadInt64( __Segment.Data, (int)__Offset );
			}
		}

		public Int64		AllocatedSize
		{
			get	
			{
				return Marshal.ReadInt64( __Segment.Data, (int)__Offset + 0x28 );
			}
		}

		public Int64		DataSize
		{
			get
			{
				return (Int64)Marshal.ReadInt64( __Segment.Data, (int)__Offset + 0x30 );
			}
		}

		public UInt64		MFTRef
		{
			get
			{
				return __MFTRef;
			}
		}

		public FILE_ATTR_FLAGS		FileAttrFlags
		{
			get
			{
				UInt32 raw_value = (UInt32)Marshal.ReadInt32( __Segment.Data, (int)__Offset + 0x38 );

				return (FILE_ATTR_FLAGS)raw_value; 
			}
		}

		public UInt16	PackedEASize
		{
			get
			{
				return (UInt16)Marshal.ReadInt16( __Segment.Data, (int)__Offset + 0x3C );
			}
		}

		/// <summary>
		/// Reads the same four bytes at 0x3C that PackedEASize reads as two; this code does not
		/// choose between the two readings.
		/// </summary>
		public UInt32	ReparsePointTag
		{
			get
			{
				return (UInt32)Marshal.ReadInt32( __Segment.Data, (int)__Offset + 0x3C );
			}
		}

		public Byte		FileNameLength
		{
			get
			{
				return Marshal.ReadByte( __Segment.Data, (int)__Offset + 0x40 );
			}
		}

		public FILE_NAME_TYPE_FLAGS		FileNameType
		{
			get
			{
				return (FILE_NAME_TYPE_FLAGS)Marshal.ReadByte( __Segment.Data, (int)__Offset + 0x41 );
			}
		}

		public Boolean	IsWin32FileName
		{
			get
			{
				// A bit test, so this is also true for a combined Win32-and-DOS name; the Only
				// variant below needs an exact match.
				return (this.FileNameType & FILE_NAME_TYPE_FLAGS.FILE_NAME_WIN32) == FILE_NAME_TYPE_FLAGS.FILE_NAME_WIN32;
			}
		}

		public Boolean	IsWin32FileNameOnly
		{
			get
			{
				return this.FileNameType == FILE_NAME_TYPE_FLAGS.FILE_NAME_WIN32;
			}
		}

		public Boolean	IsDOSFileName
		{
			get
			{
				return (this.FileNameType & FILE_NAME_TYPE_FLAGS.FILE_NAME_DOS) == FILE_NAME_TYPE_FLAGS.FILE_NAME_DOS;
			}
		}

		public Boolean	IsDOSFileNameOnly
		{
			get
			{
				return this.FileNameType == FILE_NAME_TYPE_FLAGS.FILE_NAME_DOS;
			}
		}

		public Boolean	IsPosixFileName
		{
			get
			{
				return this.FileNameType == FILE_NAME_TYPE_FLAGS.FILE_NAME_POSIX;
			}
		}

		public String	FileName
		{
			get
			{
				IntPtr SegPos = __Segment.Data;
				IntPtr FNamePtr = IntPtr.Add( SegPos, (int)__Offset + 0x42 );

				return Marshal.PtrToStringUni( FNamePtr, this.FileNameLength );
			}
		}

		public DateTime	LastMFTChangeTime
		{
			get
			{
				// DateTime.FromFileTime treats the value as 100-nanosecond ticks since 1601 UTC
				// and returns local time; it throws for negative or out-of-range values.
				return DateTime.FromFileTime( Marshal.ReadInt64( __Segment.Data, (int)__Offset + 0x18 ) );
			}
		}

		public DateTime	CreateTime
		{
			get
			{
				return DateTime.FromFileTime( Marshal.ReadInt64( __Segment.Data, (int)__Offset + 8 ) );
			}
		}

		public DateTime	ModifyTime
		{
			get
			{
				return DateTime.FromFileTime( Marshal.ReadInt64( __Segment.Data, (int)__Offset + 0x10 ) );
			}
		}

		public DateTime	AccessTime
		{
			get
			{
				return DateTime.FromFileTime( Marshal.ReadInt64( __Segment.Data, (int)__Offset + 0x20 ) );
			}
		}

		/// <summary>
		/// Only hidden, archive, read-only, system and temporary are carried over; all other NTFS
		/// flags are dropped.
		/// </summary>
		public FileAttributes	Attributes
		{
			get
			{
				FileAttributes	OutAttrFlags = (FileAttributes)0;
				FILE_ATTR_FLAGS				NTFSFlags = this.FileAttrFlags;

				if ((NTFSFlags & FILE_ATTR_FLAGS.FILE_ATTR_HIDDEN) == FILE_ATTR_FLAGS.FILE_ATTR_HIDDEN)
					OutAttrFlags |= FileAttributes.Hidden;

				if ((NTFSFlags & FILE_ATTR_FLAGS.FILE_ATTR_ARCHIVE) == FILE_ATTR_FLAGS.FILE_ATTR_ARCHIVE)
					OutAttrFlags |= FileAttributes.Archive;

				if ((NTFSFlags & FILE_ATTR_FLAGS.FILE_ATTR_READONLY) == FILE_ATTR_FLAGS.FILE_ATTR_READONLY)
					OutAttrFlags |= FileAttributes.ReadOnly;

				if ((NTFSFlags & FILE_ATTR_FLAGS.FILE_ATTR_SYSTEM) == FILE_ATTR_FLAGS.FILE_ATTR_SYSTEM)
					OutAttrFlags |= FileAttributes.System;

				if ((NTFSFlags & FILE_ATTR_FLAGS.FILE_ATTR_TEMPORARY) == FILE_ATTR_FLAGS.FILE_ATTR_TEMPORARY)
					OutAttrFlags |= FileAttributes.Temporary;

				return OutAttrFlags;
			}
		}

		public Object		ParentDirectoryDescriptor
		{
			get
			{
				// Boxed UInt64 read from the name record, whereas Descriptor returns the reference
				// passed to the constructor.
				return ParentDirectoryMFTRef;
			}
		}

		public Object		Descriptor
		{
			get
			{
				return this.__MFTRef;
			}
		}

		public Boolean		IsDirectory
		{
			get
			{
				// In a file name the directory flag is the index-present bit.
				return (FileAttrFlags & FILE_ATTR_FLAGS.FILE_ATTR_DUP_FILE_NAME_INDEX_PRESENT) == FILE_ATTR_FLAGS.FILE_ATTR_DUP_FILE_NAME_INDEX_PRESENT;
			}
		}

		/// <summary>
		/// True only for a name whose type is exactly DOS, the short name recorded beside a
		/// separate Win32 name.
		/// </summary>
		public Boolean		IsAlias
		{
			get
			{
				if (IsDOSFileNameOnly)
					return true;
				else
					return false;
			}
		}

		private Segment		__Segment;
		private UInt32		__Offset;
		private UInt32		__AttrSize;
		private UInt64		__MFTRef;
	}

	/// <summary>
	/// One attribute-list entry. It does no bounds checks of its own and relies on NTFSAttrListAttr
	/// having checked each entry length against the segment.
	/// </summary>
	public class NTFSAttrListEntry
	{
		public NTFSAttrListEntry( Segment ASegment, UInt32 AOffset )
		{
			__Segment = ASegment;
			__Offset = AOffset;
		}

		public ATTR_TYPES	Type
		{
			get
			{
				return (ATTR_TYPES)Marshal.ReadInt32( __Segment.Data, (int)__Offset );
			}
		}

		public UInt16	Length
		{
			get
			{
				return (UInt16)Marshal.ReadInt16( __Segment.Data, (int)__Offset + 4 );
			}
		}

		public Byte		NameLength
		{
			get
			{
				return Marshal.ReadByte( __Segment.Data, (int)__Offset + 6 );
			}
		}

		public Byte		NameOffset
		{
			get
			{
				return Marshal.ReadByte( __Segment.Data, (int)__Offset + 7 );
			}
		}

		public UInt64	LowestVCN
		{
			get
			{
				return (UInt64)Marshal.ReadInt64( __Segment.Data, (int)__Offset + 8 );
			}
		}

		public UInt64	MFTReference
		{
			get
			{
				UInt64 Value = (UInt64)Marshal.ReadInt64( __Segment.Data, (int)__Offset + 0x10 );

				// In NTFS references the high 16 bits carry a sequence number; only the bits kept
				// by NTFS_MFT_REF_MASK are returned.
				return Value & CommonConstants.NTFS_MFT_REF_MASK;
			}
		}

		public UInt16	Instance
		{
			get
			{
				return (UInt16)Marshal.ReadInt16( __Segment.Data, (int)__Offset + 0x18 );
			}
		}

		public String	Name
		{
			get
			{
				IntPtr SegPos = __Segment.Data;

				IntPtr NamePtr = IntPtr.Add( SegPos, (int)__Offset + 0x1A );

				return Marshal.PtrToStringUni( NamePtr, this.NameLength );
			}
		}

		private Segment		__Segment;
		private UInt32		__Offset;
	}

	public class NTFSAttrListAttr : System.Collections.Generic.IEnumerable<NTFSAttrListEntry>
	{
		public NTFSAttrListAttr( Segment ASegment, UInt32 AOffset, UInt32 ASizeLimit )
		{
			__Segment = ASegment;

			__Initialize( __Segment, AOffset, ASizeLimit );
		}

		/// <summary>
		/// Reads at most 256 KiB from the linear space at pos into a new segment and parses it from
		/// offset 0.
		/// </summary>
		public NTFSAttrListAttr( ILinearSpace Space, UInt64 pos, UInt32 SizeLimit )
		{
			if (SizeLimit > 262144)
				throw new NTFSException( "Invalid NTFS attribute list - too big" );
			Segment ASegment = new Segment ( SizeLimit );

			Space.ReadData( pos, SizeLimit, ASegment );
			__Initialize( ASegment, 0, SizeLimit);
		}

		private void __Initialize( Segment ASegment, UInt32 AOffset, UInt32 ASizeLimit )
		{
			UInt32 CurrentPos = AOffset;
			UInt32 BytesRead = 0;

			// Stops when fewer than 9 bytes remain after CurrentPos or once ASizeLimit bytes have
			// been consumed from AOffset.
			while (CurrentPos + 8 < ASegment.Size && BytesRead < ASizeLimit)
			{
				{
					ATTR_TYPES Type = (ATTR_TYPES)Marshal.ReadInt32( ASegment.Data, (int)(CurrentPos) );

					if (!NTFSTransport.is_valid_attr_type( Type ))
						throw new NTFSException( "Invalid attribute in attribute list" );

					// A length of 0x8000 or more sign-extends to a huge value and then fails the
					// bound check below.
					UInt32 EntryLength = (UInt32)Marshal.ReadInt16( ASegment.Data, (int)CurrentPos + 4 );

					// AT_END or a zero length ends the list without error. The zero check also
					// keeps CurrentPos from standing still.
					if (Type == ATTR_TYPES.AT_END)
						break;
					else
						if (EntryLength == 0)
							break;
						else
							if (EntryLength + CurrentPos > ASegment.Size)
								throw new NTFSException( "Invalid attribute list content" );

					// Entries share the parsed segment rather than copying their bytes.
					__Entries.Add( new NTFSAttrListEntry( ASegment, CurrentPos ) );

					CurrentPos += EntryLength;
					BytesRead += EntryLength;
				}
			}
		}

		public Int32	Count
		{
			get
			{
				return (Int32)this.__Entries.Count;
			}
		}

		public NTFSAttrListEntry this[int idx]
		{
			get
			{
				return (NTFSAttrListEntry)__Entries[idx];
			}
		}

		#region IEnumerable<NTFSAttrListEntry> members

		public IEnumerator<NTFSAttrListEntry>	GetEnumerator()
		{
			return (IEnumerator<NTFSAttrListEntry>)this.__Entries.GetEnumerator();
		}

		#endregion

		#region IEnumerable members

		System.Collections.IEnumerator	System.Collections.IEnumerable.GetEnumerator()
		{
			return (System.Collections.IEnumerator)this.__Entries.GetEnumerator();
		}

		#endregion

		#region private members

		private Segment		__Segment = null;
		private List<NTFSAttrListEntry>	__Entries = new List<NTFSAttrListEntry>();
		#endregion
	}

	public class NTFSStdInfoAttr
	{
		public enum STD_INFO_VER
		{
			siVER_1_2 = 0,
			siVER_3_0 = 1
		}

		public NTFSStdInfoAttr( Segment ASegment, UInt32 AOffset, UInt32 AAttrSize )
		{
			__Segment = ASegment;
			__Offset = AOffset;
			__AttrSize = AAttrSize;

			// A 48-byte value is taken as the version 1.2 layout; any other size is treated as
			// 3.0, which enables the fields from 0x24 on.
			if (__AttrSize == 48)
				__Version = STD_INFO_VER.siVER_1_2;
			else
				__Version = STD_INFO_VER.siVER_3_0;
		}

		public Int64	CreationTime
		{
			get
			{
				return (Int64)Marshal.ReadInt64( __Segment.Data, (int)__Offset );
			}
		}

		public Int64	LastDataChangeTime
		{
			get
			{
				return (Int64)Marshal.ReadInt64( __Segment.Data, (int)__Offset + 0x8 );
			}
		}

		public Int64	LastMFTChangeTime
		{
			get
			{
				return (Int64)Marshal.ReadInt64( __Segment.Data, (int)__Offset + 0x10 );
			}
		}

		public Int64	LastAccessTime
		{
			get
			{
				return (Int64)Marshal.ReadInt64( __Segment.Data, (int)__Offset + 0x18 );
			}
		}

		public FILE_ATTR_FLAGS		FileAttributes
		{
			get
			{
				return (FILE_ATTR_FLAGS)Marshal.ReadInt64( __Segment.Data, (int)__Offset + 0x20 );
			}
		}

		public STD_INFO_VER			Version
		{
			get
			{
				return __Version;
			}
		}

		// NTFS v3+
		public UInt32		MaximumVersions
		{
			get
			{
				// Each version-3 field throws for a 1.2 attribute instead of reading past its 48
				// bytes.
				if (Version > STD_INFO_VER.siVER_1_2)
					return (UInt32)Marshal.ReadInt32( __Segment.Data, (int)__Offset + 0x24 );
				else
					throw new NTFSException( "Invalid attribute query for given attribute version" );
			}
		}

		public UInt32	VersionNumber
		{
			get
			{
				if (Version > STD_INFO_VER.siVER_1_2)
					return (UInt32)Marshal.ReadInt32( __Segment.Data, (int)__Offset + 0x28 );
				else
					throw new NTFSException( "Invalid attribute query for given attribute version" );
			}
		}

		public UInt32	ClassId
		{
			get
			{
				if (Version > STD_INFO_VER.siVER_1_2)
					return (UInt32)Marshal.ReadInt32( __Segment.Data, (int)__Offset + 0x2C );
				else
					throw new NTFSException( "Invalid attribute query for given attribute version" );
			}
		}

		public UInt32	OwnerId
		{
			get
			{
				if (Version > STD_INFO_VER.siVER_1_2)
					return (UInt32)Marshal.ReadInt32( __Segment.Data, (int)__Offset + 0x30 );
				else
					throw new NTFSException( "Invalid attribute query for given attribute version" );
			}
		}

		public UInt32	SecurityId
		{
			get
			{
				if (Version > STD_INFO_VER.siVER_1_2)
					return (UInt32)Marshal.ReadInt32( __Segment.Data, (int)__Offset + 0x34 );
				else
					throw new NTFSException( "Invalid attribute query for given attribute version" );
			}
		}

		public UInt64	QuotaCharged
		{
			get
			{
				if (Version > STD_INFO_VER.siVER_1_2)
					return (UInt64)Marshal.ReadInt64( __Segment.Data, (int)__Offset + 0x38 );
				else
					throw new NTFSException( "Invalid attribute query for given attribute version" );
			}
		}

		public UInt64	Usn
		{
			get
			{
				if (Version > STD_INFO_VER.siVER_1_2)
					return (UInt64)Marshal.ReadInt64( __Segment.Data, (int)__Offset + 0x40 );
				else
					throw new NTFSException( "Invalid attribute query for given attribute version" );
			}
		}

		private Segment		__Segment;
		private UInt32		__Offset;
		private UInt32		__AttrSize;
		private STD_INFO_VER __Version;
	}

	public class NTFSNonResidentTransport : NTFSTransport
	{
		public NTFSNonResidentTransport( Segment ASegment, UInt32 AOffset )
			:
			base( ASegment, AOffset)
		{
			if (this.Resident)
				throw new NTFSException( "Internal parser error" );
		}

		public UInt64	LowestVCN
		{
			get
			{
				return (UInt64) Marshal.ReadInt64( this.Segment.Data, (int)Offset + 0x10 );
			}
		}

		public UInt64	HighestVCN
		{
			get
			{
				return (UInt64)Marshal.ReadInt64( this.Segment.Data, (int)Offset + 0x18 );
			}
		}

		public UInt16	MappingPairsOffset
		{
			get
			{
				return (UInt16)Marshal.ReadInt16( this.Segment.Data, (int)Offset + 0x20) ;
			}
		}

		public Byte		CompressionUnit
		{
			get
			{
				return Marshal.ReadByte( this.Segment.Data, (int)Offset + 0x22 );
			}
		}

		public UInt64	AllocatedSize
		{
			get
			{
				return (UInt64)Marshal.ReadInt64( this.Segment.Data, (int)Offset + 0x28 );
			}
		}

		public UInt64	DataSize
		{
			get
			{
				return (UInt64)Marshal.ReadInt64( this.Segment.Data, (int)Offset + 0x30 );
			}
		}

		public UInt64	InitializedSize
		{
			get
			{
				return (UInt64)Marshal.ReadInt64( this.Segment.Data, (int)Offset + 0x38 );
			}
		}

		public UInt64	CompressedSize
		{
			get
			{
				// The compressed size field exists only when the header is longer than 64 bytes
				// and the compressed flag is set.
				if (Length > 64 && this.IsCompressed)
					return (UInt64)Marshal.ReadInt64( this.Segment.Data, (int)Offset + 0x40 );
				else
					throw new NTFSException( "Invalid attribute query: Compressed size for non-compressed attribute" );
			}
		}

		public ExtentList	Extents
		{
			get
			{
				// The run list is decoded once per object; later calls return the same ExtentList.
				if (__CachedExtents != null)
					return ( __CachedExtents );

				// The available bytes run from the mapping pairs to the end of the attribute, that
				// is, Length minus MappingPairsOffset.
				__CachedExtents = __DecodeExtents( IntPtr.Add( this.Segment.Data, (int)(Offset + MappingPairsOffset) ),
					this.Length - this.MappingPairsOffset, this.LowestVCN );

				return ( this.__CachedExtents );
			}
		}

		public override Object	ContentDescriptor
		{
			get
			{
				return	((Object)this.Extents);
			}
		}

		public Boolean	IsCompressed
		{
			get
			{
				return (this.Flags & ATTR_FLAGS.ATTR_IS_COMPRESSED) == ATTR_FLAGS.ATTR_IS_COMPRESSED;
			}
		}

		public UInt64	FirstLCN
		{
			get
			{
				// UInt64.MaxValue signals that no extent exists; otherwise this is the Tag of the
				// first extent.
				if (this.Extents != null)
				{
					if (this.Extents.Count > 0)
						return this.Extents[0].Tag;
					else
						return UInt64.MaxValue;
				}
				return UInt64.MaxValue;
			}
		}

		// decodes runlist into vcn/lcn pair list
		private	ExtentList	__DecodeExtents ( IntPtr DataPtr, UInt32 DataSize, UInt64 LowestVCN )
		{
			// Each run starts with a header byte whose low nibble gives the byte count of the run
			// length and whose high nibble gives the byte count of a signed LCN delta. Both values
			// are little-endian, and a header of 0 ends the list. VCNs start at LowestVCN and
			// advance by each run length.
			Int32 i;
			Byte Control;
			UInt32 OffsetSize, LengthSize;
			UInt64 RunLength;
			Int64 RunOffset, PrevRunOffset;

			ExtentList Ext = new ExtentList();
			Control = 0;
			Int32 DecodedBytes = 0;
			PrevRunOffset = 0;

			UInt64 RunVCN = LowestVCN;

			while (true)
			{
				Control = Marshal.ReadByte( DataPtr, DecodedBytes );
				DecodedBytes++;
				
				// The terminator is tested before the size check, so a list whose 0 byte is the
				// last byte still decodes.
				if (Control == 0)
					break;

				if (DecodedBytes >= DataSize)
					throw new NTFSException ( "Extent-list decode error: invalid extent-list buffer. Stage#1." );

				// Masking 0x88 rejects any length or offset that is 8 or more bytes wide, so both
				// fit in 64 bits with room for sign handling.
				if ((Control & (byte)0x88) != 0)
					throw new NTFSException ( "Extent-list decode error: unsupported structures found." );

				OffsetSize = (UInt32)(Control >> 4);
				LengthSize = (UInt32)(Control & 0x0F);

				// At least one byte must remain after this run's fields for the next header or the
				// terminator.
				if (DecodedBytes + LengthSize + OffsetSize >= DataSize)
					throw new NTFSException ( "Extent-list decode error: invalid extent-list buffer. Stage#2." );

				RunLength = (UInt64)0;

				if (LengthSize > 0)
				{
					// Assembles little-endian bytes from the highest one down. With header 0x21
					// followed by 0x18 0x34 0x56, the length is 1 byte (0x18 = 24 clusters) and
					// the offset is 2 bytes (0x5634 = 22068).
					for (i = (int)LengthSize - 1; i >= 0; i--)
					{
						RunLength <<= 8;
						Control = Marshal.ReadByte( DataPtr, DecodedBytes + i );
						RunLength |= (UInt64)Control;
					}
				}
				DecodedBytes+=(int)LengthSize;

				RunOffset = 0;

				// When the top offset byte is 0x80 or more, starting from -1 keeps the upper bits
				// set through the shifts. A single byte 0xF0 becomes -16.
				if (OffsetSize > 0 && Marshal.ReadByte( DataPtr, DecodedBytes + (int)OffsetSize - 1 ) >= 0x80)
					RunOffset = -1;
				if (OffsetSize > 0)
				{
					for (i = (int)OffsetSize - 1; i >= 0; i--)
					{
						RunOffset <<= 8;
						Control = Marshal.ReadByte( DataPtr, DecodedBytes + i );
						RunOffset |= Control;
					}
				}
				DecodedBytes+=(int)OffsetSize;
				// Offsets are deltas from the previous run's LCN: after 22068, a delta of -16
				// gives 22052. A run with no offset bytes adds 0 and so leaves the base unchanged.
				RunOffset = PrevRunOffset + RunOffset;
				PrevRunOffset = RunOffset;

				// A run with no offset bytes has no clusters on disk and is recorded with the
				// fixed value 0xFFFFFFFFFFFFFFFE in place of an LCN.
				if (OffsetSize > 0)
					Ext.AddMapping( RunVCN, (UInt64)RunOffset, RunLength );
				else
					Ext.AddMapping( RunVCN, 0xFFFFFFFFFFFFFFFE, RunLength );
				// VCNs advance for every run, including runs with no clusters on disk, so later
				// runs keep their file positions.
				RunVCN += RunLength;
			}

			return ( Ext );
		}

		private ExtentList __CachedExtents = null;
	}
}// namespace NetFSTools
