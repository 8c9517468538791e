/*
 * Marker base class that FSScanner checks to route hits as directory signatures.
 */
using Common;



namespace NetFSTools
{
    public abstract class DirectoryValidator : FSStructureValidator    
    {
        

    }
}
