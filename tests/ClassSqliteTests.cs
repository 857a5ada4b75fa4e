/*
 * xUnit tests of CSqlite, each run against a new SQLite file under its own temp folder; xUnit
 * builds a new instance for each test, so every test starts with no database. Dispose closes the
 * CSqlite and clears SQLite's connection pools before removing the folder, so that pooled
 * connections don't keep the file open.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using ClassSqlite;
using Xunit;

namespace Tests
{
    public class ClassSqliteTests : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), "csqlite-" + Guid.NewGuid().ToString("N"));
        readonly string path;
        readonly CSqlite db = new CSqlite();

        public ClassSqliteTests()
        {
            // The file sits two folders deep, and neither folder exists yet, so CreateTable has to
            // make them; that is where the "Create DB folder" line in the first test comes from.
            path = Path.Combine(folder, "db", "database.sqlite");
        }

        public void Dispose()
        {
            db.Dispose();
            SQLiteConnection.ClearAllPools();
            // A test that never created the folder gets a DirectoryNotFoundException here, which
            // is an IOException and is ignored.
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        static int Rows(DataTable table) => table.Rows.Count;

        [Fact]
        public void CreateTableMakesFolderTablesAndSeedsOnce()
        {
            // On a first run the text has three lines, and the title tables are seeded with 6
            // physician and 5 patient titles. The count comes back as a long (0L) because SQLite's
            // COUNT is a 64-bit integer.
            string text = db.CreateTable(path);
            Assert.Equal("Create DB folder\ndatabase.sqlite created\nPatient,Physician,Initial table are ready!", text);
            Assert.Equal(6, Rows(db.LoadInitialDoc()));
            Assert.Equal(5, Rows(db.LoadInitalPat()));
            Assert.Equal(0L, db.CountTableRows("Patient").Rows[0]["rows"]);
            db.AddPatient("Mrs.", "Ann", "Lee", "1990-01-02", "HN1");

            // A second CSqlite on the same file omits the folder line, keeps the patient already
            // added and does not seed the titles again, so the counts stay at 6 and 5.
            using (CSqlite again = new CSqlite())
            {
                Assert.Equal("database.sqlite created\nPatient,Physician,Initial table are ready!", again.CreateTable(path));
                Assert.Equal(1, Rows(again.LoadPatient()));
                Assert.Equal(6, Rows(again.LoadInitialDoc()));
                Assert.Equal(5, Rows(again.LoadInitalPat()));
            }
        }

        [Fact]
        public void CreateTableOpensABareFileNameInTheCurrentFolder()
        {
            string name = "bare-" + Guid.NewGuid().ToString("N") + ".sqlite";
            try
            {
                // The text names database.sqlite even though the file has another name.
                Assert.Equal("database.sqlite created\nPatient,Physician,Initial table are ready!", db.CreateTable(name));
                Assert.True(File.Exists(name));
            }
            finally
            {
                // The database is closed and the pools are cleared before File.Delete, so the file
                // is no longer held open; Dispose then runs a second time from xUnit.
                db.Dispose();
                SQLiteConnection.ClearAllPools();
                File.Delete(name);
            }
        }

        [Fact]
        public void CreateTableReturnsErrorTextForAPathThatCannotBeOpened()
        {
            // A folder in place of the file makes the open fail, and CreateTable returns SQLite's
            // message instead of throwing.
            Directory.CreateDirectory(path);
            Assert.Equal("unable to open database file", db.CreateTable(path));
        }

        [Fact]
        public void PatientsAddLoadUpdateDelete()
        {
            db.CreateTable(path);
            // Each call returns the count of rows affected; in a new table the ids are 1 and 2 in
            // the order of insertion.
            Assert.Equal(1, db.AddPatient("นาง", "มาลี", "สุขสันต์", "1980-05-17", "HN1"));
            Assert.Equal(1, db.AddPatient("Miss", "Ann", "Lee", "1990-01-02", "HN2"));
            Assert.Equal(2, Rows(db.LoadPatient()));
            DataRow first = db.LoadPatientID(1).Rows[0];
            Assert.Equal("มาลี", first["FirstName"]);
            Assert.Equal("HN1", first["HN"]);

            Assert.Equal(1, db.UpdatePatient(2, "Mrs.", "Ann", "Park", "1990-01-03", "HN3"));
            DataRow second = db.LoadPatientID(2).Rows[0];
            Assert.Equal("Park", second["LastName"]);
            Assert.Equal("HN3", second["HN"]);
            // An id that doesn't exist updates 0 rows and does not throw.
            Assert.Equal(0, db.UpdatePatient(99, "Mrs.", "X", "Y", "", "HN9"));

            Assert.Equal(1, db.DeletePatient(1));
            Assert.Equal(0, db.DeletePatient(1));
            Assert.Equal(0, Rows(db.LoadPatientID(1)));
        }

        [Fact]
        public void PatientWithARepeatedHnOrNamePairThrows()
        {
            db.CreateTable(path);
            db.AddPatient("Mrs.", "Ann", "Lee", "", "HN1");
            // HN must be unique, and so must the first and last name pair even under another
            // title; an update that repeats an HN throws as well.
            Assert.Throws<SQLiteException>(() => db.AddPatient("Mrs.", "Bea", "Kim", "", "HN1"));
            Assert.Throws<SQLiteException>(() => db.AddPatient("Miss", "Ann", "Lee", "", "HN2"));
            db.AddPatient("Mrs.", "Bea", "Kim", "", "HN2");
            Assert.Throws<SQLiteException>(() => db.UpdatePatient(2, "Mrs.", "Bea", "Kim", "", "HN1"));
        }

        [Fact]
        public void PhysiciansAddLoadUpdateDeleteAndNames()
        {
            db.CreateTable(path);
            // The spaces around the parts don't show up in the joined name checked below.
            Assert.Equal(1, db.AddPhysician(" นพ. ", "Somchai ", " Jaidee"));
            Assert.Equal(1, db.AddPhysician("พญ.", "Suda", "Dee"));
            Assert.Throws<SQLiteException>(() => db.AddPhysician("นพ.", "Suda", "Dee"));
            Assert.Equal(2, Rows(db.LoadPhysician()));
            Assert.Equal("Suda", db.LoadPhysicianID(2).Rows[0]["FirstName"]);

            DataTable names = db.LoadPhysicianNameConcat();
            Assert.Equal("นพ. Somchai Jaidee", names.Rows[0]["Physician"]);
            Assert.Equal("นพ. Somchai Jaidee", db.LoadLoginPhysicianName(1));
            // An unknown id gives an empty string, not null or an exception.
            Assert.Equal("", db.LoadLoginPhysicianName(42));

            Assert.Equal(1, db.UpdatePhysician(2, "รศ.พญ.", "Suda", "Deejai"));
            Assert.Equal("รศ.พญ. Suda Deejai", db.LoadLoginPhysicianName(2));
            Assert.Equal(0, db.UpdatePhysician(42, "นพ.", "A", "B"));

            Assert.Equal(1, db.DeletePhysician(1));
            Assert.Equal(0, Rows(db.LoadPhysicianID(1)));
        }

        [Fact]
        public void TitlesAddDeleteAndDefaultsReturnWhenEmptied()
        {
            db.CreateTable(path);
            Assert.Equal(1, db.AddInitialDoc("Dr."));
            Assert.Throws<SQLiteException>(() => db.AddInitialDoc("Dr."));
            Assert.Equal(1, db.AddInitiaPat("Ms."));
            Assert.Throws<SQLiteException>(() => db.AddInitiaPat("Ms."));
            Assert.Equal(7, Rows(db.LoadInitialDoc()));
            // "dr." deletes nothing, so titles match with case.
            Assert.Equal(0, db.DeleteInitialDoc("dr."));

            foreach (DataRow row in db.LoadInitialDoc().Rows)
                Assert.Equal(1, db.DeleteInitialDoc((string)row["Initial"]));
            foreach (DataRow row in db.LoadInitalPat().Rows)
                Assert.Equal(1, db.DeleteInitialPay((string)row["Initial"]));
            Assert.Equal(0, Rows(db.LoadInitialDoc()));

            // With both title tables emptied, CreateTable seeds the defaults again; "Dr." was
            // removed and is not one of them.
            db.CreateTable(path);
            Assert.Equal(6, Rows(db.LoadInitialDoc()));
            Assert.Equal(5, Rows(db.LoadInitalPat()));
            Assert.DoesNotContain(db.LoadInitialDoc().Select(), r => (string)r["Initial"] == "Dr.");
        }

        [Fact]
        public void CountTableRowsQuotesTheName()
        {
            db.CreateTable(path);
            db.AddInitiaPat("x");
            // The 5 seeded titles plus "x" make 6.
            Assert.Equal(6L, db.CountTableRows("InitialPat").Rows[0]["rows"]);

            using (var conn = new SQLiteConnection("Data Source=" + path + ";Version=3;"))
            {
                conn.Open();
                // The table is made outside CSqlite, with a doubled quote standing for the one in
                // the name a"b.
                new SQLiteCommand("CREATE TABLE \"a\"\"b\" (x); INSERT INTO \"a\"\"b\" VALUES (1),(2);", conn).ExecuteNonQuery();
            }
            Assert.Equal(2L, db.CountTableRows("a\"b").Rows[0]["rows"]);
            // The quote and the SQL after it stay part of a single table name, which doesn't
            // exist, so the query throws instead of counting Patient.
            Assert.Throws<SQLiteException>(() => db.CountTableRows("Patient\" WHERE 1=1 --"));
        }
    }
}
