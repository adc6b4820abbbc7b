using System;
using System.Runtime.Serialization;

namespace NetFSTools
{
    /// <summary>
    /// Recognises one kind of structure in a sector. Validators are saved with the scan context.
    /// </summary>
    [Serializable]
    public abstract class FSStructureValidator : ISerializable
    {
        public abstract EStructureValidationStatus Validate(Segment Data, FSScannerContext Context, ref uint TagValue);

        public abstract EStructureClass Class { get; }

        public abstract EStructureComplexity Complexity { get; }

        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
        }
    }
}
