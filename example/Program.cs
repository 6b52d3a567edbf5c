/*
 * Acts as a host for the plug-in. It gets a root from RootFactory, sets the parameter string, and
 * initializes the root with a file path. It then walks the root, its groups and their channels,
 * printing names, descriptions, limits, custom properties and every channel value, and closes the
 * root. Any exception is written to standard error and gives exit code 1. This includes a missing
 * command-line argument, which surfaces as an IndexOutOfRangeException from args. All printed
 * values go through Text, so the output does not depend on the current culture.
 */
using System;
using System.Globalization;
using System.Linq;
using ni_dataplugin;

namespace uspPluginWrapper.Example
{
    /// <summary>
    /// Plays the host: opens a file with the plug-in named in the parameter string and prints what
    /// the plug-in reads from it.
    /// Usage: dotnet run --project example -- "&lt;pluginname&gt;TEXT&lt;/pluginname&gt;" example/sample.txt
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            try
            {
                // The order is Get, SetParameter, then Initialize, as in the tests. There,
                // Initialize with no parameter set throws ApplicationException.
                IRoot root = new RootFactory().Get();
                root.SetParameter(args[0]);
                root.Initialize(args[1]);
                Console.WriteLine("File: " + root.GetName());
                Console.WriteLine("Description: " + root.GetDescription());
                Console.WriteLine("Title: " + root.GetTitle());
                Console.WriteLine("Author: " + root.GetAuthor());
                Console.WriteLine("Date: " + Text(root.GetDate()));
                PrintCustomProperties(root, "  ");
                // The group count is read again on every pass, because the loop condition calls
                // GetNumberOfGroups each time.
                for (uint g = 0; g < root.GetNumberOfGroups(); g++)
                {
                    IGroup group = root.GetGroup(g);
                    Console.WriteLine("Group: " + group.GetName() + " (" + group.GetDescription() + ")");
                    PrintCustomProperties(group, "  ");
                    for (uint c = 0; c < group.GetNumberOfChannels(); c++)
                    {
                        IChannel channel = group.GetChannel(c);
                        Console.WriteLine("  Channel: " + channel.GetName() + " (" + channel.GetDescription() + ")");
                        Console.WriteLine("    unit: " + channel.GetUnit() + ", minimum: " + Text(channel.GetMinimum()) +
                            ", maximum: " + Text(channel.GetMaximum()) + ", type: " + channel.GetDataType() + ", length: " + channel.GetLength());
                        PrintCustomProperties(channel, "    ");
                        // GetValues fills this through ref. Depending on the request, it may hold
                        // an array or, as the tests show, a bare scalar; Text prints both.
                        object values = null;
                        // Starting at 0 with the channel's full length requests every value. For
                        // example, a channel of length 4 is read as GetValues(0, 4).
                        channel.GetValues(0, (uint)channel.GetLength(), ref values);
                        Console.WriteLine("    values: " + Text(values));
                    }
                }
                root.Close();
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        /// <summary>
        /// Prints one line per custom property of a root, group or channel, with the given indent
        /// in front.
        /// </summary>
        private static void PrintCustomProperties(IProperties element, string indent)
        {
            // name and value are shared across iterations; each GetCustomProperty call overwrites
            // both through ref. Its return code, which the tests show is 1 for an index in range,
            // is not checked here.
            string name = null;
            object value = null;
            for (uint i = 0; i < element.CountCustomProperties(); i++)
            {
                element.GetCustomProperty(i, ref name, ref value);
                Console.WriteLine(indent + name + " = " + Text(value));
            }
        }

        /// <summary>
        /// Times as yyyy-MM-dd HH:mm:ss.fff, numbers in the invariant culture, arrays joined with ", ".
        /// </summary>
        private static string Text(object value)
        {
            // DateTime is tested first so a time gets the fixed pattern rather than the invariant
            // culture's general format.
            if (value is DateTime time)
            {
                return time.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            }
            if (value is Array values)
            {
                // Each element is formatted by Text again, so a double[] of 1.5 and 2 prints as
                // "1.5, 2".
                return string.Join(", ", values.Cast<object>().Select(Text));
            }
            // The invariant culture keeps 0.5 as "0.5" on any machine. A null value gives an empty
            // string.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
