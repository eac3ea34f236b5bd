// Stand-in for the MadWizard.WinUSBNet library, which drives Windows' WinUSB driver: only the members that
// X-Updater calls. Its devices are the stand-in spectrometers of Spectrometer.cs.
using System;
using System.Collections.Generic;

namespace MadWizard.WinUSBNet
{
    public class USBException : Exception
    {
        public USBException(string message) : base(message) { }
    }

    public class USBDeviceInfo
    {
        public string DevicePath { get; private set; }
        public int VID { get; private set; }
        public int PID { get; private set; }

        internal USBDeviceInfo(string devicePath, int vid, int pid)
        {
            DevicePath = devicePath;
            VID = vid;
            PID = pid;
        }
    }

    public class USBDeviceDescriptor
    {
        public int VID { get; private set; }
        public int PID { get; private set; }

        internal USBDeviceDescriptor(int vid, int pid)
        {
            VID = vid;
            PID = pid;
        }
    }

    public class USBInterface
    {
        public USBPipe[] Pipes { get; private set; }

        internal USBInterface(USBPipe[] pipes)
        {
            Pipes = pipes;
        }
    }

    /// <summary>
    /// These setters only store values, and no pipe here reads them, whereas WinUSBNet applies each
    /// one to its pipe through the WinUSB driver.
    /// </summary>
    public class USBPipePolicy
    {
        public bool ShortPacketTerminate { get; set; }
        public bool AutoClearStall { get; set; }
        public bool AllowPartialReads { get; set; }
        public bool AutoFlush { get; set; }
        public bool IgnoreShortPackets { get; set; }
        public int PipeTransferTimeout { get; set; }
    }

    public class USBPipe
    {
        private USBDevice mDevice;

        public bool IsIn { get; private set; }
        public bool IsOut { get { return !IsIn; } }
        public USBPipePolicy Policy { get; private set; }

        internal USBPipe(USBDevice device, bool isIn)
        {
            mDevice = device;
            IsIn = isIn;
            Policy = new USBPipePolicy();
        }

        public void Write(byte[] buffer, int offset, int length)
        {
            mDevice.OpenDevice().Write(mDevice.Enumeration, buffer, offset, length);
        }

        // returns at least one byte, or throws USBException when the device has nothing to deliver (a timeout)
        public int Read(byte[] buffer, int offset, int length)
        {
            return mDevice.OpenDevice().Read(mDevice.Enumeration, buffer, offset, length);
        }
    }

    public class USBDevice : IDisposable
    {
        private Spectrometer mDevice;

        internal int Enumeration { get; private set; }
        public USBDeviceDescriptor Descriptor { get; private set; }
        public USBInterface[] Interfaces { get; private set; }

        public USBDevice(USBDeviceInfo deviceInfo)
        {
            foreach (Spectrometer device in Spectrometer.Attached())
            {
                lock (device)
                {
                    if (device.DevicePath == deviceInfo.DevicePath)
                    {
                        mDevice = device;
                        Enumeration = device.Enumeration;
                        Descriptor = new USBDeviceDescriptor(device.VID, device.PID);
                    }
                }
            }
            if (mDevice == null)
            {
                throw new USBException("Device not found: " + deviceInfo.DevicePath);
            }
            // Each device here gets one interface with one IN pipe and one OUT pipe whatever the
            // device is, whereas WinUSBNet builds the interfaces and pipes from the device's
            // descriptors.
            Interfaces = new USBInterface[] { new USBInterface(new USBPipe[] { new USBPipe(this, true), new USBPipe(this, false) }) };
        }

        internal Spectrometer OpenDevice()
        {
            if (mDevice == null)
            {
                throw new USBException("Device handle is closed");
            }
            return mDevice;
        }

        public static USBDeviceInfo[] GetDevices(string guidString)
        {
            List<USBDeviceInfo> devices = new List<USBDeviceInfo>();
            foreach (Spectrometer device in Spectrometer.Attached())
            {
                lock (device)
                {
                    if (string.Equals(device.Guid, guidString, StringComparison.OrdinalIgnoreCase))
                    {
                        devices.Add(new USBDeviceInfo(device.DevicePath, device.VID, device.PID));
                    }
                }
            }
            return devices.ToArray();
        }

        public void Dispose()
        {
            mDevice = null;
        }
    }
}
