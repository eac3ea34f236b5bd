// Stand-in for the spectrometers attached over USB. They are read from the text file that the environment
// variable WINUSBNET_DEVICES names, one a line: interface GUID, VID and PID in hex, serial number, micro version,
// FPGA version. In application mode a device answers OBP requests; told to enter reprogramming mode it
// re-enumerates as its bootloader (PID 0001), which takes a firmware file and then re-enumerates in application
// mode, reporting the file's version.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace MadWizard.WinUSBNet
{
    internal class Spectrometer
    {
        private const int BOOTLOADER_PID = 0x0001;
        private const int OBP_HEADER_LEN = 44;
        private const int OBP_IMMEDIATE_DATA_SIZE = 20;
        private const int BOOTLOADER_ANSWER_LEN = 64;
        private const ushort FLAG_DEVICE_NACK = (0x0001 << 3);

        private static Dictionary<string, List<Spectrometer>> mDeviceFiles = new Dictionary<string, List<Spectrometer>>();

        private int mApplicationPID;
        private string mSerialNum;
        private byte[] mMicroVersion;           // major, minor, build
        private byte[] mFpgaVersion;
        private Queue<byte> mInData = new Queue<byte>();
        private List<byte> mImage = new List<byte>();

        public string Guid { get; private set; }
        public int VID { get; private set; }
        public int PID { get; private set; }
        public int Enumeration { get; private set; } // handles opened before a re-enumeration fail

        public string DevicePath
        {
            get { return string.Format("\\\\?\\usb#vid_{0:x4}&pid_{1:x4}#{2}#{{{3}}}", VID, PID, mSerialNum, Guid.ToLower()); }
        }

        // the devices of the file that WINUSBNET_DEVICES names now; none when it names none
        public static List<Spectrometer> Attached()
        {
            string path = Environment.GetEnvironmentVariable("WINUSBNET_DEVICES");
            if (string.IsNullOrEmpty(path))
            {
                return new List<Spectrometer>();
            }
            path = Path.GetFullPath(path);
            lock (mDeviceFiles)
            {
                if (!mDeviceFiles.ContainsKey(path))
                {
                    mDeviceFiles[path] = File.ReadAllLines(path)
                        .Select(line => line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                        .Where(fields => fields.Length > 0 && !fields[0].StartsWith("#"))
                        .Select(fields => new Spectrometer(fields))
                        .ToList();
                }
                return mDeviceFiles[path];
            }
        }

        private Spectrometer(string[] fields)
        {
            Guid = fields[0];
            VID = int.Parse(fields[1], NumberStyles.HexNumber);
            PID = mApplicationPID = int.Parse(fields[2], NumberStyles.HexNumber);
            mSerialNum = fields[3];
            mMicroVersion = fields[4].Split('.').Select(byte.Parse).ToArray();
            mFpgaVersion = fields[5].Split('.').Select(byte.Parse).ToArray();
        }

        public void Write(int enumeration, byte[] buffer, int offset, int length)
        {
            lock (this)
            {
                checkEnumeration(enumeration);
                if (PID == BOOTLOADER_PID)
                {
                    mImage.AddRange(buffer.Skip(offset).Take(length));
                    answer(new byte[BOOTLOADER_ANSWER_LEN]);
                    return;
                }

                uint messageType = BitConverter.ToUInt32(buffer, offset + 8);
                byte[] data = null;
                switch (messageType)
                {
                    case 0x00000100:    // serial number
                        data = Encoding.ASCII.GetBytes(mSerialNum);
                        break;
                    case 4:             // micro revision
                        data = revision(mMicroVersion);
                        break;
                    case 5:             // FPGA revision
                        data = revision(mFpgaVersion);
                        break;
                    case 6:             // enter reprogramming mode: no reply
                        mImage.Clear();
                        enumerate(BOOTLOADER_PID);
                        return;
                }

                byte[] reply = new byte[OBP_HEADER_LEN + OBP_IMMEDIATE_DATA_SIZE];
                reply[0] = 0xC1;
                reply[1] = 0xC0;
                Array.Copy(buffer, offset + 8, reply, 8, 4);
                if (data == null)
                {
                    reply[4] = (byte)FLAG_DEVICE_NACK;
                }
                else
                {
                    reply[23] = (byte)data.Length;
                    Array.Copy(data, 0, reply, 24, data.Length);
                }
                reply[40] = OBP_IMMEDIATE_DATA_SIZE;
                answer(reply);
            }
        }

        public int Read(int enumeration, byte[] buffer, int offset, int length)
        {
            lock (this)
            {
                checkEnumeration(enumeration);
                // Reads fail at once on an empty queue, whereas a WinUSBNet pipe read waits for
                // data up to its PipeTransferTimeout.
                if (mInData.Count == 0)
                {
                    throw new USBException("Timeout: the device has nothing to deliver");
                }
                int count = Math.Min(length, mInData.Count);
                for (int i = 0; i < count; i++)
                {
                    buffer[offset + i] = mInData.Dequeue();
                }
                if (mInData.Count == 0 && imageComplete())
                {
                    if (mApplicationPID != BOOTLOADER_PID)
                    {
                        byte[] version = new byte[] { mImage[16], mImage[15], mImage[14] };
                        if (mImage[13] == 1)
                        {
                            mMicroVersion = version;
                        }
                        else if (mImage[13] == 2)
                        {
                            mFpgaVersion = version;
                        }
                        enumerate(mApplicationPID);
                    }
                    mImage.Clear();
                }
                return count;
            }
        }

        // the whole file: its OBP header and the BytesRemaining that the header names
        private bool imageComplete()
        {
            return mImage.Count >= OBP_HEADER_LEN
                && mImage.Count >= OBP_HEADER_LEN + BitConverter.ToUInt32(mImage.GetRange(40, 4).ToArray(), 0);
        }

        private static byte[] revision(byte[] version)
        {
            return new byte[] { version[2], version[1], version[0], 0 };
        }

        private void answer(byte[] data)
        {
            foreach (byte b in data)
            {
                mInData.Enqueue(b);
            }
        }

        private void enumerate(int pid)
        {
            PID = pid;
            Enumeration++;
            mInData.Clear();
        }

        private void checkEnumeration(int enumeration)
        {
            if (enumeration != Enumeration)
            {
                throw new USBException("The device is no longer attached");
            }
        }
    }
}
