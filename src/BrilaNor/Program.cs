/*
 * Reads the command line to choose a scripts directory and whether its subdirectories are
 * searched, then hands both to Upgrade.StartUpgrade and ends.
 */
using System;

namespace BrilaNor
{
    class Program
    {
        /// <summary>
        /// Einsprungspunkt in die Anwendung
        /// </summary>
        /// <param name="args">Optional das Basisverzeichnis der Updates und ob Unterverzeichnisse einbezogen werden</param>
        static void Main(string[] args)
        {
            // Keeps true unless Boolean.TryParse overwrites it, which only happens when the second
            // argument is neither "0" nor "1".
            bool checkSubDirs=true;

            Upgrade upgrade = new Upgrade();

            System.Console.WriteLine("### DBUpgrade ###");

            // With exactly one argument, that argument is the directory and subdirectories are
            // always searched; "/?" prints the usage text instead.
            if (args.Length == 1)
            {
                if (args[0].Trim() == "/?")
                {
                    System.Console.WriteLine("Parameters [0]...Directorypath  [1]...Include Subdirectories (0...No / 1...Yes) ");
                    return;
                }
                upgrade.StartUpgrade(args[0],true);
                return;
            }
            if (args.Length == 2)
            {
                // The second argument accepts "0" or "1", or anything Boolean.TryParse reads such
                // as "false"; any other value falls back to including subdirectories.
                if (args[1].Trim() == "0" || args[1].Trim() == "1")
                    upgrade.StartUpgrade(args[0],args[1].Trim() == "1");
                else if (Boolean.TryParse(args[1],out checkSubDirs))
                    upgrade.StartUpgrade(args[0],checkSubDirs);
                else
                    upgrade.StartUpgrade(args[0],true);
                return;
            }
            // No arguments, or more than two, use the default install folder; on 64-bit systems
            // with a major version other than 5, it is resolved under the 32-bit Program Files
            // folder.
            if (System.Environment.OSVersion.Version.Major == 5)    //Xp or like
                upgrade.StartUpgrade(System.Environment.GetFolderPath(
                    System.Environment.SpecialFolder.ProgramFiles)+
                    "\\VELTADEX\\TallaVel\\Datenbank-Upgrade\\MSSQL",true);
            else
                if (System.Environment.Is64BitOperatingSystem)
                    upgrade.StartUpgrade(System.Environment.GetFolderPath(
                        System.Environment.SpecialFolder.ProgramFilesX86) +
                        "\\VELTADEX\\TallaVel\\Datenbank-Upgrade\\MSSQL",true);
                else
                    upgrade.StartUpgrade(System.Environment.GetFolderPath(
                        System.Environment.SpecialFolder.ProgramFiles) +
                        "\\VELTADEX\\TallaVel\\Datenbank-Upgrade\\MSSQL",true);

        }
    }
}
