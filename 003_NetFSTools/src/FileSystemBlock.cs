/*
 * Holds the directory tree rebuilt for one partition. Each directory maps to a child list kept
 * sorted with directories first and then by NameStr. A second map finds directories by tag, and a
 * root "." holds a deleted "Lost files and folders" directory. The constructor bounds the disk
 * space to the partition's sectors. InitClusterSpace must run before ClusterSpace and LinearSpace
 * are set. AddItem numbers same-named siblings by modify time. Selection spreads down to all
 * descendants and up through ancestors.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace NetFSTools
{
public sealed class FileSystemBlock
{
	/// <summary>
	/// Every added directory has an entry here, even when empty; AddItem only accepts a Place found
	/// in this map.
	/// </summary>
	private	Dictionary<FSDirectoryItem, List<FSItem>>	__Relations;
	/// <summary>
	/// A later directory with the same tag replaces the earlier one.
	/// </summary>
	private	Dictionary<object, FSDirectoryItem>			__DirectoryItemsByFSDependedTag;
	private FSDirectoryItem								__RootDirectory;
	private FSDirectoryItem								__LostDirectory;
	private FSProvider									__Provider;
	private	PartitionInfo								__PartitionInfo;
	private	IClusterSpace								__DiskSpace;
	private	IClusterSpace								__PartitionSpace;
	private	IClusterSpace								__ClusterSpace;
	private	ILinearSpace								__LinearSpace;
	private	UInt32										__PreferredClusterSize;

	//------------------------------------------------------------------

	public FileSystemBlock(FSProvider Provider, PartitionInfo Info, IClusterSpace DiskSpace)
	{
		__Provider					= Provider;
		__PartitionInfo				= Info;
		__DiskSpace					= DiskSpace;

		__PartitionSpace			= new BoundedClusterSpace(__DiskSpace, __PartitionInfo.StartingSector, __PartitionInfo.SectorCount);
		
		__Relations					= new Dictionary<FSDirectoryItem, List<FSItem>>();
		__DirectoryItemsByFSDependedTag	= new Dictionary<object, FSDirectoryItem>();
		
		__RootDirectory				= new FSDirectoryItem();
		__RootDirectory.CreateDate	= DateTime.Now;
		__RootDirectory.ModifyDate	= DateTime.Now;
		__RootDirectory.Name		= ".";

		__LostDirectory				= new FSDirectoryItem();
		__LostDirectory.CreateDate	= DateTime.Now;
		__LostDirectory.ModifyDate	= DateTime.Now;
		__LostDirectory.Name		= "Lost files and folders";
		__LostDirectory.IsDeleted	= true;
		__LostDirectory.Parent		= __RootDirectory;

		__Relations[__RootDirectory]		= new List<FSItem>();
		__Relations[__LostDirectory]		= new List<FSItem>();
		// The root's list holds a single item, so it is sorted without a search.
		__Relations[__RootDirectory].Add((FSItem)__LostDirectory);
	}

	//------------------------------------------------------------------

	private void FileSystemBlock_OnAutoCheck(FSItem Item)
	{
	}

	//------------------------------------------------------------------

	public IEnumerable<FSFileItem> EnumFileItems()
	{
		// Yields the files of every directory in dictionary order, not in tree order.
		foreach (FSDirectoryItem Dir in __Relations.Keys)
		{
			List<FSItem>			Items	= __Relations[Dir];
		
			foreach (FSItem item in Items)
				if (item is FSFileItem)
					yield return item as FSFileItem;
		};
	}

	//------------------------------------------------------------------

	public void InitClusterSpace(UInt32 PreferredClusterSize)
	{
		// The preferred size must be a whole multiple of the disk cluster size: with 512-byte disk
		// clusters, 4096 gives a multiplier of 8, and 1000 throws.
		if (PreferredClusterSize % __DiskSpace.ClusterSize != 0)
			throw new System.InvalidOperationException("Invalid cluster size in InitClusterSpace: " + PreferredClusterSize);

		__PreferredClusterSize		= PreferredClusterSize;

		UInt32	multiplier = PreferredClusterSize / __DiskSpace.ClusterSize;

		__ClusterSpace	= new ClusterMultiplier(__PartitionSpace, multiplier);

		__LinearSpace	= new ClusterLinearizer(__ClusterSpace);
	}

	public FSDirectoryItem RootDirectory
	{
		get {return __RootDirectory;}
	}

	public FSDirectoryItem LostDirectory
	{
		get {return __LostDirectory;}
	}

	//------------------------------------------------------------------

	private int __NameStrItemsCompare(FSItem Item1, FSItem Item2)
	{
		// Directories come before files; within each kind, names are ordered by String.CompareTo,
		// which follows the current culture.
		if (Item1 is FSDirectoryItem && !(Item2 is FSDirectoryItem))
			return			-1;

		if (!(Item1 is FSDirectoryItem) && Item2 is FSDirectoryItem)
			return			1;

		return				Item1.NameStr.CompareTo(Item2.NameStr);
	}
	
	//------------------------------------------------------------------

	private int __FindPlaceToInsertSortedItem(List<FSItem>	FileList, FSItem				Item)
	{
		// A binary search that returns the index of an equal entry, or the index at which Item
		// keeps the list sorted.
		if (FileList.Count == 0)
			return 0;

		int		left	= 0, 
				right	= FileList.Count-1,
				middle	= 0;

		do
		{
			// The bounds move to middle itself and not past it, so the loop ends only through the
			// adjacency test in the while condition.
			middle					= (left + right) >> 1;

			FSItem left_item		= FileList[left];
			FSItem right_item		= FileList[right];
			FSItem middle_item		= FileList[middle];

			int r	= __NameStrItemsCompare(Item, middle_item);

			if (r == 0)
				return middle;
			else if (r < 0)				
				right			= middle;
			else
				left			= middle;
		}while (left+1 != right && left != right);
		
		FSItem left_item2		= FileList[left];
		FSItem right_item2		= FileList[right];
		
		// With list [a, c, e] and item d, the search stops at left 1 and right 2; d is after c but
		// not after e, so 2 is returned.
		if (__NameStrItemsCompare(Item, left_item2) <= 0)
			return left;

		if (__NameStrItemsCompare(Item, right_item2) <= 0)
			return right;

		// Item sorts after every entry, so it is appended.
		return right+1;
	}

	//------------------------------------------------------------------

	private bool __GetMatchNamedFSItems(FSItem Item, List<FSItem> Items,	ref List<FSItem>	Older,
																			ref List<FSItem>	Newer)
	{
		int		pos		= __FindPlaceToInsertSortedItem(Items, Item);

		if (pos >= 0 && pos < Items.Count)
		{
			// Steps back to the first of the run of entries whose Name equals Item's.
			while (pos > 0 && Items[pos-1].Name == Item.Name)
				--pos;
				
			if (Items[pos].Name == Item.Name)
			{
				Older			= new List<FSItem>();
				Newer			= new List<FSItem>();

				while (pos < Items.Count)
				{
					FSItem I = Items[pos];

					if (I.Name != Item.Name)
						break;

					// Entries modified strictly earlier count as older; those with the same or a
					// later time count as newer.
					if (I.ModifyDate < Item.ModifyDate)
						Older.Add(I);
					else
						Newer.Add(I);

					++pos;
				}

				return true;
			}

			return false;
		}

		return false;
	}

	//------------------------------------------------------------------

	private bool __Renumerate(FSItem Item, List<FSItem>	Content)
	{
		List<FSItem>		Older	= null;
		List<FSItem>		Newer   = null;

		if (__GetMatchNamedFSItems(Item, Content, ref Older, ref Newer))
		{
			// Item is numbered after its older same-named siblings, and each newer sibling moves
			// up one: with siblings 0 at time t1 and 1 at t3, a new item at t2 gets 1 and the t3
			// sibling becomes 2.
			Item.Number		= (UInt32)Older.Count;

			foreach (FSItem I in Newer)
				I.Number	= I.Number + 1;
			
			return true;
		}

		return false;
	}

	//------------------------------------------------------------------

	public void AddItem(FSItem Item, FSDirectoryItem Place)
	{
		List<FSItem>			Content;

		if (__Relations.TryGetValue(Place, out Content))
		{
			// Renumbering comes first, so the NameStr used to place the item already includes its
			// final number.
			__Renumerate(Item, Content);

			Content.Insert(__FindPlaceToInsertSortedItem(Content, Item), Item);

			Item.Parent								= Place;

			if (Item is FSDirectoryItem)
			{
				// Gives the new directory an empty child list so later AddItem calls can target
				// it, and indexes it by its tag.
				__Relations[Item as FSDirectoryItem]		= new List<FSItem>();
				__DirectoryItemsByFSDependedTag[Item.FSDependedTag]		= Item as FSDirectoryItem;
			};
		}
		else
			throw new Exception("Directory object not found: " + Place.Name);
	}

	//------------------------------------------------------------------

	public string NodePath(FSItem Item, char DataStreamDelimitter)			
	{
		// Builds the path by recursing through parents up to the root; a file "a:s" with Number 1
		// in directory "d" under the root, with delimiter ':', gives "\d\a (1):s".
		if (Item == __RootDirectory)
			return "\\";

		String	stream	= Item.StreamName;
		String	name	= Item.BasicName;
		String	order	= "";

		if (Item.Number != 0)
			order = " (" + Item.Number + ")";

		if (Item.Parent == __RootDirectory)				
		{
			if (stream != "")
				return "\\" + name + order + DataStreamDelimitter + stream;
			else
				return "\\" + name + order;
		}
		else
		{
			if (stream != "")
				return NodePath(Item.Parent, DataStreamDelimitter) +
						"\\" + name + order + DataStreamDelimitter + stream;
			else
				return NodePath(Item.Parent, DataStreamDelimitter) +
						"\\" + name + order;
		}
	}

	//------------------------------------------------------------------

	public FSDirectoryItem DirectoryItemByFSDependedTag(Object Tag)
	{
		FSDirectoryItem	Value;

		// Returns null for a tag that no added directory carries.
		if (__DirectoryItemsByFSDependedTag.TryGetValue(Tag, out Value))
			return Value;
		else
			return null;
	}

	//------------------------------------------------------------------

	public ReadOnlyCollection<FSItem>	ChildrenFor(FSDirectoryItem Directory)
	{
		List<FSItem>	Value;

		// Returns null for a directory not held by this block.
		if (__Relations.TryGetValue(Directory, out Value))
			return	Value.AsReadOnly();

		return null;
	}

	//------------------------------------------------------------------

	public FSProvider Provider
	{get {return __Provider;}}

	public PartitionInfo	PartitionInfo
	{get {return __PartitionInfo;}}

	public UInt32			PreferredClusterSize
		{get {return __PreferredClusterSize;} set {__PreferredClusterSize = value;}}

	public IClusterSpace	DiskSpace
		{get {return __DiskSpace;}}

	public IClusterSpace	ClusterSpace
		{get {return __ClusterSpace;}}

	public IClusterSpace	PartitionSpace
		{get {return __PartitionSpace;}}

	public ILinearSpace		LinearSpace
		{get {return __LinearSpace;}}

	//------------------------------------------------------------------

	public bool	HasSelectedChildren			(FSDirectoryItem		Dir)
	{
		// Looks only at direct children.
		if (__Relations.TryGetValue(Dir, out List<FSItem> K))
			foreach (FSItem I in K)
				if (I.IsUserSelected)
					return true;

		return false;
	}

	//------------------------------------------------------------------

	private void __RecurseMarkup(FSItem Item, bool Value)
	{
		Item.IsUserSelected				= Value;

		// Selection applies to the item and, for a directory, to all of its descendants.
		if (Item is FSDirectoryItem && __Relations.TryGetValue(Item as FSDirectoryItem, out List<FSItem> K))
			foreach (FSItem I in K)
				__RecurseMarkup(I, Value);
	}

	//------------------------------------------------------------------

	public void	UserSelectItem			(FSItem		Item,	bool	Value)
	{
		__RecurseMarkup(Item, Value);

		FSDirectoryItem		Dir		= Item.Parent;

		// Selecting marks every ancestor up to the root; deselecting clears ancestors only while
		// they have no selected child left, and stops at the first that still has one.
		if (Value)		
			while (Dir != null)
			{
				Dir.IsUserSelected = true;
				Dir = Dir.Parent;
			}
		else
			while (Dir != null && !HasSelectedChildren(Dir))
			{
				Dir.IsUserSelected = false;
				Dir = Dir.Parent;
			}
	}

}; // end of class FileSystemBlock

}; // end of namespace NetFSTools
