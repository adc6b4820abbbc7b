/*
 * A file entry whose equality also requires equal sizes on top of the base tag-and-name test; its
 * hash stays name-only, so equal files still hash alike.
 */
using System;

namespace NetFSTools
{
public class FSFileItem : FSItem
{
	//------------------------------------------------------------------

	public override int GetHashCode()
	{
		return base.GetHashCode();
	}

	//------------------------------------------------------------------

	public override bool Equals(object obj)
	{
		if (obj is FSFileItem && base.Equals(obj))
		{
			FSFileItem	right	= (FSFileItem)obj;

			return right.SizeValue == SizeValue;
		}

		return false;
	}
};


}; // end of namespace NetFSTools
