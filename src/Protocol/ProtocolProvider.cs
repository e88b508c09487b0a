/*
 * Keeps one open zip archive per protocol type and serves decoded .acp protocol texts from them
 * through a single shared instance. LoadACPZip must run for a type before its data can be read:
 * GetProtocolDataFromZip holds dbLock and polls until that type's field is non-null, then extracts
 * the entry into memory and decodes it with CryptoHandler. GetOBDProtocolData chooses which zip to
 * search from the hardware licenses held. The returned text is split into lines and sorted by
 * their leading characters into OBDFunction subclasses, and ISI protocols name further OBD
 * protocols on their IDT lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MelbeBex.Common;
using MelbeBex.Common.External.Security;
using Ionic.Zip;
using System.Linq;

namespace MelbeBex.Common.Protocol
{
    public class ProtocolProvider : IDisposable
    {
        #region Variables
        /// <summary>
        /// Built once when the type is first used; the private constructor stops any other instance
        /// from being made. Dispose on it releases the archives, but the field keeps the same
        /// instance.
        /// </summary>
        private static readonly ProtocolProvider instance = new ProtocolProvider();

        /// <summary>
        /// Each field is null until LoadACPZip reads a file for its type, and is null again after
        /// UnloadACPZip; IsACPZipLoaded treats null as not loaded.
        /// </summary>
        private ZipFile acpOBDZip;
        private ZipFile acpDieselMaxZip;
        private ZipFile acpParallelZip;
        private ZipFile acpDTCZip; 
        private ZipFile acpBlinkZip;
        private ZipFile acpGWMZip;
        #endregion Variables

        #region Properties
        /// <summary>
        /// The one instance, made when the class is first used, so threads racing on first access
        /// all get it.
        /// </summary>
        public static ProtocolProvider Instance
        {
            get {
                return instance;
            }
        }
        #endregion Properties


        #region Methods
        /// <summary>
        /// Same instance as Instance; both paths share the one static field.
        /// </summary>
        public static ProtocolProvider GetInstance()
        {
            return instance;
        }
        #endregion Methods

        #region Constructors
        private string version = string.Empty;
        /// <summary>
        /// Monitor object for GetProtocolDataFromZip, which holds it while it waits, extracts and
        /// decodes.
        /// </summary>
        object dbLock = "dbLock";
        private ProtocolProvider()
        {
        }
        #endregion Constructors

        #region Methods
		
		/// <summary>
		/// This does not wait for loading: with no OBD zip loaded, GetZipUsedForType returns null
		/// and the call throws NullReferenceException. The .acp suffix is added here, so pass the
		/// bare name.
		/// </summary>
		public bool ContainsOBDProtocol(string protocolName)
		{
			return GetZipUsedForType(ProtocolTypes.OBD).EntryFileNames.Contains(protocolName + ".acp");
		}
		
		public bool ContainsDTCProtocol(string protocolName)
		{
			return GetZipUsedForType(ProtocolTypes.DTC).EntryFileNames.Contains(protocolName + ".acp");
		}

        /// <summary>
        /// GetProtocolDataFromZip returns an empty string for a missing entry, a files_dt name or a
        /// failed extraction, so an empty result counts as not found.
        /// </summary>
        private bool TryGetOBDProtocolDataForLicense(string protocolName, ProtocolTypes protocolType, out string protData)
        {
            protData = GetProtocolDataFromZip(protocolType, protocolName);
            if (protData.Length != 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The search order follows the licenses. A GWM or GWMPro license tries the GWM zip first,
        /// then DieselMaxPro tries the DieselMax zip, and the OBD zip answers last. A protocol
        /// missing from a licensed zip falls through to the next one, but the licensed zip must be
        /// loaded, since the read waits until it is.
        /// </summary>
        public string GetOBDProtocolData(string protocolName)
        {
            string protData;
            if (HardwareKeyHandler.CurrentLicenses.Contains(HardwareKeyHandler.License.GWM) ||
                HardwareKeyHandler.CurrentLicenses.Contains(HardwareKeyHandler.License.GWMPro))
            {
                if (TryGetOBDProtocolDataForLicense(protocolName, ProtocolTypes.GWM, out protData))
                {
                    return protData;
                }
            }
            if (HardwareKeyHandler.CurrentLicenses.Contains(HardwareKeyHandler.License.DieselMaxPro))
            {
                if (TryGetOBDProtocolDataForLicense(protocolName, ProtocolTypes.DieselMax, out protData))
                {
                    return protData;
                }
            }
            return GetProtocolDataFromZip(ProtocolTypes.OBD, protocolName);
        }

        public string GetParallelProtocolData(string protocolName)
        {
            return GetProtocolDataFromZip(ProtocolTypes.Parallel, protocolName);
        }

        public string GetBlinkProtocolData(string protocolName)
        {
            return GetProtocolDataFromZip(ProtocolTypes.Blink, protocolName);
        }

        /// <summary>
        /// dbLock is held for the whole wait, extraction and decode, so readers run one at a time
        /// except while one of them is waiting.
        /// </summary>
        public string GetProtocolDataFromZip(ProtocolTypes type, string protocol)
        {
            lock (dbLock)
            {
                // Waits until the zip is loaded, polling every 100 ms. Monitor.Wait lets go of
                // dbLock meanwhile, so readers of other types go on.
                while (IsACPZipLoaded(type) == false)
                {
                    // This is traced once per 100 ms pass, so a long wait leaves many lines.
                    CSDebug.WriteTrace("Forced to wait for Zip to be loaded, " + type);
                    System.Threading.Monitor.Wait(dbLock, 100);
                }
                var zip = GetZipUsedForType(type);
                // Names containing files_dt are never extracted here; they fall to the else branch
                // and return an empty string.
                if (!protocol.Contains("files_dt"))
                {
                    // A bare name gets the suffix, so ABC becomes ABC.acp. EndsWith is
                    // case-sensitive here, so ABC.ACP becomes ABC.ACP.acp.
                    if (!protocol.EndsWith(".acp"))
                    {
                        protocol += ".acp";
                    }

                    // The entry names are copied so that Find, with a case-insensitive match, can
                    // check that the entry exists before extraction.
                    List<string> ls = new List<String>(zip.EntryFileNames);
                    if (ls.Find(s => s.Equals(protocol, StringComparison.OrdinalIgnoreCase)) == null)
                    {
                        CSDebug.WriteTrace(protocol + " does not exist in " + zip.Name);
                        return "";
                    }
                    ls.Clear();

                    using (MemoryStream ms = new MemoryStream())
                    {
                        try
                        {
                            // Extraction and decoding happen in memory; any exception is traced
                            // and the method goes on to return an empty string.
                            zip[protocol].Extract(ms);
                            return CryptoHandler.OpenFileWithHeader(ms, false);
                        }
                        catch (Exception ex)
                        {
                            CSDebug.WriteTrace("Error extracting protocol, " + protocol);
                            CSDebug.WriteTrace(ex.Message);
                        }
                    }
                    // Reached only after an exception in extraction or decoding.
                    CSDebug.WriteTrace("Error, returning empty protocol");
                }
                else
                {
                    CSDebug.WriteTrace("Files_dt.txt");
                }
                return "";
            }
        }

        public List<OBDFunction> GetAllOBDFunctionsFromProtocol(string obdProtocolName)
        {
            return GetAllOBDFunctionsFromProtocolData(GetOBDProtocolData(obdProtocolName));
        }

        public List<OBDFunction> GetAllOBDFunctionsFromProtocolData(string protocolData)
        {
            // Splitting on both CR and LF and dropping empty entries turns CRLF text into lines
            // with no trailing CR and no blank lines.
            List<String> ls = new List<String>(protocolData.Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries));
            return GetAllOBDFunctionsFromProtocolData(ls);
        }

        public List<OBDFunction> GetAllOBDFunctionsFromProtocolData(List<string> lines)
        {
            List<OBDFunction> result = new List<OBDFunction>();
            // Each kind of row is gathered in its own pass, so the result lists all A p rows, then
            // WR rows, then T p rows, whatever their order in the text. Fields are split on single
            // spaces: field 15 is the text id, field 10 the help id, field 4 the sim value and
            // field 1 the pID.
            List<string> customerVariants = lines.FindAll(s => s.StartsWith("A p", StringComparison.OrdinalIgnoreCase));
            foreach (string cv in customerVariants)
            {
                string[] accCVFunction = cv.Split(' ');
                int id = 0;
                int tempHelpID = 0;
                int.TryParse(accCVFunction[15], out id);
                int.TryParse(accCVFunction[10], out tempHelpID);
                // Field 4 uses int.Parse, so a non-numeric value throws FormatException; fields 10
                // and 15 use TryParse and fall back to 0. A row with fewer than 16 fields throws
                // IndexOutOfRangeException.
                int simValue = int.Parse(accCVFunction[4]);
                // Rows whose text id is missing, not a number, zero or negative are skipped.
                if (id > 0)
                {
                    result.Add(new AdjustFunction() { TextID = id, Sim = simValue, pID = accCVFunction[1], TempHelpID = tempHelpID });
                }

            }
            // WR rows read the same fields but carry no pID.
            List<string> rawValues = lines.FindAll(s => s.StartsWith("WR", StringComparison.OrdinalIgnoreCase));
            foreach (string m in rawValues)
            {
                string[] measurements = m.Split(' ');
                int id = 0;
                int tempHelpID = 0;
                int.TryParse(measurements[15], out id);
                int.TryParse(measurements[10], out tempHelpID);
                int simValue = int.Parse(measurements[4]);
                if (id > 0)
                {
                    result.Add(new WRFunction() { TextID = id, Sim = simValue, TempHelpID = tempHelpID });
                }

            }
            // T p rows are parsed like A p rows but become AdjustTestFunction.
            List<string> testAdjustValues = lines.FindAll(s => s.StartsWith("T p", StringComparison.OrdinalIgnoreCase));
            foreach (string t in testAdjustValues)
            {
                string[] accTestFunction = t.Split(' ');
                int id = 0;
                int tempHelpID = 0;
                int.TryParse(accTestFunction[15], out id);
                int.TryParse(accTestFunction[10], out tempHelpID);
                int simValue = int.Parse(accTestFunction[4]);
                if (id > 0)
                {
                    result.Add(new AdjustTestFunction() { TextID = id, Sim = simValue, pID = accTestFunction[1], TempHelpID = tempHelpID });
                }
            }

            return result;
        }

        public struct ACZipInfo
        {
            public string Version { get; set; }
            public int NumFiles { get; set; }
        }

        /// <summary>
        /// The zip must be loaded, or the lookup on null throws. The version comes from the
        /// swversion field in the header of the first entry; with no entries, Version stays null
        /// and NumFiles is 0.
        /// </summary>
        public ACZipInfo GetZipInfo(ProtocolTypes type)
        {
            ACZipInfo retVal = new ACZipInfo();
            ZipFile zip = GetZipUsedForType(type);
            retVal.NumFiles = zip.EntryFileNames.Count;
            if (retVal.NumFiles > 0)
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    zip[0].Extract(ms);
                    ms.Seek(0, SeekOrigin.Begin);
                    string hdr = CryptoHandler.GetHeader(ms.ToArray());
                    retVal.Version = CryptoHandler.ExtractFieldFromHeader(hdr, "swversion", "value");
                }
            }
            return retVal;
        }

        /// <summary>
        /// Unlike GetProtocolDataFromZip, this throws at once when the type is not loaded instead
        /// of waiting.
        /// </summary>
        public List<string> GetAllFileNamesFromZip(ProtocolTypes type)
        {
            if (IsACPZipLoaded(type))
            {
                return new List<String>(GetZipUsedForType(type).EntryFileNames);
            }
            else
            {
                throw new Exception("Zip not loaded for " + type);
            }
        }

		/// <summary>
		/// Disposes and clears the field, so later readers of this type wait in
		/// GetProtocolDataFromZip until LoadACPZip runs again. A type with no zip is left as it is.
		/// </summary>
		public void UnloadACPZip(ProtocolTypes type)
		{
			switch(type)
			{
                case ProtocolTypes.OBD:
					if(acpOBDZip != null)
					{
						acpOBDZip.Dispose();
						acpOBDZip = null;
					} 
					break; 
		          case ProtocolTypes.DieselMax:
					if(acpDieselMaxZip != null)
					{
						acpDieselMaxZip.Dispose();
						acpDieselMaxZip = null;
					} 
					break; 
				case ProtocolTypes.Parallel:
					if(acpParallelZip != null)
					{
						acpParallelZip.Dispose();
						acpParallelZip = null;
					} 
					break; 
				case ProtocolTypes.Blink:
					if(acpBlinkZip != null)
					{
						acpBlinkZip.Dispose();
						acpBlinkZip = null;
					} 
					break; 
                case ProtocolTypes.DTC:
					if(acpDTCZip != null)
					{
						acpDTCZip.Dispose();
						acpDTCZip = null;
					} 
					break; 
				case ProtocolTypes.GWM:
                    if (acpGWMZip != null)
                    {
                        acpGWMZip.Dispose();
                        acpGWMZip = null;
                    } 
					break; 
			}
		}

		/// <summary>
		/// A file missing here and in the application's folder leaves any zip already loaded for
		/// this type untouched. Otherwise the previous zip is disposed before it is replaced, and
		/// the type counts as not loaded until the new one is read.
		/// </summary>
		public void LoadACPZip(ProtocolTypes type, string zipfile)
        {
            if (!File.Exists(zipfile)) 
            {
                CSDebug.WriteTrace("Failed to load " + type + " (" + zipfile + ") File does not exists");
                CSDebug.WriteTrace("Will try with default path");
                // The default path is the same file name in the application's folder.
                zipfile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.GetFileName(zipfile));
                if(!File.Exists(zipfile))
                {
                    return;
                }
                CSDebug.WriteTrace("File found at default path, using that");
            }
            // If ZipFile.Read throws, the exception reaches the caller and the field stays null
            // after the dispose above.
            switch (type)
            {
                case ProtocolTypes.OBD:
					if(acpOBDZip != null)
					{
						acpOBDZip.Dispose();
						acpOBDZip = null;
					}
                    acpOBDZip = ZipFile.Read(zipfile);
                    break;
				case ProtocolTypes.DieselMax:
					if(acpDieselMaxZip != null)
					{
						acpDieselMaxZip.Dispose();
						acpDieselMaxZip = null;
					}
					acpDieselMaxZip = ZipFile.Read(zipfile); 
					break; 
				case ProtocolTypes.Parallel:
					if(acpParallelZip != null)
					{
						acpParallelZip.Dispose();
						acpParallelZip = null;
					}
					acpParallelZip = ZipFile.Read(zipfile); 
					break; 
				case ProtocolTypes.Blink:
					if(acpBlinkZip != null)
					{
						acpBlinkZip.Dispose();
						acpBlinkZip = null;
					}
					acpBlinkZip = ZipFile.Read(zipfile); 
					break; 
				case ProtocolTypes.DTC:
					if(acpDTCZip != null)
					{
						acpDTCZip.Dispose();
						acpDTCZip = null;
					}
					acpDTCZip = ZipFile.Read(zipfile); 
					break; 
				case ProtocolTypes.GWM:
					if(acpGWMZip != null)
					{
						acpGWMZip.Dispose();
						acpGWMZip = null;
					}
                    acpGWMZip = ZipFile.Read(zipfile); 
					break; 
            }
        }
     

        /// <summary>
        /// Returns null for a type that is not loaded or not listed in the switch.
        /// </summary>
        public ZipFile GetZipUsedForType(ProtocolTypes type)
        {
            switch (type)
            {
                case ProtocolTypes.OBD:
                    return acpOBDZip;
                case ProtocolTypes.DieselMax:
                    return acpDieselMaxZip;
                case ProtocolTypes.Parallel:
                    return acpParallelZip;
                case ProtocolTypes.Blink:
                    return acpBlinkZip;
                case ProtocolTypes.DTC:
                    return acpDTCZip;
				case ProtocolTypes.GWM:
					return acpGWMZip;
            }
            return null;
        }

        public bool IsACPZipLoaded(ProtocolTypes type)
        {
            return GetZipUsedForType(type) != null;
        }

        /// <summary>
        /// Unlike UnloadACPZip, this leaves the fields holding their references, so IsACPZipLoaded
        /// still reports true afterwards.
        /// </summary>
        public void Dispose()
        {
            if (acpOBDZip != null)
            {
                acpOBDZip.Dispose();
            }
            if (acpDieselMaxZip != null)
            {
                acpDieselMaxZip.Dispose();
            }
            if (acpParallelZip != null)
            {
                acpParallelZip.Dispose();
            }
            if (acpBlinkZip != null)
            {
                acpBlinkZip.Dispose();
            }
            if (acpDTCZip != null)
            {
                acpDTCZip.Dispose();
            }
            if (acpGWMZip != null)
            {
               acpGWMZip.Dispose();
            }
        }

        /// <summary>
        /// Field 2 of each IDT line, split on single spaces, names an OBD protocol that is read
        /// through GetOBDProtocolData, so the license search order applies. A protocol named on two
        /// IDT lines adds its functions twice, and every function returned is marked IsFromISI.
        /// </summary>
        public List<OBDFunction> GetAllOBDFunctionsFromISIProtocol(string protocolData,Boolean forDetailedList )
        {
            List<OBDFunction> result = new List<OBDFunction>();
            List<String> ls = new List<string>( protocolData.Split('\n'));
            List<string> innerActCodes = ls.FindAll(s => s.StartsWith("IDT", StringComparison.OrdinalIgnoreCase));
            foreach (string innerActCode in innerActCodes)
            {
                if (forDetailedList)
                {
                    // forDetailedList chooses between the detailed parse, which adds DTC, RTD and
                    // activation rows, and the plain one.
                    result.AddRange(GetAllOBDFunctionsFromProtocolDataForDetailedList(GetOBDProtocolData(innerActCode.Split(' ')[2])));
                }
                else
                {
                    result.AddRange(GetAllOBDFunctionsFromProtocolData(GetOBDProtocolData(innerActCode.Split(' ')[2])));
                }
            }
            foreach (OBDFunction function in result)
            {
                function.IsFromISI = true;
            }
            return result;
        }

        /// <summary>
        /// Starts from GetAllOBDFunctionsFromProtocolData and appends, in this order, a DTCFunction
        /// for each R 9 line, an RTDFunction for each line starting with D in any case, and an
        /// ActivationFunction for each C line with a positive id in field 15.
        /// </summary>
        public List<OBDFunction> GetAllOBDFunctionsFromProtocolDataForDetailedList(string protocolData)
        {
            List<OBDFunction> functions = GetAllOBDFunctionsFromProtocolData(protocolData);
            List<String> ls = new List<String>(protocolData.Split('\n'));

            ls.FindAll(s => s.StartsWith("R 9", StringComparison.OrdinalIgnoreCase)).ForEach(row =>
            {
                // The DTCFunction and RTDFunction row constructors need at least 9 and 18
                // space-separated fields; shorter rows throw IndexOutOfRangeException.
                functions.Add(new DTCFunction(row));
            });

            ls.FindAll(s => s.StartsWith("D", StringComparison.OrdinalIgnoreCase)).ForEach(row =>
            {
                functions.Add(new RTDFunction(row));
            });

            List<string> accActCodes = ls.FindAll(s => s.StartsWith("C", StringComparison.OrdinalIgnoreCase));
            foreach (string e in accActCodes)
            {
                string[] accActCodesMaster = e.Split(' ');
                int id = 0;
                int.TryParse(accActCodesMaster[15], out id);
                int sim = int.Parse(accActCodesMaster[4]);
                if (id > 0)
                {
                    functions.Add(new ActivationFunction() { TextID = id, Sim = sim });
                }
            }
            return functions;
        }

        /// <summary>
        /// Returns each protocol named in field 2 of an IDT line once, in order of first
        /// appearance.
        /// </summary>
        public List<String> GetOBDProtocolsReferedToInISIProtocol(String protocolData)
        {
            List<string> protocolList = new List<string>();
            List<String> ls = new List<String>(protocolData.Split('\n'));
            List<string> innerActCodes = ls.FindAll(s => s.StartsWith("IDT", StringComparison.OrdinalIgnoreCase));
            foreach (string innerActCode in innerActCodes)
            {
                string protocol = innerActCode.Split(' ')[2];
                if(!protocolList.Contains(protocol))
                {
                    protocolList.Add(protocol);
                }
            }
            return protocolList;
        }

        #region FindDTCsInUsedACP
        /// <summary>
        /// Collects field 1 of every R 9 line, and field 1 of C lines when it starts with 9 and
        /// ends with s in any case, so 9x1s and 9x1S qualify but 9x1 does not. Duplicates are kept
        /// in file order.
        /// </summary>
        public List<String> FindDTCsUsedInACP(string protocolData)
        {
            List<String> retList = new List<string>();
            using (StringReader sr = new StringReader(protocolData))
            {
                while (sr.Peek() > -1)
                {
                    string line = sr.ReadLine();
                    if (line.StartsWith("R 9", StringComparison.OrdinalIgnoreCase))
                    {
                        string[] tmp = line.Split(' ');
                        if (tmp.Length > 1)
                        {
                            retList.Add(tmp[1]);
                        }
                    }
                    if (line.StartsWith("C", StringComparison.OrdinalIgnoreCase))
                    {
                        string[] tmp = line.Split(' ');
                        if ( tmp.Length > 1 && tmp[1].StartsWith("9")&& tmp[1].EndsWith("s",StringComparison.OrdinalIgnoreCase))
                        {
                            retList.Add(tmp[1]);
                        }
                    }
                }
            }
            return retList;
        }

        #endregion FindDTCsInUsedACP

        /// <summary>
        /// Returns field 1 of the first line that starts with S, matched case-sensitively; if no
        /// such line has a second field, the result is an empty string.
        /// </summary>
        public String GetGuideUsedByProtocol(String protocolData)
        {
            string retVal = string.Empty;
            using (StringReader sr = new StringReader(protocolData))
            {
                while (sr.Peek() > -1)
                {
                    string line = sr.ReadLine();
                    if ((!line.StartsWith("#")) &&
                                    (line.StartsWith("S")))
                    {
                        string[] tmp = line.Split(' ');
                        // A line that is just "S" names no guide, so the search goes on.
                        if (tmp.Length > 1)
                        {
                            retVal = tmp[1];
                            break;
                        }
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Reads the zip of the type passed. Returns an empty list when files_dt.txt is absent.
        /// </summary>
        public List<string> GetLastModInfo(ProtocolTypes protocolTypes)
        {
            // The zip must be loaded first; the lines of files_dt.txt are returned in order.
            List<string> retVal = new List<string>();
            ZipFile zip = GetZipUsedForType(protocolTypes);
            if (!zip.EntryFileNames.Contains("files_dt.txt"))
            { return retVal; }
            using (MemoryStream ms = new MemoryStream())
            {
                zip["files_dt.txt"].Extract(ms);
                ms.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(ms))
                {
                    while (sr.Peek() > -1)
                    {
                        retVal.Add(sr.ReadLine());
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Returns the distinct field-1 values of S lines that contain "SEQ" in any case. An S line
        /// without a field 1 names none.
        /// </summary>
        public List<string> GetSecurityAlgorithmFromProtocolData(String protocolData)
        {
            List<string> ls = new List<string>(protocolData.Split('\n'));
            // Unlike GetGuideUsedByProtocol, S is matched in any case here, so lines starting with
            // s count too. For example, S xSEQ1 and S xseq1 both qualify and give two names, since
            // Distinct compares exactly.
            List<string> algorithms = ls.FindAll(s => s.StartsWith("S", StringComparison.OrdinalIgnoreCase));
            if (algorithms == null || algorithms.Count == 0)
            {
                return new List<String>();
            }
            var names = from a in algorithms
                        let fields = a.Split(' ')
                        where fields.Length > 1 && (fields[1].IndexOf("SEQ", StringComparison.OrdinalIgnoreCase) > -1)
                        select fields[1];
            return names.Distinct().ToList();
        }
        #endregion Methods


    }


     
}
