// Stand-in for ATADevices.dll, the device driver library of the device server: plain data types
// with the members that Communication and GUILib use. It drives no hardware.
using System;
using System.Diagnostics;

namespace ATADevices
{
    public enum ATADeviceLocation { Master, Slave }

    public enum ATAResult { OK, Error, Timeout }

    public enum ATAIdentifyStatus { OK, NoDevice, Error }

    public enum SCSIResult { OK, CheckCondition, Error }

    /// <summary>Status register bits; kept in non-public fields, as the command adapter carries only those.</summary>
    public class ATAStatus
    {
        private bool _busy, _erabrt, _eramnf, _erbbk, _eridnf, _error, _ert0nf, _erunc, _corr, _dreq, _drsc, _index, _ready, _wrflt;

        public ATAStatus() { }

        public bool busy { get { return _busy; } set { _busy = value; } }
        public bool erabrt { get { return _erabrt; } set { _erabrt = value; } }
        public bool eramnf { get { return _eramnf; } set { _eramnf = value; } }
        public bool erbbk { get { return _erbbk; } set { _erbbk = value; } }
        public bool eridnf { get { return _eridnf; } set { _eridnf = value; } }
        public bool error { get { return _error; } set { _error = value; } }
        public bool ert0nf { get { return _ert0nf; } set { _ert0nf = value; } }
        public bool erunc { get { return _erunc; } set { _erunc = value; } }
        public bool corr { get { return _corr; } set { _corr = value; } }
        public bool dreq { get { return _dreq; } set { _dreq = value; } }
        public bool drsc { get { return _drsc; } set { _drsc = value; } }
        public bool index { get { return _index; } set { _index = value; } }
        public bool ready { get { return _ready; } set { _ready = value; } }
        public bool wrflt { get { return _wrflt; } set { _wrflt = value; } }
    }

    public class ATAChannel
    {
        private ATADevice[] _devices = new ATADevice[2];

        public ATAChannel() { }

        public ATADevice[] Devices { get { return _devices; } }
    }

    public class IDEChannel : ATAChannel
    {
        private UInt16 _basePort;

        public IDEChannel() { }

        public UInt16 BasePort { get { return _basePort; } set { _basePort = value; } }
    }

    public class ATADevice
    {
        private ATAChannel _channel;
        private ATADeviceLocation _location;

        public ATADevice() { }

        public ATAChannel Channel { get { return _channel; } set { _channel = value; } }
        public ATADeviceLocation Location { get { return _location; } set { _location = value; } }
    }

    public class ATADisk : ATADevice
    {
        private string _model;
        private string _serial;
        private ulong _capacity;

        public ATADisk() { }

        public string Model { get { return _model; } set { _model = value; } }
        public string Serial { get { return _serial; } set { _serial = value; } }
        public ulong Capacity { get { return _capacity; } set { _capacity = value; } }
    }

    public class ATAUnknownDevice : ATADevice
    {
        public ATAUnknownDevice() { }
    }

    public class ATACDROM : ATADevice
    {
        public ATACDROM() { }
    }

    public static class Timers
    {
        public static bool QueryPerformanceCounter(ref long count)
        {
            count = Stopwatch.GetTimestamp();
            return true;
        }
    }
}

namespace ATADevices.Information
{
    public class ATAControllerInfo
    {
        public ATAControllerInfo() { }
    }

    public class ATAChannelInfo
    {
        public ATAChannelInfo() { }
    }

    public class ATADeviceInfo
    {
        private string _model;
        private string _serial;
        private ulong _capacity;
        private ATADeviceLocation _location;
        private ATAStatus _status;

        public ATADeviceInfo() { }

        public string Model { get { return _model; } set { _model = value; } }
        public string Serial { get { return _serial; } set { _serial = value; } }
        public ulong Capacity { get { return _capacity; } set { _capacity = value; } }
        public ATADeviceLocation Location { get { return _location; } set { _location = value; } }
        public ATAStatus Status { get { return _status; } set { _status = value; } }
    }
}
