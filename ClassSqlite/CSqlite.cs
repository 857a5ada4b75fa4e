/*
 * Keeps one SQLite database file holding patients, physicians and two lists of name titles, and
 * wraps reads and writes to it. CreateTable must run first. It makes the folder if needed, opens
 * the connection held in sqliteConn, creates the four tables if they are absent and seeds the
 * title tables when they are empty. Every other method runs on that same open connection. Load
 * methods fill and return a new DataTable through an adapter stored in dataAdapter, while the add,
 * update and delete methods run parameterized commands and return the affected row count.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;

namespace ClassSqlite
{
    public class CSqlite:IDisposable
    {
        /// <summary>
        /// Set once cleanup has run, so a second Dispose call does nothing.
        /// </summary>
        bool disposed = false;
        /// <summary>
        /// Opened by CreateTable and used by every query and command afterwards; it stays open
        /// until Dispose or the next CreateTable call.
        /// </summary>
        private SQLiteConnection sqliteConn;
        /// <summary>
        /// Each load method replaces this with a new adapter, so it holds only the adapter from the
        /// latest read.
        /// </summary>
        private SQLiteDataAdapter dataAdapter;


        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// When disposing is false, only the flag is set; the connection and adapter are released
        /// only on the path through the public Dispose.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // เรียก Dispose() ของออบเจกต์ที่เก็บอยู่ข้างใน
                    if (sqliteConn != null) sqliteConn.Dispose();
                    if (dataAdapter != null) dataAdapter.Dispose();
                }
                disposed = true;
            }
        }


        public string CreateTable(string sqliteFilePath)
        {
            string v_Result = "";
            try
            {
                string folderPath = Path.GetDirectoryName(sqliteFilePath);
                // A bare file name has no folder part, and the file goes in the current folder.
                if (!string.IsNullOrEmpty(folderPath) && !Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                    v_Result = "Create DB folder\n";
                }
                // A repeat call closes the earlier connection before opening a new one, which may
                // point at a different file.
                if (sqliteConn != null) sqliteConn.Dispose();
                // Opening a path whose file does not exist makes System.Data.SQLite create an
                // empty database file there.
                sqliteConn = new SQLiteConnection("Data Source=" + sqliteFilePath + ";Version=3;");
                sqliteConn.Open();
                // This text is fixed and does not reflect the file name that was passed in.
                v_Result += "database.sqlite created\n";
                // IF NOT EXISTS makes each CREATE do nothing on an existing database, so
                // CreateTable can run on every start without losing data. The two UNIQUE clauses
                // make an insert or update fail when it repeats another patient's first and last
                // name pair or HN.
                var createPatientTableCommand = new SQLiteCommand(
                   "CREATE TABLE IF NOT EXISTS Patient (PatientId INTEGER PRIMARY KEY AUTOINCREMENT,Initial TEXT, FirstName TEXT,LastName TEXT,BirthDate TEXT,HN TEXT, UNIQUE(FirstName,LastName),UNIQUE(HN))",
                   sqliteConn
                   );
                createPatientTableCommand.ExecuteNonQuery();

                var createPhysicianTableCommand = new SQLiteCommand(
                 "CREATE TABLE IF NOT EXISTS Physician (PhysicianId INTEGER PRIMARY KEY AUTOINCREMENT,Initial TEXT, FirstName TEXT,LastName TEXT, UNIQUE(FirstName,LastName))",
                 sqliteConn
                 );
                createPhysicianTableCommand.ExecuteNonQuery();

                // The title text itself is the primary key, so each title can appear only once in
                // either title table.
                var createInitialDocTableCommand = new SQLiteCommand(
                 "CREATE TABLE IF NOT EXISTS InitialDoc (Initial TEXT PRIMARY KEY)",
                 sqliteConn
                 );
                createInitialDocTableCommand.ExecuteNonQuery();


                var createInitialPatTableCommand = new SQLiteCommand(
                "CREATE TABLE IF NOT EXISTS InitialPat (Initial TEXT PRIMARY KEY)",
                sqliteConn
                );
                createInitialPatTableCommand.ExecuteNonQuery();

                // 0 seeds InitialDoc and 1 seeds InitialPat; this must come after the CREATE
                // statements, because the count query needs the tables to exist.
                CheckAndInsertDefaultRows(sqliteConn,0);
                CheckAndInsertDefaultRows(sqliteConn, 1);

                // For a path in a new folder the whole result is "Create DB
                // folder\ndatabase.sqlite created\nPatient,Physician,Initial table are ready!".
                v_Result += "Patient,Physician,Initial table are ready!";

                return v_Result;

            }
            catch (Exception ex)
            {
                // The exception message replaces the progress text, so callers can tell failure
                // from success only by the returned string. A failure after Open leaves that
                // connection in sqliteConn.
                return ex.Message;
            }
        }

        /// <summary>
        /// Any initialType other than 0 selects InitialPat. Defaults are written only when the table
        /// is empty, so if every title is deleted the defaults come back on the next CreateTable.
        /// </summary>
        private void CheckAndInsertDefaultRows(SQLiteConnection conn,int initialType)
        {
            string sqlCount = "";
            if (initialType == 0)
            {
                sqlCount = "SELECT COUNT(*) FROM InitialDoc";
            }
            else
            {
                sqlCount = "SELECT COUNT(*) FROM InitialPat";
            }
            using (var cmdCount = new SQLiteCommand(sqlCount, conn))
            {
                // COUNT(*) comes back as a 64-bit integer, which is converted here to int.
                int count = Convert.ToInt32(cmdCount.ExecuteScalar());
                if (count == 0)
                {
                    string sqlInsert = "";
                    if (initialType == 0)
                    {
                        // All six inserts are sent as one command text and run in order.
                        sqlInsert = @"
                        INSERT INTO InitialDoc (Initial) VALUES ('นพ.');
                        INSERT INTO InitialDoc (Initial) VALUES ('พญ.');
                        INSERT INTO InitialDoc (Initial) VALUES ('รศ.นพ.');
                        INSERT INTO InitialDoc (Initial) VALUES ('รศ.พญ.');
                        INSERT INTO InitialDoc (Initial) VALUES ('ศจ.นพ.');
                        INSERT INTO InitialDoc (Initial) VALUES ('ศจ.พญ.');";
                    }
                    else
                    {
                        sqlInsert = @"
                        INSERT INTO InitialPat (Initial) VALUES ('นาง');
                        INSERT INTO InitialPat (Initial) VALUES ('น.ส.');
                        INSERT INTO InitialPat (Initial) VALUES ('Miss');
                        INSERT INTO InitialPat (Initial) VALUES ('Mrs.');
                        INSERT INTO InitialPat (Initial) VALUES ('ด.ญ.');";
                    }
                    using (var cmdInsert = new SQLiteCommand(sqlInsert, conn))
                    {
                        cmdInsert.ExecuteNonQuery();
                    }
                }
            }
        } 

        /// <summary>
        /// Returns every column of every physician row; with no ORDER BY, the row order is not
        /// fixed.
        /// </summary>
        public DataTable LoadPhysician()
        {
            string sql = "SELECT * FROM Physician";
            dataAdapter = new SQLiteDataAdapter(sql, sqliteConn);
            DataTable dataTable = new DataTable();
            dataAdapter.Fill(dataTable);
            return dataTable;
        }

        public DataTable LoadPhysicianID(int PhysicianID)
        {
            // The id is an int, so its text form goes straight into the SQL. When no row matches,
            // the table comes back empty.
            string sql = "SELECT * FROM Physician where PhysicianID="+PhysicianID.ToString();
            dataAdapter = new SQLiteDataAdapter(sql, sqliteConn);
            DataTable dataTable = new DataTable();
            dataAdapter.Fill(dataTable);
            return dataTable;
        }
        public DataTable LoadPhysicianNameConcat()
        {
            // Builds one display string per physician by trimming the title, first name and last
            // name and joining them with single spaces. For example, Initial " X ", FirstName "A "
            // and LastName "B" give "X A B". The id is returned next to it.
            string sql = "SELECT PhysicianID, CONCAT(TRIM(Initial),' ',TRIM(FirstName),' ',TRIM(LastName)) as Physician FROM Physician";
            dataAdapter = new SQLiteDataAdapter(sql, sqliteConn);
            DataTable dataTable = new DataTable();
            dataAdapter.Fill(dataTable);
            return dataTable;
        }

        /// <summary>
        /// Returns the same display string as LoadPhysicianNameConcat for one id. An unknown id and
        /// any error both give an empty string, so callers cannot tell them apart.
        /// </summary>
        public string LoadLoginPhysicianName(int  physicianID)
        {
            try
            {
                string sql = "SELECT PhysicianID, CONCAT(TRIM(Initial),' ',TRIM(FirstName),' ',TRIM(LastName)) as Physician FROM Physician where physicianID=" + physicianID.ToString();
                dataAdapter = new SQLiteDataAdapter(sql, sqliteConn);
                DataTable dataTable = new DataTable();
                dataAdapter.Fill(dataTable);
                 if (dataTable.Rows.Count>0)
                {
                   // PhysicianID is the primary key, so at most one row can match.
                   return dataTable.Rows[0]["Physician"].ToString();
                }
                else
                {
                    return "";
                }

            }
            catch
            {
                return "";
            }
        }

        public DataTable LoadPatient()
        {
            string sql = "SELECT * FROM Patient";
            dataAdapter = new SQLiteDataAdapter(sql, sqliteConn);
            DataTable dataTable = new DataTable();
            dataAdapter.Fill(dataTable);
            return dataTable;
        }
        public DataTable LoadPatientID(int PatientID)
        {
            string sql = "SELECT * FROM Patient where PatientID="+PatientID.ToString();
            dataAdapter = new SQLiteDataAdapter(sql, sqliteConn);
            DataTable dataTable = new DataTable();
            dataAdapter.Fill(dataTable);
            return dataTable;
        }

        /// <summary>
        /// Reads the patient title list, including the defaults seeded by CreateTable when it found
        /// the table empty.
        /// </summary>
        public DataTable LoadInitalPat()
        {
            string sql = "SELECT * FROM InitialPat";
            dataAdapter = new SQLiteDataAdapter(sql, sqliteConn);
            DataTable dataTable = new DataTable();
            dataAdapter.Fill(dataTable);
            return dataTable;
        }

        public DataTable LoadInitialDoc()
        {
            string sql = "SELECT * FROM InitialDoc";
            dataAdapter = new SQLiteDataAdapter(sql, sqliteConn);
            DataTable dataTable = new DataTable();
            dataAdapter.Fill(dataTable);
            return dataTable;
        }

        /// <summary>
        /// Initial is the primary key of InitialDoc, so adding a title that already exists throws
        /// from ExecuteNonQuery instead of returning 0. On success the result is 1.
        /// </summary>
        public int AddInitialDoc(string initial)
        {
            var insertCommand = new SQLiteCommand(
                  "INSERT INTO InitialDoc (Initial) VALUES (@Initial)",
                  sqliteConn
                  );
            insertCommand.Parameters.AddWithValue("@Initial", initial);
            return insertCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Matches the exact stored text; returns 0 when no title equals it.
        /// </summary>
        public int DeleteInitialDoc(string initial)
        {
            var deleteCommand = new SQLiteCommand(
                  "DELETE FROM InitialDoc where initial=@Initial",
                  sqliteConn
                  );
            deleteCommand.Parameters.AddWithValue("@Initial", initial);
            return deleteCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Like AddInitialDoc but for InitialPat: a duplicate title throws, and a new one returns
        /// 1.
        /// </summary>
        public int AddInitiaPat(string initial)
        {
            var insertCommand = new SQLiteCommand(
                  "INSERT INTO InitialPat (Initial) VALUES (@Initial)",
                  sqliteConn
                  );
            insertCommand.Parameters.AddWithValue("@Initial", initial);
            return insertCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Deletes from InitialPat by exact text and returns 0 when nothing matched.
        /// </summary>
        public int DeleteInitialPay(string initial)
        {
            var deleteCommand = new SQLiteCommand(
                  "DELETE FROM InitialPat where initial=@Initial",
                  sqliteConn
                  );
            deleteCommand.Parameters.AddWithValue("@Initial", initial);
            return deleteCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns 1 on success. A repeated first and last name pair or HN breaks a UNIQUE rule and
        /// throws. The new PatientId comes from AUTOINCREMENT and is not returned.
        /// </summary>
        public  int AddPatient( string initial, string firstName, string lastName,string birthDate,string  HN)
        {
            var insertCommand = new SQLiteCommand(
                  "INSERT INTO Patient (Initial,FirstName,LastName,BirthDate,HN) VALUES (@Initial,@FirstName, @LastName,@BirthDate,@Hn)",
                  sqliteConn
                  );
            insertCommand.Parameters.AddWithValue("@Initial", initial);
            insertCommand.Parameters.AddWithValue("@FirstName", firstName);
            insertCommand.Parameters.AddWithValue("@LastName", lastName);
            insertCommand.Parameters.AddWithValue("@BirthDate", birthDate);
            insertCommand.Parameters.AddWithValue("@Hn", HN);
            return insertCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Overwrites all five fields of one row. An unknown id returns 0, and values that collide
        /// with another patient's name pair or HN throw.
        /// </summary>
        public int UpdatePatient(int PatientID, string initial, string firstName, string lastName, string birthDate, string HN)
        {
            // The parameters are named, so the order of the AddWithValue calls below does not
            // matter.
            var updateCommand = new SQLiteCommand
                ("UPDATE Patient SET Initial=@Initial,FirstName = @FirstName, LastName = @LastName,BirthDate=@BirthDate,HN=@HN WHERE PatientID = @PatientId",
                sqliteConn
                );
            updateCommand.Parameters.AddWithValue("@Initial", initial);
            updateCommand.Parameters.AddWithValue("@PatientId", PatientID);
            updateCommand.Parameters.AddWithValue("@FirstName", firstName);
            updateCommand.Parameters.AddWithValue("@LastName", lastName);
            updateCommand.Parameters.AddWithValue("@BirthDate", birthDate);
            updateCommand.Parameters.AddWithValue("@HN", HN);
            return updateCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns 1 when the row existed and 0 otherwise. AUTOINCREMENT keeps a deleted id from
        /// being handed out again.
        /// </summary>
        public int DeletePatient(int PatientID)
        {
            var deleteCommand = new SQLiteCommand
             ("DELETE FROM Patient WHERE PatientID = @PatientID",
             sqliteConn
             );
            deleteCommand.Parameters.AddWithValue("@PatientID", PatientID);
            return deleteCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Physician has a UNIQUE first and last name pair, so adding the same pair twice throws;
        /// success returns 1.
        /// </summary>
        public int AddPhysician(string initial, string firstName, string lastName)
        {
            var insertCommand = new SQLiteCommand(
                 "INSERT INTO Physician (Initial,FirstName,LastName) VALUES (@Initial,@FirstName, @LastName)",
                 sqliteConn
                 );
            insertCommand.Parameters.AddWithValue("@Initial", initial);
            insertCommand.Parameters.AddWithValue("@FirstName", firstName);
            insertCommand.Parameters.AddWithValue("@LastName", lastName);
            
            return insertCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Overwrites the title and both names of one physician. It returns 0 for an unknown id and
        /// throws if the new name pair already belongs to another row.
        /// </summary>
        public int UpdatePhysician(int PhysicianID, string initial, string firstName, string lastName)
        {
            var updateCommand = new SQLiteCommand
                ("UPDATE Physician SET Initial=@Initial,FirstName = @FirstName, LastName = @LastName WHERE PhysicianID = @PhysicianID",
                sqliteConn
                );
            updateCommand.Parameters.AddWithValue("@PhysicianID", PhysicianID);
            updateCommand.Parameters.AddWithValue("@Initial", initial);
            updateCommand.Parameters.AddWithValue("@FirstName", firstName);
            updateCommand.Parameters.AddWithValue("@LastName", lastName);
            return updateCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns the number of rows removed, which is 0 or 1 because PhysicianID is the primary
        /// key.
        /// </summary>
        public int DeletePhysician(int PhysicianID)
        {
            var deleteCommand = new SQLiteCommand
             ("DELETE FROM Physician WHERE PhysicianID = @PhysicianID",
             sqliteConn
             );
            deleteCommand.Parameters.AddWithValue("@PhysicianID", PhysicianID);
            return deleteCommand.ExecuteNonQuery();
        }


        /// <summary>
        /// Returns a one-row table with a single column named "rows". For example, "Patient" runs
        /// SELECT count(*) as rows FROM "Patient".
        /// </summary>
        public DataTable CountTableRows(string tableName)
        {
            // Wrapping the name in double quotes and doubling any embedded quote keeps it one
            // identifier, so a"b becomes "a""b". A null name is replaced before Replace is called,
            // so that call does not throw.
            string sql = "SELECT count(*) as rows FROM \"" + (tableName ?? "").Replace("\"", "\"\"") + "\"";
            dataAdapter = new SQLiteDataAdapter(sql, sqliteConn);
            DataTable dataTable = new DataTable();
            dataAdapter.Fill(dataTable);
            return dataTable;
        }

    }
}
