/*
 * A command-line driver whose first argument picks the action and whose second is always the
 * profile file path. "save" builds a profile from the remaining arguments and writes it out as
 * XML. Every other action reads that file back into a BackupProfile and passes it to BackupUtils.
 * The result is printed to the console. Backup asks the server for its table list, while restore
 * takes the table names from the .dat files in the given directory.
 */
using System;
using System.IO;
using System.Linq;
using TorraDex.SqlAzureBackup.Client.Code;

namespace Example
{
    /// <summary>
    /// save PROFILE SERVER CATALOG USER PASSWORD | check PROFILE | tables PROFILE |
    /// backup PROFILE DIR | restore PROFILE DIR
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Set before any library call, so that BackupUtils messages reach the console from the
            // start.
            BackupUtils.Logger = Console.WriteLine;
            if (args[0] == "save")
            {
                var saved = new BackupProfile { Server = args[2], Catalog = args[3], User = args[4], Password = args[5] };
                File.WriteAllText(args[1], saved.AsXmlString());
                return;
            }
            // An action name that matches no case below still reads this profile and then does
            // nothing.
            var prof = File.ReadAllText(args[1]).AsObjectFromXml<BackupProfile>();
            switch (args[0])
            {
                case "check":
                    Console.WriteLine(BackupUtils.CheckConnection(prof));
                    break;
                case "tables":
                    Console.WriteLine(string.Join(Environment.NewLine, BackupUtils.GetTables(prof)));
                    break;
                case "backup":
                    if (BackupUtils.CheckPrerequisites("bcp"))
                    {
                        Console.WriteLine(BackupUtils.BackupDatabase(args[2], prof, BackupUtils.GetTables(prof)));
                    }
                    break;
                case "restore":
                    if (BackupUtils.CheckPrerequisites("bcp"))
                    {
                        // Only the top level of the directory is searched, and each file name
                        // minus its extension is a table: DIR/a.dat gives "a". Backup writes into
                        // a dated subfolder, so DIR here must be that folder and not the backup
                        // root.
                        var tables = Directory.GetFiles(args[2], "*.dat").Select(Path.GetFileNameWithoutExtension);
                        Console.WriteLine(BackupUtils.RestoreDatabase(args[2], prof, tables));
                    }
                    break;
            }
        }
    }
}
