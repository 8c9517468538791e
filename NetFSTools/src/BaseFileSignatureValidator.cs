/*
 * Base for file-signature validators: fixes their class as FileSignature and complexity as Simple,
 * and requires each subclass to judge file-name extensions.
 */
namespace NetFSTools
{
    public abstract class BaseFileSignatureValidator : FSStructureValidator
    {
        public override EStructureClass Class { get { return EStructureClass.FileSignature; } }
        public override EStructureComplexity Complexity { get { return EStructureComplexity.Simple; } }
        public abstract bool CheckFileNameExtension(string fileName);
    } //-- BaseFileSignatureValidator
}
