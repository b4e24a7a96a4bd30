/*
 * Integration tests that run two console programs in-process against a live SQL Server database
 * over ODBC, then check the console output and the resulting tables. Each test writes .sql files
 * into a fresh temp folder and passes that path to the program's entry point. Some tests also pass
 * a subfolder flag. Afterwards the tests query the database through Scalar and Count. All tests
 * share one database and drop their tables before running.
 */
using System;
using System.Data.Odbc;
using System.IO;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests
{
    public class ProgramTests
    {
        const string ImportProgram = "PelsaLia";
        const string UpgradeProgram = "BrilaNor";
        const string ConnString = "Driver={SQL Server Native Client 11.0};Server=localhost\\SOLRIRA;Database=SOLRIRA;Uid=importuser;Pwd=<password>;";

        /// <summary>Startet das Programm über seinen Einsprungspunkt und liefert die Konsolenausgabe</summary>
        static string Run(string program, params string[] args)
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            // Main takes one string array, so args is wrapped in an object array. An exception
            // from the program surfaces as TargetInvocationException, after the finally block has
            // restored the console.
            try { Assembly.Load(program).EntryPoint.Invoke(null, new object[] { args }); }
            finally { Console.SetOut(console); }
            return output.ToString();
        }

        static object Scalar(string sql)
        {
            using var conn = new OdbcConnection(ConnString);
            conn.Open();
            return new OdbcCommand(sql, conn).ExecuteScalar();
        }

        static string Folder(params (string name, string sql)[] files)
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            foreach (var (name, sql) in files)
            {
                string path = Path.Combine(dir, name);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, sql);
            }
            return dir;
        }

        /// <summary>
        /// A missing table makes this query throw OdbcException, which the tests use as the check
        /// that a table was never created.
        /// </summary>
        static int Count(string table) => Convert.ToInt32(Scalar("select count(*) from " + table));

        static void ImportSettings()
        {
            Scalar("drop table if exists RHEinstellung, upg_1, upg_2, upg_other");
            // Seeds settings row id 20 with value -1, the starting point for the version checks in
            // the upgrade tests.
            string output = Run(ImportProgram, Folder(("settings.sql", "create table RHEinstellung (id int, \"int\" int)\n;\ninsert into RHEinstellung values (20, -1)\n;\n")), "0");
            Assert.Contains("Import successful!", output);
        }

        [Fact]
        public void Import_RunsTopFolderWith0_AndSubfoldersWith1()
        {
            string dir = Folder(
                ("a.sql", "-- Tabelle a\ncreate table imp_a (x int)\n;\n\ninsert into imp_a values (1)\n;\ninsert into imp_a values (2)\n;\n"),
                ("b.sql", "create table imp_b (x int)\n;\n-- nichts\n"),
                ("sub/c.sql", "create table imp_c (x int)\n;\n"));
            Scalar("drop table if exists imp_a, imp_b, imp_c");

            Assert.Contains("Import successful!", Run(ImportProgram, dir, "0"));
            Assert.Equal(2, Count("imp_a"));
            // imp_b exists but is empty, so a trailing comment after the last semicolon line does
            // not fail the import.
            Assert.Equal(0, Count("imp_b"));
            // With flag "0", sub/c.sql is skipped and imp_c is never created.
            Assert.Throws<OdbcException>(() => Count("imp_c"));

            // Dropping these tables lets the second run recreate them. A count of 2 in imp_a then
            // shows that a.sql ran exactly once more.
            Scalar("drop table imp_a, imp_b");
            Assert.Contains("Import successful!", Run(ImportProgram, dir, "1"));
            Assert.Equal(2, Count("imp_a"));
            Assert.Equal(0, Count("imp_c"));
        }

        [Fact]
        public void Import_FailingStatement_RollsBackFile()
        {
            Scalar("drop table if exists imp_f");
            string output = Run(ImportProgram, Folder(("f.sql", "create table imp_f (x int)\n;\ninsert into imp_missing values (1)\n;\n")), "0");

            Assert.Contains("Rollback", output);
            Assert.Contains("imp_missing", output);
            Assert.DoesNotContain("Import successful!", output);
            // imp_f was created in the same file as the failing insert, yet it is absent, so the
            // whole file was rolled back.
            Assert.Throws<OdbcException>(() => Count("imp_f"));
        }

        [Fact]
        public void Upgrade_AppliesUpgradesInNameOrder_AndRecordsVersion()
        {
            ImportSettings();
            // The files are listed out of order. DBUpgrade2 inserts into upg_1, so it only
            // succeeds if DBUpgrade1 runs first. other.sql does not match the DBUpgrade name and
            // is skipped.
            string output = Run(UpgradeProgram, Folder(
                ("DBUpgrade2.sql", "insert into upg_1 values (2)\n;\n"),
                ("DBUpgrade1.sql", "create table upg_1 (x int)\n;\n"),
                ("other.sql", "create table upg_other (x int)\n;\n")));

            Assert.Contains("Upgrade successful!", output);
            Assert.Equal(1, Count("upg_1"));
            Assert.Throws<OdbcException>(() => Count("upg_other"));
            // From -1, applying both files leaves 1, one step per applied file.
            Assert.Equal(1, Convert.ToInt32(Scalar("select \"int\" from RHEinstellung where id=20")));
        }

        [Fact]
        public void Upgrade_FailingStatement_RollsBackFile_AndKeepsVersion()
        {
            ImportSettings();
            string output = Run(UpgradeProgram, Folder(
                ("DBUpgrade1.sql", "create table upg_1 (x int)\n;\n"),
                ("DBUpgrade2.sql", "create table upg_2 (x int)\n;\ninsert into upg_missing values (1)\n;\n")));

            Assert.Contains("Rollback", output);
            Assert.DoesNotContain("Upgrade successful!", output);
            // upg_1 exists, so DBUpgrade1 stayed committed when DBUpgrade2 failed, and the version
            // stays at 0 for that one file.
            Assert.Equal(0, Count("upg_1"));
            Assert.Throws<OdbcException>(() => Count("upg_2"));
            Assert.Equal(0, Convert.ToInt32(Scalar("select \"int\" from RHEinstellung where id=20")));
        }

        [Theory]
        [InlineData(ImportProgram)]
        [InlineData(UpgradeProgram)]
        public void Help_PrintsParametersOnly(string program)
        {
            // The comparison is exact, so the trailing space and the "\n" ending must match for
            // both programs.
            Assert.Equal("### DBUpgrade ###\nParameters [0]...Directorypath  [1]...Include Subdirectories (0...No / 1...Yes) \n", Run(program, "/?"));
        }
    }
}
