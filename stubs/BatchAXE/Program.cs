// Stand-in for BatchAXE.exe, the batch processing engine that the File Processor and the Folder Bot
// run from their own folder. It answers the licence query with "l0" (never licensed), reads the
// instance file that Settings.SaveInstances wrote, and "processes" each input file by copying it
// to the instance's output file: no encoding, tags, FTP or e-mail. Per file it prints "+<input>",
// "%<done>|<total>" and "~<input>", with "i", "w" and "e" lines for the log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace DraneLia
{
    static class Program
    {
        static readonly ManualResetEvent exitRequested = new ManualResetEvent(false);

        static int Main(string[] args)
        {
            string input = null, instanceFile = null;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "-r": Console.Write("l0"); return 0;
                    case "-i": input = args[++i]; break;
                    case "-o": instanceFile = args[++i]; break;
                    case "-g": i++; break;
                }
            }

            XmlItem cfg = null;
            try
            {
                foreach (KeyValuePair<string, XmlItem> instance in new XmlLoader().Load(instanceFile).GetItem("options/instances").contents)
                    cfg = instance.Value;
            }
            catch (Exception e)
            {
                Console.WriteLine("eCannot read instance file {0}: {1}", instanceFile, e.Message);
                return 1;
            }

            if (input != null)
                return ProcessFile(cfg, input) ? 0 : 1;

            // Folder mode: watch until "exit" arrives on standard input.
            new Thread(() => { string line; while ((line = Console.ReadLine()) != null && line.Trim() != "exit") { } exitRequested.Set(); }) { IsBackground = true }.Start();
            HashSet<string> done = new HashSet<string>();
            string folder = cfg.GetString("watchfolder", "");
            string filter = cfg.GetString("filenamematch", "*.*");
            Regex regex = cfg.GetInt("filenamematchuseregex", 0) != 0 ? new Regex(filter, RegexOptions.IgnoreCase) : null;
            Console.WriteLine("iWatching {0}", folder);
            while (!exitRequested.WaitOne(0))
            {
                try
                {
                    foreach (string file in Directory.GetFiles(folder, regex == null ? filter : "*"))
                    {
                        if (exitRequested.WaitOne(0)) break;
                        if ((regex == null || regex.IsMatch(Path.GetFileName(file))) && done.Add(file))
                            ProcessFile(cfg, file);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("eCannot read watch folder {0}: {1}", folder, e.Message);
                }
                exitRequested.WaitOne(1000);
            }
            return 0;
        }

        static bool ProcessFile(XmlItem cfg, string input)
        {
            Console.WriteLine("+" + input);
            string encoder = cfg.GetString("encoder", "").ToLower();
            string output = cfg.GetString("outputfile", "{name}.{outext}")
                .Replace("{name}", Path.GetFileNameWithoutExtension(input))
                .Replace("{outext}", encoder == "pcm" ? "wav" : encoder);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output)));
                using (FileStream from = File.OpenRead(input))
                using (FileStream to = File.Create(output))
                {
                    byte[] buffer = new byte[65536];
                    int read;
                    while ((read = from.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        to.Write(buffer, 0, read);
                        Console.WriteLine("%{0}|{1}", from.Position, from.Length);
                    }
                }
                Console.WriteLine("iWritten {0}", output);
                Console.WriteLine("~" + input);
                WhenDone(cfg.GetString("wheninputfiledone", "keep"), input, cfg.GetString("moveinputfileto", ""));
                WhenDone(cfg.GetString("whenoutputfiledone", "keep"), output, cfg.GetString("moveoutputfileto", ""));
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine("eCannot process {0}: {1}", input, e.Message);
                Console.WriteLine("~" + input);
                return false;
            }
        }

        static void WhenDone(string action, string file, string moveTo)
        {
            switch (action.ToLower())
            {
                case "move": File.Move(file, Path.Combine(moveTo, Path.GetFileName(file))); break;
                case "delete": File.Delete(file); break;
            }
        }
    }
}
