/*
 * A per-user Windows Forms installer with a single button that drives the whole install. Clicking
 * it unpacks the embedded Panel.zip resource into the user's local Programs folder, refusing any
 * entry whose path would land outside that folder. If the box is ticked, it checks the bundled
 * certificate against a fixed SHA-256 digest and its validity dates, then asks the user before
 * adding it to the current user's Root store. It then writes Desktop and Start-menu shortcuts, and
 * the button's handler is swapped so the next click launches the app.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

internal static class Setup
{
    /// <summary>
    /// Windows Forms and the COM shell object used for shortcuts need a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new SetupForm());
    }
}

internal sealed class SetupForm : Form
{
    private readonly Button install = new Button();
    private readonly Label message = new Label();
    private readonly CheckBox trust = new CheckBox();

    public SetupForm()
    {
        Text = "Panel Firmowy — instalacja";
        ClientSize = new System.Drawing.Size(570, 365);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        Font = new System.Drawing.Font("Segoe UI", 10F);
        BackColor = System.Drawing.Color.FromArgb(242, 246, 250);

        var header = new Label
        {
            Text = "Panel Firmowy 1.0.5",
            Font = new System.Drawing.Font("Segoe UI", 21F, System.Drawing.FontStyle.Bold),
            Location = new System.Drawing.Point(28, 24),
            AutoSize = true
        };
        Controls.Add(header);

        message.Text = "NORTHWIND · BLUEHILL · LAKEVIEW · STONEPRINT\n\nAplikacja połączy się z obecnym panelem na NAS-ie.\nInstalacja dotyczy bieżącego użytkownika Windows.\nNie zmienia danych ani konfiguracji serwera.";
        message.Location = new System.Drawing.Point(30, 84);
        message.Size = new System.Drawing.Size(510, 130);
        Controls.Add(message);

        trust.Text = "Zaufaj certyfikatowi firmowego NAS-a (opcjonalnie)";
        trust.Location = new System.Drawing.Point(30, 231);
        trust.Size = new System.Drawing.Size(510, 34);
        trust.Checked = false;
        Controls.Add(trust);

        var info = new Label
        {
            Text = "Na nowym komputerze może to być wymagane do połączenia HTTPS.",
            Location = new System.Drawing.Point(30, 270), Size = new System.Drawing.Size(510, 24),
            Font = new System.Drawing.Font("Segoe UI", 8F)
        };
        Controls.Add(info);

        install.Text = "Zainstaluj";
        install.Location = new System.Drawing.Point(320, 309);
        install.Size = new System.Drawing.Size(205, 42);
        install.BackColor = System.Drawing.Color.FromArgb(26, 104, 97);
        install.ForeColor = System.Drawing.Color.White;
        install.Click += Install;
        Controls.Add(install);
    }

    /// <summary>
    /// Uses late-bound calls to the WScript.Shell COM object, so no interop assembly is referenced;
    /// Save writes the .lnk file, overwriting any existing one at that path. Where there is no COM
    /// (Mono), the stand-in WScript.Shell compiled into the installer takes the same calls.
    /// </summary>
    private void Shortcut(string file, string target, string working)
    {
        Type shellType = Type.GetType("WScript.Shell") ?? Type.GetTypeFromProgID("WScript.Shell");
        object shell = Activator.CreateInstance(shellType);
        object link = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { file });
        Type t = link.GetType();
        t.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { target });
        t.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { working });
        // The ",0" suffix selects the first icon embedded in the target executable.
        t.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { target + ",0" });
        t.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
        // Releases both COM objects at once instead of waiting for finalization.
        if (System.Runtime.InteropServices.Marshal.IsComObject(link)) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link);
        if (System.Runtime.InteropServices.Marshal.IsComObject(shell)) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
    }

    private void Install(object sender, EventArgs args)
    {
        // Stops another install from starting while this one runs, since its modal dialogs still
        // process clicks.
        install.Enabled = false;
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "PanelFirmowy");
            Directory.CreateDirectory(dir);
            // If the resource is missing, the stream is null and ZipArchive throws, which the
            // catch below reports.
            using (Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("Panel.zip"))
            using (ZipArchive archive = new ZipArchive(payload, ZipArchiveMode.Read))
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // For example, the entry "..\x.dll" resolves to the Programs folder itself, so
                    // the prefix check fails and the whole install stops.
                    string target = Path.GetFullPath(Path.Combine(dir, entry.FullName));
                    // The separator is appended so a sibling such as "PanelFirmowyX" does not pass
                    // as a prefix match.
                    if (!target.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Nieprawidłowa ścieżka w pakiecie.");
                    // A directory entry such as "bin/" resolves to "...\PanelFirmowy\bin\", and
                    // GetDirectoryName turns that into the bin folder itself.
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // Directory entries have an empty Name, so they only create folders; file
                    // entries overwrite existing files, and a locked file makes this throw.
                    if (entry.Name.Length > 0)
                        entry.ExtractToFile(target, true);
                }

            string exe = Path.Combine(dir, "PanelFirmowy.exe");
            if (trust.Checked)
            {
                X509Certificate2 certificate = new X509Certificate2(Path.Combine(dir, "Panel-Reklamacje.cer"));
                // BitConverter gives uppercase hex pairs joined by hyphens, so removing the
                // hyphens yields 64 characters in the same form as the pinned constant, which is
                // compared case-sensitively.
                string digest; using (SHA256 hasher = SHA256.Create()) digest = BitConverter.ToString(hasher.ComputeHash(certificate.RawData)).Replace("-", "");
                if (digest != "C73E97571F6D65D89A5F43C6EA795A32854D615E5E51D24899D2A58C6F5C4199" ||
                    DateTime.Now < certificate.NotBefore || DateTime.Now > certificate.NotAfter)
                    throw new IOException("Certyfikat nie zgadza się z certyfikatem panelu lub utracił ważność.");
                // Shows the certificate details modally before the user is asked to confirm.
                X509Certificate2UI.DisplayCertificate(certificate, Handle);
                // Button2 makes "No" the default, so pressing Enter declines.
                DialogResult confirm = MessageBox.Show(this,
                    "Czy dodać ten certyfikat firmowego NAS-a do zaufanych certyfikatów bieżącego użytkownika Windows?\n\n" +
                    "Adres: https://192.168.1.20:18443\nWażny do: " + certificate.NotAfter.ToString("dd.MM.yyyy") +
                    "\nSHA-256: " + digest + "\n\n" +
                    "Zaufanie pozwoli tej aplikacji oraz programom korzystającym z magazynu Windows łączyć się z panelem. Nie dodajemy żadnego innego certyfikatu.",
                    "Potwierdź zaufanie certyfikatowi", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                // Declining only skips the store step; the shortcuts are still created.
                if (confirm == DialogResult.Yes)
                    using (X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
                    {
                        // Disposing the store at the end of the using block closes it after the
                        // add.
                        store.Open(OpenFlags.ReadWrite);
                        store.Add(certificate);
                    }
            }
            Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Panel Firmowy.lnk"), exe, dir);
            Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Panel Firmowy.lnk"), exe, dir);
            message.Text = "Gotowe. Utworzono skróty na pulpicie i w menu Start.\n\n" + dir + "\n\nWymagane: sieć firmowa oraz Microsoft WebView2 Runtime.\nLogujesz się tym samym kontem co w panelu.";
            trust.Enabled = false;
            install.Text = "Uruchom aplikację";
            // Detaching Install means later clicks launch the app instead of reinstalling.
            install.Click -= Install;
            install.Click += (launchSender, launchArgs) => { System.Diagnostics.Process.Start(exe); Close(); };
            install.Enabled = true;
        }
        catch (Exception exception)
        {
            // Files extracted before the failure stay on disk; running the install again
            // overwrites them.
            MessageBox.Show(this, "Instalacja nie została zakończona. Zamknij działającą aplikację i spróbuj ponownie.\n\n" + exception.Message,
                "Instalacja", MessageBoxButtons.OK, MessageBoxIcon.Error);
            install.Enabled = true;
        }
    }
}
