/*
 * Declares shared routed commands for case handling and for opening a containing folder. Each is a
 * single static instance, so bindings and command sources must refer to these same fields to
 * match.
 */
using System.Windows.Input;

namespace GUILib
{
    public class CaseCommands
    {
        public static RoutedCommand AssignCaseNumberCommand = new RoutedCommand();
        public static RoutedCommand NewCaseCommand = new RoutedCommand();
        public static RoutedCommand NewCaseForCurrentDeviceCommand = new RoutedCommand();
        public static RoutedCommand OpenCaseCommand = new RoutedCommand();
        public static RoutedCommand MergeWithCaseCommand = new RoutedCommand();
        public static RoutedCommand CloseCaseCommand = new RoutedCommand();

        public static RoutedCommand OpenContainingFolder = new RoutedCommand();
    }
}
