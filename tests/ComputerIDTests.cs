/*
 * Checks ComputerID against WMI instances registered with ManagementClass.AddInstance. The
 * constructor adds a product UUID, two processors, a D: volume and a baseboard serial, and Dispose
 * removes them, so each test, run on its own class instance, starts from that same set.
 */
using System;
using System.Management;
using EvriVia;
using Xunit;

namespace Tests
{
    // The WMI stand-in's instances are shared by the process, so they are used in this class alone.
    public class ComputerIDTests : IDisposable
    {
        public ComputerIDTests()
        {
            ManagementClass.AddInstance("Win32_ComputerSystemProduct").SetPropertyValue("UUID", "PRODUCT-UUID");
            ManagementClass.AddInstance("Win32_Processor").SetPropertyValue("ProcessorId", "CPU0");
            ManagementClass.AddInstance("Win32_Processor").SetPropertyValue("ProcessorId", "CPU1");
            ManagementObject other = ManagementClass.AddInstance("Win32_LogicalDisk");
            other.SetPropertyValue("DeviceID", "D:");
            other.SetPropertyValue("VolumeSerialNumber", "DDDD");
            ManagementClass.AddInstance("Win32_BaseBoard").SetPropertyValue("SerialNumber", "BOARD-SN");
        }

        public void Dispose()
        {
            ManagementClass.RemoveInstances();
        }

        [Fact]
        public void UuidJoinsProductProcessorAndVolumeSerial()
        {
            // With only a D: volume present, the C: lookup fails, so UUID throws instead of
            // returning a partial value.
            Assert.Throws<ManagementException>(() => ComputerID.UUID());
            // Lower-case class, property and drive names still match, so these lookups ignore
            // case. The result joins the product UUID, only the first processor and the C: serial
            // with hyphens.
            ManagementObject disk = ManagementClass.AddInstance("win32_logicaldisk");
            disk.SetPropertyValue("deviceid", "c:");
            disk.SetPropertyValue("VolumeSerialNumber", "CCCC");
            Assert.Equal("PRODUCT-UUID-CPU0-CCCC", ComputerID.UUID());
        }

        [Fact]
        public void BoardSnIsTheBaseBoardSerial()
        {
            Assert.Equal("BOARD-SN", ComputerID.BoardSn());
        }

        [Fact]
        public void UserNameSidMapsWellKnownSids()
        {
            Assert.Equal(@"NT AUTHORITY\SYSTEM", ComputerID.UserNameSID("S-1-5-18"));
            // An account SID outside the well-known set gives null, while text that is not a SID
            // throws.
            Assert.Null(ComputerID.UserNameSID("S-1-5-21-1-2-3-1001"));
            Assert.Throws<ArgumentException>(() => ComputerID.UserNameSID("not a sid"));
        }
    }
}
