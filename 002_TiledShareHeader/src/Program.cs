/*
 * Copies the tileset section of a reference map, chosen by name at the console, into every .xml
 * file beside the executable. Each file's span from its first "<tileset" up to its last
 * "</tileset" is replaced by the reference span, and the file is rewritten in place.
 */
using System;
using System.IO;
using System.Reflection;
namespace TiledShareHeader
{
    class Program
    {
        static void Main(string[] args)
        {
            System.Console.WriteLine(" Enter the reference map name : ");

            string path = Assembly.GetEntryAssembly().Location;
            // Files are resolved against the executable's folder, not the working directory.
            int separator = path.LastIndexOf(Path.DirectorySeparatorChar);

            String ExePath = path.Substring(0, separator);

            String name = System.Console.ReadLine();

            String data = "";

            if (File.Exists(ExePath+@"/" +name))
            {
                data = File.ReadAllText(ExePath + @"/" + name);
                var start = data.IndexOf("<tileset");
                var end = data.LastIndexOf("</tileset"); 
                // The span stops just before the last "</tileset", so each file keeps its own
                // closing tag text.
                data = data.Substring(start, end - start);
            } 
            else
            {
                return;
            }
            foreach (string file in Directory.EnumerateFiles(ExePath,"*.xml"))
            {
                
                string content = File.ReadAllText(file);
                var start_ = content.IndexOf("<tileset");
                var end_ = content.LastIndexOf("</tileset");
                // Files missing a marker, or with the closing marker before the opening one, are
                // skipped unchanged.
                if (start_ < 0 || end_ < start_)
                {
                    continue;
                }
                var header = content.Substring(start_, end_ - start_);
                // Replace swaps every occurrence of the old span.
                content = content.Replace(header, data);
                File.WriteAllText(file,content);

            }
            
            
        }
    }
}
