/*
 * Lets the user pick one ATA device from a modal list. A caller adds channels with AddChannel,
 * each adding two rows of HDDInfo, which wraps a device and turns its fields into display strings
 * for the list columns. Selecting a row enables the OK button; clicking it sets DialogResult to
 * true and stores the row, after which SelectedHDD and SelectedDevice expose the choice.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ATADevices;
using NetFSTools;

namespace GUILib
{
    public class HDDInfo
    {
        private string _model;
        private string _serial;
        private ulong _size;
        private LockedStatus _security;
        private ATADeviceLocation _location;
        private ATADevice _device;
        private UInt16 _ports;

         public string Model
        {
            get { return _model; }
        }
        public string Serial
        {
            get { return _serial; }
        }
        public string Size
        {
            get { return _size.ToString(); }
        }
        public string Security
        {
            get
            {
                if (_security == LockedStatus.lsLockedHigh)
                    return "Locked, High";
                else if (_security == LockedStatus.lsLockedMaximum)
                    return "Locked, Maximum";
                else if (_security == LockedStatus.lsNotLocked)
                    return "Not Locked";
                else
                    return "Unknown";
            }
        }
        /// <summary>
        /// Hexadecimal without a prefix, e.g. a base port of 0x1F0 reads as "1F0".
        /// </summary>
        public string Ports
        {
            get { return string.Format("{0:X}", _ports); }
        }
        public string Location
        {
            get
            {
                if(_location == ATADeviceLocation.Master)
                    return "Master";
                else
                    return "Slave";
            }
        }
        public ATADevice Device
        {
            get { return _device; }
        }

        public HDDInfo(ATADevice dev)
        {
            _device = dev;

            // Disks report their own model, serial and capacity; unknown devices and CD-ROMs get
            // fixed text and size 0, and any other device type leaves Model and Serial null.
            if (dev is ATADisk)
            {
                ATADisk disk = (ATADisk)dev;
                _model = disk.Model;
                _serial = disk.Serial;
                _size = disk.Capacity;
            }
            else if (dev is ATAUnknownDevice)
            {
                _model = "Not detected";
                _serial = "Not detected";
                _size = 0;
            }
            else if (dev is ATACDROM)
            {
                _model = "CD-ROM device";
                _serial = "Unknown";
                _size = 0;
            }

            // Only IDE channels supply a base port; any other channel kind gets the fixed value
            // 0xDDDD, shown as "DDDD".
            if (dev.Channel is IDEChannel)
                _ports = (dev.Channel as IDEChannel).BasePort;
            else
                _ports = 0xDDDD;

            _location = dev.Location;
        }
    }


    /// <summary>
    /// Interaction logic for DeviceSelection.xaml
    /// </summary>
    public partial class DeviceSelectionWindow : Window
    {
        private HDDInfo _selected_hdd = null;

        public HDDInfo SelectedHDD
        {
            get { return _selected_hdd; }
        }

        /// <summary>
        /// Reads through the stored row, so a drive must have been chosen first; until then that
        /// row is null.
        /// </summary>
        public ATADevice SelectedDevice
        {
            get { return _selected_hdd.Device; }
        }

        public DeviceSelectionWindow()
        {
            InitializeComponent();

           
        }

        public void OnLoad(object sender, RoutedEventArgs e)
        {
            Activate();
        }

        /// <summary>
        /// Keeps OK disabled whenever nothing is selected, so SelectDriveClick is normally reached
        /// with a row selected.
        /// </summary>
        public void SelectionChanged(object sender, RoutedEventArgs e)
        {
            if (ListView.SelectedItem == null)
            {
                btnOk.IsEnabled = false;
                return;
            }

            btnOk.IsEnabled = true;
        }

        public void SelectDriveClick(object sender, RoutedEventArgs e)
        {
            if (ListView.SelectedItem != null)
            {
                this.DialogResult = true;
                _selected_hdd = (HDDInfo)ListView.SelectedItem;
            }
        }

        /// <summary>
        /// Always adds exactly two rows, for device indices 0 and 1, so Devices must hold at least
        /// two entries.
        /// </summary>
        public void AddChannel(ATAChannel channel) 
        {
            for (int i = 0; i < 2; i++)
            {
                ListView.Items.Add(
                    new HDDInfo(channel.Devices[i]));
            }
        }
    }
}
