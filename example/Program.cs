// The host example: loads a world and the plug-in from a statements file (or standard input) and
// runs it on the file's commands. See README.md.
using System;
using System.IO;

namespace RemoteStorage.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            using (TextReader input = args.Length > 0 ? File.OpenText(args[0]) : Console.In)
                new Host(Console.Out).RunAll(input);
            return 0;
        }
    }
}
