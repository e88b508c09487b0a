/*
 * Tests OBDFunction's ordering and equality, which go by Text when it is set and by TextID
 * otherwise. They also test the help flag and numeric ordering of function locations, and the
 * parsing of DTC and RTD lines into fields that decide equality.
 */
using System.Collections.Generic;
using MelbeBex.Common.Protocol;
using Xunit;

namespace MelbeBex.Common.Tests
{
    public class OBDFunctionTests
    {
        [Fact]
        public void OBDFunction_OrdersAndEqualsByTextElseByTextID()
        {
            OBDFunction alpha = new AdjustFunction { Text = "Alpha", TextID = 9 };
            OBDFunction beta = new WRFunction { Text = "Beta", TextID = 1 };
            OBDFunction untitled = new OBDFunction { TextID = 1 };
            List<OBDFunction> functions = new List<OBDFunction> { untitled, beta, alpha };
            // A function without Text sorts first; the others sort by Text, so Alpha precedes Beta
            // even though its TextID is 9 against 1.
            functions.Sort();
            Assert.Equal(new[] { untitled, alpha, beta }, functions);
            // An empty Text counts as none, so TextID 2 against 1 decides.
            Assert.True(new OBDFunction { TextID = 2 }.CompareTo(new OBDFunction { TextID = 1, Text = "" }) > 0);

            // Equals(object) matches on Text alone, even across classes and with a different
            // TextID.
            Assert.True(alpha.Equals((object)new OBDFunction { Text = "Alpha", TextID = 3 }));
            Assert.False(alpha.Equals(new OBDFunction { TextID = 9 }));
            // A function with Text never equals one without, whichever side the call is made from.
            Assert.False(new OBDFunction { TextID = 9 }.Equals(alpha));
            Assert.True(new OBDFunction { TextID = 5 }.Equals(new OBDFunction { TextID = 5 }));
            Assert.False(alpha.Equals(null));

            // OBDFunction itself implements IEqualityComparer, with the same rules as Equals.
            IEqualityComparer<OBDFunction> comparer = alpha;
            Assert.True(comparer.Equals(new OBDFunction { TextID = 4 }, new OBDFunction { TextID = 4 }));
            Assert.False(comparer.Equals(new OBDFunction { Text = "x", TextID = 4 }, new OBDFunction { Text = "y", TextID = 4 }));
            Assert.False(comparer.Equals(new OBDFunction { TextID = 4 }, new OBDFunction { Text = "y", TextID = 4 }));
            // With Text set, the hash ignores TextID: TextID 4 and 5 hash alike.
            Assert.Equal(comparer.GetHashCode(new OBDFunction { Text = "x", TextID = 4 }), new OBDFunction { Text = "x", TextID = 5 }.GetHashCode());
        }

        [Fact]
        public void Locations_GiveHelpAndOrderByNumberInVsPath()
        {
            OBDFunction.OBDFunctionLocation ten = new OBDFunction.OBDFunctionLocation { vsPath = "VSPATH10" };
            // HasHelp turns true once any location has a non-zero HelpID.
            OBDFunction.OBDFunctionLocation nine = new OBDFunction.OBDFunctionLocation { vsPath = "VSPATH9", HelpID = 12 };
            OBDFunction function = new OBDFunction { Locations = new List<OBDFunction.OBDFunctionLocation> { ten } };
            Assert.False(function.HasHelp);
            function.Locations.Add(nine);
            Assert.True(function.HasHelp);
            // Sorting reads the number in vsPath, so 9 comes before 10, where plain text order
            // would put "VSPATH10" first.
            function.Locations.Sort();
            Assert.Equal(new[] { nine, ten }, function.Locations);
        }

        [Fact]
        public void DtcAndRtdRows_ParseFieldsAndEqualByThem()
        {
            // Field 8 counted from 0 is the interpreter, here 5.
            DTCFunction dtc = new DTCFunction("R 9001s x x x x x x 5");
            Assert.Equal(5, dtc.Interpreter);
            // The DTC file name (9001s against 9002s) does not affect equality, but the
            // interpreter does.
            Assert.True(dtc.Equals((object)new DTCFunction("R 9002s x x x x x x 5")));
            Assert.False(dtc.Equals((object)new DTCFunction("R 9001s x x x x x x 6")));

            // Interpreter is field 8, PartID 15, FaultID 16 and UnitID 17; "y" is not a number, so
            // FaultID comes out 0.
            RTDFunction rtd = new RTDFunction("D x x x x x x x 4 x x x x x x 21 y 23");
            Assert.Equal("RTDFunction [Interpreter=4][PartID=21][FaultID=0][UnitID=23]", rtd.ToString());
            Assert.Equal(21, rtd.TextID);
            // TextID is the PartID through the base type too.
            Assert.Equal(21, ((OBDFunction)rtd).TextID);
            Assert.True(rtd.Equals((object)new RTDFunction { Interpreter = 4, PartID = 21, UnitID = 23 }));
            Assert.False(rtd.Equals((object)new RTDFunction { Interpreter = 4, PartID = 21, UnitID = 24 }));
        }
    }
}
