using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace X_Updater.Tests
{
    // Drives a MainForm as a user does, through its own controls, pumping its messages while it works.
    // Each driver attaches the stand-in spectrometers of a devices file of its own.
    internal class FormDriver : IDisposable
    {
        public const string GUID = "DBBAD306-1786-4f2e-A8AB-340D45F0653F";

        public MainForm Form { get; private set; }

        public FormDriver(params string[] devices)
        {
            string devicesFile = null;
            if (devices.Length > 0)
            {
                devicesFile = Path.GetTempFileName();
                File.WriteAllLines(devicesFile, devices);
            }
            Environment.SetEnvironmentVariable("WINUSBNET_DEVICES", devicesFile);
            Form = new MainForm();
            Form.Show();
        }

        public T Find<T>(string name)
        {
            return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        public string ConnectStatus { get { return Find<ToolStripStatusLabel>("labelStatusConnect").Text; } }
        public DataGridView DeviceList { get { return Find<DataGridView>("dataGridViewUSBDeviceList"); } }

        public void Click(string button)
        {
            Find<ToolStripButton>(button).PerformClick();
        }

        public void Scan()
        {
            Click("buttonUsbScan");
            WaitFor(() => ConnectStatus == "Scan completed", 5);
        }

        public bool WaitFor(Func<bool> condition, int seconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed.TotalSeconds < seconds)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return condition();
        }

        public void Dispose()
        {
            Form.Close();
            Form.Dispose();
        }
    }
}
