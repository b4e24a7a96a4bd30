/*
 * Applies SQL upgrade script files to a SQL Server database over ODBC, with one transaction per
 * file. The constructor prepares the connection; StartUpgrade collects and sorts the matching
 * files, opens the connection, splits each file into statements, runs them, and records the file's
 * index in a settings row before committing. Any exception ends the run: the open transaction is
 * rolled back, earlier files stay committed, and the connection is closed.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.Odbc;
using System.IO;

namespace BrilaNor
{
    class Upgrade
    {
        string dirPath;
        string[] files;
        string connString;
        OdbcConnection dbConn;

        public Upgrade()
        {
            // Major version 5 selects the Native Client 10.0 ODBC driver and later versions select
            // 11.0; all other connection settings are the same.
            if (System.Environment.OSVersion.Version.Major == 5)                                                               //Xp
                connString = "Driver={SQL Server Native Client 10.0};Server=localhost\\SOLRIRA;Database=SOLRIRA;Uid=DB_USER_PLACEHOLDER;Pwd=DB_PASSWORD_PLACEHOLDER;";
            else
                connString = "Driver={SQL Server Native Client 11.0};Server=localhost\\SOLRIRA;Database=SOLRIRA;Uid=DB_USER_PLACEHOLDER;Pwd=DB_PASSWORD_PLACEHOLDER;";  //Vista+
            // The connection is only created here; StartUpgrade opens it and closes it in its
            // finally block.
            dbConn = new OdbcConnection(connString);
        }

        /// <summary>
        /// Arbeitsprinzip des DBUpdate: Einlesen der zu durchgehenden Dateien aus dem angegebenen Basispfad, einlesen des ersten Update, einspielen des ersten Update, Update der Datenbank-Version, einlesen des zweiten Updates, ......
        /// </summary>
        public void StartUpgrade(string dirPath,bool searchAll)
        {
            this.dirPath = dirPath;
            OdbcTransaction sqlTrans = null;
            string sqlStr = "";
            try
            {
                #region Vorbereitungen (Alle Dateien einlesen b.ben.)
                Console.WriteLine("Getting Files...");
                if (searchAll==true)
                    files=Directory.GetFiles(dirPath, "DBUpgrade*.sql",SearchOption.AllDirectories);
                else
                    files=Directory.GetFiles(dirPath, "DBUpgrade*.sql",SearchOption.TopDirectoryOnly);
                // Sorting uses the full path, so directory names decide the order first; within a
                // folder "DBUpgrade010.sql" comes before "DBUpgrade2.sql", so equal-width numbers
                // keep numeric order.
                Array.Sort(files);
                Console.WriteLine("..."+files.Length+" Files detected");
                Console.WriteLine("Open Connection...");
                dbConn.Open();
                Console.WriteLine("...opened");
                #endregion

                Console.WriteLine("Start running upgrade scripts:");
                Console.WriteLine("------------------------------");
                string input, path;
                ArrayList dzsql;
                for (int i = 0; i < files.Length; i++)
                {
                    dzsql = new ArrayList();
                    sqlStr = "";
                    path = files[i];
                    Console.WriteLine("DBUpgrade-File: " + path);
                    StreamReader sr = new StreamReader(path);

                    #region Ins Array das einzelne SQl Skript enthält laden
                    // Blank lines and lines starting with "--" are dropped, and a line holding
                    // only ";" closes the current statement, so text after the last such line is
                    // never run.
                    while ((input = sr.ReadLine()) != null)
                    {
                        if (input.Trim().Length > 1 && input.Trim().Substring(0, 2).CompareTo("--") != 0)
                        {
                            sqlStr = sqlStr + input + '\n';
                        }
                        else if (input.Trim().Length == 1 && input.Trim().Substring(0, 1).CompareTo(";") != 0)
                        {
                            sqlStr = sqlStr + input + '\n';
                        }
                        else if (input.Trim().Length == 1 && input.Trim().Substring(0, 1).CompareTo(";") == 0)
                        {
                            dzsql.Add(sqlStr);
                            sqlStr = "";
                        }
                    }
                    sr.Close();
                    #endregion

                    // Because each file gets its own transaction, a failing file rolls back only
                    // its own statements.
                    sqlTrans = dbConn.BeginTransaction(IsolationLevel.ReadCommitted);
                    OdbcCommand sqlCmd = new OdbcCommand("", dbConn, sqlTrans);
                    #region Datenbank-Anweisungen Ausführen
                    for (int k = 0; k < dzsql.Count; k++)
                    {
                        sqlCmd.CommandText = dzsql[k].ToString();
                        sqlCmd.ExecuteNonQuery();
                    }
                    #endregion

                    #region Datenbank Version Updaten
                    // Stores the file's zero-based position in the sorted list, for example 2
                    // after the third file, inside the same transaction as its statements.
                    sqlCmd = new OdbcCommand("update RHEinstellung set int=" + i + " where id=20", dbConn, sqlTrans);
                    sqlCmd.ExecuteNonQuery();
                    #endregion

                    sqlTrans.Commit();
                    // Cleared so the catch block does not roll back a transaction that has already
                    // been committed.
                    sqlTrans = null;
                }
                Console.WriteLine("Upgrade successful!");
            }
            catch (Exception e)
            {
                try
                {
                    // If the rollback itself throws, the connection is closed and reopened, and
                    // the finally block closes the new connection.
                    if (sqlTrans != null) { sqlTrans.Rollback(); Console.WriteLine("Rollback"); }
                }
                catch (Exception)
                {
                    try
                    {
                        dbConn.Close();
                        dbConn = new OdbcConnection(connString);
                        dbConn.Open();
                    }
                    catch (Exception r2)
                    {
                        Console.WriteLine(r2.Message);
                    }
                }

                // The error is printed and the method returns normally, so the caller never sees
                // the exception.
                Console.WriteLine(e.Message);
            }
            finally
            {
                dbConn.Close();
            }
        }

    }
}
