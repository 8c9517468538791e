/*
 * Common base for validators that recognise a file type from its leading bytes. It fixes the class
 * to FileSignature and the complexity to Simple, and each subclass decides whether a file name
 * carries its extension.
 */
namespace NetFSTools.FileValidators
{
    public abstract class BaseFileSignatureValidator : FSStructureValidator
    {
        public override EStructureClass Class
        {
            get { return EStructureClass.FileSignature; }
        }

        public override EStructureComplexity Complexity
        {
            get { return EStructureComplexity.Simple; }
        }

        public abstract bool CheckFileNameExtension(string fileName);
    }
}
