namespace RalraLio.core.filter {
    using System.Collections.Generic;

    /// <summary>
    /// One condition on one column, as the server takes it: filterType is EQ, GT, LT, BETWEEN,
    /// IN, NOT_IN, or CUSTOM with advFilter naming the date range.
    /// </summary>
    public class SimpleFilter {
        public string metaType { get; set; }
        public string fdId { get; set; }
        public string fdType { get; set; }
        public string name { get; set; }
        public string filterType { get; set; }
        public string advFilter { get; set; }
        public List<string> filterValue { get; set; }
    }
}
