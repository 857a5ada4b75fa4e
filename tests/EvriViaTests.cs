/*
 * Builds DICOM files with ClassDcmPacs in a fresh temporary folder for each test, then checks them
 * with dcmtk tools run as child processes: dcmdump reads elements back and storescp receives
 * sends. Calls that report through a message box either run on a separate task or return while the
 * box is open. CloseMessageBox then reads the box's text and closes it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using EvriVia;
using Xunit;

namespace Tests
{
    // ClassDcmPacs shows message boxes, and Mono's Windows Forms can open only one at a time, so
    // every test that may show one is in this class, whose tests run one after another.
    public class EvriViaTests : IDisposable
    {
        const string Name = "มาลี^สุขสันต์";
        readonly string folder = Path.Combine(Path.GetTempPath(), "evrivia-" + Guid.NewGuid().ToString("N"));
        readonly DateTime series = new DateTime(2026, 12, 1, 14, 5, 9);
        readonly DateTime birth = new DateTime(1985, 3, 14);

        public EvriViaTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        static void WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < 20000, "timed out");
                Thread.Sleep(50);
            }
        }

        // Waits for the message box, closes it, and returns its text.
        static string CloseMessageBox()
        {
            Form box = null;
            // The message box is taken to be the first open form that has a handle and is visible.
            // The assignment inside the lambda keeps that form for the next lines.
            WaitFor(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.IsHandleCreated && f.Visible)) != null);
            // The text is read through reflection from the form's private msgbox_text field.
            string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
            // Close is marshalled with Invoke to the thread that owns the form. Waiting for
            // OpenForms to empty keeps the next box from opening while this one is still closing.
            box.Invoke(new Action(box.Close));
            WaitFor(() => Application.OpenForms.Count == 0);
            return text;
        }

        static string Run(string program, string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(start))
                return process.StandardOutput.ReadToEnd();
        }

        // Reads the file with dcmdump and returns each element's "VR value" by keyword.
        static Func<string, string> Dump(string dcm, string options = "+U8 +L")
        {
            // +U8 converts text values to UTF-8 so non-ASCII names compare directly, and +L prints
            // long values in full.
            string[] lines = Run("dcmdump", options + " \"" + dcm + "\"").Split('\n');
            // A line such as (0010,0020) LO [HN42] # 4, 1 PatientID loses its tag and space
            // through Substring(12), and the part before # leaves LO [HN42]. Single throws if no
            // line, or more than one, ends with the keyword.
            return keyword => lines.Single(l => l.EndsWith(" " + keyword)).Substring(12).Split('#')[0].Trim();
        }

        static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        string Bmp(string name, Color first)
        {
            string path = Path.Combine(folder, name);
            // The 4 by 3 bitmap gives Rows 3 and Columns 4. Only the top-left pixel is set and the
            // rest stay zero, which the pixel dumps below read as 00 bytes.
            using (Bitmap bitmap = new Bitmap(4, 3))
            {
                bitmap.SetPixel(0, 0, first);
                ClassDcmPacs.ConvertToBitmap(path, bitmap);
            }
            return path;
        }

        void Pdf(string pdf, string dcm)
        {
            // The 09:30 study date and time feed StudyDate and StudyTime, while series supplies
            // SeriesTime 140509. The accession number also appears as StudyID.
            ClassDcmPacs.CreateDcmFromPdf(pdf, dcm, 3, "ACC7", series, "OT", Name, "HN42", birth, "041Y", "นพ.สมชาย",
                "Hospital", "COLPO1", "1.2.3.4", new DateTime(2026, 12, 1, 9, 30, 0), "1.2.3.4.5");
        }

        [Fact]
        public void CreateDcmFromPdfWritesAnEncapsulatedPdfInTheCallersStudy()
        {
            string pdf = Path.Combine(folder, "report.pdf");
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes("%PDF-1.4\n%report body\n%%EOF\n");
            File.WriteAllBytes(pdf, bytes);
            string dcm = Path.Combine(folder, "report.dcm");
            Pdf(pdf, dcm);

            Func<string, string> dump = Dump(dcm);
            Assert.Equal("UI =EncapsulatedPDFStorage", dump("SOPClassUID"));
            Assert.Equal("PN [" + Name + "]", dump("PatientName"));
            Assert.Equal("LO [HN42]", dump("PatientID"));
            Assert.Equal("PN [นพ.สมชาย]", dump("ReferringPhysicianName"));
            Assert.Equal("SH [ACC7]", dump("AccessionNumber"));
            Assert.Equal("SH [ACC7]", dump("StudyID"));
            Assert.Equal("DA [20261201]", dump("StudyDate"));
            Assert.Equal("TM [093000]", dump("StudyTime"));
            Assert.Equal("TM [140509]", dump("SeriesTime"));
            Assert.Equal("DA [19850314]", dump("PatientBirthDate"));
            Assert.Equal("CS [OT]", dump("Modality"));
            Assert.Equal("AS [041Y]", dump("PatientAge"));
            Assert.Equal("UI [1.2.3.4]", dump("StudyInstanceUID"));
            Assert.Equal("UI [1.2.3.4.5]", dump("SeriesInstanceUID"));
            Assert.Equal("LO [application/pdf]", dump("MIMETypeOfEncapsulatedDocument"));
            // The character set is read from a second dump made without the +U8 conversion.
            Assert.Equal("CS [ISO_IR 166]", Dump(dcm, "")("SpecificCharacterSet"));
            // Comparing hex strings checks that the PDF bytes appear unchanged and contiguous
            // somewhere in the output file.
            Assert.Contains(BitConverter.ToString(bytes), BitConverter.ToString(File.ReadAllBytes(dcm)));
        }

        [Fact]
        public async Task CreateDcmFromPdfWithAMissingPdfShowsAMessageAndWritesNothing()
        {
            string dcm = Path.Combine(folder, "none.dcm");
            // The call runs on a separate task because it shows a message box naming the missing
            // PDF. Awaiting it after the box closes lets any exception surface before the check
            // that no file was written.
            Task call = Task.Run(() => Pdf(Path.Combine(folder, "missing.pdf"), dcm));
            Assert.Contains("missing.pdf", CloseMessageBox());
            await call;
            Assert.False(File.Exists(dcm));
        }

        [Fact]
        public async Task ConvertToBitmapSavesABmpOrShowsAMessage()
        {
            string path = Bmp("image.bmp", Color.Red);
            Assert.Equal("BM", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(path), 0, 2));
            using (Bitmap saved = new Bitmap(path))
                Assert.Equal(Color.Red.ToArgb(), saved.GetPixel(0, 0).ToArgb());

            Task call = Task.Run(() => ClassDcmPacs.ConvertToBitmap(Path.Combine(folder, "no", "such.bmp"), new Bitmap(2, 2)));
            // The save fails because the no directory does not exist. The message holds the path
            // with the forward slashes that Path.Combine uses on Unix.
            Assert.Contains("no/such.bmp", CloseMessageBox());
            await call;
        }

        [Fact]
        public void CreateDcmFileFromBmpWritesOneOrMoreFrames()
        {
            string red = Bmp("red.bmp", Color.Red), blue = Bmp("blue.bmp", Color.Blue);
            string one = Path.Combine(folder, "one.dcm"), two = Path.Combine(folder, "two.dcm");
            ClassDcmPacs.CreateDcmFileFromBmp(one, 1, red, "ACC7", series, "OT", Name, "HN42", birth, "041Y", "Dr",
                "Hospital", "COLPO1", "1.2.3.4", series, "1.2.3.4.6");
            ClassDcmPacs.CreateDcmFileFromBmp(two, 2, red + ";" + blue, "ACC7", series, "OT", Name, "HN42", birth, "041Y", "Dr",
                "Hospital", "COLPO1", "1.2.3.4", series, "1.2.3.4.6");

            Func<string, string> dump = Dump(one);
            Assert.Equal("UI =SecondaryCaptureImageStorage", dump("SOPClassUID"));
            Assert.Equal("US 3", dump("Rows"));
            Assert.Equal("US 4", dump("Columns"));
            Assert.Equal("IS [1]", dump("NumberOfFrames"));
            // Pixel data holds three bytes per pixel in RGB order, so it starts with the red pixel
            // ff 00 00 followed by a zero pixel.
            Assert.StartsWith("OB ff\\00\\00\\00\\00\\00", dump("PixelData"));
            Assert.Equal("AS [041Y]", dump("PatientAge"));
            Assert.Equal("UI [1.2.3.4]", dump("StudyInstanceUID"));
            Assert.Equal("UI [1.2.3.4.6]", dump("SeriesInstanceUID"));

            dump = Dump(two);
            Assert.Equal("UI =MultiframeTrueColorSecondaryCaptureImageStorage", dump("SOPClassUID"));
            Assert.Equal("IS [2]", dump("NumberOfFrames"));
            string[] pixels = dump("PixelData").Substring(3).Split('\\');
            Assert.Equal(2 * 3 * 4 * 3, pixels.Length);
            Assert.Equal(new[] { "ff", "00", "00" }, pixels.Take(3));
            // The second frame starts at byte 3 * 4 * 3 = 36, and its first pixel is the blue one,
            // 00 00 ff.
            Assert.Equal(new[] { "00", "00", "ff" }, pixels.Skip(36).Take(3));
        }

        [Fact]
        public void SendToPacsStoresTheFileOrLogsTheFailure()
        {
            string dcm = Path.Combine(folder, "image.dcm");
            ClassDcmPacs.CreateDcmFileFromBmp(dcm, 1, Bmp("image.bmp", Color.Red), "ACC7", series, "OT", Name, "HN42", birth, "041Y", "Dr",
                "Hospital", "COLPO1", "1.2.3.4", series, "1.2.3.4.6");
            string received = Path.Combine(folder, "pacs");
            Directory.CreateDirectory(received);
            int port = FreePort();
            using (Process pacs = Process.Start("storescp", "-od \"" + received + "\" -aet PACS " + port))
            {
                try
                {
                    // A successful TCP connect shows that storescp is listening before the send
                    // starts.
                    WaitFor(() => { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch (SocketException) { return false; } });
                    ClassDcmPacs.SendToPacs(dcm, "COLPO", "PACS", "127.0.0.1", port.ToString(), Path.Combine(folder, "ok.log"), "HN42");
                    // SendToPacs returns before its message box is closed, so no separate task is
                    // needed here. The success text lists the sent file.
                    Assert.StartsWith("Send ended.\nSent files: " + dcm, CloseMessageBox());
                    // storescp names a received secondary capture file with an SC. prefix, so
                    // exactly one file arrived.
                    Assert.Single(Directory.GetFiles(received, "SC.*"));
                }
                finally
                {
                    pacs.Kill();
                }
            }
            Assert.False(File.Exists(Path.Combine(folder, "ok.log")));

            string log = Path.Combine(folder, "send.log");
            // Nothing listens on a freshly freed port, so the send fails and one line is appended
            // to the log.
            ClassDcmPacs.SendToPacs(dcm, "COLPO", "PACS", "127.0.0.1", FreePort().ToString(), log, "HN42");
            Assert.StartsWith("Send file to PACS fail: ", CloseMessageBox());
            // The test waits until the log exists and its last line is complete before counting
            // lines.
            WaitFor(() => File.Exists(log) && File.ReadAllText(log).EndsWith("\n"));
            Assert.Single(File.ReadAllLines(log));

            ClassDcmPacs.SendToPacs(dcm, "COLPO", "PACS", "127.0.0.1", "", log, "HN42");
            Assert.StartsWith("Send file to PACS fail: ", CloseMessageBox());
            // Two newline-terminated lines split into three pieces, the last one empty. Each line
            // names the patient ID HN42 in brackets before the failure text.
            WaitFor(() => File.ReadAllText(log).Split('\n').Length == 3);
            Assert.All(File.ReadAllLines(log), line => Assert.Contains("[HN42] [Send file to PACS fail: ", line));
        }
    }
}
