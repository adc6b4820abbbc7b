/*
 * Tree view that stops lost-keyboard-focus events at this control: that override marks them
 * handled and never calls the base handler. Every other override only passes through to the base
 * class.
 */
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows;

namespace GUILib
{
    public class NavTreeView : TreeView
    {
        protected override void OnGotFocus(RoutedEventArgs e)
        {
            base.OnGotFocus(e);
        }
        protected override void OnLostFocus(RoutedEventArgs e)
        {
            base.OnLostFocus(e);
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            e.Handled = true;
        }
        protected override void OnIsKeyboardFocusedChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnIsKeyboardFocusedChanged(e);
        }
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
        }
    }
}
