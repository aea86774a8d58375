/*
 * Describes a dataset and its columns as settable properties. ColumnIdentity sorts a column by
 * fdType: STRING, DATE and TIMESTAMP count as attributes, and everything else, including null or
 * unknown types, counts as metrics. DatasetIdentity keeps counts and times mostly as strings, with
 * id and lastUpdate as aliases over dsId and utime.
 */
namespace RalraLio.core {
    using System.Collections.Generic;

    public class ColumnIdentity {
        public string name { get; set; }
        public string calculationType { get; set; }
        public string fdId { get; set; }
        public string fdType { get; set; }
        public string isEncrypt { get; set; }
        public string metaType { get; set; }
        public int seqNo { get; set; }

        /// <summary>
        /// Reading or writing type goes straight to fdType, so either name sets the same value.
        /// </summary>
        public string type {
            get {
                return this.fdType;
            }
            set {
                this.fdType = value;
            }
        }

        /// <summary>
        /// The match is case-sensitive, so "string" or "date" falls through to METRICS.
        /// </summary>
        public EnumUnitTypes GetUnitType()
        {
            switch (this.fdType)
            {
                case "STRING":
                case "DATE":
                case "TIMESTAMP":
                    return EnumUnitTypes.ATTRIBUTES;
            }
            return EnumUnitTypes.METRICS;
        }

        /// <summary>
        /// Same exact match as GetUnitType, so STRING counts as an attribute but not as a
        /// date-time.
        /// </summary>
        public bool IsDateTime()
        {
            return this.fdType == "DATE" || this.fdType == "TIMESTAMP";
        }
    }

    public class DatasetTypeIdentity {
        public string text { get; set; }
        public string value { get; set; }
    }

    public class DatasetIdentity {
        /// <summary>
        /// These two counts are longs, while rowCount and colCount below are strings.
        /// </summary>
        public long filteredRowCount { get; set; }
        public long filteredColCount { get; set; }
        public string name { get; set; }
        public string ctime { get; set; }
        public string utime { get; set; }
        public string displayType { get; set; }
        public string rowCount { get; set; }
        public string colCount { get; set; }
        public string cardCount { get; set; }
        public string dsId { get; set; }
        public List<string> owners { get; set; }

        public string lastUpdate {
            get {
                return this.utime;
            }
            set {
                this.utime = value;
            }
        }

        public string id {
            get {
                return this.dsId;
            }
            set {
                this.dsId = value;
            }
        }
        public List<ColumnIdentity> columns { get; set; }
    }
}
