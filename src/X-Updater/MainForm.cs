/*
 * A Windows Forms tool that finds USB devices by interface GUID, opens one over WinUSB, reads its
 * serial number and firmware and FPGA revisions, and writes a selected OBP file to it in 64-byte
 * records. Scans, connections and downloads run on worker threads and pass UI updates back through
 * Invoke, while the form's fields (mUSBIO, mActiveIO, the version strings and the reconnect IDs)
 * hold the state those threads share. A download to a running device first sends the
 * enter-reprogramming message, reconnects to the bootloader, streams the file, then reconnects to
 * the original VID/PID and reads the versions again. Messages are built in the shared
 * mRequest/mResponse OBPBuffer pair, which lays out the header fields, and are sent through the
 * ISendReceive interface that USBIO implements.
 */
using System;
using System.Text;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MadWizard.WinUSBNet;

namespace X_Updater
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Interface GUIDs passed to USBDevice.GetDevices; every scan and reconnect loops over this
        /// list, so adding a GUID widens all of them at once.
        /// </summary>
        protected static string[] DEVICE_GUIDS = new string[] { "DBBAD306-1786-4f2e-A8AB-340D45F0653F" };

        /// <summary>
        /// Every VID check in this form compares against this value, including the bootloader match
        /// and the product-name lookup.
        /// </summary>
        private const int PELSAVO_USB_VID = 0x0991; // vendor ID
        /// <summary>
        /// A device reporting this PID is treated as the bootloader: no OBP queries are sent at
        /// initialization, and a download skips the enter-reprogramming step.
        /// </summary>
        private const int STM32_BOOTLOADER_PID = 0x0001; // AN2606_STM32MCU_bootloader pg 17

        // Device Info
        public bool mUsbScanning = true;
        /// <summary>
        /// Keyed by DevicePath, so a device returned for more than one GUID appears only once;
        /// cleared at the start of each scan or reconnect search.
        /// </summary>
        protected Dictionary<string, USBDeviceInfo> mUsbDeviceDescriptors = new Dictionary<string, USBDeviceInfo>();
        /// <summary>
        /// mActiveIO and mUSBIO are set together in doUSBConnect and cleared together in
        /// closeDeviceConnection, and code checks either one to ask whether a device is open.
        /// </summary>
        protected ISendReceive mActiveIO = null;
        protected USBIO mUSBIO = null;
        protected int mSendTimeoutMS = 1000; // ms
        protected int mReceiveTimeoutMS = 2000; // ms
        /// <summary>
        /// Shared request/response buffers reused by every OBPMessage; constructing a message
        /// re-initialises them, so each message is sent before the next one is built.
        /// </summary>
        protected OBPBuffer mRequest = new OBPBuffer(1024);
        protected OBPBuffer mResponse = new OBPBuffer(1024);

        // firmware revisions to display (for connected spectrometers)
        protected string mFWVersion = "";
        protected string mFPGAVersion = "";
        protected string mSerialNum = "";

        // firmware being downloaded to the spectrometer
        protected OBPBuffer mOBPFileBuffer;
        /// <summary>
        /// Copy of the raw file bytes; the download loop sends from this array, while its length is
        /// taken from mOBPFileBuffer, which wraps the original read array of the same length.
        /// </summary>
        protected byte[] mObpFileBytes;
        protected ushort mOBPFileVersion;

        /// <summary>
        /// Set false at the start of parsing a file and true only after the file passes all checks;
        /// doWriteOBPFirmwareFile refuses to run while it is false.
        /// </summary>
        protected bool mEnterReprogrammingMode = true;
        /// <summary>
        /// VID/PID to look for after a download; zero means none recorded, which also keeps
        /// onFindUSBComplete from matching a row.
        /// </summary>
        protected int mReconnectVID = 0;
        protected int mReconnectPID = 0;

        /// <summary>
        /// Builds the controls, then replaces the designer's title with the entry assembly's name
        /// and version.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
            // add the version to the title bar
            string appName = System.Reflection.Assembly.GetEntryAssembly().GetName().Name;
            string appVersion = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();
            appVersion = appVersion.Substring(0, appVersion.LastIndexOf('.'));
            Text = string.Format("{0}  {1}", appName, appVersion);
        }

        // Form event handlers

        private void MainForm_Load(object sender, EventArgs e)
        {
            // Starts with an empty device list; rows only appear after a scan completes.
            dataGridViewUSBDeviceList.Rows.Clear();
            SetConnectCommand("Click Scan to find devices");
            setOBPFileStatus("");
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Passes false so no UI update or Invoke happens while the form is closing.
            closeDeviceConnection(false);
        }

        /// <summary>
        /// Runs on the UI thread: clears the list and any open connection, then scans on a worker
        /// thread so GetDevices does not block the window.
        /// </summary>
        private void findDevices()
        {
            dataGridViewUSBDeviceList.Rows.Clear();
            closeDeviceConnection(true);
            Thread doFindUSBDevicesThread = new Thread(doFindUSBDevices);
            doFindUSBDevicesThread.Start();
        }

        /// <summary>
        /// Worker-thread half of the scan; it fills mUsbDeviceDescriptors and then hands the result
        /// to the UI thread, which builds the grid rows.
        /// </summary>
        private void doFindUSBDevices()
        {
            mUsbScanning = true;
            mUsbDeviceDescriptors.Clear();
            foreach (string guid in DEVICE_GUIDS)
            {
                // The GUID is upper-cased before lookup; the result array is checked for length
                // but not for null.
                USBDeviceInfo[] devices = USBDevice.GetDevices(guid.ToUpper());
                if (devices.Length != 0)
                {
                    foreach (USBDeviceInfo ud in devices)
                    {
                        mUsbDeviceDescriptors[ud.DevicePath] = ud;
                    }
                }
            }
            // Grid rows must be added on the UI thread, so the completion step is marshalled there
            // and runs before this thread ends.
            this.Invoke((MethodInvoker)delegate
            {
                onFindUSBComplete();
            });
        }

        /// <summary>
        /// Maps a PID to a display name; any PID not listed keeps the default string.
        /// </summary>
        private string getProductNameByOcean(USBDeviceInfo usbInfo)
        {
            string deviceName = "Unknonw";
            switch (usbInfo.PID)
            {
                case STM32_BOOTLOADER_PID:
                    deviceName = "Bootloader";
                    break;
                case 0x1000:
                    deviceName = "ST";
                    break;
                case 0x1001:
                    deviceName = "SR2";
                    break;
                case 0x1002:
                    deviceName = "SR4";
                    break;
                case 0x1003:
                    deviceName = "HR2";
                    break;
                case 0x1004:
                    deviceName = "HR4";
                    break;
                case 0x1005:
                    deviceName = "SR6";
                    break;
                case 0x1006:
                    deviceName = "HR6";
                    break;
                case 0x1007:
                    deviceName = "NR";
                    break;

                default:
                    break;
            }
            return deviceName;
        }

        /// <summary>
        /// Only devices with the expected VID are looked up by PID; any other VID gets the default
        /// name even if its PID is in the table.
        /// </summary>
        private string getProductName(USBDeviceInfo usbInfo)
        {
            string deviceName = "Unknonw";
            if (usbInfo.VID == PELSAVO_USB_VID)
            {
                deviceName = getProductNameByOcean(usbInfo);
            }
            return deviceName;
        }

        /// <summary>
        /// Runs on the UI thread: adds one row per found device, numbered from 0, and stores the
        /// USBDeviceInfo in the row Tag so connectToSelectedDevice can read it back.
        /// </summary>
        private void onFindUSBComplete()
        {
            mUsbScanning = false;
            int selectIndex = -1;
            if (mUsbDeviceDescriptors.Count() > 0)
            {
                int count = 0;
                // The same array is reused for every row; Rows.Add copies the values into new
                // cells, so overwriting it on the next pass does not change earlier rows.
                string[] rowItems = new string[] { "", "" };
                foreach (USBDeviceInfo ud in mUsbDeviceDescriptors.Values)
                {
                    rowItems[0] = count.ToString();
                    rowItems[1] = getProductName(ud);
                    int irow = dataGridViewUSBDeviceList.Rows.Add(rowItems);
                    dataGridViewUSBDeviceList.Rows[irow].Tag = ud;

                    // see if one to select
                    count++;
                    // match, for reprogramming connection
                    if (mReconnectVID != 0 && mReconnectPID != 0 && ud.VID == mReconnectVID && mReconnectPID == ud.PID)
                        selectIndex = irow;
                }

                // Leaves no row selected, so the user has to pick one before Connect works.
                dataGridViewUSBDeviceList.ClearSelection();
            }

            this.Invoke((MethodInvoker)delegate
            {
                SetConnectStatus("Scan completed", Color.White);
            });
        }

        private void buttonUsbScan_Click(object sender, EventArgs e)
        {
            doRescan();
        }

        private void doRescan()
        {
            findDevices();
        }

        /// <summary>
        /// Searches the GUID list for the first device with the bootloader VID/PID and opens it
        /// through doUSBConnect; returns false if none is enumerated yet, leaving mUSBIO null for
        /// the caller's retry loop.
        /// </summary>
        private bool doConnectToBootloader()
        {
            mUsbScanning = true;
            mUsbDeviceDescriptors.Clear();
            foreach (string guid in DEVICE_GUIDS)
            {
                USBDeviceInfo[] devices = USBDevice.GetDevices(guid.ToUpper());
                if (devices.Length != 0)
                {
                    foreach (USBDeviceInfo device in devices)
                    {
                        if ((device.VID == PELSAVO_USB_VID) && (device.PID == STM32_BOOTLOADER_PID))
                        {
                            doUSBConnect(device);
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Closes any open connection, then opens the first enumerated device matching the given
        /// VID/PID; if none matches it returns with mUSBIO still null, which the caller's retry
        /// loop tests.
        /// </summary>
        private void connectToDevice(int deviceVID, int devicePID)
        {
            closeDeviceConnection(true);
            mUsbScanning = true;
            mUsbDeviceDescriptors.Clear();
            foreach (string guid in DEVICE_GUIDS)
            {
                USBDeviceInfo[] devices = USBDevice.GetDevices(guid.ToUpper());
                if (devices.Length != 0)
                {
                    foreach (USBDeviceInfo device in devices)
                    {
                        if ((device.VID == deviceVID) && (device.PID == devicePID))
                        {
                            doUSBConnect(device);
                            return;
                        }
                    }
                }
            }
        }

        private void buttonConnect_Click(object sender, EventArgs e)
        {
            connectToSelectedDevice();
        }

        /// <summary>
        /// Requires a selected row whose Tag holds a USBDeviceInfo; the connection and the OBP
        /// queries run on a worker thread because they can wait on USB timeouts.
        /// </summary>
        protected void connectToSelectedDevice()
        {
            closeDeviceConnection(true);
            if (dataGridViewUSBDeviceList.SelectedRows.Count > 0)
            {
                USBDeviceInfo devInfo = (USBDeviceInfo)dataGridViewUSBDeviceList.SelectedRows[0].Tag;
                if (devInfo == null)
                {
                    SetConnectError("Failed to Open");
                }
                else
                {
                    Thread connectionThread = new Thread(() => doUSBConnect(devInfo));
                    connectionThread.Start();
                }
            }
            else
                SetConnectStatus("No Selection", Color.Red);
        }

        /// <summary>
        /// Disposes the USB device if open, swallowing any exception so closing always continues;
        /// with bUpdateUIControls true it also blanks the version fields and status, via Invoke
        /// because worker threads call it too.
        /// </summary>
        protected void closeDeviceConnection(bool bUpdateUIControls = true)
        {
            try
            {
                if (mUSBIO != null)
                {
                    mUSBIO.Dispose();
                    mUSBIO = null;
                }
            }
            catch (Exception) { }
            // Cleared even when Dispose threw, so later calls see no active connection.
            mActiveIO = null;
            if (bUpdateUIControls)
            {
                // device values
                mFWVersion = "";
                mFPGAVersion = "";
                mSerialNum = "";

                this.Invoke((MethodInvoker)delegate
                {
                    // status bar
                    SetConnectError("Disconnected");
                    // device values
                    textBoxFWVersion.Text = mFWVersion;
                    textBoxFPGAVersion.Text = mFPGAVersion;
                    textBoxSerialNum.Text = mSerialNum;
                });
            }
        }

        /// <summary>
        /// Opens the device and runs the OBP initialization queries; any exception closes the
        /// connection, which leaves mUSBIO null and selects the "Failed to Open" branch below.
        /// </summary>
        protected void doUSBConnect(USBDeviceInfo devInfo)
        {
            try
            {
                mUSBIO = new USBIO(devInfo);
                mActiveIO = mUSBIO;
                doDeviceInitialization();
            }
            catch (Exception) { this.Invoke((MethodInvoker)delegate { closeDeviceConnection(true); }); }

            if (mUSBIO == null)
            {
                this.Invoke((MethodInvoker)delegate
                {
                    SetConnectError("Failed to Open");
                    // reset the file buffer
                    setOBPFileStatus("");
                });
            }
            else
            {
                this.Invoke((MethodInvoker)delegate
                {
                    // The status colour tells the user whether the open device is the bootloader
                    // or a running device.
                    if (mUSBIO.Descriptor.PID == STM32_BOOTLOADER_PID)
                        SetConnectStatus("Connected to Bootloader", Color.Orange);
                    else
                        SetConnectStatus("Connected", Color.White);
                    // reset the file buffer
                    setOBPFileStatus("");
                });
            }
        }

        /// <summary>
        /// Status-bar helpers differ only in background colour: crimson for errors, the given
        /// colour for status, white for prompts.
        /// </summary>
        protected void SetConnectError(string statusStr)
        {
            labelStatusConnect.Visible = true;
            labelStatusConnect.BackColor = Color.Crimson;
            labelStatusConnect.Text = statusStr;
        }

        protected void SetConnectStatus(string statusStr, Color textColor)
        {
            labelStatusConnect.Visible = true;
            labelStatusConnect.BackColor = textColor;
            labelStatusConnect.Text = statusStr;
        }

        protected void SetConnectCommand(string statusStr)
        {
            labelStatusConnect.Visible = true;
            labelStatusConnect.BackColor = Color.White;
            labelStatusConnect.Text = statusStr;
        }

        /// <summary>
        /// Drains stale input first so old bytes are not read as the replies to the queries that
        /// follow; on the bootloader PID no queries are sent and the fields show "n/a".
        /// </summary>
        protected void doDeviceInitialization()
        {
            doFlush();
            if (mUSBIO.Descriptor.PID == STM32_BOOTLOADER_PID)
            {
                mFWVersion = "n/a";
                mSerialNum = "n/a";
                mFPGAVersion = "n/a";
            }
            else
            {
                OBPGetSerialNumber oBPGetSerialNumber = new OBPGetSerialNumber(mActiveIO, mRequest, mResponse);
                // A failed send leaves the serial number empty; the revision queries below ignore
                // Send's result because they fall back to 0 themselves.
                mSerialNum = (oBPGetSerialNumber.Send()) ? oBPGetSerialNumber.SerialNum : "";

                OBPGetFWRevision oBPGetFWRevision = new OBPGetFWRevision(mActiveIO, mRequest, mResponse);
                oBPGetFWRevision.Send();
                mFWVersion = formatFwRevision(oBPGetFWRevision);

                OBPGetFPGARevision oBPGetFPGARevision = new OBPGetFPGARevision(mActiveIO, mRequest, mResponse);
                oBPGetFPGARevision.Send();
                mFPGAVersion = formatFpgaVersion(oBPGetFPGARevision);
            }

            // The text boxes are updated on the UI thread; Invoke blocks this thread until they
            // are set.
            this.Invoke((MethodInvoker)delegate
            {
                OnDeviceInitComplete();
            });
        }

        /// <summary>
        /// Copies the strings gathered by doDeviceInitialization into the read-only text boxes.
        /// </summary>
        protected void OnDeviceInitComplete()
        {
            textBoxFWVersion.Text = mFWVersion;
            textBoxFPGAVersion.Text = mFPGAVersion;
            textBoxSerialNum.Text = mSerialNum;
        }

        /// <summary>
        /// Reads the chosen file, checks its length and message type, and shows its version, target
        /// and size; only a file that passes every check sets mEnterReprogrammingMode true.
        /// </summary>
        private void buttonSelectFile_Click(object sender, EventArgs e)
        {
            OpenFileDialog obpDialog = new OpenFileDialog();
            obpDialog.Filter = "OBP files (*.obp)|*.obp";
            obpDialog.Title = "Select an Ocean Binary Protocol (OBP) File";
            // select the file
            if (obpDialog.ShowDialog() == DialogResult.OK)
            {
                textBoxOBPFilename.Text = obpDialog.SafeFileName;
                byte[] fileBytes = File.ReadAllBytes(obpDialog.FileName);
                mObpFileBytes = new byte[fileBytes.Length];
                Array.Copy(fileBytes, mObpFileBytes, fileBytes.Length);
                // Files shorter than OBP_MINIMUM_MESSAGE_LEN are rejected before any header field
                // is read, which keeps the reads of bytes 8 to 16 below within range.
                if( fileBytes == null || fileBytes.Length < OBPBuffer.OBP_MINIMUM_MESSAGE_LEN )
                {
                    setOBPFileStatus("Invalid file", Color.Red);
                    mOBPFileBuffer = null;
                    fileBytes = null;
                }
                else
                {
                    mEnterReprogrammingMode = false;
                    mOBPFileBuffer = new OBPBuffer(fileBytes);
                    // MessageType is read little-endian from bytes 8 to 11 of the file and must
                    // equal the reprogramming-file value.
                    if (mOBPFileBuffer.MessageType != OBPBuffer.MESSAGE_TYPE_VALUE_REPROGRAMMING_FILE)
                    {
                        setOBPFileStatus("Invalid file", Color.Red);
                        mOBPFileBuffer = null;
                        fileBytes = null;
                        return;
                    }
                    string targetDevice = "n/a";
                    // Byte 13 selects the target shown to the user; any value other than the two
                    // known request types shows "n/a".
                    byte data = fileBytes[13];
                    if( data == OBPBuffer.REQ_TYPE_MICRO_REPROGRAM )
                    {
                        targetDevice = "Micro";
                    }
                    else if( data == OBPBuffer.REQ_TYPE_FPGA_REPROGRAM )
                    {
                        targetDevice = "FPGA";
                    }

                    byte fileversion_0 = fileBytes[14];
                    byte fileversion_1 = fileBytes[15];
                    byte fileversion_2 = fileBytes[16];
                    // The three version bytes print in reverse order, so bytes 14, 15, 16 holding
                    // 3, 2, 1 display as "1.2.3".
                    string fileVersion = string.Format("{0}.{1}.{2}",
                        fileversion_2, fileversion_1, fileversion_0);
                    int fileSize = fileBytes.Length;
                    // The {2:n0} format adds group separators to the size, for example 12345 bytes
                    // shows as "12,345 bytes" under an English culture.
                    string fileStatus = string.Format(" {0} {1} {2:n0} bytes",
                        fileVersion, targetDevice, fileSize );

                    mEnterReprogrammingMode = true;
                    setOBPFileStatus(fileStatus, Color.White);
                }
            }
        }

        /// <summary>
        /// Sets the second status-bar panel, which reports file loading and download progress.
        /// </summary>
        private void setOBPFileStatus(string statusStr, Color textColor)
        {
            labelStatusFile.Text = statusStr;
            labelStatusFile.BackColor = textColor;
        }

        private void setOBPFileStatus(string statusStr)
        {
            setOBPFileStatus(statusStr, Color.White);
        }

        /// <summary>
        /// Checks that both a parsed file and an open connection exist, then runs the download on a
        /// worker thread because it sleeps and waits on USB I/O for seconds.
        /// </summary>
        private void buttonStartDownload_Click(object sender, EventArgs e)
        {
            if (mOBPFileBuffer == null)
            {
                setOBPFileStatus("No OBP file loaded", Color.Crimson);
            }
            else
            if (mActiveIO == null)
            {
                setOBPFileStatus("No device selected", Color.Crimson);
            }
            else
            {
                Thread reprogramThread = new Thread(doWriteOBPFirmwareFile);
                reprogramThread.Start();
            }
        }

        /// <summary>
        /// Worker-thread download: saves the IDs to reconnect to, moves a running device into the
        /// bootloader if needed, sends the file in records each followed by a 64-byte reply, then
        /// reconnects and re-reads the versions.
        /// </summary>
        private void doWriteOBPFirmwareFile()
        {

            if (mActiveIO != mUSBIO || mUSBIO == null)
            {
                setOBPFileStatus("Device not connected", Color.Crimson);
            }
            else
            if (mEnterReprogrammingMode == false)
            {
                setOBPFileStatus("Reprogram file not selected", Color.Crimson);
            }
            else
            {
                // Already on the bootloader, the reconnect target stays the bootloader; otherwise
                // the device's own IDs are saved so the same product is found again after
                // flashing.
                if (mUSBIO.Descriptor.PID == STM32_BOOTLOADER_PID)
                {
                    mReconnectVID = PELSAVO_USB_VID;
                    mReconnectPID = STM32_BOOTLOADER_PID;
                }
                else
                {
                    mReconnectVID = mUSBIO.Descriptor.VID;
                    mReconnectPID = mUSBIO.Descriptor.PID;
                }

                this.Invoke((MethodInvoker)delegate
                {
                    setOBPFileStatus("Entering reprogramming mode...");
                });

                // Only a running device needs the enter-reprogramming message; the bootloader
                // accepts the file directly.
                if (mUSBIO.Descriptor.PID != STM32_BOOTLOADER_PID)
                {
                    OBPEnterReprogrammingMode oBPEnterReprogrammingMode = new OBPEnterReprogrammingMode(mActiveIO, mRequest, mResponse);
                    // This message has no response and no ack flag, so SendBase sends it and
                    // returns without reading a reply.
                    oBPEnterReprogrammingMode.Send();

                    // wait for the spectrometer to enter reprogramming mode
                    Thread.Sleep(2000);

                    // close the connection to the hardware
                    closeDeviceConnection(true);
                    // The loop tries to open the bootloader up to RETRY_COUNT + 1 times: with
                    // RETRY_COUNT 3, retries 0, 1 and 2 pass the test and 3 stops it, giving four
                    // attempts with a one-second wait after each failure.
                    int retries = 0;
                    do
                    {
                        // connect back to the bootloader
                        this.Invoke((MethodInvoker)delegate
                        {
                            // doConnectToBootloader runs on the UI thread through Invoke, and this
                            // thread waits for it before testing mUSBIO.
                            doConnectToBootloader();
                        });

                        if (mUSBIO == null)
                        {
                            // wait for the spectrometer to fully enumerate
                            Thread.Sleep(1000);
                        }
                    } while (mUSBIO == null && retries++ < OBPBuffer.RETRY_COUNT);

                    // mActiveIO is null only when every attempt failed, since a successful
                    // doUSBConnect sets it together with mUSBIO.
                    if (mActiveIO == null)
                    {
                        this.Invoke((MethodInvoker)delegate
                        {
                            setOBPFileStatus("Failed to reconnect", Color.Crimson);
                        });
                        return;
                    }

                    // wait for the spectrometer to flush out after connecting
                    Thread.Sleep(2000);
                }

                this.Invoke((MethodInvoker)delegate
                {
                    setOBPFileStatus("Starting download...");
                });
                Thread.Sleep(500);

                // This array is the one read from the file and wrapped by mOBPFileBuffer, so its
                // length equals that of mObpFileBytes, the array actually sent.
                byte[] byteBuf = mOBPFileBuffer.IOBuffer;

                int fileSize = byteBuf.Length;
                int byteOffset = 0;
                int bytesToSend = 0;
                int percentComplete = 0;
                int lastPercentage = 0;
                int errors = 0;

                byte[] respBytes = new byte[OBPBuffer.USB_DATA_SIZE];

                // Sends the file in REPROGRAM_RECORD_LEN chunks with a short last chunk: a
                // 200-byte file goes out as 64, 64, 64 and 8 bytes.
                while (byteOffset < fileSize)
                {
                    bytesToSend = fileSize - byteOffset;
                    if (bytesToSend > OBPBuffer.REPROGRAM_RECORD_LEN)
                        bytesToSend = OBPBuffer.REPROGRAM_RECORD_LEN;

                    // On a failed send byteOffset does not move, so the same record is sent again
                    // on the next pass.
                    SendReceiveStatus ret = mActiveIO.sendBytes(mObpFileBytes, byteOffset, bytesToSend);
                    if (ret == SendReceiveStatus.IO_SUCCESS)
                    {
                        byteOffset += bytesToSend;
                        // The extra 3.5 s wait happens once, after the second 64-byte record
                        // leaves the offset at 128.
                        if (byteOffset == 128) // after the first flash page, add more delay for logic erase
                        {
                            Thread.Sleep(3500);
                        }
                        // wait for processing
                        Thread.Sleep(10);
                        // Each successful record is answered by exactly USB_DATA_SIZE bytes; a
                        // read failure or timeout ends the download with no retry.
                        ret = mActiveIO.receiveBytes(respBytes, 0, OBPBuffer.USB_DATA_SIZE);
                        if (ret != SendReceiveStatus.IO_SUCCESS)
                        {
                            this.Invoke((MethodInvoker)delegate
                            {
                                setOBPFileStatus(string.Format("Timeout", mOBPFileBuffer), Color.Crimson);
                            });
                            return;
                        }
                    }
                    else
                    {
                        // bad send,
                        if (errors++ > OBPBuffer.MAX_ERROR_COUNT)
                        {
                            this.Invoke((MethodInvoker)delegate
                            {
                                setOBPFileStatus(string.Format("Error downloading", mOBPFileBuffer), Color.Crimson);
                            });
                            return;
                        }
                    }
                    lastPercentage = percentComplete;
                    // Percent comes from bytes sent so far, for example 128 of 200 bytes gives 64.
                    percentComplete = (int)(100.0 * byteOffset / fileSize);
                    this.Invoke((MethodInvoker)delegate
                    {
                        setOBPFileStatus(string.Format("Downloading {0}%", percentComplete));
                    });
                }
                this.Invoke((MethodInvoker)delegate
                {
                    setOBPFileStatus("Reprogramming Completed");
                });
                // Gives the device time to restart before reconnecting to the saved VID/PID, using
                // the same four-attempt retry scheme as the bootloader reconnect.
                Thread.Sleep(2000);
                int reconnectRetries = 0;
                do
                {
                    this.Invoke((MethodInvoker)delegate
                    {
                        // connectToDevice runs on the UI thread through Invoke; on success
                        // doUSBConnect inside it opens the device and updates the status bar.
                        connectToDevice(mReconnectVID, mReconnectPID);
                    });
                    
                    if (mUSBIO == null)
                    {
                        // wait for the spectrometer to fully enumerate
                        Thread.Sleep(1000);
                    }
                } while (mUSBIO == null && reconnectRetries++ < OBPBuffer.RETRY_COUNT);

                if (mActiveIO == null)
                {
                    this.Invoke((MethodInvoker)delegate
                    {
                        setOBPFileStatus("Failed to reconnect", Color.Crimson);
                    });
                }
                else
                    doDeviceInitialization();
            }
        }

        /// <summary>
        /// Reads and discards single bytes with a 500 ms timeout until a read fails or 66560 bytes
        /// have been drained, then restores the normal receive timeout.
        /// </summary>
        protected void doFlush()
        {
            const int BUFFER_SIZE = 16;
            byte[] readBuffer = new byte[BUFFER_SIZE];
            int flushCount = 0;
            int maxFlush = 66560;
            if (mActiveIO != null)
            {
                mActiveIO.setReceiveTimeout(500);
                // flush/wait
                SendReceiveStatus ret;
                do
                {
                    // 1 byte, timeout handled in doReceive
                    ret = mActiveIO.receiveBytes(readBuffer, 0, 1);
                    if (ret == SendReceiveStatus.IO_SUCCESS)
                    {
                        flushCount++;
                    }
                } while (ret == SendReceiveStatus.IO_SUCCESS && flushCount < maxFlush);
                mActiveIO.setReceiveTimeout(mReceiveTimeoutMS);
            }
        }

        /// <summary>
        /// Formats the low three bytes of the revision as "hi.mid.lo": 0x00010203 gives "1.2.3";
        /// the top byte is dropped.
        /// </summary>
        private string formatFpgaVersion(OBPGetFPGARevision fpgaRevision)
        {
            byte hi = (byte)((fpgaRevision.FPGARevision >> 16) & 0xFF);
            byte mid = (byte)((fpgaRevision.FPGARevision >> 8) & 0xFF);
            byte lo = (byte)((fpgaRevision.FPGARevision) & 0xFF);
            return string.Format("{0:d}.{1:d}.{2:d}", hi, mid, lo);
        }
        /// <summary>
        /// Same layout as the FPGA formatter; the byte cast keeps only the low 8 bits, so no mask
        /// is needed.
        /// </summary>
        private string formatFwRevision(OBPGetFWRevision fwRevision)
        {
            byte hi = (byte)((fwRevision.FwRevision >> 16));
            byte mid = (byte)((fwRevision.FwRevision >> 8) );
            byte lo = (byte)((fwRevision.FwRevision) );
            return string.Format("{0:d}.{1:d}.{2:d}", hi, mid, lo);
        }

        /// <summary>
        /// WinUSB device wrapper that implements ISendReceive on the first IN and first OUT pipe of
        /// interface 0, turning library exceptions into SendReceiveStatus codes.
        /// </summary>
        public class USBIO : USBDevice, ISendReceive
        {
            public USBPipe mActiveInPipe = null;
            public USBPipe mActiveOutPipe = null;

            public USBIO(USBDeviceInfo deviceInfo) : base(deviceInfo)
            {
                initPipes();
            }

            private void initPipes()
            {
                // Takes the first IN and the first OUT pipe in enumeration order; later pipes of
                // the same direction are ignored because the null checks stop reassignment.
                foreach (USBPipe pipe in Interfaces[0].Pipes)
                {
                    if (pipe.IsIn && mActiveInPipe == null)
                    {
                        setActiveInPipe(pipe);
                    }
                    if (pipe.IsOut && mActiveOutPipe == null)
                    {
                        setActiveOutPipe(pipe);
                    }
                }
            }

            public void setActiveOutPipe(USBPipe outPipe)
            {
                mActiveOutPipe = outPipe;
                if (mActiveOutPipe != null)
                {
                    USBPipePolicy policy = mActiveOutPipe.Policy;
                    policy.ShortPacketTerminate = false;    // don't append a zero byte when writing multiples of ep max packet
                    policy.AutoClearStall = true;           // automatically clears stalls (all received data lost)
                }
            }

            public void setActiveInPipe(USBPipe inPipe)
            {
                mActiveInPipe = inPipe;
                if (mActiveInPipe != null)
                {
                    USBPipePolicy policy = mActiveInPipe.Policy;
                    policy.AllowPartialReads = true;        // ok if the length returned is fewer bytes than expected
                    policy.AutoFlush = false;               // we don't need to flush, pass that responsability to the application, useful in high speed.
                    policy.IgnoreShortPackets = true;       // continue reading even if a short packet is received
                    policy.AutoClearStall = true;           // automatically clears stalls (all received data lost)
                }
            }

            /* None of the public methods of ISendReceive can throw and exception */
            public SendReceiveStatus sendBytes(byte[] data, int offset, int numBytes)
            {
                SendReceiveStatus ret = SendReceiveStatus.IO_SUCCESS;
                int bytes_sent = 0;
                try
                {
                    // Write either sends all numBytes or throws, so reaching the next line means
                    // the whole range went out.
                    mActiveOutPipe.Write(data, offset, numBytes);
                    bytes_sent = numBytes;
                }
                catch (ArgumentNullException) { ret = SendReceiveStatus.IO_NULL_BUFFER; }
                catch (InvalidOperationException) { ret = SendReceiveStatus.IO_PORT_ERROR; }
                catch (ArgumentOutOfRangeException) { ret = SendReceiveStatus.IO_OUT_OF_RANGE; }
                catch (ArgumentException) { ret = SendReceiveStatus.IO_OUT_OF_RANGE; }
                catch (TimeoutException) { ret = SendReceiveStatus.IO_TIMEOUT; }
                catch (USBException) { ret = SendReceiveStatus.IO_PIPE_ERROR; }
                catch (Exception) { ret = SendReceiveStatus.IO_OTHER_EXCEPTION; }

                return ret;
            }

            /// <summary>
            /// Fills exactly numBytes at offset or returns an error status; a partial fill is never
            /// reported as success.
            /// </summary>
            public SendReceiveStatus receiveBytes(byte[] data, int offset, int numBytes)
            {
                SendReceiveStatus ret = SendReceiveStatus.IO_SUCCESS;
                int bytes_actually_read = 0;
                int length2read = numBytes;

                try
                {
                    //
                    // The problem here is that read operation can return fewer bytes than requested. It can even return 0.
                    // So we have to perform the whole operation multiple times till we have all the requested bytes.
                    //
                    do
                    {
                        // Each read asks only for the remaining bytes at the advancing offset;
                        // reads returning 0 keep the loop going, and only an exception ends it
                        // early.
                        bytes_actually_read += mActiveInPipe.Read(data, offset + bytes_actually_read, length2read);
                        length2read = numBytes - bytes_actually_read;
                    } while (bytes_actually_read < numBytes);
                }
                catch (ArgumentNullException) { ret = SendReceiveStatus.IO_NULL_BUFFER; }
                catch (InvalidOperationException) { ret = SendReceiveStatus.IO_PORT_ERROR; }
                catch (ArgumentOutOfRangeException) { ret = SendReceiveStatus.IO_OUT_OF_RANGE; }
                catch (ArgumentException) { ret = SendReceiveStatus.IO_OUT_OF_RANGE; }
                catch (TimeoutException) { ret = SendReceiveStatus.IO_TIMEOUT; }
                catch (USBException ex)
                {
                    string s = ex.Message;
                    ret = SendReceiveStatus.IO_PIPE_ERROR;
                }
                catch (Exception) { ret = SendReceiveStatus.IO_OTHER_EXCEPTION; }

                return ret;
            }

            /// <summary>
            /// Both timeout setters do nothing when no pipe of that direction was found.
            /// </summary>
            public void setSendTimeout(int timeoutMS)
            {
                if (mActiveOutPipe != null)
                {
                    mActiveOutPipe.Policy.PipeTransferTimeout = timeoutMS;
                }
            }

            public void setReceiveTimeout(int timeoutMS)
            {
                if (mActiveInPipe != null)
                {
                    mActiveInPipe.Policy.PipeTransferTimeout = timeoutMS;
                }
            }
        }
        /// <summary>
        /// Wraps a byte array and exposes the OBP header fields at fixed little-endian offsets:
        /// start bytes 0–1, protocol version 2–3, flags 4–5, message type 8–11, immediate length
        /// 23, immediate data from 24, bytes remaining 40–43, and payload from 44.
        /// </summary>
        public class OBPBuffer
        {
            /// <summary>
            /// Flag bits: ack request is bit 2 (value 4), device NACK bit 3 (8), device exception
            /// bit 4 (16).
            /// </summary>
            public const ushort FLAG_HOST_ACK_REQUEST = (0x0001 << 2);
            public const ushort FLAG_DEVICE_NACK = (0x0001 << 3);
            public const ushort FLAG_DEVICE_EXCEPTION = (0x0001 << 4);

            protected byte[] mIoBuffer;

            public OBPBuffer() : this(OBPBuffer.DEFAULT_BUFFER_SIZE) { }
            protected SendReceiveStatus mIoStatus = SendReceiveStatus.IO_PENDING;
            public OBPBuffer(int bufferSize)
            {
                mIoBuffer = new byte[bufferSize];
            }
            /// <summary>
            /// Uses the given array directly, so a change through the buffer shows in the caller's
            /// array and the other way round.
            /// </summary>
            public OBPBuffer(byte[] ioBuffer)
            {
                mIoBuffer = ioBuffer;
            }

            /// <summary>
            /// Builds an empty request: zeroed buffer, start bytes, protocol version, and
            /// BytesRemaining of 44 − 24 = 20, which is exactly the immediate-data block, then the
            /// footer constant.
            /// </summary>
            public void Init()
            {
                Array.Clear(mIoBuffer, 0, mIoBuffer.Length);
                StartByte0 = BUFFER_START_BYTE0;
                StartByte1 = BUFFER_START_BYTE1;
                ProtocolVersion = OBP_PROTOCOL_VERSION;
                BytesRemaining = (UInt32)(BUFFER_HEADER_SIZE - 24);
                SetFooter();
                mIoStatus = SendReceiveStatus.IO_PENDING;
            }

            /// <summary>
            /// Clear zeroes the whole array, while Reset below zeroes only the 44 header bytes and
            /// leaves old payload bytes in place.
            /// </summary>
            public void Clear()
            {
                Array.Clear(mIoBuffer, 0, mIoBuffer.Length);
                mIoStatus = SendReceiveStatus.IO_PENDING;
            }

            public void Reset()
            {
                Array.Clear(mIoBuffer, 0, BUFFER_HEADER_SIZE);
                mIoStatus = SendReceiveStatus.IO_PENDING;
            }

            public byte[] IOBuffer
            {
                get { return mIoBuffer; }
            }

            public SendReceiveStatus IOStatus
            {
                get { return mIoStatus; }
                set { mIoStatus = value; }
            }

            public byte StartByte0
            {
                get { return mIoBuffer[0]; }
                set { mIoBuffer[0] = value; }
            }
            public byte StartByte1
            {
                get { return mIoBuffer[1]; }
                set { mIoBuffer[1] = value; }
            }
            public UInt16 ProtocolVersion
            {
                get { return (UInt16)((mIoBuffer[3] << 8) | mIoBuffer[2]); }
                // 0x2000 is stored as byte 2 = 0x00 and byte 3 = 0x20, low byte first.
                set { mIoBuffer[2] = (byte)(value & 0xFF); mIoBuffer[3] = (byte)(value >> 8); }
            }
            public UInt16 Flags
            {
                get { return (UInt16)((mIoBuffer[5] << 8) | mIoBuffer[4]); }
                set { mIoBuffer[4] = (byte)(value & 0xFF); mIoBuffer[5] = (byte)(value >> 8); }
            }
            public bool IsError
            {
                // True if the device set either the NACK or the exception bit.
                get { return (Flags & (FLAG_DEVICE_NACK | FLAG_DEVICE_EXCEPTION)) != 0; }
            }
            public bool AckRequest
            {
                get { return (Flags & FLAG_HOST_ACK_REQUEST) == FLAG_HOST_ACK_REQUEST; }
                set
                {
                    if (value)
                    {
                        Flags |= FLAG_HOST_ACK_REQUEST;
                    }
                    else
                    {
                        // unchecked is needed because ~ on the ushort constant yields a negative
                        // int that would not convert to ushort in a checked constant expression.
                        Flags &= unchecked((ushort)(~FLAG_HOST_ACK_REQUEST));
                    }
                }
            }
            public UInt32 MessageType
            {
                get { return (UInt32)((mIoBuffer[11] << 24) | (mIoBuffer[10] << 16) | (mIoBuffer[9] << 8) | mIoBuffer[8]); }
                set
                {
                    mIoBuffer[8] = (byte)(value & 0xFF);
                    mIoBuffer[9] = (byte)(value >> 8);
                    mIoBuffer[10] = (byte)(value >> 16);
                    mIoBuffer[11] = (byte)(value >> 24);
                }
            }

            public byte ImmediateDataLen
            {
                get { return mIoBuffer[23]; }
                set { mIoBuffer[23] = value; }
            }
            public UInt32 BytesRemaining
            {
                get { return (UInt32)((mIoBuffer[43] << 24) | (mIoBuffer[42] << 16) | (mIoBuffer[41] << 8) | mIoBuffer[40]); }
                set
                {
                    mIoBuffer[40] = (byte)(value & 0xFF);
                    mIoBuffer[41] = (byte)(value >> 8);
                    mIoBuffer[42] = (byte)(value >> 16);
                    mIoBuffer[43] = (byte)(value >> 24);
                }
            }
            /// <summary>
            /// Clears the 16-byte area that follows the immediate data or the payload: with
            /// BytesRemaining 20 it clears bytes 44–59; any value below 20 is first raised to 20.
            /// </summary>
            public void ComputeChecksum()
            {
                UInt32 mOffset = BUFFER_HEADER_SIZE;
                UInt32 payloadLen = BytesRemaining;
                if (payloadLen < OBP_IMMEDIATE_DATA_SIZE)
                {
                    BytesRemaining = OBP_IMMEDIATE_DATA_SIZE;
                }
                else
                {
                    mOffset += (payloadLen - OBP_IMMEDIATE_DATA_SIZE);
                }
                Array.Clear(mIoBuffer, (int)mOffset, CHECKSUM_BUFFER_SIZE);
            }

            /// <summary>
            /// The footer is the last 4 bytes of the message, at 44 + BytesRemaining − 4: bytes
            /// 60–63 for the default 20; both the getter and the setter raise a smaller
            /// BytesRemaining to 20 as a side effect.
            /// </summary>
            public UInt32 Footer
            {
                get
                {
                    UInt32 mOffset = BUFFER_HEADER_SIZE;
                    UInt32 payloadLen = BytesRemaining;
                    if (payloadLen < OBP_IMMEDIATE_DATA_SIZE)
                    {
                        BytesRemaining = OBP_IMMEDIATE_DATA_SIZE;
                        mOffset = BUFFER_HEADER_SIZE + OBP_IMMEDIATE_DATA_SIZE - 4;
                    }
                    else
                    {
                        mOffset += (payloadLen - 4);
                    }
                    return (uint)((mIoBuffer[mOffset + 3] << 24) | (mIoBuffer[mOffset + 2] << 16) | (mIoBuffer[mOffset + 1] << 8) | mIoBuffer[mOffset]);
                }
                set
                {
                    UInt32 mOffset = BUFFER_HEADER_SIZE;
                    UInt32 payloadLen = BytesRemaining;
                    if (payloadLen < OBP_IMMEDIATE_DATA_SIZE)
                    {
                        BytesRemaining = OBP_IMMEDIATE_DATA_SIZE;
                        mOffset = BUFFER_HEADER_SIZE + OBP_IMMEDIATE_DATA_SIZE - 4;
                    }
                    else
                    {
                        mOffset += (payloadLen - 4);
                    }

                    mIoBuffer[mOffset] = (byte)(value & 0xFF);
                    mIoBuffer[mOffset + 1] = (byte)(value >> 8);
                    mIoBuffer[mOffset + 2] = (byte)(value >> 16);
                    mIoBuffer[mOffset + 3] = (byte)(value >> 24);
                }
            }

            /// <summary>
            /// Writes the fixed CHECKSUM_MASK into the footer position.
            /// </summary>
            public void SetFooter()
            {
                Footer = CHECKSUM_MASK;
            }

            public int MessageSize
            {
                // Total bytes to send: header plus BytesRemaining, so a default request is 44 + 20
                // = 64 bytes, one USB_DATA_SIZE packet.
                get { return BUFFER_HEADER_SIZE + (int)BytesRemaining; }
            }
            public byte[] GetImmediateData()
            {
                // The length byte comes from the device and can be up to 255, so the copy can
                // extend past the 20-byte immediate area into later buffer bytes.
                int len = (int)ImmediateDataLen;
                byte[] data = new byte[len];
                Array.Copy(mIoBuffer, OBP_IMMEDIATE_DATA_START, data, 0, len);
                return data;
            }
            public int GetImmediateInt(int offsetIntoImmediateData)
            {
                // Reads a little-endian int from the immediate data: bytes 03 02 01 00 at offset
                // 24 give 0x00010203.
                return (mIoBuffer[27 + offsetIntoImmediateData] << 24) | (mIoBuffer[26 + offsetIntoImmediateData] << 16) | (mIoBuffer[25 + offsetIntoImmediateData] << 8) | mIoBuffer[24 + offsetIntoImmediateData];
            }
            public int GetImmediateInt()
            {
                return GetImmediateInt(0);
            }
            public UInt32 GetImmediateUInt(int offsetIntoImmediateData)
            {
                return (UInt32)((mIoBuffer[27 + offsetIntoImmediateData] << 24) | (mIoBuffer[26 + offsetIntoImmediateData] << 16) | (mIoBuffer[25 + offsetIntoImmediateData] << 8) | mIoBuffer[24 + offsetIntoImmediateData]);
            }
            public UInt32 GetImmediateUInt()
            {
                return GetImmediateUInt(0);
            }
            public int PayloadLen
            {
                get
                {
                    int payloadLen = (int)BytesRemaining;
                    // The payload is what BytesRemaining holds beyond the 20 immediate bytes, with
                    // 0 when it holds fewer.
                    return (payloadLen < OBP_IMMEDIATE_DATA_SIZE) ? 0 : payloadLen - OBP_IMMEDIATE_DATA_SIZE;

                }
                set
                {
                    // A negative value sets only the 20 immediate bytes; otherwise 20 is added to
                    // the payload length.
                    BytesRemaining = (value < 0) ? ((UInt32)OBP_IMMEDIATE_DATA_SIZE) : ((UInt32)(value + OBP_IMMEDIATE_DATA_SIZE));
                }
            }
            public byte[] GetPayload()
            {
                int len = PayloadLen;
                byte[] data = new byte[len];
                Array.Copy(mIoBuffer, BUFFER_HEADER_SIZE, data, 0, len);
                return data;
            }

            /// <summary>
            /// USB_DATA_SIZE sets both the download record length and the size of each reply read
            /// after a record.
            /// </summary>
            public const int USB_DATA_SIZE = 64;                    // supports up to 64 bytes per packet
            public const int REPROGRAM_RECORD_LEN = USB_DATA_SIZE;
            public const int OBP_PROTOCOL_VERSION = 0x2000;         // OBP version (CustomConfig_STMicro/Device/OBP_Helper/obp_const.h)
            public const int OBP_IMMEDIATE_DATA_SIZE = 20;
            public const int OBP_IMMEDIATE_DATA_START = 24;
            public const int BUFFER_HEADER_SIZE = 44;               // message header size (does not include echo length)
            public const uint CHECKSUM_MASK = 0xC2C2C2C5;
            public const int CHECKSUM_BUFFER_SIZE = 16;             // buffer length after payload (also applied when missing payload)
            public const int BUFFER_START_BYTE0 = (int)'Á';
            public const int BUFFER_START_BYTE1 = (int)'À';
            public const int DEFAULT_BUFFER_SIZE = 5 * 1024;        // when we need to make an internal buffer
            public const int RETRY_COUNT = 3;
            public const int MAX_ERROR_COUNT = 10;
            public const int OBP_MINIMUM_MESSAGE_LEN = 50;
            public const uint MESSAGE_TYPE_VALUE_REPROGRAMMING_FILE = 7936;
            public const byte REQ_TYPE_FPGA_REPROGRAM = 2;            // OBP reprogramming- write FPGA firmware
            public const byte REQ_TYPE_MICRO_REPROGRAM = 1;           // OBP reprogramming- write micro firmware
        }
        /// <summary>
        /// Base class for one OBP request: the constructor stores the I/O and shared buffers and
        /// initialises the request, and Send transmits it and, when a reply is expected, reads and
        /// checks the header and body.
        /// </summary>
        public class OBPMessage
        {
            protected ISendReceive mIO;
            protected OBPBuffer mRequest;
            protected OBPBuffer mResponse;
            protected bool mHasResponse;
            protected UInt32 mMessageId;
            protected bool mSendSuccess;

            /// <summary>
            /// Counts bytes from offset while each is at least minVal and decodes that run as
            /// UTF-8; the first smaller byte, such as a 0 terminator, ends the string.
            /// </summary>
            public static string BytesToString(byte[] data, int offset, int length, byte minVal)
            {
                // calc the index of the first non-zero byte.
                int validLen = 0;
                int n = offset + length;
                // Decrementing lets the > test below mean >= the original minVal; as a byte,
                // minVal 0 wraps to 255, so no byte passes and the result is empty.
                minVal--;

                for (int i = offset; i < n; i++)
                {
                    if (data[i] > minVal) validLen++; else break;
                }
                return (validLen > 0) ? Encoding.UTF8.GetString(data, offset, validLen) : "";
            }
            public static string BytesToString(byte[] data, byte minVal)
            {
                return BytesToString(data, 0, data.Length, minVal);
            }

            public OBPMessage(UInt32 messageId, ISendReceive io, OBPBuffer request, OBPBuffer response)
            {
                mIO = io;
                mRequest = request;
                mResponse = response;
                mMessageId = messageId;
                Init();
            }

            public void Init()
            {
                mRequest.Init();
                mRequest.MessageType = mMessageId;
                mResponse.Clear();
            }

            public virtual bool Send()
            {
                bool ret = false;
                ret = SendBase();
                return ret;
            }

            /// <summary>
            /// Returns false without sending if the I/O or either buffer is null; the lock on mIO
            /// keeps two messages on the same connection from interleaving their send and receive.
            /// </summary>
            public bool SendBase()
            {
                mSendSuccess = false;
                if (mIO == null || mRequest == null || mResponse == null)
                {
                    return mSendSuccess;
                }

                lock (mIO)
                {
                    // Only the response header is cleared; ExactReceive overwrites the header and
                    // the bytes it reads.
                    mResponse.Reset();
                    mRequest.MessageType = mMessageId;
                    // Fixes up BytesRemaining and clears the area after the data before the footer
                    // is written, so MessageSize below covers the full message.
                    mRequest.ComputeChecksum();
                    mRequest.SetFooter();

                    mRequest.IOStatus = mIO.sendBytes(mRequest.IOBuffer, 0, mRequest.MessageSize);
                    mSendSuccess = mRequest.IOStatus == SendReceiveStatus.IO_SUCCESS;

                    // A reply is read if the message type expects one or the request carries the
                    // ack flag; otherwise the send status alone is the result.
                    if (mSendSuccess && (mHasResponse || mRequest.AckRequest))
                    {
                        ExactReceive();
                        mSendSuccess = mResponse.IOStatus == SendReceiveStatus.IO_SUCCESS;
                    }
                }
                return mSendSuccess;
            }

            /// <summary>
            /// Reads the 44-byte header, checks the two start bytes, then reads BytesRemaining more
            /// bytes at offset 44; a zero length or fewer than 20 bytes is marked insufficient.
            /// </summary>
            private void ExactReceive()
            {
                mResponse.IOStatus = mIO.receiveBytes(mResponse.IOBuffer, 0, OBP_HEADER_LEN);
                if (mResponse.IOStatus == SendReceiveStatus.IO_SUCCESS)
                {
                    if (mResponse.StartByte0 != START_BYTE0 || mResponse.StartByte1 != START_BYTE1)
                    {
                        mResponse.IOStatus = SendReceiveStatus.IO_INVALID_DATA;
                    }
                    else
                    {
                        int len = (int)mResponse.BytesRemaining;
                        if (len > 0)
                        {
                            // BytesRemaining is taken from the header just received, so the device
                            // decides how much more is read into the 1024-byte response buffer.
                            mResponse.IOStatus = mIO.receiveBytes(mResponse.IOBuffer, OBP_HEADER_LEN, len);
                            if (mResponse.IOStatus == SendReceiveStatus.IO_SUCCESS && len < OBP_MIN_CHECKSUM_LEN)
                            {
                                mResponse.IOStatus = SendReceiveStatus.IO_INSUFFICIENT_DATA;
                            }
                        }
                        else
                        {
                            mResponse.IOStatus = SendReceiveStatus.IO_INSUFFICIENT_DATA;
                        }
                    }
                }
            }

            /// <summary>
            /// The start-byte check uses these constants, a separate pair from the
            /// BUFFER_START_BYTE values that OBPBuffer.Init writes into requests.
            /// </summary>
            protected static byte START_BYTE0 = 193;        // payload start bytes ( CustomConfig_STMicro/Device/OBP_Helper/obp_const.h )
            protected static byte START_BYTE1 = 192;        // payload start bytes
            protected static int OBP_MIN_CHECKSUM_LEN = 20; // should always fill 20 bytes
            protected static int OBP_HEADER_LEN = 44;       // OBP_PAYLOAD_START
        }
        /// <summary>
        /// Request that switches a running device into reprogramming mode; it expects no reply, so
        /// Send returns after the write.
        /// </summary>
        public class OBPEnterReprogrammingMode : OBPMessage
        {
            public OBPEnterReprogrammingMode(ISendReceive io, OBPBuffer request, OBPBuffer response)
                : base(MESSAGE_ID, io, request, response)
            {
                mHasResponse = false;
            }

            public override bool Send()
            {
                bool ret = base.Send();
                return ret;
            }

            public const UInt32 MESSAGE_ID = 6;             // CustomConfig_STMicro/Device/OBP_Helper/obp_const.h REQ_TYPE_STM_ARM_REPROGRAM
        }
        public class OBPGetSerialNumber : OBPMessage
        {
            public OBPGetSerialNumber(ISendReceive io, OBPBuffer request, OBPBuffer response)
                : base(MESSAGE_ID, io, request, response)
            {
                mHasResponse = true;
            }
            public string SerialNum
            {
                get { return mSerialNum; }
            }
            public override bool Send()
            {
                bool ret = base.Send();
                if (ret && !mResponse.IsError)
                {
                    // The serial string is taken from the immediate data when the device reports
                    // an immediate length, and from the payload otherwise.
                    byte[] imData = (mResponse.ImmediateDataLen > 0) ? mResponse.GetImmediateData() : mResponse.GetPayload();
                    // serial num is in 0 terminated string. find the length of the string
                    mSerialNum = OBPMessage.BytesToString(imData, 32);
                }
                else
                {
                    mSerialNum = "";
                }
                return ret;
            }

            public const UInt32 MESSAGE_ID = 0x00000100;    // CustomConfig_STMicro/Device/OBP_Helper/obp_const.h REQ_TYPE_SERIAL_NUMBER_1
            protected string mSerialNum = "";
        }
        public class OBPGetFWRevision : OBPMessage
        {
            public OBPGetFWRevision(ISendReceive io, OBPBuffer request, OBPBuffer response)
                : base(MESSAGE_ID, io, request, response)
            {
                mHasResponse = true;
            }
            public UInt32 FwRevision
            {
                get { return mFwRevision; }
            }
            public override bool Send()
            {
                bool ret = base.Send();
                // Any send, receive or device error leaves the revision at 0, which formats as
                // "0.0.0".
                mFwRevision = (ret && !mResponse.IsError) ? mResponse.GetImmediateUInt() : 0;
                return ret;
            }

            public const UInt32 MESSAGE_ID = 4;             // CustomConfig_STMicro/Device/OBP_Helper/obp_const.h
            protected UInt32 mFwRevision = 0;
        }
        public class OBPGetFPGARevision : OBPMessage
        {
            public OBPGetFPGARevision(ISendReceive io, OBPBuffer request, OBPBuffer response)
                : base(MESSAGE_ID, io, request, response)
            {
                mHasResponse = true;
            }
            public int FPGARevision
            {
                get { return mFPGARevision; }
            }
            public override bool Send()
            {
                bool ret = base.Send();
                // Reads the revision as a signed int from immediate offset 0; failure gives 0,
                // which formats as "0.0.0".
                mFPGARevision = (ret && !mResponse.IsError) ? mResponse.GetImmediateInt() : 0;
                return ret;
            }

            public const UInt32 MESSAGE_ID = 5;             // X_Updater/OBP_Helper/obp_const.h
            protected int mFPGARevision = 0;
        }
        /// <summary>
        /// Byte-level transport used by OBPMessage and the download loop; the USBIO implementation
        /// returns a status for every failure instead of throwing.
        /// </summary>
        public interface ISendReceive
        {
            SendReceiveStatus sendBytes(byte[] data, int offset, int numBytes);
            SendReceiveStatus receiveBytes(byte[] data, int offset, int numBytes);
            void setSendTimeout(int timeoutMS);
            void setReceiveTimeout(int timeoutMS);
        }
        /// <summary>
        /// IO_SUCCESS is 0 and the rest number upward in order; IO_PENDING is a buffer's state
        /// before any transfer.
        /// </summary>
        public enum SendReceiveStatus
        {
            IO_SUCCESS = 0,
            IO_PENDING,
            IO_PORT_ERROR,
            IO_NULL_BUFFER,
            IO_OUT_OF_RANGE,
            IO_TIMEOUT,
            IO_INSUFFICIENT_DATA,
            IO_PIPE_ERROR,
            IO_OTHER_EXCEPTION,
            IO_INVALID_DATA
        }
    }
}
