namespace GUILib.Controls.EntityMatching.Enums
{
    /// <summary>
    /// Comparison a SizeFilterControl applies; the combo lists them in this order.
    /// </summary>
    public enum SizeFilterMode
    {
        MoreThan,
        LessThan,
        Between,
        Equals
    }
}
