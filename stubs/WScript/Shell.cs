/*
 * Stand-in for the WScript.Shell COM object, which Mono cannot create (it has no COM). It holds
 * only what the installer's Shortcut calls: CreateShortcut, the shortcut's TargetPath,
 * WorkingDirectory and IconLocation, and Save, which writes them to the shortcut's file as lines
 * of text instead of a Windows .lnk.
 */
using System.IO;

namespace WScript
{
    public class Shell
    {
        public Shortcut CreateShortcut(string file) => new Shortcut { file = file };
    }

    public class Shortcut
    {
        internal string file;
        public string TargetPath { get; set; }
        public string WorkingDirectory { get; set; }
        public string IconLocation { get; set; }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
            File.WriteAllLines(file, new[] { "TargetPath=" + TargetPath, "WorkingDirectory=" + WorkingDirectory, "IconLocation=" + IconLocation });
        }
    }
}
