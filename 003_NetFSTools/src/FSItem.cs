/*
 * Base for file and directory entries found on a volume. It holds the name, dates, size,
 * attributes, parent directory and two opaque tags. A ":" in the name splits the basic name from a
 * stream name. Number tells apart same-named entries in display text, and selection is kept in a
 * private bit field.
 */
using System;

namespace NetFSTools
{
public abstract class FSItem
{
	private	String							__Name;
	private	DateTime						__CreateDate;
	private	UInt64							__Size;
	private DateTime						__ModifyDate;
	private	FileAttributes					__Attributes;
	private FSDirectoryItem					__Parent;
	
	/// <summary>
	/// Only the itemIsSelected bit is read or written here.
	/// </summary>
	private byte							__UserBits;
	/// <summary>
	/// Zero means no "(n)" suffix is shown in NameStr.
	/// </summary>
	private UInt32							__Number;
	private object							__FSDependedTag;
	private object							__FSDependedParentTag;
	private	object							__RecoverInformation;

	//------------------------------------------------------------------

	public override bool Equals(object obj)
	{
		if (obj is FSItem)
		{
			FSItem	right	= (FSItem)obj;

			// The tags are object-typed, so == compares references, while the names are compared
			// as string values.
			return		right.FSDependedTag				== __FSDependedTag &&
						right.FSDependedParentTag		== __FSDependedParentTag &&
						right.Name						== __Name;
		}

		return false;
	}

	//------------------------------------------------------------------

	public UInt32 Number
	{
		get {return __Number;}
		set {__Number = value;}
	}

	public bool IsUserSelected
	{
		get {return (__UserBits & (byte)FSItemUserBits.itemIsSelected) == (byte)FSItemUserBits.itemIsSelected;}
		set 
		{
			if (value)
				__UserBits |= (byte)FSItemUserBits.itemIsSelected;
			else
				__UserBits &= unchecked((byte)~(byte)FSItemUserBits.itemIsSelected);
		}
	}

	public override int GetHashCode()
	{
		// Uses the name only, which agrees with Equals because equal items share a name; Name must
		// be set before the item is hashed, for example as a dictionary key.
		return __Name.GetHashCode();
	}

	public String	Name
	{
		get {return __Name;}
		set {__Name = value;}
	}

	public	String	NameStr
	{
		get 
		{			
			// With Name "log:data" and Number 2 this gives "log (2):data"; with Number 0 the raw
			// Name is returned.
			if (__Number != 0)
			{
				String stream = this.StreamName;

				if (stream != "")
					return BasicName + " (" + Number + "):" + stream;
				else
					return BasicName + " (" + Number + ")";
			}
			else
				return Name;
		}
	}
	
	public String	StreamName
	{
		get
		{
			int pos = Name.IndexOf(":");
		
			// The test is pos > 0, so a leading colon does not count: for ":x", StreamName is ""
			// and BasicName is ":x".
			if (pos > 0)
				return Name.Substring(pos + 1);
			else
				return "";
		}
	}

	public String	BasicName
	{
		get
		{
			int pos = Name.IndexOf(":");
		
			if (pos > 0)
				return Name.Substring(0, pos);
			else
				return Name;
		}
	}

	public DateTime	CreateDate
	{
		get {return __CreateDate;}
		set {__CreateDate = value;}
	}

	public DateTime	ModifyDate
	{
		get {return __ModifyDate;}
		set {__ModifyDate = value;}
	}

	public FileAttributes	Attributes
	{
		get {return __Attributes;}
		set {__Attributes = value;}
	}

	public FSDirectoryItem	Parent
	{
		get {return __Parent;}
		set {__Parent = value;}
	}

	public bool IsHidden
	{
		get {return (Attributes & FileAttributes.Hidden) == FileAttributes.Hidden;}
		set 
		{
			if (value)
				Attributes |= FileAttributes.Hidden;
			else
				Attributes &= ~FileAttributes.Hidden;
		}
	}

	public bool IsDeleted 
	{
		get {return (Attributes & FileAttributes.Deleted) == FileAttributes.Deleted;}
		set 
		{
			if (value)
				Attributes |= FileAttributes.Deleted;
			else
				Attributes &= ~FileAttributes.Deleted;
		}
	}

	public bool IsArchive
	{
		get {return (Attributes & FileAttributes.Archive) == FileAttributes.Archive;}
		set 
		{
			if (value)
				Attributes |= FileAttributes.Archive;
			else
				Attributes &= ~FileAttributes.Archive;
		}
	}

	public object	FSDependedTag 
	{
		get {return __FSDependedTag;}
		set {__FSDependedTag = value;}
	}
	
	public object	FSDependedParentTag 
	{
		get {return __FSDependedParentTag;}
		set {__FSDependedParentTag = value;}
	}
	
	public object	RecoverInformation
	{
		get {return __RecoverInformation;}
		set {__RecoverInformation = value;}
	}

	public String	SizeStr
	{
		get {return FSHelpers.FriendlySizeStr(__Size);}
	}

	public UInt64	SizeValue
	{
		get {return __Size;	}
		set {__Size = value;}
	}
};

[Flags]
public enum FSItemUserBits : byte
{
	itemIsSelected = 0x01,
}

}; // end of namespace NetFSTools
