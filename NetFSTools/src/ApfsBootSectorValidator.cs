/*
 * Declares a validator for the Apfs structure class, rated Hard; it overrides only these two
 * classification properties.
 */
namespace NetFSTools
{
    public class ApfsBootSectorValidator : FSStructureValidator
    {
        public override EStructureComplexity Complexity
        {
            get { return EStructureComplexity.Hard; }
        }
        public override EStructureClass Class
        {
            get { return EStructureClass.Apfs; }
        }
        public ApfsBootSectorValidator()
        {
        }
    }
}
