/*
 * Tests the configuration helpers against a small XML document, written to a uniquely named temp
 * file before each test and deleted afterwards. ClassConfigureFile reads, updates, creates and
 * deletes nodes by XPath, CConfigureReader loads and reads, and ConfigureWriter sets values. A
 * second unique path is kept free to act as a missing file.
 */
using System;
using System.IO;
using LibConfigureFile;
using Xunit;

namespace Tests
{
    public class LibConfigureFileTests : IDisposable
    {
        /// <summary>
        /// The Name element holds text split by a comment, and the reader returns only the part
        /// before it.
        /// </summary>
        const string Xml = "<Settings><Pacs><Host>10.0.0.5</Host><Port>104</Port></Pacs><Name>A<!--c-->B</Name></Settings>";
        readonly string path = Path.Combine(Path.GetTempPath(), "settings-" + Guid.NewGuid().ToString("N") + ".xml");
        readonly string missing = Path.Combine(Path.GetTempPath(), "missing-" + Guid.NewGuid().ToString("N") + ".xml");

        public LibConfigureFileTests()
        {
            File.WriteAllText(path, Xml);
        }

        public void Dispose()
        {
            File.Delete(path);
        }

        [Fact]
        public void ClassConfigureFileReadsUpdatesCreatesAndDeletes()
        {
            ClassConfigureFile file = new ClassConfigureFile(path);
            Assert.Equal("10.0.0.5", file.read("/Settings/Pacs/Host"));
            Assert.True(file.accessSucceeded);

            Assert.True(file.update("/Settings/Pacs/Host", "pacs.local"));
            // A new instance reads the changed value, so update saves to the file and not only in
            // memory.
            Assert.Equal("pacs.local", new ClassConfigureFile(path).read("/Settings/Pacs/Host"));

            Assert.True(file.create("/Settings/Pacs", "AE", "PACS"));
            Assert.Equal("PACS", file.read("/Settings/Pacs/AE"));

            Assert.True(file.delete("/Settings/Pacs/AE"));
            Assert.DoesNotContain("AE", File.ReadAllText(path));
            Assert.True(file.create("/Settings/Pacs", "AE", "OTHER"));
            // Creating AE again after a delete leaves exactly one AE element.
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(path), "<AE>"));
        }

        [Fact]
        public void ClassConfigureFileReportsMissingNodesAndFiles()
        {
            ClassConfigureFile file = new ClassConfigureFile(path);
            string before = File.ReadAllText(path);
            Assert.False(file.update("/Settings/Nope", "x"));
            Assert.False(file.accessSucceeded);
            // A failed update leaves the file exactly as it was.
            Assert.Equal(before, File.ReadAllText(path));
            Assert.False(file.delete("/Settings/Nope"));

            string text = file.read("/Settings/Nope");
            Assert.False(file.accessSucceeded);
            // On failure, read returns the errorMessage text itself, so callers must check
            // accessSucceeded. A later successful read sets it back to true.
            Assert.Equal(file.errorMessage, text);
            Assert.True(file.read("/Settings/Pacs/Port") == "104" && file.accessSucceeded);

            ClassConfigureFile absent = new ClassConfigureFile(missing);
            text = absent.read("/Settings");
            Assert.Equal(absent.errorMessage, text);
            Assert.False(absent.accessSucceeded);
            Assert.False(absent.create("/Settings", "A", "1"));
        }

        [Fact]
        public void ReaderLoadsReadsAndUnloads()
        {
            IConfigureReader reader = new CConfigureReader();
            Assert.Null(reader.Read("/Settings/Pacs/Port"));
            Assert.False(reader.Load(missing));
            File.WriteAllText(missing, "<Settings><Open>");
            // Malformed XML also fails to load. The file is removed again so the missing path
            // stays absent.
            Assert.False(reader.Load(missing));
            File.Delete(missing);

            Assert.True(reader.Load(path));
            Assert.Equal("104", reader.Read("/Settings/Pacs/Port"));
            Assert.Equal("A", reader.Read("/Settings/Name"));
            // An element with child elements, and a path that matches nothing, both read as null.
            Assert.Null(reader.Read("/Settings/Pacs"));
            Assert.Null(reader.Read("/Settings/Nope"));

            // After Unload the reader returns null again, as it did before any Load.
            Assert.True(reader.Unload());
            Assert.Null(reader.Read("/Settings/Pacs/Port"));
        }

        [Fact]
        public void WriterSetsEveryMatchingNode()
        {
            IConfigureWriter writer = new ConfigureWriter { FilePath = path };
            // The XPath union selects both Host and Port, and each match gets the value.
            Assert.True(writer.Write("//Host | //Port", "x"));
            IConfigureReader reader = new CConfigureReader();
            reader.Load(path);
            Assert.Equal("x", reader.Read("/Settings/Pacs/Host"));
            Assert.Equal("x", reader.Read("/Settings/Pacs/Port"));

            // A writer pointed at a missing file returns false.
            Assert.False(new ConfigureWriter { FilePath = missing }.Write("//Host", "y"));
        }
    }
}
