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
        public List<string> StatusSeen { get; private set; }

        public FormDriver(params string[] devices)
        {
            // This stays null when no device line is given, and setting the variable to null
            // deletes it, so Attached returns an empty list.
            string devicesFile = null;
            if (devices.Length > 0)
            {
                // A new temporary path for each driver also means that Spectrometer's per-path
                // cache yields fresh devices, not ones changed by an earlier test.
                devicesFile = Path.GetTempFileName();
                File.WriteAllLines(devicesFile, devices);
            }
            Environment.SetEnvironmentVariable("WINUSBNET_DEVICES", devicesFile);
            Form = new MainForm();
            StatusSeen = new List<string>();
            // Every text the labels take is kept, so a status shown only briefly, such as
            // Connected to Bootloader during a flash, can still be asserted.
            Find<ToolStripStatusLabel>("labelStatusConnect").TextChanged += (s, e) => StatusSeen.Add(ConnectStatus);
            Find<ToolStripStatusLabel>("labelStatusFile").TextChanged += (s, e) => StatusSeen.Add(FileStatus);
            Form.Show();
        }

        public T Find<T>(string name)
        {
            // Reads a non-public instance field by name; an unknown name makes GetField return
            // null, and GetValue then throws NullReferenceException.
            return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        public string ConnectStatus { get { return Find<ToolStripStatusLabel>("labelStatusConnect").Text; } }
        public string FileStatus { get { return Find<ToolStripStatusLabel>("labelStatusFile").Text; } }
        public string TextOf(string textBox) { return Find<TextBox>(textBox).Text; }
        public DataGridView DeviceList { get { return Find<DataGridView>("dataGridViewUSBDeviceList"); } }

        public void Click(string button)
        {
            Find<ToolStripButton>(button).PerformClick();
        }

        public void Scan()
        {
            Click("buttonUsbScan");
            // The result of WaitFor is dropped, so after 5 seconds without Scan completed this
            // returns anyway and the caller's own assertions catch the failure.
            WaitFor(() => ConnectStatus == "Scan completed", 5);
        }

        public void Connect(int row, string status)
        {
            DeviceList.Rows[row].Selected = true;
            Click("buttonConnect");
            WaitFor(() => ConnectStatus == status, 5);
        }

        // presses Select file, then types the path into the dialog's File name box and presses Enter (its accept button)
        public void SelectFile(string path)
        {
            // The timer is started before the click because PerformClick runs the button handler
            // synchronously; a Forms timer ticks on the UI thread inside whatever message loop
            // that handler pumps, such as a dialog's.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != Form && f.Visible);
                // The first ComboBox that is not a DropDownList is taken as the editable File name
                // box, which skips any non-editable drop-downs.
                ComboBox fileName = dialog == null ? null : Descendants(dialog).OfType<ComboBox>()
                    .FirstOrDefault(c => c.DropDownStyle != ComboBoxStyle.DropDownList);
                if (fileName != null)
                {
                    // The timer is stopped before typing so that no later tick types again while
                    // the accept click is running.
                    timer.Stop();
                    fileName.Text = path;
                    dialog.AcceptButton.PerformClick();
                }
            };
            timer.Start();
            Click("buttonSelectFile");
            timer.Dispose();
        }

        private static IEnumerable<Control> Descendants(Control parent)
        {
            // Depth first: each control comes just before its own descendants, which are found by
            // recursion over Controls.
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));
        }

        public bool WaitFor(Func<bool> condition, int seconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Polls about every 10 ms and pumps pending messages first so the form can react; with
            // seconds at 5 that is at most about 500 rounds.
            while (!condition() && watch.Elapsed.TotalSeconds < seconds)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            // The condition is tested once more so the result reflects the state after the final
            // pump, not the last check inside the loop.
            return condition();
        }

        public void Dispose()
        {
            Form.Close();
            Form.Dispose();
        }
    }
}
