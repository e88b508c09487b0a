/*
 * Checks DTCLookupCreator and ProtocolDBCreator against SQLite. The lookup and MySQL-style tests
 * write plain .acp files to a new temp folder and run the creator on an in-memory connection, and
 * the file test builds an .sdf file. Rows then reads the results back as one pipe-joined string
 * per row, for comparison with the expected rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using MelbeBex.Common.Protocol;
using Microsoft.Data.Sqlite;
using Xunit;

namespace MelbeBex.Common.Tests
{
    public class DatabaseTests
    {
        /// <summary>
        /// Takes name and text pairs and writes one file per pair; an odd count throws
        /// IndexOutOfRangeException on the last name.
        /// </summary>
        private static string Folder(params string[] namesAndTexts)
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            for (int i = 0; i < namesAndTexts.Length; i += 2)
            {
                File.WriteAllText(Path.Combine(folder, namesAndTexts[i]), namesAndTexts[i + 1]);
            }
            return folder;
        }

        private static List<string> Rows(DbConnection connection, string sql)
        {
            List<string> rows = new List<string>();
            // Opens only a closed connection: an in-memory SQLite database lives only while its
            // connection is open, so reopening after a creator closed it would show an empty
            // database.
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }
            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                using (DbDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        object[] values = new object[reader.FieldCount];
                        reader.GetValues(values);
                        // Values are joined with "|", so a row reads as
                        // "9001s|P0100|P0100|E|1|2|3|4|5".
                        rows.Add(string.Join("|", values));
                    }
                }
            }
            return rows;
        }

        [Fact]
        public void DTCLookupCreator_LoadsEachFileAndItsLines()
        {
            // The first file has a "#" line, a blank line, a nine-field line and a tab-separated
            // line with two fields, so the test covers skipped lines, tabs as separators, a
            // dropped ninth value and missing fields stored as 0.
            string folder = Folder("9001s.acp", "# raw show type part fault fi ff tech\nP0100 P0100 E 1 2 3 4 5 6\n\nP0200\tP0200\n",
                "9002s.acp", "U0001 U0001 C 7 8 9 10 11\n");
            using (SqliteConnection connection = new SqliteConnection("Data Source=:memory:"))
            {
                // Two files give two messages.
                Assert.Equal(2, new DTCLookupCreator().CreateDatabase(folder, connection).Count);
                Assert.Equal(new[]
                {
                    "9001s|P0100|P0100|E|1|2|3|4|5",
                    "9001s|P0200|P0200|0|0|0|0|0|0",
                    "9002s|U0001|U0001|C|7|8|9|10|11",
                }, Rows(connection, "SELECT l.Name, i.DTC_Raw, i.DTC_Show, i.DTC_Type, i.Part_Link, i.Fault_Link, i.Fi_Group, i.Ff_Group, i.Tech_Info " +
                    "FROM DTCLookupItems i JOIN DTCLookup l ON l.Id = i.DTCLookup_Id ORDER BY l.Name, i.DTC_Raw"));
            }
        }

        [Fact]
        public void CreateMySqlOBDProtocolDatabase_KeepsHeaderAndNonFunctionLines()
        {
            // P1 keeps its first "#" line and its S, R and IDT lines but drops A, WR, T, C, D, E,
            // the later "#" line and the blank line; 9001s.acp keeps no line and gets no row.
            string folder = Folder("P1.acp", "# P1\nA p12 x\nS GUIDE1\n# note\nWR x\nR 9001s x\nT p13\nC 9002s\nD x\nE 1\nIDT x SUB1\n\n",
                "9001s.acp", "P0100 P0100\n", "9003s.acp", "R 9003s x\n");
            using (SqliteConnection connection = new SqliteConnection("Data Source=:memory:"))
            using (ProtocolDBCreator creator = new ProtocolDBCreator())
            {
                // No messages are expected for these files.
                Assert.Empty(creator.CreateMySqlOBDProtocolDatabase(folder, connection));
                Assert.Equal(new[] { "9003s|R 9003s x\n", "P1|# P1\nS GUIDE1\nR 9001s x\nIDT x SUB1\n" },
                    Rows(connection, "SELECT Name, Data FROM obdprotocol ORDER BY Name"));
            }
        }

        [Fact]
        public void ProtocolDBCreator_WritesProtocolFileAndSkipsDuplicates()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".sdf");
            using (ProtocolDBCreator creator = new ProtocolDBCreator())
            {
                // The SqlCe classes read only "Data Source", so the password does not stop a plain
                // SqliteConnection from opening the file below.
                creator.CreateDatabase(path, "secret", false);
                creator.InsertProtocol("P1", "first");
                // The duplicate name is skipped: P1 keeps "first" and P2 is still inserted after
                // it.
                creator.InsertProtocol("P1", "duplicate");
                creator.InsertProtocol("P2", "second");
            }
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + path))
            {
                Assert.Equal(new[] { "P1|first", "P2|second" }, Rows(connection, "SELECT Prot, Protokoll FROM Protocol ORDER BY Prot"));
            }

            ProtocolDBCreator failed = new ProtocolDBCreator();
            // The directory does not exist, so SQLite cannot create the file; Dispose runs
            // afterwards, after a create that failed.
            Assert.Throws<SqliteException>(() => failed.CreateDatabase(Path.Combine(path + ".missing", "p.sdf"), "secret", false));
            failed.Dispose();
        }
    }
}
