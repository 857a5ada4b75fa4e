using System;
using System.Data;
using ClassSqlite;

namespace ClassSqliteExample
{
    // Creates or opens the database given on the command line, adds a physician and a patient,
    // and prints the physician names, the patients and the row count of each table.
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("usage: ClassSqliteExample.exe <database path>");
                return 2;
            }
            using (CSqlite db = new CSqlite())
            {
                Console.WriteLine(db.CreateTable(args[0]));
                Console.WriteLine("physicians added: " + db.AddPhysician("นพ.", "Somchai", "Jaidee"));
                Console.WriteLine("patients added: " + db.AddPatient("นาง", "Malee", "Suksan", "1980-05-17", "HN0001"));
                foreach (DataRow row in db.LoadPhysicianNameConcat().Rows)
                    Console.WriteLine("physician " + row["PhysicianID"] + ": " + row["Physician"]);
                foreach (DataRow row in db.LoadPatient().Rows)
                    Console.WriteLine("patient " + row["PatientId"] + ": " + row["Initial"] + " " + row["FirstName"] + " " + row["LastName"] + ", born " + row["BirthDate"] + ", " + row["HN"]);
                foreach (string table in new[] { "Patient", "Physician", "InitialDoc", "InitialPat" })
                    Console.WriteLine(table + " rows: " + db.CountTableRows(table).Rows[0]["rows"]);
            }
            return 0;
        }
    }
}
