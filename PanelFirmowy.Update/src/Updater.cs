/*
 * Installs a downloaded release of the desktop app. Main checks the signed note and the package in
 * the temporary folder named in its arguments. It confirms that the given process runs the
 * installed program and waits for it to exit, then holds a per-user mutex while Apply swaps the
 * files. Apply checks the package again, stages it inside the install folder, backs up every
 * listed file before replacing any, and rolls back on failure. Main then records the versions and
 * restarts the app, or writes error.txt and shows a message.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Filled from the signed payload JSON by property name, so these names must match its keys.
/// </summary>
sealed class Release
{
    public string appVersion { get; set; }
    public string systemVersion { get; set; }
    public string package { get; set; }
    public string sha256 { get; set; }
}

static class UpdateProtocol
{
    public static readonly string Base = System.Configuration.ConfigurationManager.AppSettings["Panel"] + "desktop/releases/";
    /// <summary>
    /// Exact flat names a package must contain once each; Apply backs up and replaces them in this
    /// order.
    /// </summary>
    public static readonly string[] Files = { "PanelFirmowy.exe", "PanelFirmowy.Update.exe", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll", "Instrukcja.txt", "HISTORIA_ZMIAN.txt", "LICENSE.txt", "NOTICE.txt" };

    public static Version VersionOf(string text)
    {
        var v = new Version(text);
        return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
    }

    public static Release Verify(string envelope)
    {
        // The envelope is JSON holding base64 "payload" and "signature" strings.
        if (envelope.Length > 16000) throw new IOException("Zbyt duży opis aktualizacji.");
        var serializer = new JavaScriptSerializer();
        var wrapper = serializer.Deserialize<Dictionary<string, string>>(envelope);
        var payload = Convert.FromBase64String(wrapper["payload"]);
        var signature = Convert.FromBase64String(wrapper["signature"]);
        using (var rsa = new RSACryptoServiceProvider())
        {
            // Only the public key is loaded and it is not persisted; the signature is checked as
            // PKCS#1 v1.5 with SHA-256 over the raw payload bytes.
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(UpdateKey.Xml);
            if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new IOException("Nieprawidłowy podpis aktualizacji.");
        }
        var r = serializer.Deserialize<Release>(Encoding.UTF8.GetString(payload));
        // appVersion must be three numeric parts and also names the package, so "2.4.1" requires
        // "PanelFirmowy-2.4.1.zip"; a null sha256 fails the hex test.
        if (!Version.TryParse(r.appVersion, out _) || !Regex.IsMatch(r.appVersion, @"\A[0-9]+\.[0-9]+\.[0-9]+\z") || !Version.TryParse(r.systemVersion, out _) || r.package != "PanelFirmowy-" + r.appVersion + ".zip" || !Regex.IsMatch(r.sha256 ?? "", @"\A[A-Fa-f0-9]{64}\z")) throw new IOException("Nieprawidłowy opis wydania.");
        return r;
    }

    public static byte[] Fetch(string name, int max)
    {
        // Only the note or a well-formed package name is allowed, so name cannot add path segments
        // to Base.
        if (name != "latest.json" && !Regex.IsMatch(name, @"\APanelFirmowy-[0-9]+\.[0-9]+\.[0-9]+\.zip\z")) throw new IOException("Niedozwolony plik aktualizacji.");
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        var req = (HttpWebRequest)WebRequest.Create(Base + name);
        req.AllowAutoRedirect = false;
        req.Timeout = 15000;
        req.ReadWriteTimeout = 15000;
        req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
        using (var response = (HttpWebResponse)req.GetResponse())
        {
            // ContentLength is -1 when the server sends no length, which passes this test, so the
            // loop enforces max as bytes arrive.
            if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > max) throw new IOException("Nie można pobrać aktualizacji.");
            using (var input = response.GetResponseStream())
            using (var output = new MemoryStream())
            {
                var buffer = new byte[32768];
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    if (output.Length + read > max) throw new IOException("Przekroczono rozmiar aktualizacji.");
                    output.Write(buffer, 0, read);
                }
                return output.ToArray();
            }
        }
    }

    public static void CheckPackage(Release r, string zip)
    {
        string hash;
        using (var fs = File.OpenRead(zip))
        using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");
        if (!string.Equals(hash, r.sha256, StringComparison.OrdinalIgnoreCase)) throw new IOException("Plik aktualizacji nie zgadza się z podpisanym opisem.");
        using (var archive = ZipFile.OpenRead(zip))
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long total = 0;
            foreach (var entry in archive.Entries)
            {
                // FullName must equal a listed name, so folders or extra files fail; duplicates
                // fail even if only case differs, and each uncompressed size is capped.
                if (Array.IndexOf(Files, entry.FullName) < 0 || !seen.Add(entry.FullName) || entry.Length > 20000000) throw new IOException("Niedozwolona zawartość aktualizacji.");
                total += entry.Length;
                if (total > 30000000) throw new IOException("Zbyt duża aktualizacja.");
            }
            foreach (var f in Files) if (!seen.Contains(f)) throw new IOException("Niekompletna aktualizacja: " + f);
        }
    }

    public static void Apply(Release r, string zip, string dest)
    {
        // Checks the package again as it stands after Main's earlier check and the wait for the
        // app to exit.
        CheckPackage(r, zip);
        dest = Path.GetFullPath(dest);
        if (!File.Exists(Path.Combine(dest, "PanelFirmowy.exe"))) throw new IOException("Nie znaleziono istniejącej aplikacji.");
        var current = AssemblyName.GetAssemblyName(Path.Combine(dest, "PanelFirmowy.exe")).Version;
        // An equal version is allowed; only a lower one is refused.
        if (VersionOf(r.appVersion) < current) throw new IOException("Odrzucono starsze wydanie.");
        // A fresh random name keeps this staging folder apart from any left by an earlier run.
        var stage = Path.Combine(dest, ".update-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        var backup = Path.Combine(stage, "backup");
        Directory.CreateDirectory(backup);
        var replaced = new List<string>();
        var hadOld = new HashSet<string>();
        // Stays true unless rollback fails; in that case finally keeps the backup named in the
        // error.
        bool removeStage = true;
        try
        {
            using (var archive = ZipFile.OpenRead(zip))
                foreach (var entry in archive.Entries) entry.ExtractToFile(Path.Combine(stage, entry.FullName));
            if (AssemblyName.GetAssemblyName(Path.Combine(stage, "PanelFirmowy.exe")).Version != VersionOf(r.appVersion)) throw new IOException("Wersja programu nie zgadza się z opisem.");
            foreach (var f in Files)
            {
                var old = Path.Combine(dest, f);
                // Every existing file is backed up before any is replaced, so rollback has all
                // originals.
                if (File.Exists(old)) { File.Copy(old, Path.Combine(backup, f)); hadOld.Add(f); }
            }
            foreach (var f in Files)
            {
                var old = Path.Combine(dest, f);
                var source = Path.Combine(stage, f);
                // A file absent from the install is moved in instead; replaced records progress
                // for rollback.
                if (File.Exists(old)) File.Replace(source, old, null);
                else File.Move(source, old);
                replaced.Add(f);
            }
        }
        catch
        {
            try
            {
                foreach (var f in replaced)
                {
                    var old = Path.Combine(dest, f);
                    // Undoes only swapped files, deleting any that did not exist before.
                    if (hadOld.Contains(f)) File.Copy(Path.Combine(backup, f), old, true);
                    else File.Delete(old);
                }
            }
            catch { removeStage = false; throw new IOException("Nie udało się przywrócić plików. Zachowano kopię: " + backup); }
            throw;
        }
        finally
        {
            if (removeStage)
            {
                // Swapped files have already left stage; Directory.Delete needs both folders
                // empty.
                foreach (var f in Files)
                {
                    var path = Path.Combine(stage, f);
                    if (File.Exists(path)) File.Delete(path);
                    path = Path.Combine(backup, f);
                    if (File.Exists(path)) File.Delete(path);
                }
                Directory.Delete(backup);
                Directory.Delete(stage);
            }
        }
    }
}

static class Updater
{
    [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr OpenProcess(int access, bool inherit, int id);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int length);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Returns once the process is gone; otherwise checks that its image path is exe and waits up
    /// to 60 seconds, throwing if the id now belongs to another program.
    /// </summary>
    static void WaitForParent(int id, string exe)
    {
        try
        {
            // No process with this id throws ArgumentException, which the final catch treats as
            // already exited.
            using (var p = Process.GetProcessById(id))
            {
                if (p.HasExited) return;
                IntPtr h = OpenProcess(0x1000, false, id);
                // A failed open or query is ignored only if the process has just exited; otherwise
                // the Windows error is thrown.
                if (h == IntPtr.Zero)
                {
                    if (p.HasExited) return;
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                bool same;
                try
                {
                    var name = new StringBuilder(32768);
                    int len = name.Capacity;
                    if (!QueryFullProcessImageName(h, 0, name, ref len))
                    {
                        if (p.HasExited) return;
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                    same = string.Equals(Path.GetFullPath(name.ToString()), exe, StringComparison.OrdinalIgnoreCase);
                }
                finally { CloseHandle(h); }
                if (!same) throw new Exception("Nieprawidłowy proces aplikacji.");
                if (!p.WaitForExit(60000)) throw new Exception("Aplikacja nie zakończyła pracy. Zamknij ją i spróbuj ponownie.");
            }
        }
        catch (ArgumentException) { }
    }

    [STAThread]
    static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        string dest = null;
        try
        {
            // Arguments: process id, install folder, and a temporary folder holding latest.json
            // and update.zip.
            if (args.Length != 3) throw new Exception("Nieprawidłowe wywołanie aktualizatora.");
            int pid = int.Parse(args[0]);
            dest = Path.GetFullPath(args[1]);
            var temp = Path.GetFullPath(args[2]);
            var exe = Path.Combine(dest, "PanelFirmowy.exe");
            var envelope = File.ReadAllText(Path.Combine(temp, "latest.json"));
            var release = UpdateProtocol.Verify(envelope);
            // Both are checked before waiting, so a bad download fails without waiting for the
            // app.
            UpdateProtocol.CheckPackage(release, Path.Combine(temp, "update.zip"));
            WaitForParent(pid, exe);
            // The mutex name includes the user's SID (the user name on Mono, which has none); an
            // abandoned mutex counts as owned.
            using (var mutex = new Mutex(false, @"Local\PanelFirmowy-" + (Type.GetType("Mono.Runtime") == null ? WindowsIdentity.GetCurrent().User.Value : Environment.UserName)))
            {
                bool locked;
                try { locked = mutex.WaitOne(30000); }
                catch (AbandonedMutexException) { locked = true; }
                if (!locked) throw new Exception("Aplikacja jest nadal uruchomiona.");
                try
                {
                    UpdateProtocol.Apply(release, Path.Combine(temp, "update.zip"), dest);
                    // result.txt is written only after Apply returns, while the mutex is still
                    // held.
                    File.WriteAllText(Path.Combine(temp, "result.txt"), "OK " + release.appVersion + " / " + release.systemVersion);
                }
                finally { mutex.ReleaseMutex(); }
            }
            // The system version file sits under the user's local application data, separate from
            // the install folder.
            File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PanelFirmowy", "system-version.txt"), release.systemVersion);
            Process.Start(exe);
        }
        catch (Exception ex)
        {
            // args[2] is used only when the argument count was right; a failure writing error.txt
            // is ignored so the message still shows.
            if (args.Length == 3)
            try { File.WriteAllText(Path.Combine(args[2], "error.txt"), ex.ToString()); } catch { }
            MessageBox.Show("Nie udało się zakończyć aktualizacji. Dotychczasowa aplikacja została zachowana.\n\n" + ex.Message, "Aktualizacja Panelu Firmowego", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Environment.ExitCode = 1;
        }
    }
}
