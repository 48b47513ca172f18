/*
 * Command-line host that reads one data file through the plug-in interfaces and prints it as an
 * indented tree of file, groups and channels. Main calls them in the order a host must: the
 * factory gives an IRoot, SetParameter picks the plug-in, Initialize opens the file, the reads
 * follow, and Close ends the session. All three levels share PrintCustomProperties and Text, so
 * every value goes through one culture-invariant formatter.
 */
using System;
using System.Globalization;
using ni_dataplugin;

namespace example
{
    /// <summary>
    /// Plays the host: creates a root through the plug-in's factory, opens a file with the given
    /// plugin name and prints all that the plug-in reads from it.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // The program takes exactly two arguments, the plug-in name and then the file path.
            // Any other count prints the usage line and exits with 2, which keeps it apart from
            // the 1 used when opening or reading fails.
            if (2 != args.Length)
            {
                Console.Error.WriteLine("usage: example PLUGINNAME FILE");
                return 2;
            }
            try
            {
                IRoot root = new uspPluginWrapper.RootFactory().Get();
                // Escape turns characters such as < and & into XML entities, so a name like a<b
                // becomes a&lt;b and cannot close the pluginname element early.
                root.SetParameter("<pluginname>" + System.Security.SecurityElement.Escape(args[0]) + "</pluginname>");
                root.Initialize(args[1]);
                Console.WriteLine("File: " + root.GetName());
                Console.WriteLine("  description: " + root.GetDescription());
                Console.WriteLine("  title: " + root.GetTitle());
                Console.WriteLine("  author: " + root.GetAuthor());
                Console.WriteLine("  date: " + Text(root.GetDate()));
                PrintCustomProperties(root, "  ");
                for (uint g = 0; g < root.GetNumberOfGroups(); ++g)
                {
                    IGroup group = root.GetGroup(g);
                    Console.WriteLine("  Group: " + group.GetName());
                    Console.WriteLine("    description: " + group.GetDescription());
                    PrintCustomProperties(group, "    ");
                    for (uint c = 0; c < group.GetNumberOfChannels(); ++c)
                    {
                        IChannel channel = group.GetChannel(c);
                        Console.WriteLine("    Channel: " + channel.GetName());
                        Console.WriteLine("      description: " + channel.GetDescription());
                        Console.WriteLine("      unit: " + channel.GetUnit());
                        Console.WriteLine("      minimum: " + Text(channel.GetMinimum()));
                        Console.WriteLine("      maximum: " + Text(channel.GetMaximum()));
                        Console.WriteLine("      data type: " + channel.GetDataType());
                        Console.WriteLine("      length: " + channel.GetLength());
                        PrintCustomProperties(channel, "      ");
                        object values = null;
                        // The window starts at 0 and spans the full length. A one-item window
                        // comes back as a boxed scalar rather than an array, and Text prints both
                        // forms.
                        channel.GetValues(0, (uint)channel.GetLength(), ref values);
                        Console.WriteLine("      values: " + Text(values));
                    }
                }
                root.Close();
                return 0;
            }
            catch (Exception e)
            {
                // Any failure, from opening the file to the last read, ends the run with the
                // message on standard output and exit code 1.
                Console.WriteLine(e.Message);
                return 1;
            }
        }

        static void PrintCustomProperties(IProperties element, string indent)
        {
            for (uint i = 0; i < element.CountCustomProperties(); ++i)
            {
                string name = null;
                object value = null;
                // name and value are declared inside the loop, so each call starts from null. This
                // matters because an unfilled fetch leaves its arguments as passed.
                element.GetCustomProperty(i, ref name, ref value);
                Console.WriteLine(indent + name + ": " + Text(value));
            }
        }

        /// <summary>
        /// Arrays item by item, times as ISO 8601, numbers culture-invariant.
        /// </summary>
        static string Text(object value)
        {
            // Recursion also handles nested arrays, and items are joined with "; ", so a double[]
            // of 800 and 2200.5 prints as 800; 2200.5.
            if (value is Array)
            {
                string[] items = new string[((Array)value).Length];
                for (int i = 0; i < items.Length; ++i)
                    items[i] = Text(((Array)value).GetValue(i));
                return string.Join("; ", items);
            }
            if (value is DateTime)
                return ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
            // Convert.ToString returns an empty string for null, so an absent value prints as
            // nothing after its label.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
