/*
 * Job 9: the installer's form, as its button drives the install.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class SetupTests : Isolated
{
    /// <summary>
    /// The installer's form type is loaded from the built PanelFirmowy.Setup.exe found next to the
    /// tests.
    /// </summary>
    private static readonly Type Form = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PanelFirmowy.Setup.exe")).GetType("SetupForm");

    private string Folder => Path.Combine(Data, "Programs", "PanelFirmowy");

    private string Shortcut => Path.Combine(Data, "Pulpit", "Panel Firmowy.lnk");

    /// <summary>
    /// Clicks Zainstaluj once and returns the form's text after the install.
    /// </summary>
    private static string Install(bool trust)
    {
        // The second argument, true, lets Activator use a non-public constructor.
        var setup = (Form)Activator.CreateInstance(Form, true);
        Field<CheckBox>(setup, "trust").Checked = trust;
        bool clicked = false;
        string message = null;
        Ui.Run(setup, () =>
        {
            // The click and the read of the message happen in one tick, so the install must finish
            // inside the click for the text to show its result. Ui.Run closes the form once done
            // returns true.
            if (!clicked) { clicked = true; Field<Button>(setup, "install").PerformClick(); }
            message = Field<Label>(setup, "message").Text;
            return true;
        });
        return message;
    }

    [Fact]
    public void InstallUnpacksThePanelAndWritesTheShortcutsAgainOverTheFirst()
    {
        Assert.StartsWith("Gotowe.", Install(false));
        // A second install over the first also succeeds and reports the install folder.
        Assert.StartsWith("Gotowe. Utworzono skróty na pulpicie i w menu Start.\n\n" + Folder + "\n", Install(false));
        Assert.Empty(Ui.Dialogs);
        // The folder holds every update file except WebView2Loader.dll, plus the config and the
        // certificate.
        Assert.Equal(UpdateProtocol.Files.Where(f => f != "WebView2Loader.dll").Concat(new[] { "PanelFirmowy.exe.config", "Panel-Reklamacje.cer" }).OrderBy(f => f), Directory.GetFiles(Folder).Select(Path.GetFileName).OrderBy(f => f));
        Assert.Contains("https://127.0.0.1:18443/", File.ReadAllText(Path.Combine(Folder, "PanelFirmowy.exe.config")));
        // The shortcut is read as lines of text, because the stub Shell saves it that way.
        Assert.Equal(new[] { "TargetPath=" + Path.Combine(Folder, "PanelFirmowy.exe"), "WorkingDirectory=" + Folder, "IconLocation=" + Path.Combine(Folder, "PanelFirmowy.exe") + ",0" }, File.ReadAllLines(Shortcut));
    }

    [Fact]
    public void TrustingACertificateOtherThanThePanelsStopsTheInstall()
    {
        // With trust checked, the test's certificate is not the panel's. The install stops with
        // one dialog and writes no shortcut.
        Assert.DoesNotContain("Gotowe", Install(true));
        Assert.Equal(new[] { "Instalacja: Instalacja nie została zakończona. Zamknij działającą aplikację i spróbuj ponownie.\n\nCertyfikat nie zgadza się z certyfikatem panelu lub utracił ważność." }, Ui.Dialogs);
        Assert.False(File.Exists(Shortcut));
    }
}
