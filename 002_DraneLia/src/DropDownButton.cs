/*
 * A toggle button that opens a ContextMenu below itself when clicked, and reports which MenuItem
 * of that menu was clicked through DropDownClick. IsChecked is bound to the menu's IsOpen, so the
 * button shows pressed while the menu is open.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace DraneLia
{
    public class DropDownButton : ToggleButton
    {
        public delegate void DropDownClickEventHandler(object sender, MenuItem item);
        public event DropDownClickEventHandler DropDownClick;
        public static readonly DependencyProperty DropDownProperty = DependencyProperty.Register("DropDown", typeof(ContextMenu), typeof(DropDownButton), new UIPropertyMetadata(null));

        public DropDownButton()
        {
            Binding b = new Binding("DropDown.IsOpen");
            b.Source = this;
            SetBinding(DropDownButton.IsCheckedProperty, b);
        }

        protected override void OnInitialized(EventArgs e)
        {
            // The handler is attached only here, so a menu assigned after initialization raises no
            // DropDownClick.
            if (DropDown != null)
            {
                // MenuItem.Click bubbles up to the ContextMenu, so one handler covers every item,
                // including nested ones; e.Source is the item clicked.
                DropDown.AddHandler(MenuItem.ClickEvent, new RoutedEventHandler(MenuItem_Click));
            }

            base.OnInitialized(e);
        }

        void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            MenuItem item = e.Source as MenuItem;
            if (item != null && DropDownClick != null)
            {
                DropDownClick(this, item);
            }
        }

        public ContextMenu DropDown
        {
            get { return (ContextMenu)GetValue(DropDownProperty); }
            set { SetValue(DropDownProperty, value); }
        }

        /// <summary>
        /// base.OnClick is not called, so the button neither toggles itself nor raises Click; its
        /// checked state comes only from the binding.
        /// </summary>
        protected override void OnClick()
        {
            if (DropDown != null)
            {
                DropDown.PlacementTarget = this;
                DropDown.Placement = PlacementMode.Bottom;

                DropDown.IsOpen = true;
            }
        }
    }
}
