using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace RalraLio.components
{
    /// <summary>
    /// An item of a CheckedComboBox: the text shown (and filtered on) and its index in the list.
    /// </summary>
    public class CCBoxItem
    {
        public string Name { get; set; }
        public int Value { get; set; }
        public bool IsLoadMore { get; private set; }

        public CCBoxItem(string name, int value)
        {
            this.Name = name;
            this.Value = value;
        }

        public static CCBoxItem LoadMoreItem()
        {
            return new CCBoxItem("加载更多...", -1) { IsLoadMore = true };
        }

        public override string ToString()
        {
            return this.Name;
        }
    }

    /// <summary>
    /// A combo box whose drop-down is a list of check boxes; the box shows the checked names
    /// joined by ValueSeparator. ItemCheck is raised before the list applies the new state, as the
    /// plain CheckedListBox does, but the checked items already read as they will be, so a
    /// listener sees the selection the user is making. A trailing "load more" item can be added;
    /// it is never counted as checked.
    /// </summary>
    public class CheckedComboBox : ComboBox
    {
        internal readonly CheckedListBox mList = new CheckedListBox();
        private readonly ToolStripDropDown mDropDown = new ToolStripDropDown();
        private int mPendingIndex = -1;
        private CheckState mPendingState;

        public string ValueSeparator { get; set; } = ", ";
        public event ItemCheckEventHandler ItemCheck;

        public CheckedComboBox()
        {
            this.DropDownStyle = ComboBoxStyle.DropDown;
            this.mList.CheckOnClick = true;
            this.mList.BorderStyle = BorderStyle.None;
            this.mList.ItemCheck += new ItemCheckEventHandler(MList_ItemCheck);
            ToolStripControlHost host = new ToolStripControlHost(this.mList) { Margin = Padding.Empty, Padding = Padding.Empty, AutoSize = false };
            this.mDropDown.Padding = Padding.Empty;
            this.mDropDown.Items.Add(host);
        }

        public new CheckedListBox.ObjectCollection Items
        {
            get { return this.mList.Items; }
        }

        public List<CCBoxItem> CheckedItems
        {
            get
            {
                List<CCBoxItem> items = new List<CCBoxItem>();
                for (int i = 0; i < this.mList.Items.Count; i++)
                {
                    CCBoxItem item = this.mList.Items[i] as CCBoxItem;
                    bool isChecked = i == this.mPendingIndex ? this.mPendingState == CheckState.Checked : this.mList.GetItemChecked(i);
                    if (item != null && isChecked && !item.IsLoadMore)
                    {
                        items.Add(item);
                    }
                }
                return items;
            }
        }

        public int GetSelectedCount()
        {
            return this.CheckedItems.Count;
        }

        public List<string> GetSelectedValues()
        {
            return this.CheckedItems.Select(item => item.Name).ToList();
        }

        public bool HasLoadMore()
        {
            return this.mList.Items.OfType<CCBoxItem>().Any(item => item.IsLoadMore);
        }

        public void AddLoadMore()
        {
            this.mList.Items.Add(CCBoxItem.LoadMoreItem());
        }

        public void RemoveLoadMore()
        {
            foreach (CCBoxItem item in this.mList.Items.OfType<CCBoxItem>().Where(item => item.IsLoadMore).ToList())
            {
                this.mList.Items.Remove(item);
            }
        }

        protected override void OnDropDown(EventArgs e)
        {
            base.OnDropDown(e);
            // The plain list of the combo box stays closed; the check boxes drop down instead.
            this.BeginInvoke((Action)(() =>
            {
                this.DroppedDown = false;
                int rows = Math.Max(1, Math.Min(this.mList.Items.Count, this.MaxDropDownItems));
                this.mList.Font = this.Font;
                this.mDropDown.Items[0].Size = new Size(this.Width, rows * (this.Font.Height + 4) + 6);
                this.mDropDown.Show(this, new Point(0, this.Height));
            }));
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            // The text is the checked names; it is not typed.
            e.Handled = true;
        }

        private void MList_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            this.mPendingIndex = e.Index;
            this.mPendingState = e.NewValue;
            try
            {
                this.Text = String.Join(this.ValueSeparator, this.GetSelectedValues());
                if (this.ItemCheck != null)
                {
                    this.ItemCheck(this, e);
                }
            }
            finally
            {
                this.mPendingIndex = -1;
            }
        }
    }
}
