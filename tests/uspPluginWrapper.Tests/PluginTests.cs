/*
 * xUnit tests that write small files in a line-based text layout, open them through the plug-in as
 * a host would, and check what each reader returns. Every test goes through Open, which writes a
 * temporary file, gets a root from a RootFactory, passes the pluginname parameter and calls
 * Initialize. Reads then go from root to group to channel. The expected values fix the
 * conversions: typed lines give typed .NET values, semicolon lists give arrays, and absent or
 * out-of-range items give defaults, untouched arguments or exceptions with fixed messages.
 */
using System;
using System.Globalization;
using System.IO;
using ni_dataplugin;
using Xunit;

namespace uspPluginWrapper.Tests
{
    /// <summary>
    /// Goes through the plug-in as a host joins it: RootFactory, SetParameter, Initialize, then the
    /// IRoot, IGroup, IChannel and IProperties calls, on StubText files written per test.
    /// </summary>
    public class PluginTests
    {
        /// <summary>
        /// Each line is key = value or key : type = value, and a [group] or [channel] header starts
        /// a new element. name, description, title, author, datetime, unit_string, minimum, maximum
        /// and values are read by dedicated getters, so site, rate and sensor are the only custom
        /// property on their levels.
        /// </summary>
        private const string Sample =
            "name = Run 7\n" +
            "description = Bench run\n" +
            "title = Cold start\n" +
            "author = Kim\n" +
            "datetime : time = 20240315083000250\n" +
            "site = Bench 2\n" +
            "[group]\n" +
            "name = Engine\n" +
            "description = Engine signals\n" +
            "rate : uint32 = 100\n" +
            "[channel]\n" +
            "name = Speed\n" +
            "unit_string = rpm\n" +
            "minimum : float64 = 0\n" +
            "maximum : int32 = 3000\n" +
            "sensor = Hall; Optical\n" +
            "values : float64 = 800; 1500; 2200.5; 3000\n" +
            "[group]\n" +
            "name = Log\n" +
            "description = Operator log\n";

        private static IRoot Open(IRootFactory factory, string text, string parameter)
        {
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, text);
                IRoot root = factory.Get();
                if (null != parameter)
                    root.SetParameter(parameter);
                // A null text still writes an empty file, but Initialize then gets the path with
                // .missing appended, which gives the file-not-found case.
                root.Initialize(text == null ? path + ".missing" : path);
                return root;
            }
            finally
            {
                // The file is deleted before the root is returned, so every later read relies on
                // what Initialize already took from it.
                File.Delete(path);
            }
        }

        private static IRoot Open(string text)
        {
            return Open(new RootFactory(), text, "<pluginname>StubText</pluginname>");
        }

        private static IChannel Speed()
        {
            return Open(Sample).GetGroup(0).GetChannel(0);
        }

        [Fact]
        public void OpensByPluginNameAndHoldsTwoFilesAtOnce()
        {
            RootFactory factory = new RootFactory();
            // Both roots come from one factory and stay open together, and the second open changes
            // neither the name nor the group count of the first.
            IRoot first = Open(factory, Sample, "<pluginname>StubText</pluginname>");
            IRoot second = Open(factory, "name = Other\n", "<pluginname>StubText</pluginname>");
            Assert.Equal("Run 7", first.GetName());
            Assert.Equal("Other", second.GetName());
            Assert.Equal(2u, first.GetNumberOfGroups());
        }

        [Fact]
        public void ReadsFileProperties()
        {
            IRoot root = Open(Sample);
            Assert.Equal("Run 7", root.GetName());
            Assert.Equal("Bench run", root.GetDescription());
            Assert.Equal("Cold start", root.GetTitle());
            Assert.Equal("Kim", root.GetAuthor());
            // The time text 20240315083000250 reads as year, month, day, hour, minute, second and
            // milliseconds, giving 2024-03-15 08:30:00.250.
            Assert.Equal(new DateTime(2024, 3, 15, 8, 30, 0, 250), root.GetDate());
        }

        [Fact]
        public void ReadsCustomPropertiesOnEachLevel()
        {
            IRoot root = Open(Sample);
            IGroup group = root.GetGroup(0);
            IChannel channel = group.GetChannel(0);
            string name = null;
            object value = null;

            Assert.Equal(1u, root.CountCustomProperties());
            Assert.Equal(1u, root.GetCustomProperty(0, ref name, ref value));
            Assert.Equal("site", name);
            Assert.Equal("Bench 2", value);

            Assert.Equal(1u, group.CountCustomProperties());
            Assert.Equal(1u, group.GetCustomProperty(0, ref name, ref value));
            Assert.Equal("rate", name);
            // rate is typed uint32 and comes back as a boxed uint, so the check needs 100u; an int
            // 100 would not be equal.
            Assert.Equal(100u, value);

            Assert.Equal(1u, channel.CountCustomProperties());
            Assert.Equal(1u, channel.GetCustomProperty(0, ref name, ref value));
            Assert.Equal("sensor", name);
            // An untyped value with semicolons becomes a string array, split on ';' and trimmed.
            Assert.Equal(new[] { "Hall", "Optical" }, value);
        }

        [Fact]
        public void ReadsGroupsByIndex()
        {
            IRoot root = Open(Sample);
            Assert.Equal(2u, root.GetNumberOfGroups());
            Assert.Equal("Engine", root.GetGroup(0).GetName());
            Assert.Equal("Engine signals", root.GetGroup(0).GetDescription());
            Assert.Equal("Log", root.GetGroup(1).GetName());
            Assert.Equal("Operator log", root.GetGroup(1).GetDescription());
        }

        [Fact]
        public void ReadsChannels()
        {
            IGroup group = Open(Sample).GetGroup(0);
            Assert.Equal(1u, group.GetNumberOfChannels());
            IChannel channel = group.GetChannel(0);
            Assert.Equal("Speed", channel.GetName());
            Assert.Equal("rpm", channel.GetUnit());
            Assert.Equal(0.0, channel.GetMinimum());
            // maximum is stored as int32, but GetMaximum still returns the double 3000.0.
            Assert.Equal(3000.0, channel.GetMaximum());
            Assert.Equal(5u, channel.GetDataType());
            Assert.Equal(4ul, channel.GetLength());
        }

        [Fact]
        public void ReadsValues()
        {
            object values = null;
            Speed().GetValues(0, 4, ref values);
            Assert.Equal(new[] { 800.0, 1500.0, 2200.5, 3000.0 }, values);
        }

        [Fact]
        public void ReadsFailAfterClose()
        {
            IRoot root = Open(Sample);
            root.Close();
            // After Close, a read throws ApplicationException instead of returning a value.
            Assert.Throws<ApplicationException>(() => root.GetName());
        }

        [Fact]
        public void OpenFailsWithoutTheRightPluginNameOrFileAndTheLastNameWins()
        {
            RootFactory factory = new RootFactory();
            foreach (Func<IRoot> open in new Func<IRoot>[] {
                () => Open(factory, Sample, null),
                () => Open(factory, Sample, "<pluginname>Other</pluginname>"),
                () => Open(factory, null, "<pluginname>StubText</pluginname>") })
            {
                // A missing parameter, a wrong plug-in name and a missing file all give the same
                // message, so the message alone does not tell which one failed.
                Assert.Equal("Usi: Unable to open store!", Assert.ThrowsAny<Exception>(open).Message);
            }
            // With two pluginname elements, the later one (StubText) is used; Other alone failed
            // above.
            IRoot root = Open(factory, Sample, "<pluginname>Other</pluginname><pluginname>StubText</pluginname>");
            Assert.Equal("Run 7", root.GetName());
        }

        [Fact]
        public void AbsentPropertiesGiveDefaults()
        {
            IRoot root = Open("[group]\n[channel]\nvalues : float64 =\n");
            IChannel channel = root.GetGroup(0).GetChannel(0);
            Assert.Equal("", root.GetTitle());
            Assert.Equal(default(DateTime), root.GetDate());
            Assert.Equal("", channel.GetUnit());
            // Absent strings read as empty and an absent date as default(DateTime). An absent
            // minimum reads as NaN rather than 0.
            Assert.True(double.IsNaN(channel.GetMinimum()));
        }

        [Fact]
        public void CustomPropertyPastTheEndLeavesArgumentsAlone()
        {
            string name = "kept";
            object value = 42;
            // Index 1 is past the single root property, so the call returns 0 and leaves both ref
            // arguments unchanged.
            Assert.Equal(0u, Open(Sample).GetCustomProperty(1, ref name, ref value));
            Assert.Equal("kept", name);
            Assert.Equal(42, value);
        }

        [Fact]
        public void IllegalGroupAndChannelIndexesThrow()
        {
            IRoot root = Open(Sample);
            // Index 2 is one past the two groups, and channel index 1 is one past the single
            // channel.
            Assert.Equal("Illegal group index!", Assert.ThrowsAny<Exception>(() => root.GetGroup(2)).Message);
            Assert.Equal("Illegal channel index!", Assert.ThrowsAny<Exception>(() => root.GetGroup(0).GetChannel(1)).Message);
        }

        [Fact]
        public void GetValuesReadsItsWindow()
        {
            IChannel channel = Speed();
            object values = null;
            // Over 800; 1500; 2200.5; 3000, start 1 with count 2 gives the second and third
            // values. Start 2 with count 10 is cut at the end to two values.
            channel.GetValues(1, 2, ref values);
            Assert.Equal(new[] { 1500.0, 2200.5 }, values);
            channel.GetValues(2, 10, ref values);
            Assert.Equal(new[] { 2200.5, 3000.0 }, values);
            channel.GetValues(3, 1, ref values);
            // A one-item window comes back as a boxed scalar, not a one-element array.
            Assert.Equal(3000.0, values);
            values = "as passed";
            // A start equal to the length of 4 reads nothing and leaves values as passed; only
            // start 5 throws.
            channel.GetValues(4, 1, ref values);
            Assert.Equal("as passed", values);
            Assert.Equal("Illegal index!", Assert.ThrowsAny<Exception>(() => channel.GetValues(5, 1, ref values)).Message);
        }

        /// <summary>
        /// Each row gives the type keyword, a two-item list, the code GetDataType must report, the
        /// array type GetValues must return and the first item as invariant text. In the time row,
        /// 20240102 reads as 2 January 2024 at midnight.
        /// </summary>
        [Theory]
        [InlineData("int8", "-5; 7", 16u, typeof(sbyte[]), "-5")]
        [InlineData("int16", "-300; 7", 2u, typeof(short[]), "-300")]
        [InlineData("int32", "-70000; 7", 3u, typeof(int[]), "-70000")]
        [InlineData("int64", "-5000000000; 7", 20u, typeof(long[]), "-5000000000")]
        [InlineData("uint8", "250; 7", 17u, typeof(byte[]), "250")]
        [InlineData("uint16", "65000; 7", 18u, typeof(ushort[]), "65000")]
        [InlineData("uint32", "4000000000; 7", 19u, typeof(uint[]), "4000000000")]
        [InlineData("uint64", "10000000000000000000; 7", 21u, typeof(ulong[]), "10000000000000000000")]
        [InlineData("float32", "1.5; 7", 4u, typeof(float[]), "1.5")]
        [InlineData("float64", "-2.25; 7", 5u, typeof(double[]), "-2.25")]
        [InlineData("time", "20240102; 2024", 7u, typeof(DateTime[]), "01/02/2024 00:00:00")]
        [InlineData("string", "a b; c", 8u, typeof(string[]), "a b")]
        public void EachValueTypeHasItsCodeAndArrayType(string type, string items, uint code, Type arrayType, string first)
        {
            IChannel channel = Open("[group]\n[channel]\nvalues : " + type + " = " + items + "\n").GetGroup(0).GetChannel(0);
            object values = null;
            channel.GetValues(0, 2, ref values);
            Assert.Equal(code, channel.GetDataType());
            Assert.IsType(arrayType, values);
            Assert.Equal(first, Convert.ToString(((Array)values).GetValue(0), CultureInfo.InvariantCulture));
        }

        [Fact]
        public void GetFlagsPastZeroThrows()
        {
            IChannel channel = Speed();
            object flags = null;
            // Speed has four values, yet flags can be read only at start 0; start 1 already
            // throws, unlike GetValues.
            channel.GetFlags(0, 1, ref flags);
            Assert.Equal("Illegal index!", Assert.ThrowsAny<Exception>(() => channel.GetFlags(1, 1, ref flags)).Message);
        }
    }
}
