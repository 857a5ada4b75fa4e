/*
 * Builds DICOM files with the rzdcxLib COM library and sends them to a PACS. Each builder takes a
 * source (a PDF path or a BMP frame list) plus patient, study and series fields, fills one DCXOBJ
 * tag by tag, and saves it to the path the caller names. Passing the same study and series UIDs
 * across calls groups several files into one study and series. SendToPacs then pushes a saved file
 * to a remote node on a thread-pool task. Caught failures are shown in message boxes rather than
 * rethrown, and caught send failures are also appended to a log file.
 */
using System;
using rzdcxLib;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.IO;

namespace EvriVia
{
    static class ClassDcmPacs
    {
        /// <summary>
        /// Each constant packs a DICOM tag's group into its high 16 bits and its element into its
        /// low 16 bits, so 0x00100010 is (0010,0010) and 0x0020000D is (0020,000D); DCXELM.Init is
        /// given tags in this packed form.
        /// </summary>
        private static class DcmTag
        {
            public const int SpecificCharacterSet = 0x00080005;
            public const int InstanceCreationDate = 0x00080012;
            public const int InstanceCreationTime = 0x00080013;
            public const int SopClassUid = 0x00080016;
            public const int SopInstanceUid = 0x00080018;
            public const int StudyDate = 0x00080020;
            public const int SeriesDate = 0x00080021;
            public const int StudyTime = 0x00080030;
            public const int SeriesTime = 0x00080031;
            public const int AccessionNumber = 0x00080050;
            public const int Modality = 0x00080060;
            public const int ConversionType = 0x00080064;
            public const int Manufacturer = 0x00080070;
            public const int InstitutionName = 0x00080080;
            public const int ReferringPhysicianName = 0x00080090;
            public const int StationName = 0x00081010;
            public const int StudyDescription = 0x00081030;
            public const int ManufacturerModelName = 0x00081090;
            public const int PatientName = 0x00100010;
            public const int PatientId = 0x00100020;
            public const int PatientBirthDate = 0x00100030;
            public const int PatientSex = 0x00100040;
            public const int PatientAge = 0x00101010;
            public const int StudyInstanceUid = 0x0020000D;
            public const int SeriesInstanceUid = 0x0020000E;
            public const int StudyId = 0x00200010;
            public const int SeriesNumber = 0x00200011;
            public const int InstanceNumber = 0x00200013;
            public const int PatientOrientation = 0x00200020;
            public const int BurnedInAnnotation = 0x00280301;
            public const int DocumentTitle = 0x00420010;
            public const int EncapsulatedDocument = 0x00420011;
            public const int MimeTypeOfEncapsulatedDocument = 0x00420012;
        }

        /// <summary>
        /// Writes an Encapsulated PDF object in the caller's study and series, with Patient Age.
        /// </summary>
        public static void CreateDcmFromPdf( string pdfFileName , string dcmFileName ,
               int instanceNum, string accessNum, DateTime seriesDateTime, string modality,
                  string patientName, string hn, DateTime patientBirthDate, string AgeVisit, string Physician,
                 string institutionName , string stationName,
                  string studyInstanceUID, DateTime studyDate, string seriesInstanceUID)
        {
            // One object collects all elements, and the single DCXELM below is reused: for each
            // tag, Init comes first, then Value is set, then the element is inserted, so each Init
            // must come before the value that belongs to it.
            DCXOBJ dcxObj = new rzdcxLib.DCXOBJClass();
            DCXELM AttrElm = new rzdcxLib.DCXELMClass();
            // fi describes the source PDF, not the output: its Length sizes the encapsulated
            // payload and its FullName appears in the error message.
            FileInfo fi = new FileInfo(pdfFileName);

            // Both builders declare this same character set, so text such as patientName is
            // written under one declared encoding in either kind of file.
            AttrElm.Init(DcmTag.SpecificCharacterSet);
            AttrElm.Value = "ISO_IR 166";
            dcxObj.insertElement(AttrElm);

            // This is the DICOM Encapsulated PDF Storage SOP Class UID, which marks the object as
            // a PDF document rather than an image.
            AttrElm.Init(DcmTag.SopClassUid);
            AttrElm.Value = "1.2.840.10008.5.1.4.1.1.104.1";
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.ConversionType);
            AttrElm.Value = "WSD";
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.MimeTypeOfEncapsulatedDocument);
            AttrElm.Value = "application/pdf";
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.BurnedInAnnotation);
            AttrElm.Value = "YES";
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.DocumentTitle);
            AttrElm.Value = "NorneVan Report";
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.Manufacturer);
            AttrElm.Value = "NorneVan";
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.ManufacturerModelName);
            AttrElm.Value = "NorneVan DICOM";
            dcxObj.insertElement(AttrElm);

            // The UID generator produces the instance UID for this file.
            rzdcxLib.DCXUID uidGenerator = new rzdcxLib.DCXUIDClass();

            // A new instance UID is made on every call, so two calls with the same study, series
            // and instance number still give distinct objects.
            AttrElm.Init(DcmTag.SopInstanceUid);
            AttrElm.Value = uidGenerator.CreateUID(UID_TYPE.UID_TYPE_INSTANCE);
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.InstanceNumber);
            // The caller supplies the instance number, and nothing here checks it against other
            // objects already in the series.
            AttrElm.Value = instanceNum;
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.InstanceCreationDate);
            // Instance creation date and time both come from seriesDateTime, the same source as
            // the series date and time below, so the creation stamp always equals the series
            // stamp.
            AttrElm.Value = seriesDateTime;
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.InstanceCreationTime);
            // Times are written as HHmmss in 24-hour form, so 14:05:09 becomes 140509 and
            // fractions of a second are dropped.
            AttrElm.Value = seriesDateTime.ToString("HHmmss");
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.PatientName);
            AttrElm.Value = patientName;
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.PatientId);
            AttrElm.Value = hn;
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.PatientSex);
            // Patient sex is fixed to F for every object, whatever the input.
            AttrElm.Value = "F";
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.PatientBirthDate);
            AttrElm.Value = patientBirthDate;
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.PatientAge);
            AttrElm.Value = AgeVisit;
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.ReferringPhysicianName);
            AttrElm.Value = Physician;
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.InstitutionName);
            AttrElm.Value = institutionName;
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.StationName);
            AttrElm.Value = stationName;
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.StudyInstanceUid);
            // The caller's study UID, so the report lands in the visit's study.
            AttrElm.Value = studyInstanceUID;
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.StudyDate);
            AttrElm.Value = studyDate;
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.StudyTime);
            // Study time is cut from the same studyDate value, so a studyDate that carries only a
            // date gives 000000.
            AttrElm.Value = studyDate.ToString("HHmmss");
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.StudyDescription);
            AttrElm.Value = "Colposcopy";
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.StudyId);
            // The accession number also fills Study ID, so these two tags always carry the same
            // string.
            AttrElm.Value = accessNum;
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.AccessionNumber);
            AttrElm.Value = accessNum;
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.SeriesInstanceUid);
            AttrElm.Value = seriesInstanceUID;
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.Modality);
            AttrElm.Value = modality;
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.PatientOrientation);
            // Patient Orientation is inserted with an empty value rather than left out.
            AttrElm.Value = "";
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.SeriesNumber);
            AttrElm.Value = "1";
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.SeriesDate);
            AttrElm.Value = seriesDateTime;
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.SeriesTime);
            AttrElm.Value = seriesDateTime.ToString("HHmmss");
            dcxObj.insertElement(AttrElm);

            // Reading the PDF and saving share one try. A missing PDF (FileInfo.Length throws
            // FileNotFoundException) and an unwritable output path both end in the same message
            // box.
            try
            {
                long pdfSize = fi.Length;
                AttrElm.Init(DcmTag.EncapsulatedDocument);
                // The whole file is read from offset 0 for its full byte length; a 245,760-byte
                // PDF gives SetValueFromFile(path, 0, 245760).
                AttrElm.SetValueFromFile(pdfFileName, 0, (int)pdfSize);
                dcxObj.insertElement(AttrElm);
                // Saving comes only after every element, the document included, has been inserted.
                dcxObj.saveFile(dcmFileName);
            }
            catch (Exception ex)
            {
                // The error is shown and swallowed, and the method returns normally, so the caller
                // cannot tell a saved file from a failed one. Exceptions raised while setting the
                // earlier elements are outside this try and still reach the caller.
                MessageBox.Show(ex.Message + "\nYou may not have Administrator right to create file in directory:"
                   + fi.FullName + "\nPlease setup NorneVan to run as Administrator.");
                return;
            }
        }

        /// <summary>
        /// Writes img to bmpFileName in BMP format and, like the builders, reports a failure in a
        /// message box, then returns normally.
        /// </summary>
        public static void ConvertToBitmap(string bmpFileName, System.Drawing.Image img)
        {
            try
            {
                img.Save(bmpFileName, System.Drawing.Imaging.ImageFormat.Bmp);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message + "\nYou may not have Administrator right to creat file in directory:"
                  + bmpFileName + "\nPlease setup NorneVan to run as Administrator.");
                return;
            }
        }

        /// <summary>
        /// Writes a secondary-capture style object from bitmap frames. Like the PDF path, it uses
        /// the caller's study and series UIDs, so several images can share one study and series. It
        /// also adds Patient Age.
        /// </summary>
        public static void CreateDcmFileFromBmp(string dcmFileName, int instanceNum, string listBmpFile, string accessNum,
            DateTime seriesDateTime, string modality, string patientName, string HN, DateTime patBirthDate, string AgeVisit, string Physician,
            string institutionName, string stationName,
            string studyInstanceUID, DateTime studyDate, string seriesInstanceUID)
        {
            DCXOBJ dcxObj = new rzdcxLib.DCXOBJClass();
            DCXELM AttrElm = new rzdcxLib.DCXELMClass();

            // Here fi describes the output file; its FullName makes a relative dcmFileName
            // absolute against the current directory before saving.
            FileInfo fi = new FileInfo(dcmFileName);

            // The frames are set from listBmpFile before any attribute, and all later elements are
            // added to that same object.
            dcxObj.SetBMPFrames(listBmpFile);

            AttrElm.Init(DcmTag.SpecificCharacterSet);
            AttrElm.Value = "ISO_IR 166";
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.Manufacturer);
            AttrElm.Value = "NorneVan";
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.ManufacturerModelName);
            AttrElm.Value = "NorneVan DICOM";
            dcxObj.insertElement(AttrElm);

            rzdcxLib.DCXUID uidGenerator = new rzdcxLib.DCXUIDClass();

            AttrElm.Init(DcmTag.SopInstanceUid);
            AttrElm.Value = uidGenerator.CreateUID(UID_TYPE.UID_TYPE_INSTANCE);
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.InstanceNumber);
            AttrElm.Value = instanceNum;
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.InstanceCreationDate);
            AttrElm.Value = seriesDateTime;
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.InstanceCreationTime);
            AttrElm.Value = seriesDateTime.ToString("HHmmss");
            dcxObj.insertElement(AttrElm);

            //(0010,0010) PersonName H Patient’s Name
            AttrElm.Init(DcmTag.PatientName);
            AttrElm.Value = patientName;
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.PatientId);
            AttrElm.Value = HN;
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.PatientSex);
            AttrElm.Value = "F";
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.PatientBirthDate);
            AttrElm.Value = patBirthDate;
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.PatientAge);
            AttrElm.Value = AgeVisit;
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.ReferringPhysicianName);
            AttrElm.Value = Physician;
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.InstitutionName);
            AttrElm.Value = institutionName;
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.StationName);
            AttrElm.Value = stationName;
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.StudyInstanceUid);
            AttrElm.Value = studyInstanceUID;
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.StudyDate);
            AttrElm.Value = studyDate;
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.StudyTime);
            AttrElm.Value = studyDate.ToString("HHmmss");
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.StudyDescription);
            AttrElm.Value = "Colposcopy";
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.StudyId);
            AttrElm.Value = accessNum;
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.AccessionNumber);
            AttrElm.Value = accessNum;
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.SeriesInstanceUid);
            AttrElm.Value = seriesInstanceUID;
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.Modality);
            AttrElm.Value = modality;
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.ConversionType);
            // ConversionType is DRW here, where the PDF path uses WSD; the patient, study and
            // series elements around it mirror those of the PDF builder.
            AttrElm.Value = "DRW";
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.PatientOrientation);
            AttrElm.Value = "";
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.SeriesNumber);
            // As in the PDF path, every object of the series gets series number 1.
            AttrElm.Value = "1";
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.SeriesDate);
            AttrElm.Value = seriesDateTime;
            dcxObj.insertElement(AttrElm);

            AttrElm.Init(DcmTag.SeriesTime);
            AttrElm.Value = seriesDateTime.ToString("HHmmss");
            dcxObj.insertElement(AttrElm);

            try
            {
                // Only the save is guarded. A failure in SetBMPFrames or while setting elements is
                // thrown to the caller.
                dcxObj.saveFile(fi.FullName);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message + "\nYou may not have Administrator right to create file in directory:"
                   + fi.FullName + "\nPlease setup NorneVan to run as Administrator.");
                return;
            }
        }

        /// <summary>
        /// This is async void, so callers cannot await it or see its exceptions. A COMException, or
        /// a port that is not a number from 0 to 65535, is shown and logged as a failed send.
        /// </summary>
        public async static void SendToPacs(string dicomFileName, string localAe, string targetAe, string pacsHost, string pacsPort,
            string logFilePath, string hn)
        {
            // The work runs on a thread-pool thread, so the message boxes below are raised from
            // that thread and not the UI thread, and the caller gets control back at the await.
            await Task.Run(() =>
            {
                rzdcxLib.DCXREQ dcxReq = new rzdcxLib.DCXREQClass();

                try
                {
                    string acceptedFilenameList = "";
                    string rejectedFilenameList = "";
                    // ushort.Parse turns pacsPort into the port: "2000" gives 2000, "abc" throws
                    // FormatException and "70000" throws OverflowException, and both are caught
                    // below. Send fills the two out lists, replacing their empty starting values.
                    dcxReq.Send(localAe, targetAe, pacsHost,
                                                            ushort.Parse(pacsPort), dicomFileName, out acceptedFilenameList, out rejectedFilenameList);
                    // The accepted list is shown even when it is empty; the second box appears
                    // only when some file was rejected.
                    MessageBox.Show("Send ended.\nSent files: " + acceptedFilenameList);
                    if (rejectedFilenameList != "")
                    {
                        MessageBox.Show("Failed files: " + rejectedFilenameList, "C-STORE");
                    }
                }
                catch (Exception e) when (e is System.Runtime.InteropServices.COMException || e is FormatException || e is OverflowException)
                {
                    MessageBox.Show("Send file to PACS fail: " + e.Message, "C-STORE");
                    // File.AppendText creates the log if it is absent and appends otherwise. Each
                    // failure adds one line of the form "<local time>: [hn] [Send file to PACS
                    // fail: message]".
                    using (StreamWriter sw = File.AppendText(logFilePath))
                    {
                        sw.WriteLine(DateTime.Now.ToString() + ": [" + hn + "] " + "[Send file to PACS fail: " + e.Message + "]");
                    }
                }
            });
        }
    }
}
