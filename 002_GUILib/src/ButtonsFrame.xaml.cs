/*
 * Shows an ATA device status as a row of indicator controls defined in the XAML markup; a caller
 * refreshes them by passing an ATAStatus to UpdateButtons.
 */
using System.Windows;
using System.Windows.Controls;

namespace GUILib
{
    /// <summary>
    /// Interaction logic for ButtonsFrame.xaml
    /// </summary>
    public partial class ButtonsFrame : UserControl
    {
        public ButtonsFrame()
        {
            InitializeComponent();
            
        }

        /// <summary>
        /// Each control's IsEnabled copies one status flag, so a true flag shows enabled and a
        /// false one disabled; every call rewrites all fourteen, so nothing carries over from
        /// earlier calls.
        /// </summary>
        public void UpdateButtons(ATADevices.ATAStatus status) 
        {
            Busy.IsEnabled = status.busy;
            Abrt.IsEnabled = status.erabrt;
            Amnf.IsEnabled = status.eramnf;
            Bbk.IsEnabled = status.erbbk;
            Idnf.IsEnabled = status.eridnf;
            Err.IsEnabled = status.error;
            Tonf.IsEnabled = status.ert0nf;
            Unc.IsEnabled = status.erunc;
            Corr.IsEnabled = status.corr;
            Dreq.IsEnabled = status.dreq;
            Drsc.IsEnabled = status.drsc;
            Indx.IsEnabled = status.index;
            Drdy.IsEnabled = status.ready;
            Fault.IsEnabled = status.wrflt;             
        }
    }
}
