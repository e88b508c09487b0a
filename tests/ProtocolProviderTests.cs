/*
 * Tests ProtocolProvider's shared instance with zips that BuildZip writes in the ACP format with a
 * "2.5" version header. They cover loading, replacing and unloading zips per type, reading
 * entries, waiting for a zip not yet loaded, zip info and line parsing into functions. Dispose
 * unloads every type after each test, so each test starts with nothing loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Ionic.Zip;
using MelbeBex.Common.External.Security;
using MelbeBex.Common.Protocol;
using Xunit;

namespace MelbeBex.Common.Tests
{
    /// <summary>
    /// ProtocolProvider is one instance per process, so every test that loads a zip stays in this
    /// class, where xunit runs them one after another.
    /// </summary>
    public class ProtocolProviderTests : IDisposable
    {
        // Fields counted from 0: 1 pID, 4 sim, 10 help id, 15 text id; R 9: 1 DTC file, 8
        // interpreter; D: 8 interpreter, 15 part, 16 fault, 17 unit.
        private const string AdjustLine = "A p12 x x 3 x x x x x 7 x x x x 101";
        private const string RawLine = "WR x x x 4 x x x x x 8 x x x x 102";
        private const string TestLine = "T p13 x x 5 x x x x x 0 x x x x 103";
        private const string DtcLine = "R 9001s x x x x x x 5";
        /// <summary>
        /// Field 16 is 22, the FaultID that the detailed-list test expects.
        /// </summary>
        private const string RtdLine = "D x x x x x x x 4 x x x x x x 21 22 23";
        /// <summary>
        /// The upper-case "9002S" shows that DTC names found in C lines keep their case; field 4 is
        /// 1 and field 15 is 301.
        /// </summary>
        private const string ActivationLine = "C 9002S x x 1 x x x x x x x x x x 301";

        private static ProtocolProvider Provider
        {
            get { return ProtocolProvider.Instance; }
        }

        /// <summary>
        /// Writes a zip of entries given as name, text pairs: each entry through
        /// CryptoHandler.SaveFileWithHeader, files_dt.txt as plain text.
        /// </summary>
        internal static string BuildZip(params string[] namesAndTexts)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
            using (ZipFile zip = new ZipFile())
            {
                for (int i = 0; i < namesAndTexts.Length; i += 2)
                {
                    // The stream is an in-memory buffer, so it is left undisposed and read with
                    // ToArray.
                    MemoryStream ms = new MemoryStream();
                    if (namesAndTexts[i] == "files_dt.txt")
                    {
                        // leaveOpen keeps the stream usable after the writer is disposed, which
                        // flushes the text into it.
                        using (StreamWriter writer = new StreamWriter(ms, leaveOpen: true)) writer.Write(namesAndTexts[i + 1]);
                    }
                    else
                    {
                        CryptoHandler.SaveFileWithHeader(ms, "<acp><swversion value=\"2.5\"/></acp>", namesAndTexts[i + 1]);
                    }
                    zip.AddEntry(namesAndTexts[i], ms.ToArray());
                }
                zip.Save(path);
            }
            return path;
        }

        /// <summary>
        /// Unloads every type after each test, so no test sees another's zip.
        /// </summary>
        public void Dispose()
        {
            // Unloads every enum value, including types no test loaded.
            foreach (ProtocolTypes type in Enum.GetValues(typeof(ProtocolTypes)))
            {
                Provider.UnloadACPZip(type);
            }
        }

        private static bool IsHeldOpen(string path)
        {
            try
            {
                // Opening with FileShare.None fails with IOException while another handle is open,
                // which shows the provider still holds the zip.
                File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None).Dispose();
                return false;
            }
            catch (IOException)
            {
                return true;
            }
        }

        [Fact]
        public void LoadACPZip_LoadsReplacesAndUnloadsPerType()
        {
            string first = BuildZip("V1.acp", "first");
            string second = BuildZip("V1.acp", "second");
            Provider.LoadACPZip(ProtocolTypes.OBD, first);
            Assert.True(Provider.IsACPZipLoaded(ProtocolTypes.OBD));
            Assert.False(Provider.IsACPZipLoaded(ProtocolTypes.DTC));
            ZipFile loaded = Provider.GetZipUsedForType(ProtocolTypes.OBD);

            // A missing path leaves the loaded zip in place: the same ZipFile object is returned.
            Provider.LoadACPZip(ProtocolTypes.OBD, first + ".missing");
            Assert.Same(loaded, Provider.GetZipUsedForType(ProtocolTypes.OBD));

            Provider.LoadACPZip(ProtocolTypes.OBD, second);
            // Replacing a zip releases the old file and keeps the new one open.
            Assert.False(IsHeldOpen(first));
            Assert.Equal("second", Provider.GetProtocolDataFromZip(ProtocolTypes.OBD, "V1"));
            Assert.True(IsHeldOpen(second));

            Provider.Dispose();
            // Dispose releases the zip file.
            Assert.False(IsHeldOpen(second));

            Provider.UnloadACPZip(ProtocolTypes.OBD);
            Assert.False(Provider.IsACPZipLoaded(ProtocolTypes.OBD));
            Assert.Null(Provider.GetZipUsedForType(ProtocolTypes.OBD));

            // After the file moves into the base directory, loading its old full path still
            // succeeds, so the provider also looks there by file name.
            string inBaseDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.GetFileName(first));
            File.Move(first, inBaseDirectory);
            Provider.LoadACPZip(ProtocolTypes.OBD, first);
            Assert.True(Provider.IsACPZipLoaded(ProtocolTypes.OBD));
            Assert.Equal("first", Provider.GetProtocolDataFromZip(ProtocolTypes.OBD, "V1"));
            Provider.UnloadACPZip(ProtocolTypes.OBD);
            File.Delete(inBaseDirectory);
        }

        [Fact]
        public void GetProtocolDataFromZip_ReadsEntriesWithOrWithoutExtension()
        {
            // One zip serves three types, and an entry is found with or without ".acp"; a missing
            // entry gives "".
            string path = BuildZip("V1.acp", "A p1 line\n", "V2.acp", "WR line");
            Provider.LoadACPZip(ProtocolTypes.OBD, path);
            Provider.LoadACPZip(ProtocolTypes.Parallel, path);
            Provider.LoadACPZip(ProtocolTypes.Blink, path);
            Assert.Equal("A p1 line\n", Provider.GetProtocolDataFromZip(ProtocolTypes.OBD, "V1"));
            Assert.Equal("WR line", Provider.GetProtocolDataFromZip(ProtocolTypes.OBD, "V2.acp"));
            Assert.Equal("", Provider.GetProtocolDataFromZip(ProtocolTypes.OBD, "V3"));
            Assert.Equal("WR line", Provider.GetParallelProtocolData("V2"));
            Assert.Equal("A p1 line\n", Provider.GetBlinkProtocolData("V1"));
        }

        [Fact]
        public async Task GetProtocolDataFromZip_WaitsForItsZipWithoutBlockingOtherTypes()
        {
            string path = BuildZip("V1.acp", "data");
            Provider.LoadACPZip(ProtocolTypes.OBD, path);
            // Parallel is not loaded yet, so this read waits. LongRunning gives each read its own
            // thread, so the blocked one cannot hold up the other.
            Task<string> waiting = Task.Factory.StartNew(() => Provider.GetParallelProtocolData("V1"), TaskCreationOptions.LongRunning);
            await Task.Delay(300);
            Task<string> other = Task.Factory.StartNew(() => Provider.GetOBDProtocolData("V1"), TaskCreationOptions.LongRunning);
            // The OBD read must finish within five seconds while the Parallel read is still
            // waiting.
            Task first = await Task.WhenAny(other, Task.Delay(5000));
            // Captured before Parallel is loaded, because the load releases the waiting read.
            bool waited = !waiting.IsCompleted;
            Provider.LoadACPZip(ProtocolTypes.Parallel, path);
            Assert.Equal("data", await waiting);
            Assert.Same(other, first);
            Assert.True(waited);
            Assert.Equal("data", await other);
        }

        [Fact]
        public void GetProtocolDataFromZip_GivesEmptyForUndecryptableAndFilesDtEntries()
        {
            // files_dt.acp is encrypted and still gives "", as does files_dt.txt; Plain.acp is
            // added unencrypted, so it cannot be decrypted and gives "" too.
            string path = BuildZip("files_dt.acp", "hidden", "files_dt.txt", "V1.acp 2026-12-01");
            using (ZipFile zip = ZipFile.Read(path))
            {
                zip.AddEntry("Plain.acp", "<acp/>\nnot encrypted");
                zip.Save();
            }
            Provider.LoadACPZip(ProtocolTypes.OBD, path);
            Assert.Equal("", Provider.GetProtocolDataFromZip(ProtocolTypes.OBD, "Plain"));
            Assert.Equal("", Provider.GetProtocolDataFromZip(ProtocolTypes.OBD, "files_dt"));
            Assert.Equal("", Provider.GetProtocolDataFromZip(ProtocolTypes.OBD, "files_dt.txt"));
        }

        [Fact]
        public void GetOBDProtocolData_ServesOBDZipWithoutHardwareKey()
        {
            // No licence is on the hardware key, yet the OBD zip is still served by
            // GetOBDProtocolData.
            Provider.LoadACPZip(ProtocolTypes.GWM, BuildZip("P1.acp", "gwm"));
            Provider.LoadACPZip(ProtocolTypes.DieselMax, BuildZip("P1.acp", "dieselmax"));
            Provider.LoadACPZip(ProtocolTypes.OBD, BuildZip("P1.acp", "obd"));
            Assert.Equal("obd", Provider.GetOBDProtocolData("P1"));
        }

        [Fact]
        public void Contains_MatchesEntryNamesOfItsType()
        {
            Provider.LoadACPZip(ProtocolTypes.OBD, BuildZip("V1.acp", "obd"));
            Provider.LoadACPZip(ProtocolTypes.DTC, BuildZip("9001s.acp", "dtc"));
            Assert.True(Provider.ContainsOBDProtocol("V1"));
            Assert.False(Provider.ContainsOBDProtocol("9001s"));
            Assert.True(Provider.ContainsDTCProtocol("9001s"));
            Assert.False(Provider.ContainsDTCProtocol("V1"));
        }

        [Fact]
        public void GetZipInfo_ReadsVersionAndCountsEntries()
        {
            Provider.LoadACPZip(ProtocolTypes.OBD, BuildZip("V1.acp", "a", "V2.acp", "b"));
            ProtocolProvider.ACZipInfo info = Provider.GetZipInfo(ProtocolTypes.OBD);
            Assert.Equal("2.5", info.Version);
            Assert.Equal(2, info.NumFiles);
            Assert.Equal(new[] { "V1.acp", "V2.acp" }, Provider.GetAllFileNamesFromZip(ProtocolTypes.OBD).OrderBy(s => s));
            // Assert.Throws matches the exact type, so an unloaded type must throw Exception
            // itself, not a subclass.
            Assert.Throws<Exception>(() => Provider.GetAllFileNamesFromZip(ProtocolTypes.DTC));
        }

        [Fact]
        public void GetLastModInfo_ReadsFilesDtOfTheTypePassed()
        {
            Provider.LoadACPZip(ProtocolTypes.DTC, BuildZip("9001s.acp", "dtc", "files_dt.txt", "9001s.acp 2026-12-01\n9002s.acp 2026-12-02\n"));
            Assert.Equal(new[] { "9001s.acp 2026-12-01", "9002s.acp 2026-12-02" }, Provider.GetLastModInfo(ProtocolTypes.DTC));
            Provider.LoadACPZip(ProtocolTypes.OBD, BuildZip("V1.acp", "obd"));
            // A zip without files_dt.txt gives an empty list.
            Assert.Empty(Provider.GetLastModInfo(ProtocolTypes.OBD));
        }

        [Fact]
        public void GetAllOBDFunctionsFromProtocol_GroupsAdjustRawAndTestFunctions()
        {
            // An adjust line with TextID 0 is dropped; the zip also has a blank line and "\r\n"
            // endings, which are handled.
            string skipped = "A p14 x x 6 x x x x x 0 x x x x 0";
            Provider.LoadACPZip(ProtocolTypes.OBD, BuildZip("P1.acp", string.Join("\r\n", TestLine, RawLine, skipped, "", AdjustLine)));
            List<OBDFunction> functions = Provider.GetAllOBDFunctionsFromProtocol("P1");
            // Results are grouped by kind, adjust then raw then test, whatever the line order.
            Assert.Equal(new[] { typeof(AdjustFunction), typeof(WRFunction), typeof(AdjustTestFunction) }, functions.Select(f => f.GetType()));
            AdjustFunction adjust = (AdjustFunction)functions[0];
            // pID is field 1, Sim field 4, TempHelpID field 10 and TextID field 15, so the
            // expected values are "p12", 3, 7 and 101.
            Assert.Equal(new object[] { "p12", 3, 101, 7 }, new object[] { adjust.pID, adjust.Sim, adjust.TextID, adjust.TempHelpID });
            Assert.Equal(102, functions[1].TextID);
            Assert.Equal("p13", ((AdjustTestFunction)functions[2]).pID);
        }

        [Fact]
        public void GetAllOBDFunctionsFromProtocolData_ThrowsOnMalformedLines()
        {
            // A non-numeric Sim field throws FormatException; a line with too few fields throws
            // IndexOutOfRangeException.
            Assert.Throws<FormatException>(() => Provider.GetAllOBDFunctionsFromProtocolData("WR x x x y x x x x x 8 x x x x 102"));
            Assert.Throws<IndexOutOfRangeException>(() => Provider.GetAllOBDFunctionsFromProtocolData("T p13 x x 5"));
        }

        [Fact]
        public void GetAllOBDFunctionsFromProtocolDataForDetailedList_AddsDtcRtdAndActivationFunctions()
        {
            List<OBDFunction> functions = Provider.GetAllOBDFunctionsFromProtocolDataForDetailedList(
                string.Join("\n", ActivationLine, RtdLine, DtcLine, AdjustLine));
            // The detailed list adds DTC, RTD and activation functions after the adjust ones,
            // whatever the input order.
            Assert.Equal(new[] { typeof(AdjustFunction), typeof(DTCFunction), typeof(RTDFunction), typeof(ActivationFunction) }, functions.Select(f => f.GetType()));
            Assert.Equal(5, ((DTCFunction)functions[1]).Interpreter);
            Assert.Equal("RTDFunction [Interpreter=4][PartID=21][FaultID=22][UnitID=23]", functions[2].ToString());
            Assert.Equal(new[] { 301, 1 }, new[] { functions[3].TextID, functions[3].Sim });
        }

        [Fact]
        public void GetAllOBDFunctionsFromISIProtocol_CollectsSubProtocolFunctions()
        {
            string isi = "IDT x SUB1\nIDT x SUB2\nIDT x SUB1\n";
            Provider.LoadACPZip(ProtocolTypes.OBD, BuildZip("SUB1.acp", AdjustLine, "SUB2.acp", RawLine + "\n" + DtcLine));
            List<OBDFunction> functions = Provider.GetAllOBDFunctionsFromISIProtocol(isi, false);
            // SUB1 is named twice, so its function appears twice.
            Assert.Equal(new[] { 101, 102, 101 }, functions.Select(f => f.TextID));
            Assert.All(functions, f => Assert.True(f.IsFromISI));
            Assert.Equal(4, Provider.GetAllOBDFunctionsFromISIProtocol(isi, true).Count);
            // The sub-protocol list holds each name once, in order of first mention.
            Assert.Equal(new[] { "SUB1", "SUB2" }, Provider.GetOBDProtocolsReferedToInISIProtocol(isi));
        }

        [Fact]
        public void ProtocolScans_FindDtcsGuideAndSecurityAlgorithms()
        {
            string data = string.Join("\n", DtcLine, ActivationLine, "C 8003s x", "C", DtcLine, "S", "S GUIDE1 x", "S SEQ_A", "S seq_b", "S SEQ_A");
            // Names come from R and C lines, repeats and case kept; "C 8003s x" and a bare "C"
            // give none.
            Assert.Equal(new[] { "9001s", "9002S", "9001s" }, Provider.FindDTCsUsedInACP(data));
            Assert.Equal("GUIDE1", Provider.GetGuideUsedByProtocol(data));
            // With no S line the guide is "".
            Assert.Equal("", Provider.GetGuideUsedByProtocol(AdjustLine));
            // A bare S line and the guide line give no algorithm, and the repeated SEQ_A appears
            // once.
            Assert.Equal(new[] { "SEQ_A", "seq_b" }, Provider.GetSecurityAlgorithmFromProtocolData(data));
        }
    }
}
