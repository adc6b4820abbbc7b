namespace NetFSTools
{
/// <summary>
/// Has no members of its own; the type marks a node that can own children in FileSystemBlock.
/// </summary>
public class FSDirectoryItem : FSItem
{
};

}; // end of namespace NetFSTools
