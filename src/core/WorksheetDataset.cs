/*
 * Records the dataset a worksheet is bound to, with its columns and filter, and converts it to and
 * from a JSON string through Utils.
 */
namespace RalraLio.core {
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System.Collections.Generic;

    public class WorksheetDataset {
        public string dsName, name, dsId, displayType;
        public List<ColumnIdentity> columns;
        public RalraLio.core.filter.DatasetFilter datasetFilter;

        public override string ToString() {
            string jsonObj = null;
            Utils.Serialize(this, ref jsonObj);
            return jsonObj;
        }

        /// <summary>
        /// rst starts as null, so if Utils.Deserialize does not assign it, the caller gets null
        /// back.
        /// </summary>
        public static WorksheetDataset Parse(string wsDatasetString) {
            WorksheetDataset rst = null;
            Utils.Deserialize<WorksheetDataset>(wsDatasetString, ref rst);
            return rst;
        }
    }
}
