using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows;

namespace GUILib
{
    public class NavItem : TreeViewItem
    {
        // Define an attached property for TreeViewItems
        private static readonly DependencyProperty IsRootProperty;

        /// <summary>
        /// Register the property as an attached propert.
        /// </summary>
        static NavItem()
        {
            // Registered with default metadata, so the value reads as false until set.
            IsRootProperty = DependencyProperty.RegisterAttached(
            "IsRoot",
            typeof(Boolean),
            typeof(NavItem),
            new PropertyMetadata());
        }
        /// <summary>
        /// Sets the value for an attached property.
        /// </summary>
        /// <param name="element">The element to which to attach the IsRoot property.</param>
        /// <param name="value">True if the item is a root item</param>
        public static void SetIsRoot(DependencyObject element, Boolean value)
        {
            element.SetValue(IsRootProperty, value);
        }

        /// <summary>
        /// Gets the value of an attached property.
        /// </summary>
        /// <param name="element">The element from which to read the IsRoot property.</param>
        /// <returns>True if the item is a root item, otherwise false</returns>
        public static Boolean GetIsRoot(DependencyObject element)
        {
            return (Boolean)element.GetValue(IsRootProperty);
        }
        private Boolean IsRoot
        {
            get { return (bool)this.GetValue(IsRootProperty); }
            set { this.SetValue(IsRootProperty, value); }
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
        }
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            // Clearing then setting selection forces a fresh selection change even when the item
            // is already selected, so a click on it still raises the event.
            if (IsSelected)
                IsSelected = false;
            this.IsSelected = true;
            // Handled so parent items in the tree do not also select themselves as the event
            // bubbles up.
            e.Handled = true;

            base.OnMouseDown(e);
        }
    }
}
