/*
 * Provides a NavigationWindow subclass that holds shared routed commands and a handful of
 * dependency properties: strings for the current device, port and case number, and two visibility
 * flags. Each property is registered as attachable, so it can be set on any element, and the
 * window also reads and writes it on itself through instance wrappers. The window makes itself its
 * own DataContext, so bindings in its content and style resolve against these properties. The
 * static constructor points the default style lookup at this type.
 */
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;
namespace GUILib
{
    public class MyNavigationWindow : NavigationWindow
    {
        /// <summary>
        /// Static command objects shared by every window instance; a RoutedCommand carries no
        /// handler itself, so a CommandBinding somewhere along the routing path must supply the
        /// Executed and CanExecute logic.
        /// </summary>
        public static RoutedCommand ResetCommand = new RoutedCommand();
        public static RoutedCommand ReIdentifyCommand = new RoutedCommand();
        public static RoutedCommand SpinDownCommand = new RoutedCommand();
        public static RoutedCommand ChangeDriveCommand = new RoutedCommand();
        public static RoutedCommand SelectAnotherDriveCommand = new RoutedCommand();
        public static RoutedCommand CurrentWndCommand = new RoutedCommand();
        public static RoutedCommand TerminalWndCommand = new RoutedCommand();
        public static RoutedCommand IDERegistersCommand = new RoutedCommand();
        public static RoutedCommand DiskSenseControlsCommand = new RoutedCommand();
        public static RoutedCommand OnlineManualCommand = new RoutedCommand();
        public static RoutedCommand SendFeedbackCommand = new RoutedCommand();
        public static RoutedCommand AboutCommand = new RoutedCommand();

        /// <summary>
        /// Overriding DefaultStyleKey makes WPF look for a theme style keyed by MyNavigationWindow
        /// instead of reusing NavigationWindow's, so the window's template comes from that style.
        /// </summary>
        static MyNavigationWindow()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(MyNavigationWindow), new FrameworkPropertyMetadata(typeof(MyNavigationWindow)));
        }
        /// <summary>
        /// Registered with empty metadata, so an element that has never been set reads null; the
        /// static Get and Set pair lets XAML attach the value to any DependencyObject.
        /// </summary>
        public static readonly DependencyProperty CurrentDeviceProperty =
            DependencyProperty.RegisterAttached("CurrentDevice", typeof(string), typeof(MyNavigationWindow),
            new PropertyMetadata());
        public static void SetCurrentDevice(DependencyObject element, string value)
        {
            element.SetValue(CurrentDeviceProperty, value);
        }
        public static string GetCurrentDevice(DependencyObject element)
        {
            return (string)element.GetValue(CurrentDeviceProperty);
        }


        public static readonly DependencyProperty CurrentPortProperty =
            DependencyProperty.RegisterAttached("CurrentPort", typeof(string), typeof(MyNavigationWindow),
            new PropertyMetadata());
        public static void SetCurrentPort(DependencyObject element, string value)
        {
            element.SetValue(CurrentPortProperty, value);
        }
        public static string GetCurrentPort(DependencyObject element)
        {
            return (string)element.GetValue(CurrentPortProperty);
        }

        public static readonly DependencyProperty CaseNumberProperty =
            DependencyProperty.RegisterAttached("CaseNumber", typeof(string), typeof(MyNavigationWindow),
            new PropertyMetadata());
        public static void SetCaseNumber(DependencyObject element, string value)
        {
            element.SetValue(CaseNumberProperty, value);
        }
        public static string GetCaseNumber(DependencyObject element)
        {
            return (string)element.GetValue(CaseNumberProperty);
        }
        /// <summary>
        /// The instance wrappers read and write the same DependencyProperty objects as the attached
        /// accessors, so a value set on the window either way is the same value.
        /// </summary>
        public string CurrentDeviceString
        {
            get
            {
                return (string)this.GetValue(CurrentDeviceProperty);
            }
            set
            {
                this.SetValue(CurrentDeviceProperty, value);
            }
        }
        public string CurrentPortString
        {
            get
            {
                return (string)this.GetValue(CurrentPortProperty);
            }
            set
            {
                this.SetValue(CurrentPortProperty, value);
            }
        }
        public string CaseNumber
        {
            get
            {
                return (string)this.GetValue(CaseNumberProperty);
            }
            set
            {
                this.SetValue(CaseNumberProperty, value);
            }
        }
        /// <summary>
        /// With no default in the metadata, both visibility flags read false until they are set.
        /// </summary>
        public static readonly DependencyProperty IsWndCurrentVisibleProperty =
           DependencyProperty.RegisterAttached("IsWndCurrentVisible", typeof(bool), typeof(MyNavigationWindow),
           new PropertyMetadata());
        public bool IsWndCurrentVisible
        {
            get
            {
                return (bool)this.GetValue(IsWndCurrentVisibleProperty);
            }
            set
            {
                this.SetValue(IsWndCurrentVisibleProperty, value);
            }
        }
        public static readonly DependencyProperty IsWndTerminalVisibleProperty =
           DependencyProperty.RegisterAttached("IsWndTerminalVisible", typeof(bool), typeof(MyNavigationWindow),
           new PropertyMetadata());
        public bool IsWndTerminalVisible
        {
            get
            {
                return (bool)this.GetValue(IsWndTerminalVisibleProperty);
            }
            set
            {
                this.SetValue(IsWndTerminalVisibleProperty, value);
            }
        }
        /// <summary>
        /// Pointing DataContext at the window lets bindings without an explicit source find the
        /// properties above.
        /// </summary>
        public MyNavigationWindow()
        {
            this.DataContext = this;
        }
    }
}
