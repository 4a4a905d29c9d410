/*
 * What the tests share: a fresh data folder and desktop for each test, the panel stand-in server,
 * and a runner that shows the programs' forms and answers their dialogs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Each test gets its own LocalApplicationData (Data) and desktop. The tests run one at a time, and
/// the server stops after the last.
/// </summary>
[Xunit.Collection("Panel")]
public abstract class Isolated
{
    protected readonly string Data = Path.Combine(Path.GetTempPath(), "PanelFirmowy.Tests", Guid.NewGuid().ToString("N"));

    protected Isolated()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.Combine(Data, "Pulpit"));
        Ui.Dialogs.Clear();
        Ui.SaveAs = null;
    }

    protected static T Field<T>(object owner, string name) => (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

    protected static object Call(object owner, string name, params object[] args)
    {
        Type type = owner as Type ?? owner.GetType();
        return type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).Invoke(owner is Type ? null : owner, args);
    }
}

[Xunit.CollectionDefinition("Panel")]
public class PanelCollection : Xunit.ICollectionFixture<Server> { }

/// <summary>
/// The panel stand-in server of stubs/panel, at the address of the tests' panel setting.
/// </summary>
public sealed class Server : IDisposable
{
    public static readonly Uri Address = new Uri(System.Configuration.ConfigurationManager.AppSettings["Panel"]);
    private static Process process;

    public static void Start()
    {
        if (process != null) return;
        string root = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "panel", "server.py"))) root = Path.GetDirectoryName(root);
        process = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(root, "stubs", "panel", "server.py") + "\"") { UseShellExecute = false });
        for (int i = 0; i < 100; i++)
        {
            try { using (new TcpClient(Address.Host, Address.Port)) return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
    }

    public static void Stop()
    {
        if (process == null) return;
        process.Kill();
        process.WaitForExit();
        process = null;
    }

    public void Dispose() => Stop();
}

/// <summary>
/// Runs a program's code on the test's thread with a timer that answers each dialog: a message
/// box is closed (neither Yes nor OK), the Save dialog saves to SaveAs or is cancelled, and each is
/// noted in Dialogs. Otherwise done is asked, never twice at once; once it returns true, or after
/// 30 seconds, the other forms are closed. Each step is posted, so that it may open dialogs too.
/// Returns whether done returned true.
/// </summary>
public static class Ui
{
    public static readonly List<string> Dialogs = new List<string>();
    public static string SaveAs;

    public static bool Run(Form form, Func<bool> done) => Run(() => Application.Run(form), done);

    public static bool Run(Action run, Func<bool> done)
    {
        DateTime until = DateTime.Now.AddSeconds(30);
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        var context = new WindowsFormsSynchronizationContext();
        bool asking = false, finished = false;
        timer.Tick += (s, e) => context.Post(_ =>
        {
            List<Form> forms = Application.OpenForms.Cast<Form>().ToList();
            Form dialog = forms.LastOrDefault(f => f.Modal);
            if (dialog?.GetType().Name == "MessageBoxForm")
            {
                Dialogs.Add(dialog.Text + ": " + dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog));
                dialog.Close();
            }
            else if (dialog != null)
            {
                Dialogs.Add(dialog.Text);
                if (SaveAs == null) { dialog.Close(); return; }
                dialog.Controls.OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.Text.Length > 0).Text = SaveAs;
                ((Button)dialog.AcceptButton).PerformClick();
            }
            else if (!asking)
            {
                asking = true;
                if ((finished = done()) || DateTime.Now > until) forms.ForEach(f => f.Close());
                asking = false;
            }
        }, null);
        SynchronizationContext before = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(context);
        timer.Start();
        try { run(); }
        finally { timer.Dispose(); SynchronizationContext.SetSynchronizationContext(before); }
        return finished;
    }
}
