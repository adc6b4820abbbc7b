/*
 * Implements a captioned panel whose look comes from a theme style keyed to ToolPanel and which
 * hides itself in response to two routed commands. The static constructor registers the Caption
 * property and the class command bindings once per type. Any element inside a panel can then raise
 * DetachCommand or CloseCommand, and the first panel on the command's route collapses itself
 * through overridable hooks.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GUILib
{
    public class ToolPanel : ContentControl
    {
        static ToolPanel()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(ToolPanel), new FrameworkPropertyMetadata(typeof(ToolPanel)));

            CaptionProperty = DependencyProperty.RegisterAttached("Caption", typeof(string),  typeof(ToolPanel), new PropertyMetadata());

            InitializeCommands();
        }

        public static readonly DependencyProperty CaptionProperty;

        public static void SetCaption(DependencyObject element, string value)
        {
            element.SetValue(CaptionProperty, value);
        }

        public static string GetCaption(DependencyObject element)
        {
            return (string)element.GetValue(CaptionProperty);
        }

        public string Caption
        {
            get { return GetCaption(this); }
            set { SetCaption(this, value); }
        }

        #region commands

        static RoutedCommand _detachCommand;
        static RoutedCommand _closeCommand;

        public static RoutedCommand DetachCommand
        {
            get { return _detachCommand; }
        }

        public static RoutedCommand CloseCommand
        {
            get { return _closeCommand; }
        }

        static void InitializeCommands()
        {
            _detachCommand = new RoutedCommand("DetachCommand", typeof(ToolPanel));
            CommandManager.RegisterClassCommandBinding(typeof(ToolPanel), new CommandBinding(_detachCommand, OnDetachCommand));
            _closeCommand = new RoutedCommand("CloseCommand", typeof(ToolPanel));
            CommandManager.RegisterClassCommandBinding(typeof(ToolPanel), new CommandBinding(_closeCommand, OnCloseCommand));

        }

        /// <summary>
        /// A class binding passes the panel receiving the command as the sender; the type check
        /// means any other sender does nothing.
        /// </summary>
        private static void OnDetachCommand(object sender, ExecutedRoutedEventArgs e)
        {
            ToolPanel panel = sender as ToolPanel;
            if (panel != null)
                panel.OnDetach();
        }

        private static void OnCloseCommand(object sender, ExecutedRoutedEventArgs e)
        {
            ToolPanel panel = sender as ToolPanel;
            if (panel != null)
                panel.OnClose();
        }

        /// <summary>
        /// Both default hooks only collapse the panel, and Collapsed is also what Closed reports,
        /// so an override that keeps the panel visible makes Closed read false.
        /// </summary>
        protected virtual void OnDetach()
        {
            this.Visibility = Visibility.Collapsed;
        }

        protected virtual void OnClose()
        {
            this.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Setting true calls OnClose only when the panel is not already collapsed, so the hook
        /// does not run twice for one close; setting false shows the panel directly without any
        /// hook, and a Hidden panel counts as open.
        /// </summary>
        public bool Closed
        {
            get
            {
                return (this.Visibility == Visibility.Collapsed);
            }
            set
            {
                if (value == true && this.Visibility != Visibility.Collapsed)
                    OnClose();

                if (value == false)
                    this.Visibility = Visibility.Visible;
            }
        }

        #endregion commands


    }
}
