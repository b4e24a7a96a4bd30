/*
 * Entry point that turns command-line arguments into one Import.StartImport call with a directory
 * path and a subdirectory flag. With no arguments or more than two, it imports a fixed folder
 * under Program Files, searching subfolders. On a 64-bit OS that folder sits under the x86 Program
 * Files, unless the OS major version is 5.
 */
using System;

namespace PelsaLia
{
    class Program
    {
        static void Main(string[] args)
        {
            bool include_sub_directory = true;
            Import import = new Import();
            Console.WriteLine("### DBUpgrade ###");
            if (args.Length == 1)
            {
                // "/?" only prints usage; any other single argument is imported with
                // subdirectories included.
                if (args[0].Trim() == "/?")
                {
                    Console.WriteLine("Parameters [0]...Directorypath  [1]...Include Subdirectories (0...No / 1...Yes) ");
                }
                else
                {
                    import.StartImport(args[0], true);
                }
            }
            else if (args.Length == 2)
            {
                string subDirArg = args[1] == null ? "" : args[1].Trim();
                // The second argument takes "0"/"1" or anything Boolean.TryParse reads, such as
                // "false"; any other value falls back to searching subdirectories.
                if (subDirArg == "0" || subDirArg == "1")
                {
                    import.StartImport(args[0], subDirArg == "1");
                }
                else if (Boolean.TryParse(args[1], out include_sub_directory))
                {
                    import.StartImport(args[0], include_sub_directory);
                }
                else
                {
                    import.StartImport(args[0], true);
                }
            }
            else if (Environment.OSVersion.Version.Major == 5)
            {
                import.StartImport(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\RH-EDV\TallaVel\Datenbank-Import\MSSQL", true);
            }
            else if (Environment.Is64BitOperatingSystem)
            {
                import.StartImport(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\RH-EDV\TallaVel\Datenbank-Import\MSSQL", true);
            }
            else
            {
                import.StartImport(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\RH-EDV\TallaVel\Datenbank-Import\MSSQL", true);
            }
        }
    }
}
