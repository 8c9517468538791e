using GUILib.Controls.EntityMatching.Enums;

namespace GUILib.Controls.EntityMatching
{
    /// <summary>
    /// An entity (a file) that filters read their value from: Int64 for Size, DateTime for the
    /// dates, a hex string for Hash, bool for Hidden and AlternativeDataStream.
    /// </summary>
    public interface IFilterableEntity
    {
        object GetValue(FilterType type);

        /// <summary>
        /// For FirstBytes: the first <paramref name="length"/> bytes of the entity.
        /// </summary>
        object GetValue(FilterType type, int length);
    }
}
