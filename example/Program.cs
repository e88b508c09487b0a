/*
 * Packs the obd and dtc folders of plain .acp files into encrypted zips under the output folder,
 * loads them into the process-wide ProtocolProvider and prints each zip's version, file count and
 * modification list. It then reads every obd protocol back from the zip and prints its text,
 * function counts by kind, guide, security algorithms and DTC files. Next it writes protocols.sdf
 * through ProtocolDBCreator and disposes the provider. With a third argument it fills MySQL tables
 * straight from the plain folders and prints their rows.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using Ionic.Zip;
using MelbeBex.Common.External.Security;
using MelbeBex.Common.Protocol;
using MySqlConnector;

namespace MelbeBex.Common.Example
{
    /// <summary>
    /// Usage: Example ACP_FOLDER OUT_FOLDER [MYSQL_CONNECTION_STRING]. ACP_FOLDER holds obd/ and
    /// dtc/ with plain .acp files.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With fewer than two arguments it prints usage and returns 1; the MySQL connection
            // string is the only optional argument.
            if (args.Length < 2)
            {
                Console.WriteLine("usage: Example ACP_FOLDER OUT_FOLDER [MYSQL_CONNECTION_STRING]");
                return 1;
            }
            string obdFolder = Path.Combine(args[0], "obd");
            string dtcFolder = Path.Combine(args[0], "dtc");
            // Pack saves its zips into this folder, so it has to exist first; CreateDirectory does
            // nothing when it is already there.
            Directory.CreateDirectory(args[1]);
            ProtocolProvider provider = ProtocolProvider.Instance;

            // Pack returns the zip path it has just saved, so each zip is written before
            // LoadACPZip opens it.
            provider.LoadACPZip(ProtocolTypes.OBD, Pack(obdFolder, Path.Combine(args[1], "obd.zip")));
            provider.LoadACPZip(ProtocolTypes.DTC, Pack(dtcFolder, Path.Combine(args[1], "dtc.zip")));
            foreach (ProtocolTypes type in new[] { ProtocolTypes.OBD, ProtocolTypes.DTC })
            {
                ProtocolProvider.ACZipInfo info = provider.GetZipInfo(type);
                Console.WriteLine(type + " zip: version " + info.Version + ", " + info.NumFiles + " files");
                // These lines come from the files_dt.txt entry that Pack writes.
                provider.GetLastModInfo(type).ForEach(line => Console.WriteLine("  modified: " + line));
            }

            // Names are taken from the plain folder without extension, since the provider finds an
            // entry with or without ".acp".
            List<string> names = Directory.GetFiles(obdFolder, "*.acp").Select(Path.GetFileNameWithoutExtension).OrderBy(s => s).ToList();
            foreach (string name in names)
            {
                string data = provider.GetOBDProtocolData(name);
                Console.WriteLine();
                Console.WriteLine("Protocol " + name + ":");
                Console.Write(data);
                // An empty list marks an ordinary protocol; otherwise the functions come from the
                // sub-protocols it names, and true yields more of them (four against three in the
                // tests).
                List<string> subProtocols = provider.GetOBDProtocolsReferedToInISIProtocol(data);
                List<OBDFunction> functions;
                if (subProtocols.Count > 0)
                {
                    Console.WriteLine("  ISI protocol of: " + string.Join(", ", subProtocols));
                    functions = provider.GetAllOBDFunctionsFromISIProtocol(data, true);
                }
                else
                {
                    functions = provider.GetAllOBDFunctionsFromProtocolDataForDetailedList(data);
                }
                // Groups by runtime class name, so a protocol with two adjust lines prints
                // "AdjustFunction: 2".
                foreach (IGrouping<string, OBDFunction> kind in functions.GroupBy(f => f.GetType().Name))
                {
                    Console.WriteLine("  " + kind.Key + ": " + kind.Count());
                }
                Console.WriteLine("  guide: " + provider.GetGuideUsedByProtocol(data));
                Console.WriteLine("  security algorithms: " + string.Join(", ", provider.GetSecurityAlgorithmFromProtocolData(data)));
                // FindDTCsUsedInACP can return the same name twice, and then the line is printed
                // twice.
                foreach (string dtc in provider.FindDTCsUsedInACP(data))
                {
                    Console.WriteLine("  DTC " + dtc + (provider.ContainsDTCProtocol(dtc) ? " is in the DTC zip" : " is missing from the DTC zip"));
                }
            }

            string sdf = Path.Combine(args[1], "protocols.sdf");
            // File.Delete does nothing when the file is absent, so a first run passes; otherwise
            // each run starts without the last run's file.
            File.Delete(sdf);
            using (ProtocolDBCreator creator = new ProtocolDBCreator())
            {
                creator.CreateDatabase(sdf, "example", false);
                // Each protocol is read back from the zip, decrypted, inside the using so the
                // creator is still open for every insert.
                names.ForEach(name => creator.InsertProtocol(name, provider.GetOBDProtocolData(name)));
            }
            Console.WriteLine();
            Console.WriteLine("Wrote " + names.Count + " protocols to " + sdf);
            // Disposing releases the zip files; nothing below uses the provider, because the MySQL
            // step reads the plain folders.
            provider.Dispose();

            if (args.Length > 2)
            {
                // PrintRows never opens the connection, so it needs the creator calls before it to
                // have left it open.
                using (MySqlConnection connection = new MySqlConnection(args[2]))
                {
                    PrintMessages("obdprotocol", new ProtocolDBCreator().CreateMySqlOBDProtocolDatabase(obdFolder, connection));
                    PrintRows(connection, "SELECT Name, LENGTH(Data) FROM obdprotocol ORDER BY Name");
                    // DTCLookupCreator reads the plain dtc folder, not the dtc zip.
                    PrintMessages("DTCLookup", new DTCLookupCreator().CreateDatabase(dtcFolder, connection));
                    PrintRows(connection, "SELECT * FROM DTCLookup ORDER BY Id");
                    // Ordering by lookup id and raw code groups each file's items together.
                    PrintRows(connection, "SELECT * FROM DTCLookupItems ORDER BY DTCLookup_Id, DTC_Raw");
                }
            }
            return 0;
        }

        /// <summary>
        /// Writes every .acp file of the folder as an encrypted entry, then files_dt.txt with each
        /// file's name and date.
        /// </summary>
        private static string Pack(string folder, string zipPath)
        {
            List<string> modified = new List<string>();
            using (ZipFile zip = new ZipFile())
            {
                foreach (string file in Directory.GetFiles(folder, "*.acp").OrderBy(s => s))
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        // The header carries swversion, which GetZipInfo reports as the zip
                        // version; the file text becomes the encrypted body.
                        CryptoHandler.SaveFileWithHeader(ms, "<acp><swversion value=\"1.0\"/></acp>", File.ReadAllText(file));
                        // ToArray copies the bytes, so the stream can be disposed while the entry
                        // keeps them.
                        zip.AddEntry(Path.GetFileName(file), ms.ToArray());
                    }
                    // Each line is the file name, a space and its local write time formatted by
                    // "yyyy-MM-dd HH:mm:ss".
                    modified.Add(Path.GetFileName(file) + " " + File.GetLastWriteTime(file).ToString("yyyy-MM-dd HH:mm:ss"));
                }
                // The trailing newline leaves no empty last line in GetLastModInfo, as the
                // provider tests show.
                zip.AddEntry("files_dt.txt", string.Join("\n", modified) + "\n");
                zip.Save(zipPath);
            }
            Console.WriteLine("Packed " + modified.Count + " files into " + zipPath);
            return zipPath;
        }

        private static void PrintMessages(string table, List<string> messages)
        {
            Console.WriteLine();
            Console.WriteLine(table + ": " + messages.Count + " messages");
            messages.ForEach(message => Console.WriteLine("  " + message));
        }

        private static void PrintRows(DbConnection connection, string sql)
        {
            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                using (DbDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        object[] values = new object[reader.FieldCount];
                        reader.GetValues(values);
                        // string.Join prints a DBNull value as an empty field.
                        Console.WriteLine("  " + string.Join(" | ", values));
                    }
                }
            }
        }
    }
}
