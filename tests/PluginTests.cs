/*
 * Runs xUnit tests that open sample.txt through RootFactory with the TEXT plug-in, as a host does.
 * They check the file information, custom properties, groups, channels and values against the
 * sample's contents. They also pin down edge behaviour: Initialize throws ApplicationException for
 * an unknown plug-in, a missing file or no parameter. GetCustomProperty returns 0 past the last
 * index. Group, channel and value requests out of range throw. A text channel reports NaN limits,
 * and reading values at exactly the channel's end leaves the ref argument as it was.
 */
using System;
using System.IO;
using ni_dataplugin;
using Xunit;

namespace uspPluginWrapper.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// AppContext.BaseDirectory is the test output folder, so sample.txt has to be copied there
        /// alongside the assembly.
        /// </summary>
        private static readonly string SamplePath = Path.Combine(AppContext.BaseDirectory, "sample.txt");

        /// <summary>
        /// Opens the sample as a host does: Get, SetParameter, Initialize.
        /// </summary>
        private static IRoot OpenSample()
        {
            IRoot root = new RootFactory().Get();
            root.SetParameter("<pluginname>TEXT</pluginname>");
            root.Initialize(SamplePath);
            return root;
        }

        private static (string, object)[] CustomProperties(IProperties element)
        {
            // The array is sized once from CountCustomProperties, and each slot is filled by
            // index.
            var properties = new (string, object)[element.CountCustomProperties()];
            for (uint i = 0; i < properties.Length; i++)
            {
                // Fresh nulls on each pass keep a value that the call does not set from carrying
                // over from the previous property.
                string name = null;
                object value = null;
                // A return of 1 marks an index in range; the test at index 4 below shows 0 past
                // the end.
                Assert.Equal(1u, element.GetCustomProperty(i, ref name, ref value));
                properties[i] = (name, value);
            }
            return properties;
        }

        [Fact]
        public void OpensATextFileAndThrowsOnWhatItCannotOpen()
        {
            IRoot root = OpenSample();
            Assert.Equal(2u, root.GetNumberOfGroups());
            root.Close();

            IRoot unknownPlugin = new RootFactory().Get();
            unknownPlugin.SetParameter("<pluginname>CSV</pluginname>");
            // Assert.Throws requires the exact type, so a subclass of ApplicationException would
            // fail these checks.
            Assert.Throws<ApplicationException>(() => unknownPlugin.Initialize(SamplePath));

            IRoot missingFile = new RootFactory().Get();
            missingFile.SetParameter("<pluginname>TEXT</pluginname>");
            Assert.Throws<ApplicationException>(() => missingFile.Initialize(SamplePath + ".missing"));

            IRoot noParameter = new RootFactory().Get();
            Assert.Throws<ApplicationException>(() => noParameter.Initialize(SamplePath));
        }

        [Fact]
        public void ReadsTheFilesInformation()
        {
            IRoot root = OpenSample();
            Assert.Equal("Run 7", root.GetName());
            Assert.Equal("Pump 3 after repair", root.GetDescription());
            Assert.Equal("Pump test", root.GetTitle());
            Assert.Equal("Bench 2", root.GetAuthor());
            Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9, 250), root.GetDate());
            // Tuples compare element by element on boxed values. The plug-in must return 12 as an
            // int and 0.5 as a double, since a boxed long or float would not be equal.
            Assert.Equal(new (string, object)[] { ("operator", "Smith"), ("cycles", 12), ("gain", 0.5), ("calibrated", new DateTime(2024, 5, 1, 12, 0, 0)) },
                CustomProperties(root));
            string name = null;
            object value = null;
            // Index 4 is one past the four custom properties checked above.
            Assert.Equal(0u, root.GetCustomProperty(4, ref name, ref value));
            root.Close();
        }

        [Fact]
        public void ListsTheGroups()
        {
            IRoot root = OpenSample();
            Assert.Equal(2u, root.GetNumberOfGroups());
            IGroup measurements = root.GetGroup(0);
            Assert.Equal("Measurements", measurements.GetName());
            Assert.Equal("Sensors at the outlet", measurements.GetDescription());
            Assert.Equal(new (string, object)[] { ("site", "Hall B") }, CustomProperties(measurements));
            IGroup events = root.GetGroup(1);
            Assert.Equal("Events", events.GetName());
            // A group without a description yields an empty string, not null.
            Assert.Equal("", events.GetDescription());
            Assert.Empty(CustomProperties(events));
            // Throws<Exception> matches only System.Exception itself, not a subclass such as
            // IndexOutOfRangeException.
            Assert.Throws<Exception>(() => root.GetGroup(2));
            root.Close();
        }

        [Fact]
        public void ListsAGroupsChannels()
        {
            IRoot root = OpenSample();
            IGroup measurements = root.GetGroup(0);
            Assert.Equal(3u, measurements.GetNumberOfChannels());
            IChannel pressure = measurements.GetChannel(0);
            Assert.Equal("Pressure", pressure.GetName());
            Assert.Equal("Outlet pressure", pressure.GetDescription());
            Assert.Equal("bar", pressure.GetUnit());
            Assert.Equal(1.5, pressure.GetMinimum());
            Assert.Equal(3.25, pressure.GetMaximum());
            // The pressure channel, whose values come back as double[], reports type code 5.
            Assert.Equal(5u, pressure.GetDataType());
            Assert.Equal(4ul, pressure.GetLength());
            Assert.Equal(new (string, object)[] { ("sensor", "P-12") }, CustomProperties(pressure));
            Assert.Throws<Exception>(() => measurements.GetChannel(3));

            IGroup events = root.GetGroup(1);
            IChannel label = events.GetChannel(0);
            Assert.Equal("", label.GetUnit());
            // Assert.Equal passes for NaN because double.Equals treats NaN as equal to NaN, unlike
            // ==.
            Assert.Equal(double.NaN, label.GetMinimum());
            Assert.Equal(double.NaN, label.GetMaximum());
            Assert.Equal(8u, label.GetDataType());
            Assert.Equal(3ul, label.GetLength());
            Assert.Empty(CustomProperties(label));
            Assert.Equal(7u, events.GetChannel(1).GetDataType());
            root.Close();
        }

        [Fact]
        public void ReadsAChannelsValues()
        {
            IRoot root = OpenSample();
            IChannel pressure = root.GetGroup(0).GetChannel(0);
            object values = null;
            pressure.GetValues(0, 4, ref values);
            Assert.Equal(new[] { 1.5, 2, 3.25, 2.75 }, Assert.IsType<double[]>(values));
            // Start 1 with count 2 returns the second and third values, 2 and 3.25.
            pressure.GetValues(1, 2, ref values);
            Assert.Equal(new[] { 2, 3.25 }, Assert.IsType<double[]>(values));
            // A count past the end is cut short: start 2 with count 10 on a channel of length 4
            // returns only the last two values.
            pressure.GetValues(2, 10, ref values);
            Assert.Equal(new[] { 3.25, 2.75 }, Assert.IsType<double[]>(values));
            object untouched = "untouched";
            // A start equal to the length, 4, returns nothing and leaves the ref argument
            // unchanged.
            pressure.GetValues(4, 1, ref untouched);
            Assert.Equal("untouched", untouched);
            // A start beyond the length, 5, throws.
            Assert.Throws<Exception>(() => pressure.GetValues(5, 1, ref values));
            root.GetGroup(0).GetChannel(2).GetValues(0, 3, ref values);
            // The Int8 channel comes back as sbyte[], including -128, the type's minimum.
            Assert.Equal(new sbyte[] { -1, 5, -128 }, Assert.IsType<sbyte[]>(values));

            IGroup events = root.GetGroup(1);
            events.GetChannel(2).GetValues(0, 1, ref values);
            // This one-value request comes back as a bare double rather than a one-element
            // double[].
            Assert.Equal(2.5, Assert.IsType<double>(values));
            events.GetChannel(0).GetValues(0, 3, ref values);
            Assert.Equal(new[] { "start", "run", "stop" }, Assert.IsType<string[]>(values));
            events.GetChannel(1).GetValues(0, 2, ref values);
            Assert.Equal(new[] { new DateTime(2024, 5, 6, 7, 8, 9, 250), new DateTime(2024, 5, 6, 7, 8, 10, 500) }, Assert.IsType<DateTime[]>(values));
            root.Close();
        }

        [Fact]
        public void ClosesARootOpenedByTheIndexer()
        {
            IRoot root = new RootFactory().Get();
            // OpenedByIndexer is followed directly by Close, without SetParameter or Initialize.
            // The test passes as long as neither call throws.
            root.OpenedByIndexer(0);
            root.Close();
        }
    }
}
