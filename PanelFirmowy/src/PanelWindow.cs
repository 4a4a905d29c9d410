/*
 * Hosts a WebView2 browser limited to one HTTPS origin, with host and port fixed. User-clicked
 * links to other places go to the shell, and an update check gates startup. On Shown, CheckUpdates
 * runs first. Only if it returns false does Initialize create the profile, inject the
 * remember-login checkbox and wire the message, navigation and download handlers; the one-minute
 * timer then repeats the check. The updateRequired flag is shared by every path: once set, it
 * cancels navigation, skips load handling and turns the retry button into another update check.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed class PanelWindow : Form {
    /// <summary>
    /// Start URL. It must pass IsPanel, otherwise NavigationStarting would cancel it.
    /// </summary>
    private static readonly string Home = System.Configuration.ConfigurationManager.AppSettings["Panel"];
    private readonly WebView2 web = new WebView2();
    private readonly ToolStripLabel status = new ToolStripLabel("Łączenie z panelem…");
    private readonly Panel error = new Panel();
    private readonly Label errorText = new Label();
    /// <summary>
    /// Holds the remember-login choice. It is loaded once in the constructor and changes only after
    /// SessionPolicy.Save succeeds. The injected script, the post-load checkbox sync and both
    /// SessionPolicy.Prepare calls read it.
    /// </summary>
    private bool rememberLogin;
    private readonly string preference = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PanelFirmowy","logowanie.txt");
    /// <summary>
    /// Scheme, host and port must all match exactly; the path and query are not checked. A relative
    /// or unparsable URL fails TryCreate and counts as outside the panel.
    /// </summary>
    private static bool IsPanel(string url){Uri u;return Uri.TryCreate(url,UriKind.Absolute,out u)&&u.Scheme==new Uri(Home).Scheme&&u.Host==new Uri(Home).Host&&u.Port==new Uri(Home).Port;}
    private readonly System.Windows.Forms.Timer updateTimer = new System.Windows.Forms.Timer();
    /// <summary>
    /// checkingUpdate stops overlapping checks from Shown, the timer and retry. updating is set
    /// once the updater has been started.
    /// </summary>
    private bool checkingUpdate;
    private bool updating;
    private bool updateRequired;
    /// <summary>
    /// Holds the last system version seen on the server. If the file is missing or unparsable, the
    /// downgrade guard and system-update detection both stay off until a check that finds no update
    /// rewrites it.
    /// </summary>
    private readonly string systemVersionFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PanelFirmowy","system-version.txt");
    public PanelWindow() {
        Text="Panel Firmowy — ALFATEX · BETAKOM · GAMMAPOL · DELTAPRINT";Width=1380;Height=900;MinimumSize=new Size(850,600);
        StartPosition=FormStartPosition.CenterScreen;
        Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        rememberLogin=SessionPolicy.Read(preference);
        web.Dock=DockStyle.Fill;Controls.Add(web);
        error.Dock=DockStyle.Fill;error.BackColor=Color.FromArgb(242,246,250);error.Visible=false;
        errorText.Dock=DockStyle.Fill;errorText.TextAlign=ContentAlignment.MiddleCenter;errorText.Font=new Font("Segoe UI",14);
        Button retry=new Button{Text="Spróbuj ponownie",Dock=DockStyle.Bottom,Height=46,BackColor=Color.FromArgb(26,104,97),ForeColor=Color.White};
        // The retry action depends on state. While an update is pending it checks again; if the
        // WebView exists it only navigates home; otherwise it runs full initialization again, for
        // example after a missing-runtime error.
        retry.Click+=async (_,__)=>{if(updateRequired){await CheckUpdates();}else if(web.CoreWebView2!=null){NavigateHome();}else{Initialize();}};
        error.Controls.Add(errorText);error.Controls.Add(retry);Controls.Add(error);
        StatusStrip bar=new StatusStrip();bar.Items.Add(status);Controls.Add(bar);
        updateTimer.Interval=60000;
        updateTimer.Tick+=async (_,__)=>{await CheckUpdates();};
        // The browser is created only when the first check reports nothing pending. If an update
        // was launched or is still pending, Initialize never runs here.
        Shown+=async (_,__)=>{if(!await CheckUpdates()){Initialize();updateTimer.Start();}};
        // Applies the cookie policy again on close so it follows the final remember-login choice.
        // This is skipped if the WebView never initialized.
        FormClosing+=(_,__)=>{updateTimer.Stop();if(web.CoreWebView2!=null){SessionPolicy.Prepare(web.CoreWebView2.CookieManager,rememberLogin);}};
    }
    protected override void OnHandleCreated(EventArgs e){base.OnHandleCreated(e);WindowTheme.Apply(Handle);}
    /// <summary>
    /// Returns true when the window is closing for an update or an update is still pending, and
    /// false when the panel may load. It fetches and verifies latest.json off the UI thread and
    /// compares versions. If something is newer, it stages and checks the package, extracts the
    /// updater, shows a notice, then starts the updater and closes.
    /// </summary>
    private async Task<bool> CheckUpdates()
    {
        // A reentrant call does nothing. It reports true only if the updater is already running.
        if (checkingUpdate || updating) { return updating; }
        checkingUpdate = true;
        try
        {
            string json = await Task.Run(() => System.Text.Encoding.UTF8.GetString(UpdateProtocol.Fetch("latest.json", 16000)));
            Release release = UpdateProtocol.Verify(json);
            Version current = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            string machine = "";
            if (File.Exists(systemVersionFile)) { machine = File.ReadAllText(systemVersionFile).Trim(); }
            // Text that does not parse as a version is treated as unknown, the same as a missing
            // file.
            if (!Version.TryParse(machine, out _)) { machine = ""; }
            // If the server's system version is older than the recorded one, there is no update
            // and the file is left as it is. For example, recorded 2.3 and server 2.1 return
            // false.
            if (machine.Length > 0 && UpdateProtocol.VersionOf(release.systemVersion) < UpdateProtocol.VersionOf(machine)) { return false; }
            bool appUpdate = UpdateProtocol.VersionOf(release.appVersion) > current;
            // A system update counts only when a previous version is known. On a first run,
            // machine is empty, so only appUpdate can trigger, and the branch below seeds the
            // file.
            bool systemUpdate = machine.Length > 0 && UpdateProtocol.VersionOf(release.systemVersion) > UpdateProtocol.VersionOf(machine);
            if (!appUpdate && !systemUpdate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(systemVersionFile));
                File.WriteAllText(systemVersionFile,release.systemVersion);
                return false;
            }
            // Reached only when something is newer. An older app build throws before
            // updateRequired is set, so the catch returns false and the panel still loads. For
            // example, running 1.4 with server app 1.3 and a newer system version throws.
            if (UpdateProtocol.VersionOf(release.appVersion) < current) { throw new IOException("Wydanie na serwerze jest starsze od aplikacji."); }
            // From here on, navigation is cancelled and retry re-runs this check. The timer is
            // stopped so ticks cannot interleave with staging.
            updateRequired=true;
            errorText.Text="Dostępna aktualizacja — przygotowywanie ponownego uruchomienia…";error.Visible=true;error.BringToFront();updateTimer.Stop();
            // Each attempt gets its own GUID-named folder, so a retry never reuses an earlier
            // partial download.
            string stage = Path.Combine(Path.GetDirectoryName(systemVersionFile),"Aktualizacje",Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stage);File.WriteAllText(Path.Combine(stage,"latest.json"),json);
            byte[] package = await Task.Run(()=>UpdateProtocol.Fetch(release.package,16000000));
            // An exception from CheckPackage reaches the catch before anything is extracted or
            // started.
            File.WriteAllBytes(Path.Combine(stage,"update.zip"),package);UpdateProtocol.CheckPackage(release,Path.Combine(stage,"update.zip"));
            // The trailing separator is trimmed so the quoted argument below does not end in a
            // backslash, which would escape its closing quote.
            string target=AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            string updater=Path.Combine(stage,"PanelFirmowy.Update.exe");
            using (var archive=ZipFile.OpenRead(Path.Combine(stage,"update.zip")))
            {
                // GetEntry returns null when the entry is absent, so a package without the updater
                // throws here and ends in the catch.
                archive.GetEntry("PanelFirmowy.Update.exe").ExtractToFile(updater);
            }
            // The dialog has no control box and only one button, so the user can acknowledge the
            // update but not decline it. ShowDialog blocks until the user acknowledges.
            using (Form accept = new Form())
            {
                accept.Text="Marek prosi o aktualizację";
                accept.ClientSize=new Size(560,270);
                accept.StartPosition=FormStartPosition.CenterParent;
                accept.FormBorderStyle=FormBorderStyle.FixedDialog;
                accept.ControlBox=false;
                accept.Font=new Font("Segoe UI",11f);
                accept.BackColor=Color.FromArgb(242,246,250);
                Label head=new Label{Text="Marek prosi o aktualizację",Location=new Point(24,22),Size=new Size(510,34),Font=new Font("Segoe UI",18f,FontStyle.Bold)};
                Label body=new Label{Text="Aby korzystać z najnowszej wersji, uruchom aplikację ponownie.\n\nSystem: "+release.systemVersion+"   •   Aplikacja: "+release.appVersion+"\nAktualizacja została pobrana i sprawdzona.\nTwoje dane i skróty zostaną zachowane.",Location=new Point(26,73),Size=new Size(510,130)};
                Button restart=new Button{Text="Uruchom ponownie i zaktualizuj",Location=new Point(155,215),Size=new Size(375,42),BackColor=Color.FromArgb(26,104,97),ForeColor=Color.White,DialogResult=DialogResult.OK};
                accept.Controls.Add(head);
                accept.Controls.Add(body);
                accept.Controls.Add(restart);
                accept.AcceptButton=restart;
                accept.ShowDialog(this);
            }
            // The arguments are the process id, the install folder and the stage folder, in that
            // order.
            var psi=new ProcessStartInfo(updater,$"{Process.GetCurrentProcess().Id} \"{target}\" \"{stage}\"");
            psi.UseShellExecute=false;
            // updating is set before Close, so any later call returns true at once.
            Process.Start(psi);updating=true;Close();
            return true;
        }
        catch (Exception ex)
        {
            status.Text="Aktualizacje: brak połączenia lub błąd weryfikacji";
            // The overlay explains the failure and the timer restarts only if staging had begun,
            // so the check repeats every minute. Earlier failures change only the status text.
            if (error.Visible && errorText.Text.StartsWith("Dostępna aktualizacja")) { errorText.Text="Dostępna aktualizacja — nie udało się jej zakończyć.\n"+ex.Message+"\nUżyj przycisku Spróbuj ponownie.";updateTimer.Start(); }
            return updateRequired;
        }
        finally { checkingUpdate = false; }
    }
    /// <summary>
    /// Declared async void so the constructor's handlers can call it. Every exception is caught and
    /// shown on the overlay. Called again after success, it only navigates home.
    /// </summary>
    private async void Initialize() {
        try {
            if (web.CoreWebView2!=null){NavigateHome();return;}
            string profile=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PanelFirmowy","Profil");
            // A fixed user-data folder keeps cookies across runs, which the remember-login choice
            // depends on.
            var environment=await CoreWebView2Environment.CreateAsync(null,profile);
            await web.EnsureCoreWebView2Async(environment);
            // The cookie policy is applied before the first navigation.
            SessionPolicy.Prepare(web.CoreWebView2.CookieManager,rememberLogin);
            web.CoreWebView2.WebMessageReceived+=(s,e)=>{
                // Only the panel's login page may send messages, and only the two exact strings
                // are accepted. A non-string payload makes TryGetWebMessageAsString throw, and
                // that message is ignored.
                if (!IsPanel(e.Source) || new Uri(e.Source).AbsolutePath != "/login"){return;}
                string message;
                try {message=e.TryGetWebMessageAsString();} catch {return;}
                if(message!="remember:on"&&message!="remember:off"){return;}
                // On a failed save, the field stays unchanged and the page checkbox is reset to
                // it, so the page and the stored choice agree.
                try {SessionPolicy.Save(preference,message=="remember:on");rememberLogin=message=="remember:on";}
                catch(Exception ex){web.CoreWebView2.ExecuteScriptAsync("document.getElementById('desktopRememberLogin').checked="+(rememberLogin?"true":"false"));MessageBox.Show(this,"Nie udało się zmienić ustawienia. Pozostawiono poprzedni wybór.\n"+ex.Message,"Ustawienia logowania");}
            };
            // Runs in each new document and exits unless it is on the panel login page. It adds
            // the checkbox once, after the form's submit button. The initial checked value is
            // fixed when the script is registered. Only trusted change events post a message.
            await web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(@"
                (()=>{if(location.origin!=='"+new Uri(Home).GetLeftPart(UriPartial.Authority)+@"'||location.pathname!=='/login')return;
                const add=()=>{const form=document.querySelector('form[action=""/login""]');if(!form||document.getElementById('desktopRememberLogin'))return;
                const submit=form.querySelector('button[type=""submit""],button:not([type]),input[type=""submit""]');if(!submit)return;
                const label=document.createElement('label');label.style.cssText='display:flex;align-items:center;gap:9px;margin:16px 0 0;font-size:14px;font-weight:400;line-height:1.45;cursor:pointer';
                const box=document.createElement('input');box.type='checkbox';box.id='desktopRememberLogin';box.checked="+(rememberLogin?"true":"false")+@";
                box.style.cssText='width:17px;height:17px;min-height:0;margin:0;padding:0;flex:0 0 17px;accent-color:#196861';
                label.append(box,document.createTextNode('Zapamiętaj logowanie na tym komputerze'));submit.insertAdjacentElement('afterend',label);
                box.addEventListener('change',e=>{if(e.isTrusted)chrome.webview.postMessage(box.checked?'remember:on':'remember:off')});};
                if(document.readyState==='loading')document.addEventListener('DOMContentLoaded',add,{once:true});else add();})();
            ");
            web.CoreWebView2.Settings.IsStatusBarEnabled=false;
            web.CoreWebView2.Settings.AreDevToolsEnabled=false;
            web.CoreWebView2.Settings.IsPasswordAutosaveEnabled=false;
            // A pending update cancels everything first and panel URLs proceed. Anything else is
            // cancelled and reaches LaunchLink only when the user started it, so script redirects
            // open nothing external.
            web.CoreWebView2.NavigationStarting+=(s,e)=>{
                if (updateRequired) {
                    e.Cancel=true;
                    return;
                }
                if (IsPanel(e.Uri)) { error.Visible=false;status.Text="Ładowanie…";return; }
                e.Cancel=true;
                if(e.IsUserInitiated){LaunchLink(e.Uri);}
            };
            // New windows are never created. User requests to the panel load in this view, others
            // go to LaunchLink, and the rest are dropped.
            web.CoreWebView2.NewWindowRequested+=(s,e)=>{
                e.Handled=true;
                if(e.IsUserInitiated){if(IsPanel(e.Uri)){web.CoreWebView2.Navigate(e.Uri);}else{LaunchLink(e.Uri);}}
            };
            web.CoreWebView2.NavigationCompleted+=async (s,e)=>{
                if (updateRequired) { return; }
                if (e.IsSuccess) {
                    error.Visible=false;status.Text="Połączono z NAS-em";
                    // Syncs the checkbox with the current choice, because the injected script
                    // holds the value it was registered with.
                    if(IsPanel(web.Source.ToString()) && web.Source.AbsolutePath=="/login"){await web.CoreWebView2.ExecuteScriptAsync("(()=>{const b=document.getElementById('desktopRememberLogin');if(b)b.checked="+(rememberLogin?"true":"false")+"})()");}
                }
                else if (e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled && e.WebErrorStatus != CoreWebView2WebErrorStatus.ConnectionAborted) { ShowError("Nie udało się otworzyć panelu.\nSprawdź połączenie z siecią firmową i dostępność NAS-a.\nJeśli błąd dotyczy certyfikatu, skontaktuj się z administratorem.\nKod: "+e.WebErrorStatus); }
            };
            web.CoreWebView2.DownloadStarting+=Download;
            NavigateHome();
        } catch(WebView2RuntimeNotFoundException){ShowError("Brakuje składnika Microsoft Edge WebView2 Runtime.\nZainstaluj go ze strony Microsoft wskazanej w instrukcji.");}
        catch(Exception ex){ShowError("Nie udało się uruchomić aplikacji.\n"+ex.Message);}
    }
    private void ShowError(string text){errorText.Text=text+"\n\nUżyj przycisku Spróbuj ponownie.";error.Visible=true;error.BringToFront();status.Text="Brak połączenia";}
    /// <summary>
    /// Does nothing before initialization or while an update is pending.
    /// </summary>
    private void NavigateHome(){if(web.CoreWebView2!=null&&!updateRequired){error.Visible=false;web.CoreWebView2.Navigate(Home);}}
    /// <summary>
    /// Only http, https and ms-excel URLs go to the shell. Other schemes and unparsable strings are
    /// dropped without notice.
    /// </summary>
    private void LaunchLink(string url){
        Uri uri;
        if (!Uri.TryCreate(url,UriKind.Absolute,out uri)) { return; }
        if(uri.Scheme=="https"||uri.Scheme=="http"){OpenExternal(url);return;}
        if(uri.Scheme=="ms-excel"){OpenExternal(url);}
    }
    private void OpenExternal(string target) {
        try{Process.Start(new ProcessStartInfo(target){UseShellExecute=true});}
        catch (Exception ex){MessageBox.Show(this,ex.Message,"Nie udało się otworzyć");}
    }
    /// <summary>
    /// Runs during DownloadStarting. Closing the dialog without OK cancels the download, and
    /// Handled suppresses WebView2's own download UI.
    /// </summary>
    private void Download(object sender,CoreWebView2DownloadStartingEventArgs e) {
        using (SaveFileDialog d=new SaveFileDialog()) {
            d.Title="Zapisz plik z panelu";d.FileName=Path.GetFileName(e.ResultFilePath);
            d.InitialDirectory=Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)+@"\Downloads";
            if(d.ShowDialog(this)!=DialogResult.OK){e.Cancel=true;return;}
            e.ResultFilePath=d.FileName;e.Handled=true;
            var op=e.DownloadOperation;string path=d.FileName;
            // On completion, only spreadsheet, CSV and PDF files are offered for opening through
            // the shell. An interrupted download shows its reason.
            op.StateChanged+=(s,a)=>{
                if(op.State==CoreWebView2DownloadState.Completed){
                    status.Text="Pobrano: "+Path.GetFileName(path);
                    string ext=Path.GetExtension(path).ToLowerInvariant();
                    if((ext==".xlsx"||ext==".xlsm"||ext==".xls"||ext==".csv"||ext==".pdf")&&
                        MessageBox.Show(this,"Plik został zapisany. Czy otworzyć go teraz?\n\n"+path,"Pobieranie zakończone",
                        MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.Yes){OpenExternal(path);}
                } else if(op.State==CoreWebView2DownloadState.Interrupted){
                    // Reports WebView2's interrupt reason for the failed download.
                    MessageBox.Show(this,"Pobieranie zostało przerwane: "+op.InterruptReason,"Pobieranie");
                }};
        }
    }
}
