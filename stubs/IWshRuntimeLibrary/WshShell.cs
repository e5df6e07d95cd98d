// Stand-in for the Windows Script Host object model (IWshRuntimeLibrary, COM), which exists only on
// Windows. It keeps the members OutlookSync calls; Save writes the shortcut's fields to the file as text
// lines instead of a binary .lnk.
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string FullName { get; }
        string TargetPath { get; set; }
        string WorkingDirectory { get; set; }
        string Arguments { get; set; }
        void Save();
    }

    public class WshShell
    {
        public object CreateShortcut(string PathLink)
        {
            return new WshShortcut(PathLink);
        }

        private class WshShortcut : IWshShortcut
        {
            public string FullName { get; }
            public string TargetPath { get; set; }
            public string WorkingDirectory { get; set; }
            public string Arguments { get; set; }

            public WshShortcut(string path)
            {
                FullName = path;
            }

            public void Save()
            {
                File.WriteAllLines(FullName, new[] { "TargetPath=" + TargetPath, "WorkingDirectory=" + WorkingDirectory, "Arguments=" + Arguments });
            }
        }
    }
}
