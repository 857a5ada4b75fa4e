/*
 * Reads identity values for the current Windows user and machine. It gets the user's SID, and the
 * account name behind a SID, through Windows security APIs, and reads hardware identifiers through
 * WMI queries that each keep only the first instance returned. UUID() joins the product UUID, the
 * processor ID and the drive C volume serial with dashes.
 */
using System;
using System.Security.Principal;
using System.Management;

namespace EvriVia
{
    static class ComputerID
    {
        public static string SID()
        {
            SecurityIdentifier sid =
                (SecurityIdentifier)(new NTAccount(Environment.UserDomainName, Environment.UserName))
                            .Translate(typeof(SecurityIdentifier));

            return sid.ToString();
        }

        public static string UserNameSID(string SID)
        {
            SecurityIdentifier sid = new SecurityIdentifier(SID);


            string accountName = null;
            // Only the translation is guarded. A malformed SID string already throws in the
            // constructor above, while an unmapped SID returns null.
            try
            {
                accountName = sid.Translate(typeof(NTAccount)).Value;
            }
            catch { accountName = null; }

            return accountName;
        }

        private static string cpuHdUniqueId()
        {
            string cpuInfo = string.Empty;
            ManagementClass mc = new ManagementClass("win32_processor");
            // The loop keeps only the first processor, and with no instances cpuInfo stays empty.
            // A null property value would throw at ToString.
            foreach (ManagementObject mo in mc.GetInstances())
            {
                cpuInfo = mo.Properties["processorID"].Value.ToString();
                break;
            }

            string drive = "C";

            ManagementObject disk =
                 new ManagementObject("win32_logicaldisk.deviceid=\"" + drive +
                    ":\"");
            disk.Get();

            string hdInfo = disk["VolumeSerialNumber"].ToString();

            return (cpuInfo + "-" + hdInfo);
        }

        private static string MotherPcaUUid()
        {
            string uid = string.Empty;
            ManagementClass mc = new ManagementClass("Win32_ComputerSystemProduct");
            foreach (ManagementObject mo in mc.GetInstances())
            {
                uid = mo.Properties["UUID"].Value.ToString();
                break;
            }
            return uid;
        }

        private static string BaseBoardSn()
        {
            string sn = string.Empty;
            ManagementClass mc = new ManagementClass("win32_BaseBoard");
            foreach (ManagementObject mo in mc.GetInstances())
            {
                sn = mo.Properties["SerialNumber"].Value.ToString();
                break;
            }
            return sn;
        }

        public static string UUID()
        {
            // The result has the shape uuid-cpuid-volumeserial, so parts A, B and C give A-B-C.
            return (MotherPcaUUid() + "-" + cpuHdUniqueId());
        }

        public static string BoardSn()
        {
            return BaseBoardSn();
        }
    }

}
