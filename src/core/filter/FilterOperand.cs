namespace RalraLio.core.filter {
    /// <summary>
    /// The input a filter condition shows for its operand.
    /// </summary>
    public enum EnumFilterInputType {
        NONE,
        TEXT,
        TEXT_RANGE,
        DATETIMEPICKER,
        DATETIMEPICKER_RANGE,
        LIST
    }

    /// <summary>
    /// An operand as shown (name) and as sent (value); an advanced one is sent as advFilter.
    /// </summary>
    public class FilterOperand {
        public string name { get; set; }
        public string value { get; set; }
        public bool isAdvFilter { get; set; }
        public EnumFilterInputType inputType { get; set; }

        public FilterOperand(string name, string value, EnumFilterInputType inputType, bool isAdvFilter = false) {
            this.name = name;
            this.value = value;
            this.inputType = inputType;
            this.isAdvFilter = isAdvFilter;
        }
    }
}
