namespace RalraLio.core {
    /// <summary>
    /// Columns are attributes (text and dates, which can be filtered on) or metrics (numbers).
    /// </summary>
    public enum EnumUnitTypes {
        ATTRIBUTES,
        METRICS
    }
}
