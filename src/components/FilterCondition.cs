/*
 * Builds one row of a dataset filter editor as a PictureBox holding a field combo, an operator
 * combo, mode-dependent inputs and a delete button, and turns the user's choices into a
 * SimpleFilter or a readable description. The constructor scales layout widths, registers with a
 * DatasetFilterManager, and then lays out the fixed controls. Choosing a field reloads the
 * operator list. Choosing an operator rebuilds the inputs, which are text boxes, date pickers, a
 * checked list filled page by page from a remote call, or a hint label filled from column stats.
 * Async replies are dropped when mInputsVersion has changed since the call started.
 */
using RalraLio.core;
using RalraLio.core.filter;
using RalraLio.core.resource;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace RalraLio.components
{
    /// <summary>
    /// 筛选组件(含两种模式：范围，列表)
    /// 范围：<筛选条件，截止条件，文本|日期筛选，条件描述>
    /// 列表：<筛选条件，筛选列表，列表筛选>
    /// </summary>
    public class FilterCondition : PictureBox
    {
        #region "UI Layout"
        /// <summary>
        /// Static and shared by every row; it is used unscaled for most control heights and for the
        /// row style, while widths are scaled per instance.
        /// </summary>
        public static int sConditionHeight = 40;
        #endregion

        /// <summary>
        /// Tracks how many list items have been loaded into mItemsBox so far; that count is the
        /// offset for the next page and the start index for new items.
        /// </summary>
        public class ListItemModel
        {
            public int count { get; set; }
            public ListItemModel()
            {
                count = 0;
            }
        }
        /// <summary>
        /// Parameterless callback type used to signal the start and end of a remote request.
        /// </summary>
        public delegate void NetRequestEvent();
        /// <summary>
        /// Gives a host table a fixed-height row of sConditionHeight pixels for one condition.
        /// </summary>
        public static RowStyle GetStyle()
        {
            return new RowStyle(SizeType.Absolute, sConditionHeight);
        }
        #region "Data Routine"
        /// <summary>
        /// Set once by the constructor; Revoke passes it to the manager to remove this condition.
        /// </summary>
        private string key;//used by Manager
        private DatasetFilterManager manager;
        private List<ColumnIdentity> mFields;
        private List<FilterOperand> mOperands;
        private ListItemModel mListItemModel;
        /// <summary>
        /// Each async method copies this before awaiting and compares it afterwards, for example
        /// copied as 3, then a field change bumps it to 4, so the reply is ignored.
        /// </summary>
        private int mInputsVersion;//counts ClearInputControls, so a late reply can tell its inputs are gone
        /// <summary>
        /// True only after Register received a non-null manager; PopulateUI builds nothing
        /// otherwise.
        /// </summary>
        public bool IsValid { get {
                return manager != null && mFields != null;
            } }
        /// <summary>
        /// Requires a manager, both combos, non-empty field and operator lists, a selection in both
        /// combos, and at least one checked item when a list box exists.
        /// </summary>
        private bool IsOk()
        {
            if(!IsValid)
            {
                return false;
            }
            if(mFieldBox == null || mOperandsBox == null || mOperands == null)
            {
                return false;
            }
            if(mFields.Count == 0 || mOperands.Count == 0)
            {
                return false;
            }
            if(mFieldBox.SelectedIndex < 0 || mOperandsBox.SelectedIndex < 0)
            {
                return false;
            }
            if(mItemsBox != null)
            {
                if(mItemsBox.GetSelectedCount() == 0)
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Returns null unless IsOk passes; otherwise reads the selected field and operator by
        /// combo index and copies the field's id, type and name into a new SimpleFilter.
        /// </summary>
        public SimpleFilter ResolveCondition()
        {
            if(!this.IsOk())
            {
                return null;
            }
            SimpleFilter simpleFilter = new SimpleFilter();

            ColumnIdentity field = GetCurrentField();
            FilterOperand operand = GetCurrentOperand();


            // Attribute-type fields map to "DIM" and every other unit type maps to "METRIC".
            simpleFilter.metaType = (field.GetUnitType() == EnumUnitTypes.ATTRIBUTES ? "DIM" : "METRIC");
            simpleFilter.fdId = field.fdId;
            simpleFilter.fdType = field.fdType;
            simpleFilter.name = field.name;
            // An advanced operator carries its whole filter in operand.value, so no input values
            // are collected for it.
            if(operand.isAdvFilter)
            {
                simpleFilter.filterType = "CUSTOM";//high level 
                simpleFilter.advFilter = operand.value;
            }
            else
            {
                simpleFilter.filterType = operand.value;
                // For a single TEXT operator the list is two entries, the box text and an empty
                // string, because mTextInput2 is null in that mode.
                simpleFilter.filterValue = CollectFilterValues(operand.inputType);
            }
            return simpleFilter;
        }
        /// <summary>
        /// Does nothing without a manager. It raises conditionChangedEvent with this row as sender
        /// and null args before asking the manager to drop the row by key.
        /// </summary>
        public void Revoke()
        {
            if(manager == null)
            {
                return;
            }
            // Listeners are told about the change while the manager still holds this condition,
            // because the removal comes after.
            this.NotifyChange(this, null);//callback DatasetFilterManager
            manager.RemoveCondition(key);
        }
        public void SetManager(DatasetFilterManager m)
        {
            this.manager = m;
        }
        public string GetKey()
        {
            return this.key;
        }
        /// <summary>
        /// Sets the relation label to "AND" or to empty text; the label keeps its space in the
        /// layout either way.
        /// </summary>
        public void ToggleRelationShip(bool isShown)
        {
            this.mRelationLabel.Text = isShown ? "AND" : "";
        }
        #endregion

        #region "UI Components"
        // Control Types: combobox/datetimepicker/textbox/checkedcombobox
        public Label mRelationLabel;
        /// <summary>
        /// Combo item order matches mFields, and mOperandsBox matches mOperands, so SelectedIndex
        /// indexes those lists directly.
        /// </summary>
        public ColoredCombo mFieldBox;
        public ColoredCombo mOperandsBox;

        public DateTimePicker mDateTimePickerInput1;
        public DateTimePicker mDateTimePickerInput2;
        public TextBox mTextInput1;
        public TextBox mTextInput2;
        public CheckedComboBox mItemsBox;

        public Button mRevokeButton;
        public Label mRangeLabel;
        public Label mNotionLabel;//hint
        /// <summary>
        /// An auto-sized label placed off-screen; PopulateNotionLabel measures hint text with it to
        /// decide whether a tooltip is needed.
        /// </summary>
        private Label mHiddenLabel;//for measurement
        /// <summary>
        /// Base widths at a scale of 1; ScaleSizeMetrics overwrites them in place, so it must run
        /// once only, or the values would be scaled twice.
        /// </summary>
        private int mSmallLabelWidth = 35;
        private int mMediumLabelWidth = 70;
        private int mBigLabelWidth = 120;
        private int mComboControlWidth = 120;
        private int mCheckedComboControlWidth = 260;
        private int mTextControlWidth = 120;
        private int mDatetimePickerControlWidth = 150;

        private int mControlPadding = 20;
        /// <summary>
        /// Not scaled; ScaleSizeMetrics resets it to 3 instead.
        /// </summary>
        private int mControlSmallPadding = 3;
        private double mScaleRatio = 1;

        /// <summary>
        /// PopulateInputs attaches conditionChangedEvent to input change events, while loadingEvent
        /// and completedEvent are raised in pairs around remote calls.
        /// </summary>
        public event EventHandler conditionChangedEvent;
        public event NetRequestEvent loadingEvent;
        public event NetRequestEvent completedEvent;

        /// <summary>
        /// Order matters, because PopulateUI reads the scaled widths and needs the manager that
        /// Register stores; with a null manager no controls are built.
        /// </summary>
        public FilterCondition(bool showRelation, string assignedKey, DatasetFilterManager filterManager)
        {
            this.key = assignedKey;
            this.ScaleSizeMetrics();
            this.Register(filterManager);
            this.PopulateUI(showRelation);
        }
        #endregion

        #region "Semantic Completion"
        /// <summary>
        /// using in manager get all filter conditions
        /// </summary>
        /// <param name="columnIdentity"></param>
        /// <param name="filterOperand"></param>
        /// <param name="control1"></param>
        /// <param name="control2"></param>
        /// <returns></returns>
        private string CollectConditionDescription(ColumnIdentity columnIdentity, FilterOperand filterOperand, Control control1, Control control2)
        {
            // With no controls the result is just the operator name; otherwise it adds a colon,
            // each control's text after a space, and the range text between two controls.
            string description = filterOperand.name;
            if(control2 == null && control1 == null)
            {
                return description;
            }
            // Example with name "between", control1 "1" and control2 "9": "between: " becomes
            // "between:  1", then the range text is appended, then " 9".
            description = String.Format("{0}: ", filterOperand.name);
            if(control2 == null)
            {
                description += (control1 == null ? "" : String.Format(" {0}", control1.Text));
            }
            else
            {
                description += (control1 == null ? " " : String.Format(" {0}", control1.Text));
                description += "到";
                description += String.Format(" {0}", control2.Text);
            }
            return description;
        }
        /// <summary>
        /// Returns empty text when no field or operator is selected. Otherwise it picks the
        /// controls that match the operator's input type and formats them.
        /// </summary>
        public string GetDescription()
        {
            ColumnIdentity columnIdentity = GetCurrentField();//字段类型
            if(columnIdentity == null)
            {
                return "";
            }
            bool isDateTime = columnIdentity.IsDateTime();
            FilterOperand filterOperand = GetCurrentOperand();
            if(filterOperand == null)
            {
                return "";
            }
            switch (filterOperand.inputType)
            {
                // A no-input operator is described only when it is advanced and the field is a
                // date; every other no-input case gives empty text.
                case EnumFilterInputType.NONE:
                    if((filterOperand.isAdvFilter) && isDateTime)
                    {
                        return CollectConditionDescription(columnIdentity, filterOperand, null, null);
                    }
                    return "";
                case EnumFilterInputType.TEXT:
                case EnumFilterInputType.TEXT_RANGE:
                    return CollectConditionDescription(columnIdentity, filterOperand, this.mTextInput1, this.mTextInput2);
                case EnumFilterInputType.DATETIMEPICKER:
                case EnumFilterInputType.DATETIMEPICKER_RANGE:
                    return CollectConditionDescription(columnIdentity, filterOperand, this.mDateTimePickerInput1, this.mDateTimePickerInput2);
                case EnumFilterInputType.LIST:
                    if (this.mItemsBox != null)
                    {
                        // Builds "name:" followed by the checked names, with a space before the
                        // first and commas after it; checking "A" and "B" under "in" gives "in:
                        // A,B".
                        int count = this.mItemsBox.GetSelectedCount();
                        string description = filterOperand.name + ":";
                        for (int i = 0; i < count; i++)
                        {
                            string separator = (i == 0 ? " " : ",");
                            CCBoxItem selectedItem = this.mItemsBox.CheckedItems[i];
                            description += (separator + selectedItem.Name);
                        }
                        return description;
                    }
                    break;
            }
            return "";
        }
        #endregion

        #region "Routine"
        /// <summary>
        /// Keeps the manager, caches its field list for mFieldBox, and creates the list-count
        /// model; with a null manager all three stay null.
        /// </summary>
        protected void Register(DatasetFilterManager filterManager)
        {
            if(filterManager != null)
            {
                this.manager = filterManager;
                this.mFields = filterManager.GetFields();
                this.mListItemModel = new ListItemModel();
            }
        }
        /// <summary>
        /// Always returns a list. Text and date modes give two entries, with "" standing for a
        /// missing control, list mode gives the checked values, and other types give an empty list.
        /// </summary>
        protected List<string> CollectFilterValues(EnumFilterInputType inputType)
        {
            List<string> filterValues = new List<string>();
            switch(inputType)
            {
                case EnumFilterInputType.DATETIMEPICKER:
                case EnumFilterInputType.DATETIMEPICKER_RANGE:
                    filterValues.Add((this.mDateTimePickerInput1 != null ? this.mDateTimePickerInput1.Text : ""));
                    filterValues.Add((this.mDateTimePickerInput2 != null ? this.mDateTimePickerInput2.Text : ""));
                    break;
                case EnumFilterInputType.LIST:
                    if(this.mItemsBox != null)
                    {
                        // The list box's own result replaces the empty list rather than being
                        // appended to it.
                        filterValues = this.mItemsBox.GetSelectedValues();
                    }
                    break;
                case EnumFilterInputType.TEXT:
                case EnumFilterInputType.TEXT_RANGE:
                    filterValues.Add((this.mTextInput1 != null ? this.mTextInput1.Text : ""));
                    filterValues.Add((this.mTextInput2 != null ? this.mTextInput2.Text : ""));
                    break;
            }
            return filterValues;
        }
        #endregion

        #region "UI Implementation"
        /// <summary>
        /// layout all controls on drawering
        /// [RelationshipLabel][FieldBox][OperandBox][FilterInput1][RangeLabel][FilterInput2][RevokeButton]
        /// </summary>
        /// <param name="showRelation"></param>
        private void PopulateUI(bool showRelation)
        {
            // Without a manager and field list there is nothing to lay out, so the row stays
            // empty.
            if(!this.IsValid)
            {
                return;
            }
            // relative reference
            this.Size = new Size(manager.GetWidth(), sConditionHeight);
            //[RelationshipLabel]
            this.mRelationLabel = new Label
            {
                Text = (showRelation ? "AND" : ""),
                Location = new Point(5, 5),
                Size = new Size(mSmallLabelWidth, GetScaledSize(sConditionHeight)),
                ForeColor = Color.FromArgb(51, 51, 51),
                AutoEllipsis = true,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.None,
            };
            this.Controls.Add(this.mRelationLabel);

            //[FieldBox]
            this.mFieldBox = new ColoredCombo(true)
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = GetRelativePosition(this.mRelationLabel, 5, false),
                Size = new Size(mComboControlWidth, sConditionHeight),
                FlatStyle = FlatStyle.Flat,
            };
            // Field names are added in mFields order, which GetCurrentField relies on.
            foreach (ColumnIdentity unit in this.mFields)
            {
                this.mFieldBox.Items.Add(unit.name);
            }
            this.mFieldBox.SelectedIndexChanged += new EventHandler(MFieldBox_SelectedIndexChanged);
            this.Controls.Add(this.mFieldBox);

            //mOperandsBox
            this.mOperandsBox = new ColoredCombo(true)
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = GetRelativePosition(this.mFieldBox, 5, false),
                Size = new Size(mComboControlWidth, sConditionHeight),
                FlatStyle = FlatStyle.Flat,
            };
            this.mOperandsBox.SelectedIndexChanged += new EventHandler(MOperandsBox_SelectedIndexChanged);
            this.Controls.Add(this.mOperandsBox);

            //input contros
            //and delete button
            this.mDateTimePickerInput1 = new DateTimePicker();
            // These placeholders are not added to Controls; the first operator change disposes
            // them and sets the fields to null.
            this.mDateTimePickerInput2 = new DateTimePicker();
            this.mTextInput1 = new TextBox();
            this.mTextInput2 = new TextBox();
            this.mRangeLabel = new Label();
            this.mRangeLabel.Text = "到";
            this.mNotionLabel = new Label();

            // Right-aligned: at scale 1, with a manager width of 800 and a right padding of 10, x
            // = 800 - 70 - 20 - 10 = 700. PopulateNotionLabel sizes the hint up to this x.
            this.mRevokeButton = new Button
            {
                Text = "删除",
                Size = new Size(mMediumLabelWidth, sConditionHeight),
                Location = new Point((manager.GetWidth() - mMediumLabelWidth - mControlPadding - manager.GetRightSidePadding()), 5),
                FlatStyle = FlatStyle.Flat,
                AutoSize = false,
                AutoEllipsis = true,
                ForeColor = Color.FromArgb(51, 51, 51),
                Font = new Font(mNotionLabel.Font.Name, 7.5F, FontStyle.Regular),
                TabStop = false,
                TextAlign = ContentAlignment.MiddleCenter,
            };
            this.mRevokeButton.FlatAppearance.BorderSize = 0;
            this.mRevokeButton.Click += ((object sender, EventArgs e) => {
                this.Revoke();//delete condtion on filter manager
            });
            this.Controls.Add(this.mRevokeButton);


            // Placed far off the visible area and hidden, so it never shows, but its Size is still
            // read for text measurement.
            this.mHiddenLabel = new Label
            {
                Text = "",
                Location = new Point(-10000, -10000),
                Size = new Size(1,1),
                AutoSize = true,
                AutoEllipsis = false,
                Visible = false,
            };
            this.mHiddenLabel.SendToBack();
            this.Controls.Add(mHiddenLabel);
        }
        /// <summary>
        /// Converts every base width and the normal padding by mScaleRatio, which must be set first
        /// because GetScaledSize reads it.
        /// </summary>
        private void ScaleSizeMetrics()
        {
            this.mScaleRatio = this.GetScale();
            this.mSmallLabelWidth = GetScaledSize(mSmallLabelWidth);
            this.mMediumLabelWidth = GetScaledSize(mMediumLabelWidth);
            this.mBigLabelWidth = GetScaledSize(mBigLabelWidth);
            this.mComboControlWidth = GetScaledSize(mComboControlWidth);
            this.mCheckedComboControlWidth = GetScaledSize(mCheckedComboControlWidth);
            this.mTextControlWidth = GetScaledSize(mTextControlWidth);
            this.mDatetimePickerControlWidth = GetScaledSize(mDatetimePickerControlWidth);
            this.mControlPadding = GetScaledSize(mControlPadding);
            this.mControlSmallPadding = 3;
        }
        /// <summary>
        /// Reads the DPI from a Graphics for this control; if creating one throws, both values fall
        /// back to 96 × 1.5 = 144.
        /// </summary>
        public void GetDpiXY(out float dpiX, out float dpiY)
        {
            try
            {
                // Using CreateGraphics
                using (Graphics g = this.CreateGraphics())
                {
                    dpiX = g.DpiX;
                    dpiY = g.DpiY;
                }
            }
            catch
            {
                // Could not create Graphics
                dpiY = dpiX = 96F * 1.5F;
            }
        }
        /// <summary>
        /// Only the horizontal DPI is used: 144 gives a ratio of 1, and 96 gives about 0.667.
        /// </summary>
        private double GetScale()
        {
            float dpiX, dpiY;
            this.GetDpiXY(out dpiX, out dpiY);
            return dpiX / 144;
        }
        /// <summary>
        /// Rounds up, so at a ratio of 0.667 a width of 70 becomes Ceiling(46.67) = 47 and never
        /// shrinks to zero for a positive size.
        /// </summary>
        private int GetScaledSize(double size)
        {
            return (int)Math.Ceiling(this.mScaleRatio * size);
        }
        /// <summary>
        /// Places a control to the right of another: with X = 60, Width = 120 and the normal
        /// padding of 20, the result is (200, y). A null control gives the origin.
        /// </summary>
        private Point GetRelativePosition(Control control, int y, bool useSmallPadding = false)
        {
            if(control == null)
            {
                return new Point(0, 0);
            }
            return new Point(control.Location.X + control.Size.Width + (useSmallPadding ? mControlSmallPadding : mControlPadding), y);
        }
        /// <summary>
        /// Removes and disposes every input control and sets its field to null. GetDescription,
        /// CollectFilterValues and IsOk use null to mean "not present in the current mode". The
        /// list count is reset so that a new list starts at offset 0.
        /// </summary>
        private void ClearInputControls()
        {
            try
            {
                //inputs
                if (mTextInput1 != null)
                {
                    this.Controls.Remove(this.mTextInput1);
                    this.mTextInput1.Dispose();
                }
                if (mTextInput2 != null)
                {
                    this.Controls.Remove(this.mTextInput2);
                    this.mTextInput2.Dispose();
                }
                if (mDateTimePickerInput1 != null)
                {
                    this.Controls.Remove(this.mDateTimePickerInput1);
                    this.mDateTimePickerInput1.Dispose();
                }
                if (mDateTimePickerInput2 != null)
                {
                    this.Controls.Remove(this.mDateTimePickerInput2);
                    this.mDateTimePickerInput2.Dispose();
                }
                if (mNotionLabel != null)
                {
                    this.Controls.Remove(this.mNotionLabel);
                    this.mNotionLabel.Dispose();
                }
                if (mRangeLabel != null)
                {
                    this.Controls.Remove(this.mRangeLabel);
                    this.mRangeLabel.Dispose();
                }
                if (mItemsBox != null)
                {
                    this.Controls.Remove(this.mItemsBox);
                    this.mItemsBox.Dispose();
                }
                mListItemModel.count = 0;
            }
            catch { }
            // Done outside the try so the fields are nulled even if removal or disposal throws.
            this.mTextInput1 = this.mTextInput2 = null;
            this.mItemsBox = null;
            this.mDateTimePickerInput1 = this.mDateTimePickerInput2 = null;
            this.mRangeLabel = this.mNotionLabel = null;
            // Bumping the version marks every pending async reply as stale.
            this.mInputsVersion++;
        }
        /// <summary>
        /// According to Field[EnumMeasureType, EnumFilterType], layout the condition component UI
        /// </summary>
        /// <param name="columnIdentity"></param>
        /// <param name="filterOperand"></param>
        private void PopulateInputs(ColumnIdentity columnIdentity, FilterOperand filterOperand)
        {
            bool isDateTime = columnIdentity.IsDateTime();
            // Every branch places its first control right of mOperandsBox; range modes add a range
            // label and a second control chained right of the previous one.
            switch (filterOperand.inputType)
            {
                case EnumFilterInputType.NONE:
                    if(filterOperand.isAdvFilter)
                    {
                        this.PopulateNotionLabel(this.mOperandsBox, this.manager.GetDatasetIdentity(), columnIdentity);
                    }
                    break;
                case EnumFilterInputType.TEXT:
                case EnumFilterInputType.TEXT_RANGE:
                    this.mTextInput1 = new TextBox
                    {
                        Size = new Size(mTextControlWidth, sConditionHeight),
                        Location = GetRelativePosition(this.mOperandsBox, 5, false),
                        TextAlign = HorizontalAlignment.Center,
                        Multiline = false,
                    };
                    // Adds the handlers attached to conditionChangedEvent at this moment; handlers
                    // attached later are not called by this box.
                    this.mTextInput1.TextChanged += this.conditionChangedEvent;
                    this.Controls.Add(mTextInput1);
                    // The range label sits at y = 0 with small padding so it lines up between the
                    // two boxes.
                    if (filterOperand.inputType == EnumFilterInputType.TEXT_RANGE)
                    {
                        this.mRangeLabel = new Label
                        {
                            Size = new Size(mSmallLabelWidth, sConditionHeight),
                            Location = GetRelativePosition(this.mTextInput1, 0, true),
                            Text = "到",
                            ForeColor = Color.FromArgb(51, 51, 51),
                            Font = new Font(mRevokeButton.Font.Name, 7.5F, FontStyle.Regular),
                            AutoEllipsis = false,
                            AutoSize = false,
                            TextAlign =ContentAlignment.TopCenter,
                        };
                        this.Controls.Add(this.mRangeLabel);
                        this.mTextInput2 = new TextBox
                        {
                            Size = new Size(mTextControlWidth, sConditionHeight),
                            Location = GetRelativePosition(this.mRangeLabel, 5, true),
                            TextAlign = HorizontalAlignment.Center,
                            Multiline = false,
                        };
                        this.mTextInput2.TextChanged += this.conditionChangedEvent;
                        this.Controls.Add(this.mTextInput2);
                    }
                    break;
                case EnumFilterInputType.DATETIMEPICKER:
                case EnumFilterInputType.DATETIMEPICKER_RANGE:
                    this.mDateTimePickerInput1 = new ColoredDateTimePicker
                    {
                        Size = new Size(mDatetimePickerControlWidth, sConditionHeight),
                        Location = GetRelativePosition(this.mOperandsBox, 5, false),
                        CustomFormat = Utils.GetSupportedDateTimeFormat(),
                        Format = DateTimePickerFormat.Custom,
                        BackColor = ColoredCombo.sConditionColor
                    };
                    this.mDateTimePickerInput1.ValueChanged += this.conditionChangedEvent;
                    this.Controls.Add(this.mDateTimePickerInput1);
                    if (filterOperand.inputType == EnumFilterInputType.DATETIMEPICKER_RANGE)
                    {
                        this.mRangeLabel = new Label
                        {
                            Size = new Size(mSmallLabelWidth, sConditionHeight),
                            Location = GetRelativePosition(this.mDateTimePickerInput1, 5, true),
                            Text = "到",
                            ForeColor = Color.FromArgb(51, 51, 51),
                            Font = new Font(mRevokeButton.Font.Name, 7.5F, FontStyle.Regular),
                            AutoEllipsis = false,
                            AutoSize = false,
                            TextAlign = ContentAlignment.MiddleCenter,
                        };
                        this.Controls.Add(this.mRangeLabel);
                        this.mDateTimePickerInput2 = new ColoredDateTimePicker
                        {
                            Size = new Size(mDatetimePickerControlWidth, sConditionHeight),
                            Location = GetRelativePosition(this.mRangeLabel, 5, true),
                            CustomFormat = Utils.GetSupportedDateTimeFormat(),
                            Format = DateTimePickerFormat.Custom,
                            BackColor = ColoredCombo.sConditionColor
                        };
                        this.mDateTimePickerInput2.ValueChanged += this.conditionChangedEvent;
                        this.Controls.Add(this.mDateTimePickerInput2);
                    }
                    // The hint goes right of the last date picker, which is the second one in
                    // range mode and the first otherwise.
                    DatasetIdentity datasetIdentity = this.manager.GetDatasetIdentity();
                    Control scopeControl = this.mDateTimePickerInput2 != null ? this.mDateTimePickerInput2 : this.mDateTimePickerInput1;
                    this.PopulateNotionLabel(scopeControl, datasetIdentity, columnIdentity);//the date picker
                    break;
                case EnumFilterInputType.LIST:
                    // Starts a fetch of the first 200 values; the list box appears only when the
                    // reply arrives and is still current.
                    this.PopulateListItemsAsync(this.manager.GetDatasetIdentity(), columnIdentity, 0, 200);//the combobox
                    break;
            }
        }
        /// <summary>
        /// show content details
        /// </summary>
        /// <param name="anchorControl"></param>
        /// <param name="datasetIdentity"></param>
        /// <param name="columnIdentity"></param>
        /// <param name="isDateTime"></param>
        private async void PopulateNotionLabel(Control anchorControl, DatasetIdentity datasetIdentity, ColumnIdentity columnIdentity, bool isDateTime = true)
        {
            // The hint label spans from its anchor to the delete button less padding, at 60% of
            // the row height, and AutoEllipsis trims text that does not fit.
            Point location = GetRelativePosition(anchorControl, 5, false);

            this.mNotionLabel = new Label
            {
                Size = new Size((mRevokeButton.Location.X - mControlPadding - location.X), (int)(0.6 * sConditionHeight)),
                AutoEllipsis = true,
                AutoSize = true,
                MaximumSize = new Size((mRevokeButton.Location.X - mControlPadding - location.X), (int)(0.6 * sConditionHeight)),
                Location = location,
                Text = "",
                Font = new Font(mRevokeButton.Font.Name, 7.5F),
                ForeColor = Color.FromArgb(153, 153, 153),
                TextAlign = ContentAlignment.BottomLeft,
                BorderStyle = BorderStyle.None,
            };
            this.Controls.Add(mNotionLabel);
            //add a loading effect first
            this.Disable();
            
            // The label was created before the await; if the inputs are rebuilt meanwhile,
            // ClearInputControls disposes it and nulls mNotionLabel, so the version check prevents
            // writing to it.
            int inputsVersion = this.mInputsVersion;
            ColumnStats columnStats = await TelsavanExcelAPI.GetColumnStatsAsync(Globals.ThisAddIn.currentUser.GetToken(),
                                    datasetIdentity.dsId, columnIdentity.fdId, columnIdentity.name);
            // Stats that come back after the inputs were rebuilt have no label left to fill.
            if (columnStats.IsValid() && inputsVersion == this.mInputsVersion)
            {
                // The caller never passes isDateTime, so the default true applies and the hint
                // shows the max and min from the stats.
                if (isDateTime)
                {
                    string notionText = String.Format("最大值:{0},最小值:{1}", columnStats.max, columnStats.min);
                    this.mNotionLabel.Text = notionText;
                    this.mHiddenLabel.Text = notionText;
                    // The tooltip is added only when the measured full text is wider than the
                    // label, where AutoEllipsis would cut it.
                    if(mHiddenLabel.Size.Width > mNotionLabel.Size.Width)
                    {
                        ToolTip toolTip = new ToolTip();
                        toolTip.SetToolTip(this.mNotionLabel, notionText);
                    }
                    mHiddenLabel.Text = "";
                }
            }
            //clear loading effect last
            this.Enable();
        }
        /// <summary>
        /// Disable and Enable only raise loadingEvent and completedEvent when a listener exists;
        /// they do not change any control state here.
        /// </summary>
        private void Disable()
        {
            if(this.loadingEvent != null)
            {
                this.loadingEvent();
            }
        }
        private void Enable()
        {
            if(this.completedEvent != null)
            {
                this.completedEvent();
            }
        }

        /// <summary>
        /// get selected item in field-combobox
        /// </summary>
        /// <returns></returns>
        private ColumnIdentity GetCurrentField()
        {
            // Returns null with no selection; otherwise the combo index maps to the same position
            // in mFields.
            if(this.mFieldBox.SelectedIndex < 0)
            {
                return null;
            }
            return this.mFields[this.mFieldBox.SelectedIndex];
        }
        /// <summary>
        /// get selected item in operand-combobox
        /// </summary>
        /// <returns></returns>
        private FilterOperand GetCurrentOperand()
        {
            if(this.mOperandsBox.SelectedIndex < 0)
            {
                return null;
            }
            return this.mOperands[mOperandsBox.SelectedIndex];
        }
        /// <summary>
        /// append the fetched items to the list box
        /// </summary>
        /// <param name="columnData"></param>
        /// <param name="startIndex"></param>
        private void BuildListItems(ColumnData columnData, int startIndex)
        {
            // Does nothing until the list box exists. The load-more entry is removed first, so new
            // values follow the existing ones, and it is re-added only while items remain.
            if(this.mItemsBox == null)
            {
                return;
            }
            this.mItemsBox.RemoveLoadMore();

            if (columnData != null)
            {
                List<string> items = columnData.GetFlatData();
                int i = 0;
                foreach (string item in items)
                {
                    this.mItemsBox.Items.Add(new CCBoxItem(item, (startIndex + i)));
                    i++;
                }
                // With 450 values on the server, the first page brings the count to 200, so the
                // load-more entry is added; pages at offsets 200 and 400 reach 450 and stop.
                this.mListItemModel.count += i;
                if (this.mListItemModel.count < columnData.count)
                {
                    this.mItemsBox.AddLoadMore();
                }
            }
        }
        /// <summary>
        /// Builds the list box only from a current, valid reply; a failed reply shows the error
        /// text in a message box.
        /// </summary>
        private async void PopulateListItemsAsync(DatasetIdentity datasetIdentity, ColumnIdentity columnIdentity, int offset = 0, int limit = 200)
        {
            this.Disable();
            int inputsVersion = this.mInputsVersion;
            ColumnData columnData = await TelsavanExcelAPI.GetColumnDataAsync(Globals.ThisAddIn.currentUser.GetToken(),
                                    datasetIdentity.dsId, columnIdentity.fdId, offset, limit);

            // completedEvent is raised before the staleness check, so a dropped reply still ends
            // the loading signal.
            this.Enable();
            // A page for inputs that were rebuilt meanwhile is dropped.
            if (inputsVersion != this.mInputsVersion)
            {
                return;
            }
            if (columnData.IsValid())
            {
                this.mItemsBox = new CheckedComboBox
                {
                    Size = new Size(mCheckedComboControlWidth, sConditionHeight),
                    Location = GetRelativePosition(this.mOperandsBox, 5, false),
                };
                this.mItemsBox.MaxDropDownItems = 10;
                this.mItemsBox.DisplayMember = "Name";
                this.mItemsBox.ValueSeparator = ", ";
                this.mItemsBox.ItemCheck += new ItemCheckEventHandler(MItemsBox_ItemCheck);
                // The count was reset to 0 by ClearInputControls, so the first page starts at
                // index 0.
                this.BuildListItems(columnData, this.mListItemModel.count);
                this.Controls.Add(this.mItemsBox);
            }
            else
            {
                MessageBox.Show(columnData.ErrorDesc, "获取数据失败", MessageBoxButtons.OK);
            }
        }
        /// <summary>
        /// Fetches the next 200 values from the current count, only while the load-more entry is
        /// present and a field and dataset exist.
        /// </summary>
        private async void LoadMoreListItemsAsync(object sender, ItemCheckEventArgs e)
        {
            if (this.mItemsBox.HasLoadMore())
            {
                DatasetIdentity datasetIdentity = this.manager.GetDatasetIdentity();
                ColumnIdentity columnIdentity = GetCurrentField();
                if(columnIdentity == null || datasetIdentity == null)
                {
                    return;
                }
                this.Disable();
                int inputsVersion = this.mInputsVersion;
                ColumnData columnData = await TelsavanExcelAPI.GetColumnDataAsync(Globals.ThisAddIn.currentUser.GetToken(),
                                                    datasetIdentity.dsId, columnIdentity.fdId, this.mListItemModel.count, 200);
                this.Enable();
                if (inputsVersion != this.mInputsVersion)
                {
                    return;
                }
                if (columnData.IsValid())
                {
                    this.BuildListItems(columnData, this.mListItemModel.count);
                    // Adding a control that is already in the collection leaves the collection as
                    // it is.
                    this.Controls.Add(this.mItemsBox);
                }
                else
                {
                    MessageBox.Show(columnData.ErrorDesc, "获取数据失败", MessageBoxButtons.OK);
                }
            }
        }

        /// <summary>
        /// inform DataFilterManager
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void NotifyChange(object sender, EventArgs e)
        {
            // Forwards to conditionChangedEvent only when a handler is attached.
            if(this.conditionChangedEvent != null)
            {
                this.conditionChangedEvent(sender, e);
            }
        }
        /// <summary>
        /// Every check change is reported first; checking the load-more entry also starts the next
        /// page fetch, and an exception from the item lookup is swallowed.
        /// </summary>
        private void MItemsBox_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            this.NotifyChange(sender, e);
            try
            {
                if ((this.mItemsBox.Items[e.Index] as CCBoxItem).IsLoadMore)
                {
                    this.LoadMoreListItemsAsync(sender, e);
                }
            }
            catch { }
        }
        /// <summary>
        /// Rebuilds the inputs for the new operator, leaving none when either combo has no
        /// selection.
        /// </summary>
        private void MOperandsBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            this.NotifyChange(sender, e);
            this.ClearInputControls();
            FilterOperand filterOperand = this.GetCurrentOperand();
            if(filterOperand == null)
            {
                return;
            }
            ColumnIdentity columnIdentity = this.GetCurrentField();
            if(columnIdentity == null)
            {
                return;
            }
            this.PopulateInputs(columnIdentity, filterOperand);
        }
        /// <summary>
        /// change operator type list and then input type
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MFieldBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // A new field clears the inputs and reloads operators for its date flag and unit type;
            // no operator is selected afterwards, so no inputs appear until one is picked.
            this.NotifyChange(sender, e);
            this.ClearInputControls();//clear data
            ColumnIdentity columnIdentity = this.GetCurrentField();//get selected item(eg. dimensions)
            if(columnIdentity == null)
            {
                return;
            }
            bool isDateTime = columnIdentity.IsDateTime();
            this.mOperands = this.manager.GetOperands(isDateTime, columnIdentity.GetUnitType());
            // Cleared so the box stays in step with the new mOperands list that GetCurrentOperand
            // indexes.
            this.mOperandsBox.Items.Clear();//clear history operators
            foreach (FilterOperand item in this.mOperands)//populate new operators
            {
                this.mOperandsBox.Items.Add(item.name);
            }
        }
        #endregion



    }
}
