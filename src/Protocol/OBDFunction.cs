using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace MelbeBex.Common.Protocol
{
    [Serializable]
    public class OBDFunction : IComparable, IEquatable<OBDFunction>, IEqualityComparer<OBDFunction>
    {
        [Serializable]
        public class OBDFunctionLocation : IComparable
        {
            private String humanreadable = String.Empty;


            public OBDFunction ParentFunction { get; set; }
            public int Sim { get; set; }

            public string vsPath { get; set; }
            public string OBD1_Prot { get; set; }

            public int HelpID { get; set; }

            public string HumanReadableVSPath
            {
                get
                {
                    return "OPTIMISERING MÖJLIG GENOM DENNA PROPERTY";
                }
            }

            /// <summary>
            /// Orders by the integer after the first six characters of vsPath. A path of six
            /// characters or fewer, or a non-numeric tail, throws, and so does a null or wrong-type
            /// argument.
            /// </summary>
            public int CompareTo(object obj)
            {
                OBDFunctionLocation param = obj as OBDFunctionLocation;
                int sec = int.Parse(param.vsPath.Substring(6));
                return int.Parse(vsPath.Substring(6)).CompareTo(sec);
            }

            /// <summary>
            /// Equals is not overridden here, so this hash only matters to code that compares by
            /// vsPath itself.
            /// </summary>
            public override int GetHashCode()
            {
                return vsPath.GetHashCode();
            }
        }

        public virtual int TextID { get; set; }
        public string Text { get; set; }

        [Obsolete("Undvik", false)]
        public int TempHelpID { get; set; }
        public int Sim { get; set; }

        public List<OBDFunctionLocation> Locations { get; set; }


        public bool HasHelp
        {
            get
            {
                // Throws NullReferenceException when Locations was never assigned.
                OBDFunctionLocation loc = Locations.Find(f => f.HelpID != 0);
                return loc != null;
            }
        }

        [DefaultValue(false)]
        public bool IsFromISI { get; set; }

        #region IComparable implementation
        /// <summary>
        /// Compares by TextID only when both Text values are empty; a null Text sorts before any
        /// text. The argument must be an OBDFunction.
        /// </summary>
        public int CompareTo(object obj)
        {
            OBDFunction param = obj as OBDFunction;
            if (String.IsNullOrEmpty(Text) && String.IsNullOrEmpty(param.Text))
            {
                return this.TextID.CompareTo(param.TextID);
            }
            return String.Compare(Text, param.Text);
        }

        #region IEquatable<T> implementation
        public override bool Equals(object obj)
        {
            return Equals(obj as OBDFunction);
        }

        /// <summary>
        /// Hashes what Equals compares: Text, or TextID when Text is empty.
        /// </summary>
        public override int GetHashCode()
        {
            return GetHashCode(this);
        }

        public bool Equals(OBDFunction other)
        {
            if (other == null)
            {
                return false;
            }
            // Falls back to TextID only when both Text values are empty.
            if (String.IsNullOrEmpty(Text) && String.IsNullOrEmpty(other.Text))
            {
                return this.TextID.Equals(other.TextID);
            }
            return String.Equals(Text, other.Text);

        }
        #endregion


        #region IEqualityComparer<OBDFunction> Members

        public bool Equals(OBDFunction x, OBDFunction y)
        {
            if (String.IsNullOrEmpty(x.Text) && String.IsNullOrEmpty(y.Text))
            {
                return x.TextID == y.TextID;
            }
            return String.Equals(x.Text, y.Text);
        }

        public int GetHashCode(OBDFunction obj)
        {
            return String.IsNullOrEmpty(obj.Text) ? obj.TextID.GetHashCode() : obj.Text.GetHashCode();
        }

        #endregion
        #endregion
    }

    /// <summary>
    /// Class that contain information about DTC functions in the acp file
    /// </summary>
    [Serializable]
    public class DTCFunction : OBDFunction
    {
        /// <summary>
        /// Constructor for DTCFunction
        /// </summary>
        public DTCFunction()
            : base()
        {
        }

        /// <summary>
        /// Constructor for DTCFunction
        /// </summary>
        /// <param name="protRow">One line in an acp file beginning with 'R'</param>
        public DTCFunction(string protRow)
            : this()
        {
            string[] values = protRow.Split(' ');
            int value = 0;
            int.TryParse(values[8], out value);
            Interpreter = value;
        }

        public int Interpreter { get; set; }

        /// <summary>
        /// Equality here uses Interpreter only, so two DTC rows with the same field 8 count as
        /// equal. This is not symmetric with base Equals on an OBDFunction.
        /// </summary>
        public override bool Equals(object obj)
        {
            DTCFunction orgValue = obj as DTCFunction;
            if (orgValue == null)
                return false;

            if (orgValue == this)
                return true;

            return orgValue.Interpreter == this.Interpreter;

        }

        public override int GetHashCode()
        {
            return Interpreter.GetHashCode();
        }
    }

    /// <summary>
    /// Class that contain information about RTD functions in the acp file
    /// </summary>
    [Serializable]
    public class RTDFunction : OBDFunction
    {
        public RTDFunction()
            : base()
        {
        }

        /// <summary>
        /// Field 8 is the interpreter and fields 15 to 17 are the part, fault and unit ids; any of
        /// them that is unparsable becomes 0. A row with fewer than 18 fields throws.
        /// </summary>
        public RTDFunction(string protRow)
            : this()
        {
            string[] values = protRow.Split(' ');
            int value = 0;
            int.TryParse(values[8], out value);
            Interpreter = value;
            value = 0;
            int.TryParse(values[15], out value);
            PartID = value;
            value = 0;
            int.TryParse(values[16], out value);
            FaultID = value;
            value = 0;
            int.TryParse(values[17], out value);
            UnitID = value;
        }
        public int Interpreter { get; set; }
        public int PartID { get; set; }
        public int FaultID { get; set; }
        public int UnitID { get; set; }
        /// <summary>
        /// The text id of a row is its part id, also where the object is held as OBDFunction.
        /// </summary>
        public override int TextID { get { return PartID; } set { PartID = value; } }

        public override string ToString()
        {
            return "RTDFunction [Interpreter=" + Interpreter + "][PartID=" + PartID + "][FaultID=" + FaultID + "][UnitID=" + UnitID + "]";
        }

        public override bool Equals(object obj)
        {
            RTDFunction orgValue = obj as RTDFunction;
            if (orgValue == null)
                return false;

            if (orgValue == this)
                return true;

            return orgValue.Interpreter == this.Interpreter && orgValue.PartID == this.PartID && orgValue.FaultID == this.FaultID && orgValue.UnitID == this.UnitID;

        }

        public override int GetHashCode()
        {
            // A sum hash, so rows like 1+2 and 2+1 collide. That is allowed because Equals
            // compares every field.
            return (Interpreter + PartID + FaultID + UnitID).GetHashCode();
        }
    }

    /// <summary>
    /// Class that contain information about Active code functions in the acp file
    /// </summary>
    [Serializable]
    public class ActivationFunction : OBDFunction
    {
    }

    /// <summary>
    /// Class that contain information about adjustable functions in the acp file
    /// </summary>
    [Serializable]
    public class AdjustFunction : OBDFunction
    {
        public string pID { get; set; }
    }

    /// <summary>
    /// Class that contain information about WR functions in the acp file
    /// </summary>
    [Serializable]
    public class WRFunction : OBDFunction
    {
    }

    /// <summary>
    /// Class that contain information about an adjust function in test code in the acp file
    /// </summary>
    [Serializable]
    public class AdjustTestFunction : OBDFunction
    {
        public string pID { get; set; }
    }
}
