/*
 * Infers the image type from the file path: a path ending in .L01 (case-sensitive) means L01, and
 * any other path means E01.
 */
namespace EWFLib;

public static class IEWFExtensions {
    public static EWFType GetEWFType(this IEWF ewf) {
        return ewf.FilePath.EndsWith(".L01") ? EWFType.L01 : EWFType.E01;
    }
}
