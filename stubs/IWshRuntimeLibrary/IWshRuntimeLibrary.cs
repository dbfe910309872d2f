// Stand-in for IWshRuntimeLibrary, the Windows Script Host object model (a Windows COM library
// that no package registry serves). Only what ShortCutManager calls: WshShell.CreateShortcut and
// a shortcut's properties and Save(). A shortcut here is a plain text file of "Name=value" lines,
// so a shortcut saved at a path is read back by the next CreateShortcut on that path.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace IWshRuntimeLibrary
{
    public class WshShell
    {
        public object CreateShortcut(string PathLink)
        {
            return new IWshShortcut(PathLink);
        }
    }

    public class IWshShortcut
    {
        private readonly string fullName;
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public IWshShortcut(string fullName)
        {
            this.fullName = fullName;
            if (File.Exists(fullName))
            {
                foreach (string line in File.ReadAllLines(fullName))
                {
                    int split = line.IndexOf('=');
                    if (split > 0)
                    {
                        values[line.Substring(0, split)] = line.Substring(split + 1);
                    }
                }
            }
        }

        public string TargetPath { get { return Get("TargetPath"); } set { values["TargetPath"] = value; } }
        public string WorkingDirectory { get { return Get("WorkingDirectory"); } set { values["WorkingDirectory"] = value; } }
        public string Description { get { return Get("Description"); } set { values["Description"] = value; } }
        public string IconLocation { get { return Get("IconLocation"); } set { values["IconLocation"] = value; } }
        public string Arguments { get { return Get("Arguments"); } set { values["Arguments"] = value; } }
        public int WindowStyle { get { return int.Parse(Get("WindowStyle") ?? "1"); } set { values["WindowStyle"] = value.ToString(); } }

        public void Save()
        {
            File.WriteAllLines(fullName, values.Select(pair => pair.Key + "=" + pair.Value));
        }

        private string Get(string name)
        {
            string value;
            return values.TryGetValue(name, out value) ? value : null;
        }
    }
}
