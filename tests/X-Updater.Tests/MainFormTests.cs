using System;
using System.IO;
using System.Linq;
using Xunit;

namespace X_Updater.Tests
{
    public class MainFormTests
    {
        private const string SR2 = FormDriver.GUID + " 0991 1001 SR2-00123 1.4.2 2.0.7";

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
                Assert.Equal(new[] { "SR2", "HR2", "Unknonw" },
                    driver.DeviceList.Rows.Cast<System.Windows.Forms.DataGridViewRow>().Select(r => (string)r.Cells[1].Value));
            }
            using (FormDriver driver = new FormDriver())
            {
                driver.Scan();
                Assert.Equal("Scan completed", driver.ConnectStatus);
                Assert.Equal(0, driver.DeviceList.Rows.Count);
            }
        }
    }
}
