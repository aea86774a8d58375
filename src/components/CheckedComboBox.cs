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
        private int mPendingIndex = -1;
        private CheckState mPendingState;

        public string ValueSeparator { get; set; } = ", ";
        public event ItemCheckEventHandler ItemCheck;

        public CheckedComboBox()
        {
            this.DropDownStyle = ComboBoxStyle.DropDown;
            this.mList.CheckOnClick = true;
            this.mList.IntegralHeight = false;
            this.mList.Visible = false;
            this.mList.ItemCheck += new ItemCheckEventHandler(MList_ItemCheck);
            this.mList.Leave += (sender, e) => this.mList.Visible = false;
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
            // The plain list of the combo box stays closed; the check boxes drop down instead, on
            // top of the window, just below the box.
            this.BeginInvoke((Action)(() =>
            {
                this.DroppedDown = false;
                Form form = this.FindForm();
                if (form == null)
                {
                    return;
                }
                if (this.mList.Parent != form)
                {
                    form.Controls.Add(this.mList);
                }
                int rows = Math.Max(1, Math.Min(this.mList.Items.Count, this.MaxDropDownItems));
                this.mList.Font = this.Font;
                Point location = form.PointToClient(this.PointToScreen(new Point(0, this.Height)));
                this.mList.Bounds = new Rectangle(location, new Size(this.Width, rows * (this.Font.Height + 4) + 6));
                this.mList.Visible = true;
                this.mList.BringToFront();
                this.mList.Focus();
            }));
        }

        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);
            // A box taken out of its row takes its drop-down out of the window too.
            if (this.Parent == null && this.mList.Parent != null)
            {
                this.mList.Parent.Controls.Remove(this.mList);
            }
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
