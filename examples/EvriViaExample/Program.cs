using System;
using System.Drawing;
using System.IO;
using System.Management;
using rzdcxLib;

namespace EvriVia
{
    // Prints the machine's identifiers, saves an image as BMP, makes a DICOM image object from it
    // and an Encapsulated PDF object from a report, both in one new study, and sends both to a
    // PACS. Each send shows a message box; the program waits for Enter after each, so that it can
    // be read and closed.
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 5)
            {
                Console.WriteLine("usage: EvriViaExample.exe <report.pdf> <image> <output folder> <PACS host> <PACS port>");
                return 2;
            }
            // The machine's identifiers, read from a few instances put in the WMI stand-in.
            ManagementClass.AddInstance("Win32_ComputerSystemProduct").SetPropertyValue("UUID", "4C4C4544-0042-3510-8052-B4C04F564433");
            ManagementClass.AddInstance("Win32_Processor").SetPropertyValue("ProcessorId", "BFEBFBFF000906EA");
            ManagementObject disk = ManagementClass.AddInstance("Win32_LogicalDisk");
            disk.SetPropertyValue("DeviceID", "C:");
            disk.SetPropertyValue("VolumeSerialNumber", "5A3C9E21");
            ManagementClass.AddInstance("Win32_BaseBoard").SetPropertyValue("SerialNumber", "/7XJ9K2S/CNFCW0089A00B6/");
            Console.WriteLine("UUID: " + ComputerID.UUID());
            Console.WriteLine("board serial: " + ComputerID.BoardSn());
            Console.WriteLine("account of S-1-5-18: " + ComputerID.UserNameSID("S-1-5-18"));

            string pdf = args[0], image = args[1], folder = args[2], host = args[3], port = args[4];
            Directory.CreateDirectory(folder);
            string bmp = Path.Combine(folder, "image1.bmp");
            string imageDcm = Path.Combine(folder, "image1.dcm");
            string reportDcm = Path.Combine(folder, "report.dcm");
            string log = Path.Combine(folder, "send.log");

            DCXUID uids = new DCXUIDClass();
            string study = uids.CreateUID(UID_TYPE.UID_TYPE_STUDY);
            DateTime now = DateTime.Now;
            DateTime birth = new DateTime(1985, 3, 14);

            using (Image img = Image.FromFile(image))
                ClassDcmPacs.ConvertToBitmap(bmp, img);
            Console.WriteLine("BMP: " + bmp);
            ClassDcmPacs.CreateDcmFileFromBmp(imageDcm, 1, bmp, "ACC0001", now, "OT", "มาลี^สุขสันต์", "HN0001", birth, "041Y",
                "นพ.สมชาย ใจดี", "Example Hospital", "COLPO1", study, now, uids.CreateUID(UID_TYPE.UID_TYPE_SERIES));
            Console.WriteLine("image object: " + imageDcm);
            ClassDcmPacs.CreateDcmFromPdf(pdf, reportDcm, 1, "ACC0001", now, "OT", "มาลี^สุขสันต์", "HN0001", birth, "041Y",
                "นพ.สมชาย ใจดี", "Example Hospital", "COLPO1", study, now, uids.CreateUID(UID_TYPE.UID_TYPE_SERIES));
            Console.WriteLine("PDF object: " + reportDcm);

            // One send at a time: Mono's Windows Forms can't open two message boxes at once.
            ClassDcmPacs.SendToPacs(imageDcm, "COLPO", "PACS", host, port, log, "HN0001");
            Console.WriteLine("Sending the image object to " + host + ":" + port + "; press Enter once its message box is closed.");
            Console.ReadLine();
            ClassDcmPacs.SendToPacs(reportDcm, "COLPO", "PACS", host, port, log, "HN0001");
            Console.WriteLine("Sending the PDF object; press Enter to quit once its message box is closed.");
            Console.ReadLine();
            return 0;
        }
    }
}
