/*
 * Recognises a file type by its leading bytes. Validate compares the start of a data segment with
 * a stored signature, and CheckFileNameExtension tests a name against the extensions of that type.
 * Both arrays are serialized under the keys "Signature" and "Extensions", so the serialization
 * constructor and GetObjectData must use the same keys.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace NetFSTools
{
    /// <summary>
    /// Recognises the first sector of a file by the signature bytes it starts with; Extensions are
    /// the file name extensions of that file type.
    /// </summary>
    [Serializable]
    public class BaseFileSignatureValidator : FSStructureValidator
    {
        byte[] __Signature;
        string[] __Extensions;

        public BaseFileSignatureValidator(byte[] Signature, params string[] Extensions)
        {
            __Signature = Signature;
            __Extensions = Extensions;
        }

        public BaseFileSignatureValidator(SerializationInfo info, StreamingContext context)
        {
            __Signature = (byte[])info.GetValue("Signature", typeof(byte[]));
            __Extensions = (string[])info.GetValue("Extensions", typeof(string[]));
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Signature", __Signature);
            info.AddValue("Extensions", __Extensions);
        }

        public override EStructureClass Class
        {
            get { return EStructureClass.FileSignature; }
        }

        public override EStructureComplexity Complexity
        {
            get { return EStructureComplexity.Simple; }
        }

        public override EStructureValidationStatus Validate(Segment Data, FSScannerContext Context, ref uint TagValue)
        {
            // A segment shorter than the signature cannot match, while an empty signature matches
            // any data.
            if (Data.Size < __Signature.Length)
                return EStructureValidationStatus.Invalid;
            for (int i = 0; i < __Signature.Length; i++)
                if (Marshal.ReadByte(Data.Data, i) != __Signature[i])
                    return EStructureValidationStatus.Invalid;
            return EStructureValidationStatus.Valid;
        }

        public bool CheckFileNameExtension(string FileName)
        {
            foreach (string Extension in __Extensions)
                if (FileName.EndsWith("." + Extension.TrimStart('.'), StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }
    }
}
