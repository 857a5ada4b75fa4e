/*
 * Runs one settings file through ClassConfigureFile, ConfigureWriter and CConfigureReader in turn
 * and prints what each call returns. ClassConfigureFile works on element paths with read, update,
 * create and delete, and each change is printed next to a read-back. ConfigureWriter takes the
 * file through its FilePath property, while CConfigureReader takes it in Load and reads from what
 * it loaded until Unload.
 */
using System;
using LibConfigureFile;

namespace LibConfigureFileExample
{
    // Reads, changes, adds and removes settings in the file given on the command line with each of
    // the three classes, and prints what it reads back.
    static class Program
    {
        static int Main(string[] args)
        {
            // Exactly one argument, the settings file; any other count prints the usage and exits
            // with code 2.
            if (args.Length != 1)
            {
                Console.WriteLine("usage: LibConfigureFileExample.exe <settings.xml>");
                return 2;
            }
            string path = args[0];

            ClassConfigureFile file = new ClassConfigureFile(path);
            Console.WriteLine("ClassConfigureFile");
            Console.WriteLine("  read   /Settings/Pacs/Host: " + file.read("/Settings/Pacs/Host"));
            Console.WriteLine("  update /Settings/Pacs/Host: " + file.update("/Settings/Pacs/Host", "localhost") + ", reads " + file.read("/Settings/Pacs/Host"));
            Console.WriteLine("  create /Settings/Station: " + file.create("/Settings", "Station", "Room 2") + ", reads " + file.read("/Settings/Station"));
            // The read after the delete is printed in quotes, next to accessSucceeded, so that
            // whatever read gives for a removed node, and the flag it leaves, can be seen.
            Console.WriteLine("  delete /Settings/Station: " + file.delete("/Settings/Station") + ", reads \"" + file.read("/Settings/Station") + "\" (accessSucceeded " + file.accessSucceeded + ")");

            IConfigureWriter writer = new ConfigureWriter { FilePath = path };
            Console.WriteLine("ConfigureWriter");
            Console.WriteLine("  write  /Settings/Pacs/Port: " + writer.Write("/Settings/Pacs/Port", "104"));

            IConfigureReader reader = new CConfigureReader();
            Console.WriteLine("CConfigureReader");
            Console.WriteLine("  load: " + reader.Load(path));
            Console.WriteLine("  read   /Settings/Pacs/Port: " + reader.Read("/Settings/Pacs/Port"));
            Console.WriteLine("  read   /Settings/Pacs/Host: " + reader.Read("/Settings/Pacs/Host"));
            // The ?? turns a null from Read into a visible "(null)" instead of an empty print.
            Console.WriteLine("  read   /Settings/Station: " + (reader.Read("/Settings/Station") ?? "(null)"));
            // The port read follows Unload, so the line shows what Read returns once nothing is
            // loaded.
            Console.WriteLine("  unload: " + reader.Unload() + ", then /Settings/Pacs/Port reads " + (reader.Read("/Settings/Pacs/Port") ?? "(null)"));
            return 0;
        }
    }
}
