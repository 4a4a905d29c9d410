/*
 * Jobs 1-7: PanelFirmowy.exe's Program, PanelWindow and SessionPolicy against the panel stand-in
 * server.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

/// <summary>
/// Every test builds its own PanelWindow, but it first calls Server.Start. That call returns at
/// once while the server is running and starts it again after a test has stopped it.
/// </summary>
public class PanelWindowTests : Isolated
{
    private readonly PanelWindow window;
    private readonly ToolStripLabel status;

    public PanelWindowTests()
    {
        Server.Start();
        window = new PanelWindow();
        // The window keeps this status label in a non-public field, so it is read through
        // reflection. The tests check progress by comparing its text.
        status = Field<ToolStripLabel>(window, "status");
    }

    /// <summary>
    /// Runs the window until the panel has loaded, then hands it each (page, message) as the
    /// login page's script would post it, and returns the page's text and the status bar's window,
    /// read before the window closes.
    /// </summary>
    private static (string page, Form bar) Open(PanelWindow form, params (string page, string message)[] posted)
    {
        (string, Form) seen = (null, null);
        var label = Field<ToolStripLabel>(form, "status");
        var web = Field<WebView2>(form, "web");
        // On each tick, done waits until the status reads "Połączono z NAS-em". The messages are
        // posted and the page is read in that same tick, before Ui.Run closes the form.
        Assert.True(Ui.Run(form, () =>
        {
            if (label.Text != "Połączono z NAS-em") return false;
            var core = web.CoreWebView2;
            foreach (var (page, message) in posted)
            {
                var args = new CoreWebView2WebMessageReceivedEventArgs();
                // Source has an internal setter and Message is an internal field, so both are set
                // through reflection.
                typeof(CoreWebView2WebMessageReceivedEventArgs).GetProperty("Source").SetValue(args, Server.Address + page);
                typeof(CoreWebView2WebMessageReceivedEventArgs).GetField("Message", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(args, message);
                // A field-like event keeps its delegate in a field of the same name. Invoking that
                // delegate delivers the message in place of the web page, which the stub never
                // raises itself.
                Field<EventHandler<CoreWebView2WebMessageReceivedEventArgs>>(core, "WebMessageReceived")(core, args);
            }
            // Controls[0] is the LinkLabel that the stub view puts in place for each page. The
            // status label's owner form is read so the test can check that it is this window.
            seen = (web.Controls[0].Text, label.Owner.FindForm());
            return true;
        }));
        return seen;
    }

    [Fact]
    public void SecondStartShowsTheNoticeAndNoWindow()
    {
        // The mutex is held while Main runs, so Main finds it already taken. done returns true at
        // once, so any window Main opened would be closed straight away, and only the notice is
        // expected.
        using (new Mutex(true, @"Local\PanelFirmowy-" + Environment.UserName))
            Ui.Run(() => Call(typeof(Program), "Main"), () => true);
        Assert.Equal(new[] { "Panel Firmowy: Aplikacja jest już uruchomiona. Otwórz jej istniejące okno." }, Ui.Dialogs);
    }

    [Fact]
    public void RefusedUpdateNoteStillOpensThePanelInTheProfile()
    {
        var texts = new System.Collections.Generic.List<string>();
        status.TextChanged += (s, e) => texts.Add(status.Text);
        var (page, bar) = Open(window);
        // The update refusal is written to the status first, then the loading text, then the
        // connected text.
        Assert.Equal(new[] { "Aktualizacje: brak połączenia lub błąd weryfikacji", "Ładowanie…", "Połączono z NAS-em" }, texts);
        Assert.Same(window, bar);
        Assert.Contains("Sesja: nowa", page);
        Assert.True(Directory.Exists(Path.Combine(Data, "PanelFirmowy", "Profil")));
        Assert.False(File.Exists(Path.Combine(Data, "PanelFirmowy", "system-version.txt")));
    }

    [Fact]
    public void ServerDownShowsTheOverlayAndRetryLoadsThePanel()
    {
        Server.Stop();
        Panel error = Field<Panel>(window, "error");
        string shown = null;
        Assert.True(Ui.Run(window, () =>
        {
            // On the first tick after the overlay shows, its text and the status are recorded, the
            // server is restarted and Spróbuj ponownie is clicked. Later ticks return true only
            // once the status reads connected again.
            if (shown != null || !error.Visible) return shown != null && status.Text == "Połączono z NAS-em";
            shown = Field<Label>(window, "errorText").Text + "|" + status.Text;
            Server.Start();
            error.Controls.OfType<Button>().Single().PerformClick();
            return false;
        }));
        Assert.Contains("Nie udało się otworzyć panelu.", shown);
        Assert.EndsWith("Kod: CannotConnect\n\nUżyj przycisku Spróbuj ponownie.|Brak połączenia", shown);
    }

    [Fact]
    public void PanelAddressesStayAndUserLinksElsewhereGoToTheShell()
    {
        Func<string, bool> isPanel = url => (bool)Call(typeof(PanelWindow), "IsPanel", url);
        Assert.True(isPanel(Server.Address + "raporty?rok=2026"));
        // These three addresses differ from one another only in scheme, port or host. None of
        // them, and no relative path, counts as the panel.
        Assert.False(isPanel("http://127.0.0.1:18443/"));
        Assert.False(isPanel("https://127.0.0.1:18444/"));
        Assert.False(isPanel("https://localhost:18443/"));
        Assert.False(isPanel("/raporty"));
        var web = Field<WebView2>(window, "web");
        string page = null;
        Assert.True(Ui.Run(window, () =>
        {
            if (status.Text != "Połączono z NAS-em" || page != null) return page != null;
            // The page text is read in the same step as this navigation.
            web.CoreWebView2.Navigate("http://example.com/przekierowanie");
            page = web.Controls[0].Text;
            foreach (string url in new[] { "ftp://example.com/", "file:///etc/hosts", "javascript:alert(1)", "nie adres", "https://example.com/a", "ms-excel:ofe|u|https://example.com/b.xlsx" })
                Call(window, "LaunchLink", url);
            return false;
        }));
        // Mono here cannot open a URL through the shell, so each link that reaches it shows the
        // app's message.
        Assert.Equal(2, Ui.Dialogs.Count(d => d.StartsWith("Nie udało się otworzyć: ")));
        Assert.Contains("Sesja: nowa", page);
    }

    [Fact]
    public void DownloadIsCancelledOrSavedAsTheUserChooses()
    {
        string target = Path.Combine(Data, "zestawienie.csv");
        var web = Field<WebView2>(window, "web");
        Assert.True(Ui.Run(window, () =>
        {
            if (status.Text == "Połączono z NAS-em") web.CoreWebView2.Navigate(Server.Address + "pliki/zestawienie.csv");
            // The first Save dialog is cancelled because SaveAs is still null, so no file may
            // exist yet. SaveAs is then set and the download is started again, and the second
            // dialog saves to target.
            if (Ui.Dialogs.Count == 1 && Ui.SaveAs == null)
            {
                Assert.False(File.Exists(target));
                Ui.SaveAs = target;
                web.CoreWebView2.Navigate(Server.Address + "pliki/zestawienie.csv");
            }
            return status.Text.StartsWith("Pobrano");
        }));
        Assert.Equal("Pobrano: zestawienie.csv", status.Text);
        Assert.StartsWith("firma;suma", File.ReadAllText(target));
        Assert.Equal(new[] { "Zapisz plik z panelu", "Zapisz plik z panelu", "Pobieranie zakończone: Plik został zapisany. Czy otworzyć go teraz?\n\n" + target }, Ui.Dialogs);
    }

    [Fact]
    public void RememberLoginMessagesKeepOrClearTheSessionAtStartAndClose()
    {
        string choice = Path.Combine(Data, "PanelFirmowy", "logowanie.txt");
        // Only remember:on from the login page takes effect. remember:off from raporty and the
        // message "tak" both leave the choice as "on".
        Assert.Contains("Sesja: nowa", Open(window, ("login", "remember:on"), ("raporty", "remember:off"), ("login", "tak")).page);
        Assert.Equal("on", File.ReadAllText(choice));
        // A new window starts with the remembered session ("zachowana"). Its remember:off is then
        // saved as "off".
        Assert.Contains("Sesja: zachowana", Open(new PanelWindow(), ("login", "remember:off")).page);
        Assert.Equal("off", File.ReadAllText(choice));
        SessionPolicy.Save(choice, true);
        // The file now says "on", yet the session is new. The previous window ended with the
        // choice off, so its close left no panel cookies behind.
        Assert.Contains("Sesja: nowa", Open(new PanelWindow()).page);
        SessionPolicy.Save(choice, false);
        Assert.Contains("Sesja: nowa", Open(new PanelWindow()).page);
    }

    [Fact]
    public void SessionChoiceIsReadAsSavedAndSaveErrorsReachTheCaller()
    {
        string file = Path.Combine(Data, "PanelFirmowy", "logowanie.txt");
        Assert.False(SessionPolicy.Read(file));
        SessionPolicy.Save(file, true);
        Assert.True(SessionPolicy.Read(file));
        SessionPolicy.Save(file, false);
        Assert.False(SessionPolicy.Read(file));
        // This path runs through a file, so the folder cannot be created. The IOException reaches
        // the caller.
        Assert.ThrowsAny<IOException>(() => SessionPolicy.Save(Path.Combine(file, "logowanie.txt"), true));
    }
}
