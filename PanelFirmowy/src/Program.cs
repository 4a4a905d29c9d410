/*
 * Runs the main panel window only if this process is first to create a named mutex keyed on the
 * user's SID; otherwise it shows a notice and exits.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.Security.Principal;

internal static class Program
{
  [STAThread]
  private static void Main()
  {
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    bool created;
    // The Local\ prefix scopes the name to the current session, and the SID (the user name on
    // Mono, which has none) gives each user their own copy.
    using (Mutex singleInstance = new Mutex(true, @"Local\PanelFirmowy-" + (Type.GetType("Mono.Runtime") == null ? WindowsIdentity.GetCurrent().User.Value : Environment.UserName), out created))
    {
      if (!created)
      {
        MessageBox.Show("Aplikacja jest już uruchomiona. Otwórz jej istniejące okno.", "Panel Firmowy");
        return;
      }
      try
      {
        Application.Run(new PanelWindow());
      }
      finally
      {
        // Runs in finally so ownership is released even if the window throws.
        singleInstance.ReleaseMutex();
      }
    }
  }
}
