namespace IxroVio.Data;

/// <summary>Which kind of document a GST figure comes from.</summary>
public enum GstDocKind
{
    /// <summary>
    /// Explicit numbers keep each member's value fixed if members are reordered or added.
    /// </summary>
    Sale = 0,
    Purchase = 1,
}
