namespace RalraLio.core {
    /// <summary>
    /// Carries one cell's text plus an explicit null flag.
    /// </summary>
    public struct CellValue { public bool isNull { get; set; } public string strVal { get; set; } }
}
