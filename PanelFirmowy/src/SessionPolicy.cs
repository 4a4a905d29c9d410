/*
 * Keeps the remember-login choice in logowanie.txt ("on" or "off") and applies it to the browser
 * profile: a login that is not remembered leaves no panel cookies behind, at start or on close.
 */
using System.IO;
using Microsoft.Web.WebView2.Core;

internal static class SessionPolicy
{
    /// <summary>
    /// A missing or unreadable choice counts as not remembered.
    /// </summary>
    public static bool Read(string path){try{return File.ReadAllText(path).Trim()=="on";}catch(IOException){return false;}}
    /// <summary>
    /// Creates the folder first; any error reaches the caller, which keeps its previous choice.
    /// </summary>
    public static void Save(string path,bool remember){Directory.CreateDirectory(Path.GetDirectoryName(path));File.WriteAllText(path,remember?"on":"off");}
    /// <summary>
    /// The profile serves only the panel, so clearing all of its cookies clears the panel's.
    /// </summary>
    public static void Prepare(CoreWebView2CookieManager cookies,bool remember){if(!remember){cookies.DeleteAllCookies();}}
}
