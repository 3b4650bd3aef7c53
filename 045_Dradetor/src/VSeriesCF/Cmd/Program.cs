/*
 * Command-line entry point that reads a command name and, for CodeFinish, rewrites a text file
 * line by line. Main sends Version, GetArgs and Ping to the print helpers. For CodeFinish, Main
 * first pulls -key=value options out of the remaining arguments and treats the first two leftover
 * arguments as the input and output paths. Do reads every input line, runs the head adapter once
 * for each option whose key contains iaxis, and writes the result. Any exception becomes
 * FailedWithUnknownError.
 */
namespace VSeriesCF.Cmd
{
    using Dradetor.Tools;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    internal class Program
    {
        private static readonly int Version = 2;

        private static int Main(string[] args)
        {
            // With no arguments the program prints nothing and returns 0, the same value as
            // Success.
            if (args.Length == 0)
            {
                return 0;
            }

            // TryParse also accepts numeric text. "2" parses as Ping, and an undefined number
            // parses too but matches no case, so it returns Success.
            if (!Enum.TryParse(args[0], true, out CmdOp command))
            {
                return CmdCode.UnsupportedCommand.ToInt();
            }

            try
            {
                // Reset and PreImport have no case, so they do nothing and return Success.
                switch (command)
                {
                    case CmdOp.Version: PrintVersion(); break;
                    case CmdOp.GetArgs:
                    case CmdOp.Ping: PrintArgs(); break;
                    case CmdOp.CodeFinish:
                        // ParseArgs removes option arguments from this list in place. For example,
                        // "CodeFinish a.txt -iaxis=0:2:1 b.txt" leaves files as [a.txt, b.txt].
                        var files = args.Skip(1).ToList();
                        var arguments = ParseArgs(files);
                        // A missing path is passed on as null, and the resulting File exception
                        // ends up in the catch block.
                        return Do(files.FirstOrDefault(), files.Skip(1).FirstOrDefault(), arguments).ToInt();
                }

                return CmdCode.Success.ToInt();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                return CmdCode.FailedWithUnknownError.ToInt();
            }
        }

        private static CmdCode Do(string infile, string outfile, Dictionary<string, object> args)
        {
            var inputlist = new List<string>();
            inputlist.AddRange(File.ReadAllLines(infile));

            // Each matching option rewrites the output of the previous one.
            foreach (var item in args)
            {
                if (item.Key.ToLower().Contains("iaxis"))
                {
                    inputlist = IAxisBackGaugeAdapter(inputlist, item.Value);
                }
            }

            File.WriteAllLines(outfile, inputlist);
            return CmdCode.Success;
        }

        private static List<string> IAxisBackGaugeAdapter(List<string> input, object vals)
        {
            var newList = new List<string>();
            // Colons are dropped, so "0:2:1" gives heads ['0','2','1'].
            char[] heads = string.Join("", vals.ToString().Split(':')).ToCharArray();

            foreach (var line in input)
            {
                // Only lines starting with N are changed, and tokens are split on single spaces.
                if (line.StartsWith("N"))
                {
                    var parts = line.Split(' ').ToList();
                    var g27Index = parts.IndexOf("G27");
                    var g72Index = parts.IndexOf("G72");

                    // With no G72 token, "G72" and the first head go after the token that follows
                    // G27, or at the end when G27 is last; with no G27 it lands at index 1.
                    if (g72Index == -1)
                    {
                        var insertAt = Math.Min(g27Index + 2, parts.Count);
                        parts.Insert(insertAt, "G72");
                        parts.Insert(insertAt + 1, "H" + heads[0]);
                    }
                    else if (g72Index + 1 >= parts.Count || !parts[g72Index + 1].StartsWith("H"))
                    {
                        parts.Insert(g72Index + 1, "H" + heads[0]);
                    }
                    else if (parts[g72Index + 1].StartsWith("H") && parts[g72Index + 1].Length < 2)
                    {
                        parts.Insert(g72Index + 1, "H" + heads[0]);
                    }
                    else
                    {
                        // The final digit 0, 1 or 2 picks heads[0], heads[1] or heads[2]. With
                        // 0:2:1, H1 becomes H2 and H2 becomes H1, and any other last character is
                        // left unchanged.
                        var chars = parts[g72Index + 1].ToCharArray();
                        switch (chars.LastOrDefault())
                        {
                            case '0': chars[chars.Length - 1] = heads[0]; break;
                            case '1': chars[chars.Length - 1] = heads[1]; break;
                            case '2': chars[chars.Length - 1] = heads[2]; break;
                        }
                        parts[g72Index + 1] = string.Join("", chars);
                    }

                    newList.Add(string.Join(" ", parts));
                }
                else
                {
                    newList.Add(line);
                }
            }

            return newList;
        }

        private static Dictionary<string, object> ParseArgs(List<string> args)
        {
            var ret = new Dictionary<string, object>();
            // The loop walks backwards so that RemoveAt does not shift indices it has not visited
            // yet.
            for (var i = args.Count - 1; i >= 0; i--)
            {
                var arg = args[i];
                if (arg[0] == '-')
                {
                    arg = arg.TrimStart('-');
                    var kv = arg.Split('=');
                    if (kv.Length >= 2)
                    {
                        args.RemoveAt(i);
                        // The key is the text before the first '=' and the value is the text after
                        // the last '='. Because the loop runs backwards, the earliest duplicate
                        // key wins, and options without '=' stay in the list as positional
                        // arguments.
                        ret[kv.First()] = kv.LastOrDefault();
                    }
                }
            }
            return ret;
        }

        private static void PrintArgs()
        {
            Console.WriteLine($"IAxis,I-Axis (0:1:2),string,=0:1:2");
        }

        private static void PrintVersion()
        {
            Console.WriteLine($"{Version}");
            // Prints the version, then the line "CodeFinish=Bend".
            Console.WriteLine($"{CmdOp.CodeFinish}=Bend");
        }
    }
}
