/*
 * Supplies the operand lists a filter condition offers, as a new list on each call. There are
 * three kinds: comparisons whose input is one value or a range, list membership through IN and
 * NOT_IN, and relative dates that need no input. Only the comparison list depends on whether the
 * column holds dates and times.
 */
namespace RalraLio.core.filter {
    using System.Collections.Generic;

    /// <summary>
    /// The operands a filter condition offers. The version argument is 1 at every caller.
    /// </summary>
    public static class DatasetFilterOperands {
        public static List<FilterOperand> GetGenericOperands(bool isDateTime, int version) {
            // For a date-time column, EQ, GT and LT show one date picker and BETWEEN shows a pair;
            // any other column gets a text box and a pair of text boxes instead.
            EnumFilterInputType single = isDateTime ? EnumFilterInputType.DATETIMEPICKER : EnumFilterInputType.TEXT;
            EnumFilterInputType range = isDateTime ? EnumFilterInputType.DATETIMEPICKER_RANGE : EnumFilterInputType.TEXT_RANGE;
            return new List<FilterOperand> {
                new FilterOperand("等于", "EQ", single),
                new FilterOperand("大于", "GT", single),
                new FilterOperand("小于", "LT", single),
                new FilterOperand("介于", "BETWEEN", range),
            };
        }

        /// <summary>
        /// IN and NOT_IN both take a list of values, whatever the column's type.
        /// </summary>
        public static List<FilterOperand> GetSelectionOperands(bool isDateTime, int version) {
            return new List<FilterOperand> {
                new FilterOperand("包含", "IN", EnumFilterInputType.LIST),
                new FilterOperand("不包含", "NOT_IN", EnumFilterInputType.LIST),
            };
        }

        /// <summary>
        /// These are flagged advanced, so the condition goes out as advFilter. They take no input
        /// because the operand alone fixes the range, such as the last 7 days.
        /// </summary>
        public static List<FilterOperand> GetDateTimeOperands(bool isDateTime, int version) {
            return new List<FilterOperand> {
                new FilterOperand("今天", "TODAY", EnumFilterInputType.NONE, true),
                new FilterOperand("昨天", "YESTERDAY", EnumFilterInputType.NONE, true),
                new FilterOperand("最近7天", "LAST_7_DAYS", EnumFilterInputType.NONE, true),
                new FilterOperand("本月", "THIS_MONTH", EnumFilterInputType.NONE, true),
                new FilterOperand("今年", "THIS_YEAR", EnumFilterInputType.NONE, true),
            };
        }
    }
}
