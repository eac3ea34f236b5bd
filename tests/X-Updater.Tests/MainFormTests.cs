/*
 * Xunit tests that start MainForm through FormDriver over stub spectrometers and check what its
 * controls and status labels show after scanning, connecting, choosing a file and flashing. Each
 * device line gives the interface GUID, VID, PID, serial number, micro version and FPGA version,
 * in the order the stub reads them. ObpFile writes throwaway reprogramming files whose header
 * fields the stub and the form read back. Each test opens its own driver in a using block, so the
 * form is closed and disposed even when an assertion fails.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace X_Updater.Tests
{
    public class MainFormTests
    {
        /// <summary>
        /// VID 0991 and PID 1001 put this device in application mode; its micro version 1.4.2, FPGA
        /// version 2.0.7 and serial number are what the connect test expects to see.
        /// </summary>
        private const string SR2 = FormDriver.GUID + " 0991 1001 SR2-00123 1.4.2 2.0.7";
        /// <summary>
        /// PID 0001 is the stub's bootloader PID, so this device starts as a bootloader: every
        /// write gets 64 zero bytes back, and the form is expected to show n/a.
        /// </summary>
        private const string BOOTLOADER = FormDriver.GUID + " 0991 0001 BL-00789 0.0.0 0.0.0";

        // an OBP reprogramming file: message type at 8..11, target at 13, version at 14..16, BytesRemaining at 40..43
        private static string ObpFile(byte target, string version, int size, uint messageType = 7936)
        {
            byte[] file = new byte[size];
            BitConverter.GetBytes(messageType).CopyTo(file, 8);
            file[13] = target;
            // Version bytes go in reversed: 2.5.1 is stored as 1, 5, 2 at 14..16, and the stub
            // rebuilds it as file[16], file[15], file[14], which gives 2, 5, 1.
            version.Split('.').Select(byte.Parse).Reverse().ToArray().CopyTo(file, 14);
            // BytesRemaining counts what follows the 44-byte header: a size of 364 gives 320, so
            // header plus remainder is the whole file, which the stub needs before it
            // re-enumerates; sizes under 44 give 0.
            BitConverter.GetBytes(Math.Max(size - 44, 0)).CopyTo(file, 40);
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".obp");
            File.WriteAllBytes(path, file);
            return path;
        }

        [Fact]
        public void StartShowsTheWindowReadyToScan()
        {
            using (FormDriver driver = new FormDriver())
            {
                Assert.True(driver.Form.Visible);
                Assert.Equal("Click Scan to find devices", driver.ConnectStatus);
            }
        }

        [Fact]
        public void ScanListsTheDevicesByProductName()
        {
            using (FormDriver driver = new FormDriver(SR2, FormDriver.GUID + " 0991 1003 HR2-00456 1.3.9 2.0.5",
                FormDriver.GUID + " 04b4 1001 OTHER-1 1.0.0 1.0.0"))
            {
                driver.Scan();
                Assert.Equal("Scan completed", driver.ConnectStatus);
                // The last device shares PID 1001 with SR2 but has VID 04b4 and is expected as
                // Unknonw, so the name depends on the VID as well.
                Assert.Equal(new[] { "SR2", "HR2", "Unknonw" },
                    driver.DeviceList.Rows.Cast<System.Windows.Forms.DataGridViewRow>().Select(r => (string)r.Cells[1].Value));
            }
            // With no device lines the variable is cleared, and a scan that finds nothing must
            // still report completion.
            using (FormDriver driver = new FormDriver())
            {
                driver.Scan();
                Assert.Equal("Scan completed", driver.ConnectStatus);
                Assert.Equal(0, driver.DeviceList.Rows.Count);
            }
        }

        [Fact]
        public void ConnectShowsTheVersionsAndSerialNumber()
        {
            using (FormDriver driver = new FormDriver(SR2, BOOTLOADER))
            {
                driver.Scan();
                // Clicking Connect with no row selected is expected to report No Selection.
                driver.Click("buttonConnect");
                Assert.Equal("No Selection", driver.ConnectStatus);

                driver.Connect(0, "Connected");
                Assert.Equal("1.4.2", driver.TextOf("textBoxFWVersion"));
                Assert.Equal("2.0.7", driver.TextOf("textBoxFPGAVersion"));
                Assert.Equal("SR2-00123", driver.TextOf("textBoxSerialNum"));

                // Selecting the bootloader row replaces the earlier connection; its fields show
                // n/a because it answers no OBP query.
                driver.Connect(1, "Connected to Bootloader");
                Assert.Equal("n/a", driver.TextOf("textBoxFWVersion"));
                Assert.Equal("n/a", driver.TextOf("textBoxFPGAVersion"));
                Assert.Equal("n/a", driver.TextOf("textBoxSerialNum"));
            }
        }

        [Fact]
        public void SelectFileShowsItsVersionTargetAndSize()
        {
            using (FormDriver driver = new FormDriver())
            {
                string micro = ObpFile(1, "2.5.1", 364);
                driver.SelectFile(micro);
                Assert.Equal(Path.GetFileName(micro), driver.TextOf("textBoxOBPFilename"));
                // The expected status begins with a space.
                Assert.Equal(" 2.5.1 Micro 364 bytes", driver.FileStatus);

                driver.SelectFile(ObpFile(2, "3.0.4", 300));
                Assert.Equal(" 3.0.4 FPGA 300 bytes", driver.FileStatus);

                // A 49-byte file leaves only 5 bytes after the header, and such a file is expected
                // to be rejected.
                driver.SelectFile(ObpFile(1, "2.5.1", 49));
                Assert.Equal("Invalid file", driver.FileStatus);

                // This file has the same size and header as the valid micro file but message type
                // 0x100, which the stub answers as a serial number query; the form is expected to
                // reject it.
                driver.SelectFile(ObpFile(1, "2.5.1", 364, 0x100));
                Assert.Equal("Invalid file", driver.FileStatus);
            }
        }

        [Fact]
        public void FlashWritesTheFileAndShowsTheNewVersion()
        {
            using (FormDriver driver = new FormDriver(SR2))
            {
                driver.Scan();
                driver.Connect(0, "Connected");
                driver.SelectFile(ObpFile(1, "2.5.1", 364));
                // In the stub, the reprogramming request turns SR2 into the bootloader (PID 0001)
                // and invalidates open handles; once the whole image is written and its last
                // answer read, the micro version becomes 2.5.1 and the device returns as PID 1001.
                driver.Click("buttonStartDownload");

                // Reprogramming Completed may be replaced before a poll sees it, so StatusSeen is
                // searched; the 30 seconds cover the whole download and the reconnection.
                Assert.True(driver.WaitFor(() => driver.StatusSeen.Contains("Reprogramming Completed")
                    && driver.ConnectStatus == "Connected" && driver.TextOf("textBoxFWVersion") == "2.5.1", 30));
                Assert.Contains("Connected to Bootloader", driver.StatusSeen);
                Assert.Contains("Downloading 100%", driver.StatusSeen);
                // Target 1 updates only the micro version, so the FPGA version stays as it was.
                Assert.Equal("2.0.7", driver.TextOf("textBoxFPGAVersion"));
            }
        }

        [Fact]
        public void FlashNeedsAFileAndAConnection()
        {
            using (FormDriver driver = new FormDriver(SR2))
            {
                driver.Click("buttonStartDownload");
                // With neither a file nor a connection, only the missing file is reported.
                Assert.Equal("No OBP file loaded", driver.FileStatus);

                driver.SelectFile(ObpFile(1, "2.5.1", 364));
                driver.Click("buttonStartDownload");
                Assert.Equal("No device selected", driver.FileStatus);
            }
        }
    }
}
