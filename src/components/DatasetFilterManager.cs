/*
 * Keeps an ordered list of filter condition rows for one data set and shows each one as a row of a
 * single-column TableLayoutPanel. Each condition is built with a back reference to this manager.
 * Through it the condition can ask for the data set's attribute columns, the operands that suit a
 * column, the panel width and the right padding. The manager passes each condition's loading and
 * completion signals on through its own events. ResolveFilter later merges every condition's
 * result into one DatasetFilter. Rows are added at the end and can be removed by key, after which
 * the remaining rows are renumbered.
 */
using RalraLio.core;
using RalraLio.core.filter;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace RalraLio.components
{
    public class DatasetFilterManager
    {

        public delegate void NetRequestEvent();
        /// <summary>
        /// Raised whenever any condition raises its own loadingEvent. The forwarding lambda reads
        /// this field at that moment, so handlers added after a condition was created still get the
        /// signal.
        /// </summary>
        public event NetRequestEvent loadingEvent;
        public event NetRequestEvent completedEvent;

        protected DatasetIdentity datasetIdentity;
        protected List<ColumnIdentity> mValidColumns;
        protected List<FilterCondition> mConditions = new List<FilterCondition>();
        /// <summary>
        /// Each new condition subscribes the delegate this event holds at the moment it is created.
        /// Handlers must therefore be attached before AddCondition is called, because later
        /// handlers do not reach conditions that already exist.
        /// </summary>
        public event System.EventHandler filterUpdateEvent;

        protected TableLayoutPanel tableLayoutPanel;
        /// <summary>
        /// Counter behind GenerateKey. It only grows, so keys stay distinct within this manager
        /// even after removals.
        /// </summary>
        protected long seed;
        /// <summary>
        /// Grows by FilterCondition.sConditionHeight for each condition added.
        /// </summary>
        protected int conditionAreaHeight = 0;

        /// <summary>
        /// Empties the given panel and sets it to one column that takes the full width, so each
        /// condition fills a row on its own.
        /// </summary>
        public DatasetFilterManager(DatasetIdentity datasetIdentity, TableLayoutPanel tableLayoutPanel)
        {
            this.datasetIdentity = datasetIdentity;
            this.tableLayoutPanel = tableLayoutPanel;
            this.tableLayoutPanel.Controls.Clear();
            this.tableLayoutPanel.RowStyles.Clear();
            this.tableLayoutPanel.RowCount = 0;
            this.tableLayoutPanel.ColumnStyles.Clear();
            this.tableLayoutPanel.ColumnCount = 1;
            this.tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        }

        public int GetWidth()
        {
            return this.tableLayoutPanel.Size.Width;
        }

        public DatasetIdentity GetDatasetIdentity()
        {
            return this.datasetIdentity;
        }

        /// <summary>
        /// Picks the columns whose unit type is ATTRIBUTES on the first call and keeps that list.
        /// Later changes to the data set's columns are not picked up.
        /// </summary>
        public List<ColumnIdentity> GetFields()
        {
            if (this.mValidColumns == null)
            {
                this.mValidColumns = this.datasetIdentity.columns.FindAll(s => s.GetUnitType() == EnumUnitTypes.ATTRIBUTES);
            }
            return this.mValidColumns;
        }

        /// <summary>
        /// For attribute columns, date-time ones get generic, then selection, then date-time
        /// operands in that order, while other attribute columns get selection operands only. Any
        /// other unit type gets an empty list, so no operand can be chosen.
        /// </summary>
        public List<FilterOperand> GetOperands(bool isDateTime, EnumUnitTypes unitTypes)
        {
            if (unitTypes == EnumUnitTypes.ATTRIBUTES)
            {
                if (isDateTime)
                {
                    List<FilterOperand> genericOperandsList = DatasetFilterOperands.GetGenericOperands(isDateTime, 1);
                    List<FilterOperand> selectionOperandsList = DatasetFilterOperands.GetSelectionOperands(isDateTime, 1);
                    List<FilterOperand> dateTimeOperandsList = DatasetFilterOperands.GetDateTimeOperands(isDateTime, 1);

                    return genericOperandsList.Concat(selectionOperandsList).Concat(dateTimeOperandsList).ToList();
                }
                else
                {
                    return DatasetFilterOperands.GetSelectionOperands(isDateTime, 1);
                }
            }
            else
            {
                return new List<FilterOperand>();
            }
        }

        public void AddCondition()
        {
            // The first argument is false only when the list is still empty, so only the first
            // condition added gets false.
            FilterCondition condition = new FilterCondition(mConditions.Count != 0, this.GenerateKey(), this);
            condition.BorderStyle = this.GetConditionBorderStyle(condition);
            condition.conditionChangedEvent += filterUpdateEvent;
            condition.loadingEvent += () =>
            {
                if (loadingEvent != null)
                {
                    loadingEvent();
                }

            };
            condition.completedEvent += () =>
            {
                if (completedEvent != null)
                {
                    completedEvent();
                }
            };
            mConditions.Add(condition);

            // The row count grows before the control is placed, and the new control goes into the
            // last row, at index Count - 1 after the add.
            this.tableLayoutPanel.RowCount = this.tableLayoutPanel.RowCount + 1;
            this.tableLayoutPanel.Controls.Add(condition);
            this.tableLayoutPanel.RowStyles.Add(FilterCondition.GetStyle());
            this.tableLayoutPanel.SetRow(condition, this.mConditions.Count - 1);
            this.tableLayoutPanel.SetRowSpan(condition, 1);
            conditionAreaHeight += FilterCondition.sConditionHeight;
        }

        /// <summary>
        /// A key with no matching condition does nothing.
        /// </summary>
        public void RemoveCondition(string key)
        {
            FilterCondition filterCondition = this.mConditions.Find(s => s.GetKey() == key);
            if (filterCondition != null && this.mConditions.Remove(filterCondition))
            {
                // Clears the condition's back reference to this manager once it is out of the
                // list.
                filterCondition.SetManager(null);
                if (this.mConditions.Count > 0)
                {
                    // Whichever condition is now first gets false, the same value AddCondition
                    // gives a first condition.
                    mConditions[0].ToggleRelationShip(false);
                }
                // Each AddCondition adds one control and one row style together, so the control's
                // child index is also used as the index of its row style.
                int childIndex = this.tableLayoutPanel.Controls.GetChildIndex(filterCondition, false);
                if (childIndex != -1)
                {
                    this.tableLayoutPanel.Controls.RemoveAt(childIndex);
                    this.tableLayoutPanel.RowStyles.RemoveAt(childIndex);
                    this.tableLayoutPanel.RowCount = this.tableLayoutPanel.RowCount - 1;
                    // The remaining controls are renumbered to rows 0 up to RowCount - 1, so no
                    // gap is left. Every control in the panel is cast to FilterCondition here.
                    for (int i = 0; i < this.tableLayoutPanel.RowCount; i++)
                    {
                        FilterCondition rowCondition = (FilterCondition)this.tableLayoutPanel.Controls[i];
                        if (rowCondition != null)
                        {
                            this.tableLayoutPanel.SetRow(rowCondition, i);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Conditions that resolve to null are skipped, and a description is kept only when it is
        /// non-empty. When the result is empty by IsEmpty, null is returned instead of an empty
        /// filter.
        /// </summary>
        public DatasetFilter ResolveFilter()
        {
            DatasetFilter rs = new DatasetFilter();
            foreach(FilterCondition condition in mConditions)
            {
                SimpleFilter filter = condition.ResolveCondition();
                if(filter != null)
                {
                    rs.AddFilter(filter);
                    var description = condition.GetDescription();
                    if (description.Length > 0)
                    {
                        rs.description.Add(description);
                    }
                }
            }
            if (!rs.IsEmpty())
            {
                return rs;
            }
            return null;
        }

        /// <summary>
        /// Returns the scroll bar width plus 5, but at least 30. A 17-pixel bar gives 22, so 30 is
        /// returned; a 30-pixel bar gives 35.
        /// </summary>
        public int GetRightSidePadding()
        {
            int verticalScrollBarWidth = SystemInformation.VerticalScrollBarWidth;
            return Math.Max(30, verticalScrollBarWidth + 5);
        }

        /// <summary>
        /// string.Format keeps the dollar sign as text, so the keys run "filter-$0", "filter-$1"
        /// and so on.
        /// </summary>
        private string GenerateKey()
        {
            return string.Format("filter-${0}", this.seed++);
        }

        /// <summary>
        /// At 96 DPI or lower, the standard 100% scale, a condition gets a single fixed border.
        /// Above that scale, or when there is no condition, it gets none.
        /// </summary>
        private BorderStyle GetConditionBorderStyle(FilterCondition condition)
        {
            if (condition == null)
            {
                return BorderStyle.None;
            }
            float dpiX, dpiY;
            condition.GetDpiXY(out dpiX, out dpiY);
            if (dpiX <= 96f)
            {
                return BorderStyle.FixedSingle;
            }

            return BorderStyle.None;
        }
    }
}
