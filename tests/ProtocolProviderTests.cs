using System;
using System.IO;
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
    public class ProtocolProviderTests
    {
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
                    MemoryStream ms = new MemoryStream();
                    if (namesAndTexts[i] == "files_dt.txt")
                    {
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

        [Fact]
        public void GetProtocolDataFromZip_ReadsEntriesWithOrWithoutExtension()
        {
            Provider.LoadACPZip(ProtocolTypes.OBD, BuildZip("V1.acp", "A p1 line\n", "V2.acp", "WR line"));
            try
            {
                Assert.Equal("A p1 line\n", Provider.GetProtocolDataFromZip(ProtocolTypes.OBD, "V1"));
                Assert.Equal("WR line", Provider.GetProtocolDataFromZip(ProtocolTypes.OBD, "V2.acp"));
                Assert.Equal("", Provider.GetProtocolDataFromZip(ProtocolTypes.OBD, "V3"));
            }
            finally
            {
                Provider.UnloadACPZip(ProtocolTypes.OBD);
            }
        }
    }
}
