/*
 * Jobs 2 and 8: UpdateProtocol's rules, on packages built here around the built PanelFirmowy.exe,
 * and PanelFirmowy.Update.exe refusing what UpdateKey cannot verify.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public class UpdateTests : Isolated
{
    /// <summary>
    /// The path of the built PanelFirmowy.exe. Its real bytes go into the packages so that its
    /// version can be checked.
    /// </summary>
    private static readonly string Program = typeof(PanelWindow).Assembly.Location;

    /// <summary>
    /// A package holding every listed file, the built program among them, changed by edit.
    /// </summary>
    private string Package(Action<List<(string name, byte[] data)>> edit = null)
    {
        // Each listed file gets an entry. The exe gets its real bytes and every other file the
        // text "nowy " plus its name, which the Apply test checks for afterwards.
        var entries = UpdateProtocol.Files.Select(f => (f, f == "PanelFirmowy.exe" ? File.ReadAllBytes(Program) : Encoding.UTF8.GetBytes("nowy " + f))).ToList();
        edit?.Invoke(entries);
        Directory.CreateDirectory(Data);
        // Each package gets a fresh name, so one test can build several packages side by side.
        string zip = Path.Combine(Data, Guid.NewGuid().ToString("N") + ".zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (var (name, data) in entries)
                using (Stream s = archive.CreateEntry(name).Open()) s.Write(data, 0, data.Length);
        return zip;
    }

    private static Release For(string zip, string version)
    {
        using (var sha = SHA256.Create())
            return new Release { appVersion = version, systemVersion = "2.1", package = "PanelFirmowy-" + version + ".zip", sha256 = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(zip))).Replace("-", "") };
    }

    /// <summary>
    /// Assert.Throws needs exactly IOException, not a subclass, and the exception's message is
    /// returned for comparison.
    /// </summary>
    private static string Refusal(Action action) => Assert.Throws<IOException>(action).Message;

    [Fact]
    public void NotesAreFetchedWithinTheirLimitsAndUnsignedOnesRefused()
    {
        Server.Start();
        // A name that climbs out of the folder is refused. A 100-byte limit is too small for the
        // note, while 16000 is enough.
        Assert.Equal("Niedozwolony plik aktualizacji.", Refusal(() => UpdateProtocol.Fetch("../latest.json", 16000)));
        Assert.Equal("Nie można pobrać aktualizacji.", Refusal(() => UpdateProtocol.Fetch("latest.json", 100)));
        string note = Encoding.UTF8.GetString(UpdateProtocol.Fetch("latest.json", 16000));
        Assert.Equal("Nieprawidłowy podpis aktualizacji.", Refusal(() => UpdateProtocol.Verify(note)));
        // A padded note is refused for its size and not for its signature, so the size is checked
        // first.
        Assert.Equal("Zbyt duży opis aktualizacji.", Refusal(() => UpdateProtocol.Verify(note + new string(' ', 16000))));
    }

    [Fact]
    public void VersionsCompareAsTheChecksNeed()
    {
        // The built program's version is 1.0.5.
        Assert.Equal(typeof(PanelWindow).Assembly.GetName().Version, UpdateProtocol.VersionOf("1.0.5"));
        // Missing parts count as zero, and the parts compare as numbers: 10 is greater than 9.
        Assert.Equal(UpdateProtocol.VersionOf("2.1.0.0"), UpdateProtocol.VersionOf("2.1"));
        Assert.True(UpdateProtocol.VersionOf("1.0.10") > UpdateProtocol.VersionOf("1.0.9"));
    }

    [Fact]
    public void PackagesMustHoldExactlyTheListedFiles()
    {
        string good = Package();
        Release release = For(good, "1.0.5");
        UpdateProtocol.CheckPackage(release, good);
        release.sha256 = new string('0', 64);
        Assert.Equal("Plik aktualizacji nie zgadza się z podpisanym opisem.", Refusal(() => UpdateProtocol.CheckPackage(release, good)));
        // The three edits add a stray file, add a file in a subfolder, and repeat the ninth entry.
        foreach (var edit in new Action<List<(string name, byte[] data)>>[] { e => e.Add(("inne.txt", new byte[1])), e => e.Add(("docs/NOTICE.txt", new byte[1])), e => e.Add(e[8]) })
        {
            string bad = Package(edit);
            Assert.Equal("Niedozwolona zawartość aktualizacji.", Refusal(() => UpdateProtocol.CheckPackage(For(bad, "1.0.5"), bad)));
        }
        // This removes the fifth listed file, which the message shows is WebView2Loader.dll.
        string missing = Package(e => e.RemoveAt(4));
        Assert.Equal("Niekompletna aktualizacja: WebView2Loader.dll", Refusal(() => UpdateProtocol.CheckPackage(For(missing, "1.0.5"), missing)));
    }

    [Fact]
    public void ApplyReplacesTheInstallOrLeavesItAsItWas()
    {
        string dest = Path.Combine(Data, "app");
        Directory.CreateDirectory(dest);
        File.Copy(Program, Path.Combine(dest, "PanelFirmowy.exe"));
        File.WriteAllText(Path.Combine(dest, "Instrukcja.txt"), "stara");
        // The snapshot lists each entry in dest with its file length. Folders show by name alone,
        // so any change to dest shows up in the comparison.
        Func<string> state = () => string.Join("|", Directory.GetFileSystemEntries(dest).OrderBy(f => f).Select(f => Path.GetFileName(f) + (File.Exists(f) ? ":" + File.ReadAllText(f).Length : "")));
        string before = state();
        string zip = Package();
        // 1.0.4 is older than the installed 1.0.5, and 1.0.6 does not match the exe inside the
        // package. Both are refused before dest changes.
        Assert.Equal("Odrzucono starsze wydanie.", Refusal(() => UpdateProtocol.Apply(For(zip, "1.0.4"), zip, dest)));
        Assert.Equal("Wersja programu nie zgadza się z opisem.", Refusal(() => UpdateProtocol.Apply(For(zip, "1.0.6"), zip, dest)));
        Assert.Equal(before, state());
        // A folder named NOTICE.txt stands where a listed file must be written. Apply fails and
        // dest must stay exactly as it was.
        Directory.CreateDirectory(Path.Combine(dest, "NOTICE.txt"));
        before = state();
        Assert.ThrowsAny<IOException>(() => UpdateProtocol.Apply(For(zip, "1.0.5"), zip, dest));
        Assert.Equal(before, state());
        Directory.Delete(Path.Combine(dest, "NOTICE.txt"));
        UpdateProtocol.Apply(For(zip, "1.0.5"), zip, dest);
        // Files.Skip(1) passes over the first listed file, the exe, whose bytes are real and not
        // "nowy" text.
        Assert.All(UpdateProtocol.Files.Skip(1), f => Assert.Equal("nowy " + f, File.ReadAllText(Path.Combine(dest, f))));
        // Afterwards dest holds exactly the listed files and nothing else.
        Assert.Equal(UpdateProtocol.Files.OrderBy(f => f), Directory.GetFileSystemEntries(dest).Select(Path.GetFileName).OrderBy(f => f));
    }

    [Fact]
    public void UpdaterRefusesAnUnsignedNoteAndKeepsTheInstall()
    {
        Server.Start();
        string stage = Path.Combine(Data, "stage"), dest = Path.Combine(Data, "app");
        Directory.CreateDirectory(stage);
        Directory.CreateDirectory(dest);
        // The stage holds the server's unsigned note and a package built here.
        File.WriteAllBytes(Path.Combine(stage, "latest.json"), UpdateProtocol.Fetch("latest.json", 16000));
        File.Copy(Package(), Path.Combine(stage, "update.zip"));
        File.Copy(Program, Path.Combine(dest, "PanelFirmowy.exe"));
        MethodInfo main = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PanelFirmowy.Update.exe")).GetType("Updater").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        try
        {
            // Called with the version, dest and stage, the updater refuses the note. Called
            // without a stage, it refuses the call itself. Both runs set the exit code to 1.
            Ui.Run(() => main.Invoke(null, new object[] { new[] { "1", dest, stage } }), () => true);
            Assert.Equal(1, Environment.ExitCode);
            Environment.ExitCode = 0;
            Ui.Run(() => main.Invoke(null, new object[] { new[] { "1", dest } }), () => true);
            Assert.Equal(1, Environment.ExitCode);
        }
        finally { Environment.ExitCode = 0; }
        Assert.Equal(new[] { "Nieprawidłowy podpis aktualizacji.", "Nieprawidłowe wywołanie aktualizatora." }, Ui.Dialogs.Select(d => d.Split('\n').Last()));
        Assert.All(Ui.Dialogs, d => Assert.StartsWith("Aktualizacja Panelu Firmowego: Nie udało się zakończyć aktualizacji.", d));
        // The reason is also written to error.txt in the stage. No result.txt is written, and dest
        // keeps only its exe.
        Assert.Contains("Nieprawidłowy podpis aktualizacji.", File.ReadAllText(Path.Combine(stage, "error.txt")));
        Assert.Equal(new[] { "PanelFirmowy.exe" }, Directory.GetFiles(dest).Select(Path.GetFileName));
        Assert.False(File.Exists(Path.Combine(stage, "result.txt")));
    }
}
