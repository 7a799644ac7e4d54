// Runs the built installer under mono, as a user does, on a fresh stand-in laid out by stubs/lay-out.sh.
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class SetupTests : IDisposable
{
    /// <summary>
    /// Bin is the test build's output folder; Repo is reached by climbing four levels above it.
    /// </summary>
    static readonly string Bin = AppContext.BaseDirectory; // tests/bin/<Configuration>/net10.0/
    static readonly string Repo = Path.GetFullPath(Path.Combine(Bin, "../../../.."));
    /// <summary>
    /// The parent of Bin's folder is the configuration name, so the tests run the installer from
    /// src/bin/&lt;same configuration&gt;/net48.
    /// </summary>
    static readonly string Package = Path.Combine(Repo, "src/bin", new DirectoryInfo(Bin).Parent!.Name, "net48");
    static readonly string Stub = Path.Combine(Repo, "stubs/Realms of Magic");
    const string Data = "Windows64/RealmsOfMagic/Data/", Pak = "Windows64/RealmsOfMagic/Content/Paks/zz_RealmsOfMagic_KO_probe_P.pak";
    const string Exe = "Windows64/RealmsOfMagic/Binaries/Win64/RealmsOfMagic-Win64-Shipping.exe";
    /// <summary>
    /// Each test gets its own temporary tree, because xUnit creates a new instance per test;
    /// Dispose removes the tree afterwards.
    /// </summary>
    readonly string Dir = Directory.CreateTempSubdirectory("rom-ko-").FullName;
    string Game => Path.Combine(Dir, "Library/steamapps/common/Realms of Magic");
    string Home => Path.Combine(Dir, "home");
    string Backups => Path.Combine(Game, "RealmsOfMagic-KO-backups/1.0.2-license-notice");

    /// <summary>
    /// The constructor lays the game tree out under Dir and fails the test if the script exits with
    /// any code other than 0.
    /// </summary>
    public SetupTests() => Assert.Equal(0, Run("bash", [Path.Combine(Repo, "stubs/lay-out.sh"), Dir]).Code);
    public void Dispose() => Directory.Delete(Dir, true);

    /// <summary>
    /// All three streams are redirected and HOME is overridden. Tests pass Dir instead of Home when
    /// they want the installer to run where it cannot locate the game.
    /// </summary>
    Process Start(string file, IEnumerable<string> args, string? home = null)
    {
        var start = new ProcessStartInfo(file) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string arg in args) start.ArgumentList.Add(arg);
        start.Environment["HOME"] = home ?? Home;
        return Process.Start(start)!;
    }
    (int Code, string Out, string Err) Run(string file, IEnumerable<string> args, string? home = null)
    {
        using var p = Start(file, args, home);
        // Closing stdin first means any prompt the program shows reads end of stream instead of
        // waiting forever.
        p.StandardInput.Close();
        // Stderr is drained asynchronously while stdout is read, so neither pipe can fill up and
        // stall the child process.
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output, err.Result);
    }
    // The status of the printed JSON on exit 0, else the ERROR line.
    string Setup(params string[] args) => Setup(Package, args);
    string Setup(string package, string[] args, string? home = null)
    {
        var (code, output, error) = Run("mono", [Path.Combine(package, "RealmsOfMagic-KO-Setup.exe"), .. args], home);
        return code == 0 ? JsonDocument.Parse(output).RootElement.GetProperty("status").GetString()! : error.Split('\n')[0];
    }
    /// <summary>
    /// Act always names the game folder explicitly and runs quietly, so no Steam lookup or Enter
    /// prompt takes part.
    /// </summary>
    string Act(string action) => Setup("-Action", action, "-GameRoot", Game, "-Quiet");
    static byte[] Bytes(string path) => File.ReadAllBytes(path);
    string ReceiptStatus() => JsonDocument.Parse(Bytes(Path.Combine(Game, "RealmsOfMagic-KO-install.json"))).RootElement.GetProperty("status").GetString()!;
    /// <summary>
    /// Compares every file in the stub tree byte for byte with the same relative path in the game,
    /// and requires that the probe pak is absent.
    /// </summary>
    void AssertOriginals()
    {
        foreach (string stub in Directory.GetFiles(Stub, "*", SearchOption.AllDirectories))
            Assert.Equal(Bytes(stub), Bytes(Path.Combine(Game, Path.GetRelativePath(Stub, stub))));
        Assert.False(File.Exists(Path.Combine(Game, Pak)));
    }

    [Fact]
    public void InstallPatchesFilesKeepsOriginalsAndIsIdempotent()
    {
        Assert.Equal("INSTALLED_FILES_VERIFIED", Act("Install"));
        string payloads = Path.Combine(Package, "Payload");
        string[] copied = Directory.GetFiles(payloads, "*", SearchOption.AllDirectories);
        // The package ships 16 payload files, and each must land at the same relative path inside
        // the game.
        Assert.Equal(16, copied.Length);
        foreach (string payload in copied) Assert.Equal(Bytes(payload), Bytes(Path.Combine(Game, Path.GetRelativePath(payloads, payload))));
        var manifest = JsonDocument.Parse(Bytes(Path.Combine(Package, "patch-manifest.json"))).RootElement.GetProperty("files");
        // Finds the manifest entry for the executable's path and checks that its sha256 matches
        // the lowercase hex SHA-256 of the installed file.
        string exeHash = manifest.EnumerateArray().Single(f => f.GetProperty("path").GetString() == Exe).GetProperty("sha256").GetString()!;
        Assert.Equal(exeHash, Convert.ToHexStringLower(SHA256.HashData(Bytes(Path.Combine(Game, Exe)))));
        // Exactly one backup run exists. Its originals folder holds 16 flat files with a numeric
        // prefix, for example 09- for the executable.
        string originals = Path.Combine(Directory.GetDirectories(Backups).Single(), "originals");
        Assert.Equal(16, Directory.GetFiles(originals).Length);
        Assert.Equal(Bytes(Path.Combine(Stub, Exe)), Bytes(Path.Combine(originals, "09-RealmsOfMagic-Win64-Shipping.exe")));
        Assert.Equal("INSTALLED", ReceiptStatus());
        // A second install reports VERIFIED_INSTALLED and creates no further backup directory.
        Assert.Equal("VERIFIED_INSTALLED", Act("Install"));
        Assert.Single(Directory.GetDirectories(Backups));
    }

    [Fact]
    public void VerifyChecksTheInstalledFiles()
    {
        Assert.Equal("ERROR: No matching installed patch receipt.", Act("Verify"));
        Act("Install");
        Assert.Equal("VERIFIED_INSTALLED", Act("Verify"));
        // Appending one line to an installed file is enough for Verify to name that path.
        File.AppendAllText(Path.Combine(Game, Data + "names.csv"), "x\n");
        Assert.Equal("ERROR: Installed file differs; no files changed: " + Data + "names.csv", Act("Verify"));
    }

    [Fact]
    public void UninstallRestoresOriginalsAndInstallWorksAgain()
    {
        Assert.Equal("ERROR: No receipt; refusing to guess original files.", Act("Uninstall"));
        Act("Install");
        Assert.Equal("UNINSTALLED_ORIGINALS_VERIFIED", Act("Uninstall"));
        AssertOriginals();
        // Uninstall leaves exactly one file whose path contains both an uninstall- folder and an r
        // folder.
        Assert.Single(Directory.GetFiles(Backups, "*", SearchOption.AllDirectories), f => f.Contains("/uninstall-") && f.Contains("/r/"));
        Assert.Equal("UNINSTALLED", ReceiptStatus());
        // Repeating the uninstall changes nothing and reports ALREADY_UNINSTALLED.
        Assert.Equal("ALREADY_UNINSTALLED", Act("Uninstall"));
        Assert.Equal("INSTALLED_FILES_VERIFIED", Act("Install"));
        // Reinstalling after an uninstall keeps exactly one previous-installation-receipt.json.
        Assert.Single(Directory.GetFiles(Backups, "previous-installation-receipt.json", SearchOption.AllDirectories));
    }

    [Fact]
    public void FindsTheGameThroughSteam()
    {
        // Without -GameRoot the installer locates the game through the Steam library under Home.
        Assert.Equal("INSTALLED_FILES_VERIFIED", Setup("-Action", "Install", "-Quiet"));
        Assert.Equal("VERIFIED_INSTALLED", Act("Verify"));
        Assert.Equal("UNINSTALLED_ORIGINALS_VERIFIED", Setup("-Action", "Uninstall", "-Quiet"));
        // With HOME set to Dir, the lookup fails and the user is asked for -GameRoot.
        Assert.Equal("ERROR: Specify -GameRoot with the Realms of Magic installation directory.", Setup(Package, ["-Action", "Verify", "-Quiet"], Dir));
    }

    [Fact]
    public void NoArgumentsInstallsThenWaitsForEnter()
    {
        // The first pass (Home) installs and exits 0. The second pass (Dir) cannot find the game
        // and exits 1, but it still waits for Enter.
        foreach (var (home, code) in new[] { (Home, 0), (Dir, 1) })
        {
            using var p = Start("mono", [Path.Combine(Package, "RealmsOfMagic-KO-Setup.exe")], home);
            string? line;
            // Reads stdout until the prompt appears; a null line means the output closed without
            // the prompt.
            do line = p.StandardOutput.ReadLine(); while (line != null && line != "Press Enter to close.");
            Assert.NotNull(line);
            // If the process is still alive after 500 ms, it is blocked waiting for input.
            Assert.False(p.WaitForExit(500));
            p.StandardInput.WriteLine();
            p.WaitForExit();
            Assert.Equal(code, p.ExitCode);
        }
        // Confirms that the first pass's install persisted.
        Assert.Equal("VERIFIED_INSTALLED", Act("Verify"));
    }

    [Fact]
    public void WrongArgumentsPrintUsage()
    {
        Assert.StartsWith("ERROR: Usage: RealmsOfMagic-KO-Setup.exe -Action Install|Verify|Uninstall", Setup("-Act", "Install"));
        Assert.Equal("ERROR: Unknown action.", Act("Repair"));
    }

    [Fact]
    public void RefusesWhileTheGameRuns()
    {
        // A copy of sleep named like the game executable, without .exe, runs for 60 seconds so
        // that the installer sees that process name.
        string fake = Path.Combine(Dir, "RealmsOfMagic-Win64-Shipping");
        File.Copy("/bin/sleep", fake);
        using var game = Start(fake, ["60"]);
        try
        {
            Assert.Equal("ERROR: Close Realms of Magic before installing or restoring patch files.", Act("Install"));
            Assert.Equal("ERROR: Close Realms of Magic before installing or restoring patch files.", Act("Uninstall"));
        }
        finally { game.Kill(); }
        // Both refusals left the game files untouched.
        AssertOriginals();
    }

    [Fact]
    public void RefusesAnotherBuildAChangedOriginalOrADamagedPackage()
    {
        string acf = Path.Combine(Dir, "Library/steamapps/appmanifest_490280.acf");
        // Changing the build number in the app manifest makes the install refuse. The next line
        // restores the manifest from stubs.
        File.WriteAllText(acf, File.ReadAllText(acf).Replace("17024019", "17024020"));
        Assert.Equal("ERROR: This patch expects Steam build 17024019.", Act("Install"));
        File.Copy(Path.Combine(Repo, "stubs/appmanifest_490280.acf"), acf, true);
        string changed = Path.Combine(Game, Data + "raceInfo.xml");
        // An original changed before install is named, and the payload is not applied.
        File.AppendAllText(changed, "x\n");
        Assert.Equal("ERROR: Original file differs; no game payload was changed: " + Data + "raceInfo.xml", Act("Install"));
        File.Copy(Path.Combine(Stub, Data + "raceInfo.xml"), changed, true);
        AssertOriginals();
        string package = Path.Combine(Dir, "package");
        // Damages a copy of the package rather than the built one, so other tests keep a good
        // package.
        Run("cp", ["-r", Package, package]);
        File.AppendAllText(Path.Combine(package, "Payload", Data + "names.csv"), "x\n");
        // Even with no -Action given, the damaged copy is rejected and the altered payload file is
        // named.
        Assert.Equal("ERROR: Package payload differs: " + Data + "names.csv", Setup(package, ["-GameRoot", Game, "-Quiet"]));
        AssertOriginals();
    }
}
