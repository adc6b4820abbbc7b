/*
 * Treats a buffer of at least 512 bytes as a possible boot or partition-table sector when the
 * 0xAA55 signature sits at offset 0x1FE; a match gives only LooksLike.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;


namespace NetFSTools
{
[Serializable]
public class MBRValidator : FSStructureValidator
{

	public MBRValidator()
	{}

	public MBRValidator(SerializationInfo info, StreamingContext context)
	{}

	//------------------------------------------------------------------

	public override EStructureClass Class
	{
		get {return EStructureClass.PartitionFS;}
	}

	public override EStructureComplexity Complexity
	{
		get {return EStructureComplexity.Simple;	}
	}

	public override EStructureValidationStatus Validate(Segment			Data,
														FSScannerContext Context,
														ref UInt32		TagValue)
	{
		if (Data.Size < 512)
			throw new System.Exception("Invalid validator usage: data size must be at least 512 bytes");
		
		// Marshal.ReadInt16 reads in machine byte order, so on a little-endian host the bytes
		// 0x55, 0xAA read as 0xAA55.
		UInt16	sig = (UInt16)Marshal.ReadInt16(Data.Data, 0x1fe);

		if (sig != (UInt16)0xaa55)
			return EStructureValidationStatus.Invalid;
		
		return EStructureValidationStatus.LooksLike;
	}
};

}; // end of namespace NetFSTools
