// Replacement for rzdcxLib, a Windows COM DICOM toolkit that no registry serves. It does the real
// work by handing on to Debian's dcmtk: saveFile writes a dump and runs dump2dcm, Send runs
// storescu. Only the members that ClassDcmPacs calls are here.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace rzdcxLib
{
    public enum UID_TYPE
    {
        UID_TYPE_STUDY,
        UID_TYPE_SERIES,
        UID_TYPE_INSTANCE
    }

    public interface DCXELM
    {
        void Init(int tag);
        object Value { get; set; }
        void SetValueFromFile(string fileName, int offset, int length);
    }

    public interface DCXOBJ
    {
        void insertElement(DCXELM element);
        void SetBMPFrames(string bmpFileNames);
        void saveFile(string fileName);
    }

    public interface DCXUID
    {
        string CreateUID(UID_TYPE uidType);
    }

    public interface DCXREQ
    {
        void Send(string localAeTitle, string targetAeTitle, string host, ushort port, string fileName,
            out string acceptedFileNames, out string rejectedFileNames);
    }

    /// <summary>
    /// One element: a tag (group in the high 16 bits) and a value, text or binary.
    /// </summary>
    public class DCXELMClass : DCXELM
    {
        internal int Tag;

        public object Value { get; set; }

        public void Init(int tag)
        {
            Tag = tag;
            Value = null;
        }

        public void SetValueFromFile(string fileName, int offset, int length)
        {
            byte[] bytes = new byte[length];
            using (FileStream file = File.OpenRead(fileName))
            {
                file.Seek(offset, SeekOrigin.Begin);
                int read = 0;
                while (read < length)
                {
                    int n = file.Read(bytes, read, length - read);
                    if (n == 0)
                        throw new EndOfStreamException(fileName + " is shorter than " + (offset + length) + " bytes.");
                    read += n;
                }
            }
            Value = bytes;
        }
    }

    /// <summary>
    /// A data set: each inserted element is kept as text (dates as yyyyMMdd) or as bytes.
    /// </summary>
    public class DCXOBJClass : DCXOBJ
    {
        private const int SopClassUid = 0x00080016;
        private const int SpecificCharacterSet = 0x00080005;
        private readonly SortedDictionary<int, object> elements = new SortedDictionary<int, object>();

        public void insertElement(DCXELM element)
        {
            object value = element.Value;
            if (value is DateTime)
                value = ((DateTime)value).ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            else if (value != null && !(value is byte[]))
                value = Convert.ToString(value, CultureInfo.InvariantCulture);
            elements[((DCXELMClass)element).Tag] = value ?? "";
        }

        /// <summary>
        /// Reads the BMP files named in the ';' separated list as 8-bit RGB frames and sets the
        /// pixel module and a Secondary Capture SOP class.
        /// </summary>
        public void SetBMPFrames(string bmpFileNames)
        {
            string[] files = bmpFileNames.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            MemoryStream pixels = new MemoryStream();
            int rows = 0, columns = 0;
            foreach (string file in files)
            {
                using (Bitmap bitmap = new Bitmap(file))
                {
                    rows = bitmap.Height;
                    columns = bitmap.Width;
                    BitmapData data = bitmap.LockBits(new Rectangle(0, 0, columns, rows), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                    byte[] line = new byte[columns * 3];
                    for (int y = 0; y < rows; y++)
                    {
                        Marshal.Copy(data.Scan0 + y * data.Stride, line, 0, line.Length);
                        for (int x = 0; x < line.Length; x += 3)
                        {
                            // The bitmap holds blue, green, red.
                            byte blue = line[x];
                            line[x] = line[x + 2];
                            line[x + 2] = blue;
                        }
                        pixels.Write(line, 0, line.Length);
                    }
                    bitmap.UnlockBits(data);
                }
            }
            elements[SopClassUid] = files.Length > 1 ? "1.2.840.10008.5.1.4.1.1.7.4" : "1.2.840.10008.5.1.4.1.1.7";
            elements[0x00280002] = "3";
            elements[0x00280004] = "RGB";
            elements[0x00280006] = "0";
            elements[0x00280008] = files.Length.ToString(CultureInfo.InvariantCulture);
            elements[0x00280010] = rows.ToString(CultureInfo.InvariantCulture);
            elements[0x00280011] = columns.ToString(CultureInfo.InvariantCulture);
            elements[0x00280100] = "8";
            elements[0x00280101] = "8";
            elements[0x00280102] = "7";
            elements[0x00280103] = "0";
            elements[0x7FE00010] = pixels.ToArray();
        }

        /// <summary>
        /// Writes a DICOM file (meta header, explicit VR little endian) through dump2dcm. Text is
        /// written in the character set that Specific Character Set names.
        /// </summary>
        public void saveFile(string fileName)
        {
            object characterSet;
            elements.TryGetValue(SpecificCharacterSet, out characterSet);
            // ISO_IR 166 is TIS-620 (code page 874); otherwise ISO 8859-1, which holds ASCII.
            Encoding encoding = Encoding.GetEncoding("ISO_IR 166".Equals(characterSet) ? 874 : 28591);

            List<string> tempFiles = new List<string>();
            try
            {
                StringBuilder dump = new StringBuilder();
                foreach (KeyValuePair<int, object> element in elements)
                {
                    dump.AppendFormat("({0:X4},{1:X4}) ", (element.Key >> 16) & 0xFFFF, element.Key & 0xFFFF);
                    byte[] bytes = element.Value as byte[];
                    if (bytes != null)
                    {
                        string valueFile = Path.GetTempFileName();
                        tempFiles.Add(valueFile);
                        File.WriteAllBytes(valueFile, bytes);
                        dump.Append("OB =" + valueFile + "\n");
                    }
                    else
                    {
                        dump.Append("?? [" + element.Value + "]\n");
                    }
                }
                string dumpFile = Path.GetTempFileName();
                tempFiles.Add(dumpFile);
                File.WriteAllBytes(dumpFile, encoding.GetBytes(dump.ToString()));

                string output;
                if (Dcmtk.Run("dump2dcm", "--write-xfer-little " + Dcmtk.Quote(dumpFile) + " " + Dcmtk.Quote(fileName), out output) != 0)
                    throw new COMException("dump2dcm could not write " + fileName + ": " + output);
            }
            finally
            {
                foreach (string tempFile in tempFiles)
                    File.Delete(tempFile);
            }
        }
    }

    public class DCXUIDClass : DCXUID
    {
        /// <summary>
        /// A UID under the 2.25 root: a random UUID written as one decimal number.
        /// </summary>
        public string CreateUID(UID_TYPE uidType)
        {
            byte[] bytes = new byte[17];
            Guid.NewGuid().ToByteArray().CopyTo(bytes, 0);
            return "2.25." + new BigInteger(bytes).ToString(CultureInfo.InvariantCulture);
        }
    }

    public class DCXREQClass : DCXREQ
    {
        /// <summary>
        /// Sends the file with a C-STORE. A stored file is returned in acceptedFileNames, a file
        /// the peer does not take in rejectedFileNames; no association throws a COMException.
        /// </summary>
        public void Send(string localAeTitle, string targetAeTitle, string host, ushort port, string fileName,
            out string acceptedFileNames, out string rejectedFileNames)
        {
            acceptedFileNames = "";
            rejectedFileNames = "";
            string output;
            int exitCode = Dcmtk.Run("storescu", "-aet " + Dcmtk.Quote(localAeTitle) + " -aec " + Dcmtk.Quote(targetAeTitle) + " "
                + Dcmtk.Quote(host) + " " + port + " " + Dcmtk.Quote(fileName), out output);
            // storescu marks a failed or refused association as fatal ("F: ").
            MatchCollection fatal = Regex.Matches(output, "^F: (.*?)\r?$", RegexOptions.Multiline);
            if (fatal.Count > 0)
                throw new COMException(string.Join(" ", fatal.Cast<Match>().Select(line => line.Groups[1].Value)));
            if (exitCode == 0)
                acceptedFileNames = fileName;
            else
                rejectedFileNames = fileName;
        }
    }

    internal static class Dcmtk
    {
        internal static string Quote(string argument)
        {
            return "\"" + argument.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Runs a dcmtk program and returns its exit code, with what it printed in output.
        /// </summary>
        internal static int Run(string program, string arguments, out string output)
        {
            ProcessStartInfo start = new ProcessStartInfo(program, arguments);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            using (Process process = Process.Start(start))
            {
                System.Threading.Tasks.Task<string> error = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                output += error.Result;
                return process.ExitCode;
            }
        }
    }
}
