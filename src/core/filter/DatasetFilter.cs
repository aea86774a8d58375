namespace RalraLio.core.filter {
    using System.Collections.Generic;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// The conditions a download was made with; a row passes when it passes every filter. The
    /// descriptions are for people and are not sent to the server.
    /// </summary>
    public class DatasetFilter {
        public List<SimpleFilter> filters { get; set; } = new List<SimpleFilter>();
        public List<string> description { get; set; } = new List<string>();

        public void AddFilter(SimpleFilter filter) {
            this.filters.Add(filter);
        }

        public bool IsEmpty() {
            return this.filters.Count == 0;
        }

        public JObject ToJson() {
            JObject rst = new JObject();
            rst["filters"] = JArray.FromObject(this.filters);
            return rst;
        }
    }
}
