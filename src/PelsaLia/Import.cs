/*
 * Runs every .sql script in a directory against a SQL Server database over ODBC, with one
 * transaction per file. The constructor only builds the connection. StartImport collects and sorts
 * the script paths, opens the connection, splits each file into statements, runs them in order and
 * commits. Its finally block closes the connection whatever happens. The first failure stops the
 * whole run, so files sorted before the failing one stay committed while the failing file is
 * rolled back.
 */
using System;
using System.Data.Odbc;
using System.IO;
using System.Collections;

namespace PelsaLia
{
    class Import 
    {
        private string dirPath;
        private string[] files;
        private string connString;
        private OdbcConnection dbConn;

        /// <summary>
        /// Picks the Native Client 10.0 driver when the OS major version is 5 and 11.0 otherwise;
        /// the connection is created here but not opened.
        /// </summary>
        public Import()
        {
            if (Environment.OSVersion.Version.Major == 5)
            {
                connString = "Driver={SQL Server Native Client 10.0};Server=localhost\\SOLRIRA;Database=SOLRIRA;Uid=importuser;Pwd=<password>;";
            }
            else
            {
                connString = "Driver={SQL Server Native Client 11.0};Server=localhost\\SOLRIRA;Database=SOLRIRA;Uid=importuser;Pwd=<password>;";
            }
            dbConn = new OdbcConnection(connString);
        }

        public void StartImport(string dirPath, bool searchAll)
        {
            this.dirPath = dirPath;
            OdbcTransaction transaction = null;
            string line_carry = "";

            try
            {
                
                Console.WriteLine("Getting Files...");
                if (searchAll == false)
                {
                    files = Directory.GetFiles(dirPath, "*.sql", SearchOption.TopDirectoryOnly);
                }
                else
                {
                    files = Directory.GetFiles(dirPath, "*.sql", SearchOption.AllDirectories);
                }
                // Sorting sets the run order by path, so scripts named with ascending prefixes run
                // in that order.
                Array.Sort(files);
                Console.WriteLine("..." + files.Length + " Files detected");

                Console.WriteLine("Open Connection...");
                dbConn.Open();
                Console.WriteLine("...opened");

                Console.WriteLine("Start running import scripts:");
                Console.WriteLine("------------------------------");
                ArrayList list;
                string line;
                for (int i = 0; i < files.Length; i++)
                {
                    list = new ArrayList();
                    line_carry = "";
                    string filePath = files[i];
                    Console.WriteLine("Import-File: " + filePath);
                    StreamReader sr = new StreamReader(filePath);
                    while ((line = sr.ReadLine()) != null)
                    {
                        // After trimming, lines that are blank or start with "--" are dropped and
                        // other lines accumulate. A line holding only ";" ends a statement, so
                        // "INSERT INTO t", "VALUES (1)", ";" yields "INSERT INTO t\nVALUES (1)\n".
                        // Text after the last such line is never added to the list.
                        if ((line.Trim().Length > 1) && (line.Trim().Substring(0, 2).CompareTo("--") != 0) && (line != null))
                        {
                            line_carry += line + '\n';
                        }
                        else if ((line.Trim().Length == 1) && (line.Trim().Substring(0, 1).CompareTo(";") != 0))
                        {
                            line_carry += line + '\n';
                        }
                        else if ((line.Trim().Length == 1) && (line.Trim().Substring(0, 1).CompareTo(";") == 0))
                        {
                            list.Add(line_carry);
                            line_carry = "";
                        }
                    }
                    sr.Close();

                    // Each file gets its own ReadCommitted transaction, and every statement of
                    // that file runs inside it.
                    transaction = dbConn.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
                    OdbcCommand cmd = new OdbcCommand("", dbConn, transaction);

                    for(int j = 0; j < list.Count; j++)
                    {
                        // Empty entries come from two ";" lines in a row and are skipped.
                        if (list[j].ToString() != "")
                        {
                            cmd.CommandText = list[j].ToString();
                            Console.WriteLine(j);
                            Console.WriteLine(list[j].ToString());
                            cmd.ExecuteNonQuery();
                        }
                    }
                    transaction.Commit();
                    // Clearing it after commit keeps the catch block from rolling back a file that
                    // has already been committed.
                    transaction = null;
                }
                Console.WriteLine("Import successful!");
            }
            catch (Exception ex)
            {
                try
                {
                    if (transaction != null)
                    {
                        transaction.Rollback();
                        Console.WriteLine("Rollback");
                    }
                }
                catch (Exception)
                {
                    // If the rollback itself throws, the connection is replaced and reopened; the
                    // finally block then closes it again.
                    try
                    {
                        dbConn.Close();
                        dbConn = new OdbcConnection(connString);
                        dbConn.Open();
                    }
                    catch (Exception ex2)
                    {
                        Console.WriteLine(ex2.Message);
                    }
                }
                Console.WriteLine(ex.Message);
            }
            finally
            {
                dbConn.Close();
            }
        }
    }
}
