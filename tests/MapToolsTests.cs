/*
 * Runs the built AddMapBorder and TiledShareHeader programs end to end. Each test gets a fresh
 * temporary folder holding a copy of the program, writes map and settings files into it, and runs
 * the program under a pseudo-terminal with scripted keyboard input. It then compares the files
 * left behind. Tool supplies the folder, the run, and a generated Tiled map whose tileset and tile
 * values the assertions depend on. xUnit builds a new instance for every test case, so each case
 * gets its own folder, which Dispose deletes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

static class Tool
{
    // A folder of its own beside a copy of the built program, as its users run it.
    public static string Folder(string program)
    {
        // A GUID name keeps each test's folder apart from every other one.
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(dir);
        // dotnet needs the runtimeconfig.json to launch the dll. Both files must already be in the
        // test output folder, or File.Copy throws.
        foreach (string file in new[] { program + ".dll", program + ".runtimeconfig.json" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(dir, file));
        return dir;
    }

    // Runs the program under a terminal, so that Console.ReadKey works, answering its prompts with input.
    public static string Run(string dir, string program, string input)
    {
        // script -q runs the command in a pseudo-terminal, -e passes on the child's exit code, -c
        // names the command, and /dev/null discards the typescript. With plainly redirected input,
        // Console.ReadKey would throw.
        var start = new ProcessStartInfo("script", $"-qec \"dotnet {program}.dll\" /dev/null")
        { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true };
        using var process = Process.Start(start);
        // All input is sent before any output is read, so each input string must hold every answer
        // the program will ask for.
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        // Reading starts before the wait so a full output pipe cannot stall the child. After 30
        // seconds the whole process tree is killed and the test fails instead of hanging.
        var output = process.StandardOutput.ReadToEndAsync();
        bool ended = process.WaitForExit(30000);
        if (!ended) process.Kill(true);
        Assert.True(ended, "the program did not end");
        // Every run must exit with code 0, including runs that end on an error message.
        Assert.Equal(0, process.ExitCode);
        return output.Result;
    }

    // A Tiled map in XML tile encoding: tilesets at firstgid 1, 17 and 33, layer l filled with gid 9 + l.
    public static string Map(int width, int height)
    {
        // Each 128 by 128 image in 32 pixel tiles holds 16 tiles, so firstgids 1, 17 and 33 follow
        // on without overlap, and the filler gids 9, 10 and 11 all fall in the first tileset.
        var map = new StringBuilder($"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<map orientation=\"orthogonal\" width=\"{width}\" height=\"{height}\" tilewidth=\"32\" tileheight=\"32\">\n");
        foreach (var (gid, name) in new[] { (1, "ground"), (17, "deco"), (33, "border") })
            map.Append($" <tileset firstgid=\"{gid}\" name=\"{name}\" tilewidth=\"32\" tileheight=\"32\">\n  <image source=\"{name}.png\" width=\"128\" height=\"128\"/>\n </tileset>\n");
        for (int layer = 0; layer < 3; layer++)
        {
            map.Append($" <layer id=\"{layer + 1}\" name=\"L{layer}\" width=\"{width}\" height=\"{height}\">\n  <data>\n");
            // Each layer gets width * height tile lines, written row by row; a 2 by 2 map gets 4
            // per layer.
            map.Append(string.Concat(Enumerable.Repeat($"   <tile gid=\"{9 + layer}\"/>\n", width * height)));
            map.Append("  </data>\n </layer>\n");
        }
        return map.Append("</map>\n").ToString();
    }
}

public class AddMapBorderTests : IDisposable
{
    // Wall 1, angle 2, end piece 3, patterns 4 and 5.
    const string Infos = "1/3/6 2/2/2 3/2/3 4/2/4 5/1/3";
    readonly string dir = Tool.Folder("AddMapBorder");

    public void Dispose() => Directory.Delete(dir, true);

    void AssertBorder(string name, int width, int height)
    {
        // Gids are collected in file order across all layers, so (layer * height + y) * width + x
        // finds a tile: in an 8 by 8 map, layer 1, row 0, column 3 is index 67.
        var gids = Regex.Matches(File.ReadAllText(Path.Combine(dir, name)), "<tile gid=\"(\\d+)\"/>")
            .Select(m => int.Parse(m.Groups[1].Value)).ToList();
        Assert.Equal(3 * width * height, gids.Count);
        for (int layer = 0; layer < 3; layer++)
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int gid = gids[(layer * height + y) * width + x];
                    // On the outer ring, layer 0 must become gid 1 and layer 1 must be emptied to
                    // 0. Layer 2 must hold the angle, 35, at the four corners and a piece from 34
                    // to 38 elsewhere. Inner tiles keep 9 + layer.
                    bool side = x == 0 || x == width - 1, end = y == 0 || y == height - 1;
                    if (!side && !end) Assert.Equal(9 + layer, gid);
                    else if (layer == 0) Assert.Equal(1, gid);
                    else if (layer == 1) Assert.Equal(0, gid);
                    else if (side && end) Assert.Equal(33 + 2, gid);
                    else Assert.InRange(gid, 33 + 1, 33 + 5);
                }
    }

    [Theory]
    [InlineData(Infos)]
    [InlineData("1/3/6 2/2/2 3/2/3")]
    public void AsksAgainForAMissingMapThenBordersEveryLayer(string infos)
    {
        File.WriteAllText(Path.Combine(dir, "map.tmx"), Tool.Map(8, 8));
        File.WriteAllText(Path.Combine(dir, "infos.txt"), infos);
        // The missing name must be asked for again with its full path. After map.tmx is bordered,
        // Escape ends the program.
        string output = Tool.Run(dir, "AddMapBorder", "nosuch.tmx\nmap.tmx\n\u001b");
        Assert.Contains("Can't find the map : " + dir + "/nosuch.tmx.", output);
        AssertBorder("map.tmx", 8, 8);
    }

    [Fact]
    public void AnyKeyStartsAgainAndTallerOrWiderMapsGetAnAngleAtEveryCorner()
    {
        File.WriteAllText(Path.Combine(dir, "tall.tmx"), Tool.Map(6, 10));
        File.WriteAllText(Path.Combine(dir, "wide.tmx"), Tool.Map(10, 6));
        File.WriteAllText(Path.Combine(dir, "infos.txt"), Infos);
        // After tall.tmx, the x is taken as the key that starts again, so the next name read is
        // wide.tmx.
        Tool.Run(dir, "AddMapBorder", "tall.tmx\nxwide.tmx\n\u001b");
        AssertBorder("tall.tmx", 6, 10);
        AssertBorder("wide.tmx", 10, 6);
    }

    /// <summary>
    /// One case has no infos.txt, the other a map with no width or height. Either way the message
    /// is printed and the map must stay byte for byte the same.
    /// </summary>
    [Theory]
    [InlineData(false, "", "Can't find infos.xml at {0}/infos.txt.")]
    [InlineData(true, "<map>\n<tileset firstgid=\"1\" name=\"a\">\n</tileset>\n</map>\n", "Can't find map size...")]
    public void MissingInfosOrSizeEndsAndLeavesTheMapAsItWas(bool infos, string map, string message)
    {
        if (map == "") map = Tool.Map(4, 4);
        File.WriteAllText(Path.Combine(dir, "map.tmx"), map);
        if (infos) File.WriteAllText(Path.Combine(dir, "infos.txt"), Infos);
        string output = Tool.Run(dir, "AddMapBorder", "map.tmx\nx");
        Assert.Contains(string.Format(message, dir), output);
        Assert.Equal(map, File.ReadAllText(Path.Combine(dir, "map.tmx")));
    }
}

public class TiledShareHeaderTests : IDisposable
{
    readonly string dir = Tool.Folder("TiledShareHeader");
    /// <summary>
    /// Same 2 by 2 layout as Tool.Map(2, 2) but with other tileset names and image sources, so
    /// copying the reference tilesets in turns it exactly into Tool.Map(2, 2).
    /// </summary>
    readonly string other = Tool.Map(2, 2).Replace("ground", "old").Replace("deco", "older");
    readonly string bare = "<map width=\"2\" height=\"2\">\n</map>\n";

    public TiledShareHeaderTests()
    {
        File.WriteAllText(Path.Combine(dir, "ref.xml"), Tool.Map(3, 3));
        File.WriteAllText(Path.Combine(dir, "other.xml"), other);
        File.WriteAllText(Path.Combine(dir, "other.tmx"), other);
        File.WriteAllText(Path.Combine(dir, "bare.xml"), bare);
    }

    public void Dispose() => Directory.Delete(dir, true);

    [Theory]
    [InlineData("ref.xml", true)]
    [InlineData("nosuch.xml", false)]
    public void CopiesTheReferenceTilesetsIntoEveryXmlMapThatHasThem(string reference, bool copied)
    {
        // The reference name is the only answer. For nosuch.xml the run must still exit 0 and
        // change nothing.
        Tool.Run(dir, "TiledShareHeader", reference + "\n");
        Assert.Equal(copied ? Tool.Map(2, 2) : other, File.ReadAllText(Path.Combine(dir, "other.xml")));
        Assert.Equal(Tool.Map(3, 3), File.ReadAllText(Path.Combine(dir, "ref.xml")));
        // other.tmx is not an .xml file and bare.xml has no tileset, so neither may change;
        // ref.xml also stays as written.
        Assert.Equal(other, File.ReadAllText(Path.Combine(dir, "other.tmx")));
        Assert.Equal(bare, File.ReadAllText(Path.Combine(dir, "bare.xml")));
    }
}
