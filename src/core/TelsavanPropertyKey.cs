namespace RalraLio.core {
    /// <summary>
    /// Names of the custom properties the add-in keeps on a worksheet.
    /// </summary>
    public static class TelsavanPropertyKey {
        // Holds the WorksheetDataset that links a sheet to its data set.
        public const string DSINFO = "telsavanDatasetInfo";
    }
}
