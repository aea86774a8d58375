namespace RalraLio.core.filter {
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Narrows the data set list by a part of the name and by display type.
    /// </summary>
    public class DatasetListFilter {
        public string keyword { get; set; } = "";
        public string type { get; set; } = "";

        /// <summary>
        /// Only the non-empty parts, URL-encoded, e.g. "keyword=%E9%94%80&type=CSV"; "" if none.
        /// </summary>
        public string ToQueryParam() {
            List<string> parts = new List<string>();
            if (!String.IsNullOrEmpty(this.keyword)) parts.Add("keyword=" + Uri.EscapeDataString(this.keyword));
            if (!String.IsNullOrEmpty(this.type)) parts.Add("type=" + Uri.EscapeDataString(this.type));
            return String.Join("&", parts);
        }
    }
}
