// Stand-in for TWUIFramework.Controls (vendor UI library): the controls the built screens use,
// over plain Windows Forms controls.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using TWUIFramework.Styles;

namespace TWUIFramework.Controls
{
    public class TwListEventArgs : EventArgs
    {
        public string ButtonName { get; set; }
    }

    public class TwButton : Button
    {
        public bool ConfirmButtonStyle { get; set; }
    }

    /// <summary>An owner-drawn combo box that draws its items' text.</summary>
    public class TwComboBox : ComboBox
    {
        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            e.DrawBackground();
            if (e.Index >= 0)
            {
                TextRenderer.DrawText(e.Graphics, GetItemText(Items[e.Index]), e.Font, e.Bounds, e.ForeColor, TextFormatFlags.VerticalCenter);
            }
            base.OnDrawItem(e);
        }
    }

    public class TwTextBox : TextBox
    {
        public ITwStyle Style { get; set; }
    }

    /// <summary>A page with a title bar above its content.</summary>
    public class TwPageView : Panel
    {
        private readonly Label title = new Label { Dock = DockStyle.Top, Height = 48, Font = new Font("Segoe UI", 14f), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(30, 0, 0, 0) };

        public TwPageView()
        {
            Controls.Add(title);
        }

        public string TitleText { get { return title.Text; } set { title.Text = value; } }
        public string CustomButtonText { get; set; }
        public bool CustomButtonVisible { get; set; }
        public bool FooterVisible { get; set; }
        public string LoadingText { get; set; }
        public bool ShowLoadingBar { get; set; }
        public bool SubHeaderVisible { get; set; }

        public void SetHeaderBackgroundColor(Color color)
        {
            title.BackColor = color;
        }

        public void ResetHeaderBackgroundColor()
        {
            title.ResetBackColor();
        }
    }

    /// <summary>Makes a small flat button that raises the menu-button event of its list.</summary>
    internal static class MenuButtons
    {
        internal static Button Make(string name, Image image, Action<string> click)
        {
            Button button = new Button { Name = name, Text = name, Image = image, TextImageRelation = TextImageRelation.ImageBeforeText, AutoSize = true, FlatStyle = FlatStyle.Flat, Height = 24 };
            button.Click += (s, e) => click(name);
            return button;
        }
    }

    /// <summary>A details list view with menu buttons shown above it.</summary>
    public class TwListViewEx : ListView
    {
        private readonly FlowLayoutPanel menu = new FlowLayoutPanel { AutoSize = true, WrapContents = false };

        public event EventHandler<TwListEventArgs> OnMenuButtonClick;
        public event EventHandler SelectionIndexChanged;

        public TwListViewEx()
        {
            View = View.Details;
            FullRowSelect = true;
            HideSelection = false;
            SelectedIndexChanged += (s, e) => SelectionIndexChanged?.Invoke(this, e);
        }

        public void AddMenuButton(string name, Image image)
        {
            menu.Controls.Add(MenuButtons.Make(name, image, n => OnMenuButtonClick?.Invoke(this, new TwListEventArgs { ButtonName = n })));
            if (menu.Parent == null && Parent != null)
            {
                Parent.Controls.Add(menu);
            }
            menu.Location = new Point(Left, Top - 28);
        }
    }

    /// <summary>A titled list of strings with an icon per item and menu buttons in its header.</summary>
    public class TwListBox : UserControl
    {
        private readonly Label header = new Label { Dock = DockStyle.Top, Height = 28, TextAlign = ContentAlignment.MiddleLeft };
        private readonly FlowLayoutPanel menu = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 28, WrapContents = false, Visible = false };
        private readonly ListBox list = new ListBox { Dock = DockStyle.Fill, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 20, IntegralHeight = false };

        public event EventHandler<TwListEventArgs> OnMenuButtonClick;

        public TwListBox()
        {
            Controls.Add(list);
            Controls.Add(menu);
            Controls.Add(header);
            list.DrawItem += DrawItem;
        }

        public Image DefaultItemIcon { get; set; }
        public bool CheckboxEnabled { get; set; }
        public string HeaderName { get { return header.Text; } set { header.Text = value; } }
        public bool HeaderVisible { get { return header.Visible; } set { header.Visible = value; } }

        public string[] Items
        {
            get
            {
                List<string> items = new List<string>();
                foreach (object item in list.Items)
                {
                    items.Add((string)item);
                }
                return items.ToArray();
            }
            set
            {
                list.Items.Clear();
                list.Items.AddRange(value);
            }
        }

        public int SelectedIndex { get { return list.SelectedIndex; } set { list.SelectedIndex = value; } }

        public void AddItem(string item)
        {
            list.Items.Add(item);
        }

        public void RemoveItem(int index)
        {
            if (index >= 0 && index < list.Items.Count)
                list.Items.RemoveAt(index);
        }

        public void ClearAll()
        {
            list.Items.Clear();
        }

        public void AddMenuButton(string name, Image image)
        {
            menu.Controls.Add(MenuButtons.Make(name, image, n => OnMenuButtonClick?.Invoke(this, new TwListEventArgs { ButtonName = n })));
            menu.Visible = true;
        }

        private void DrawItem(object sender, DrawItemEventArgs e)
        {
            e.DrawBackground();
            if (e.Index < 0)
            {
                return;
            }
            int x = e.Bounds.X + 2;
            if (DefaultItemIcon != null)
            {
                e.Graphics.DrawImage(DefaultItemIcon, x, e.Bounds.Y + 2, 16, 16);
                x += 20;
            }
            TextRenderer.DrawText(e.Graphics, (string)list.Items[e.Index], e.Font, new Point(x, e.Bounds.Y + 3), e.ForeColor);
        }
    }
}
