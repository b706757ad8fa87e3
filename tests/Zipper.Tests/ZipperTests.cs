using System.Diagnostics;
using System.IO.Compression;
using Xunit;

public class ZipperTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("zipper").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    // Runs the built program as a user does, in the given working folder.
    static (int Code, string Out, string Err) Run(string workDir, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = workDir, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Zipper.dll"));
        foreach (string a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output, err.Result);
    }

    string Make(string relative, string text)
    {
        string path = Path.Combine(dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    static string[] Entries(string zip)
    {
        using var archive = ZipFile.OpenRead(zip);
        return archive.Entries.Select(e => e.FullName).Where(n => n != "[Content_Types].xml").Order().ToArray();
    }

    [Fact]
    public void CompressThenExtractRestoresFolder()
    {
        Make("data/sub/small.txt", "hello");
        Make("data/empty.txt", "");
        Make("data/why? #1 %20.txt", "q");
        string big = Make("data/big.txt", new string('x', 3000) + new string('y', 3000));
        string zip = Path.Combine(dir, "o.zip"), outDir = Path.Combine(dir, "out");

        Assert.Equal(0, Run(dir, "-c", zip, Path.Combine(dir, "data")).Code);
        var (code, _, err) = Run(dir, "-e", zip, outDir);

        Assert.Equal((0, ""), (code, err));
        Assert.Equal("hello", File.ReadAllText(Path.Combine(outDir, "data/sub/small.txt")));
        Assert.Equal("", File.ReadAllText(Path.Combine(outDir, "data/empty.txt")));
        Assert.Equal("q", File.ReadAllText(Path.Combine(outDir, "data/why? #1 %20.txt")));
        Assert.Equal(File.ReadAllBytes(big), File.ReadAllBytes(Path.Combine(outDir, "data/big.txt")));
    }

    [Fact]
    public void WrongArgumentCountPrintsUsage()
    {
        var (code, output, _) = Run(dir, "-c", "o.zip");
        Assert.Equal(1, code);
        Assert.Contains("usage:", output);
    }

    [Fact]
    public void CompressIntoExistingArchiveReplacesSameNamedEntry()
    {
        string zip = Path.Combine(dir, "o.zip"), outDir = Path.Combine(dir, "out");
        Run(dir, "-c", zip, Make("a.txt", "old") + "," + Make("b.txt", "kept"));

        Run(dir, "-c", zip, Make("a.txt", "new"));
        Run(dir, "-e", zip, outDir);

        Assert.Equal("new", File.ReadAllText(Path.Combine(outDir, "a.txt")));
        Assert.Equal("kept", File.ReadAllText(Path.Combine(outDir, "b.txt")));
    }

    [Fact]
    public void CompressStoresListedItemsRelativeToTheirFolders()
    {
        Make("data/top.txt", "t");
        Make("data/in/x,y.txt", "c");
        string f = Make("other/f.txt", "f");

        Run(Path.Combine(dir, "data"), "-c", "../bare.zip", "top.txt");
        Run(dir, "-c", "mixed.zip", Path.Combine(dir, "data/in") + "," + f);

        Assert.Equal(new[] { "top.txt" }, Entries(Path.Combine(dir, "bare.zip")));
        Assert.Equal(new[] { "f.txt", "in/x,y.txt" }, Entries(Path.Combine(dir, "mixed.zip")));
    }

    [Fact]
    public void ExtractSkipsEntryOutsideTargetAndReportsFailures()
    {
        string zip = Path.Combine(dir, "evil.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            using (var w = new StreamWriter(archive.CreateEntry("[Content_Types].xml").Open()))
                w.Write("<?xml version=\"1.0\" encoding=\"utf-8\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"txt\" ContentType=\"\" /></Types>");
            using (var w = new StreamWriter(archive.CreateEntry("..%2Fevil.txt").Open()))
                w.Write("evil");
        }

        var (_, _, err) = Run(dir, "-e", zip, Path.Combine(dir, "out"));
        Assert.Contains("skipped entry outside target folder", err);
        Assert.False(File.Exists(Path.Combine(dir, "evil.txt")));

        Assert.StartsWith("exception:", Run(dir, "-e", "missing.zip", "out").Err);
    }
}
