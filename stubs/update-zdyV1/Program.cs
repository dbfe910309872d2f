// Stand-in for update-zdyV1.exe, the separate updater program that StoreManager's Update starts
// (it would fetch the package and replace the program; not rebuilt here). It appends the time and
// its arguments (store id, package address, process name, domain) to update-zdyV1.log beside it.
using System;
using System.IO;

namespace UpdateZdyV1
{
    static class Program
    {
        static void Main(string[] args)
        {
            //Update starts it as "folder\update-zdyV1.exe": under Mono the backslash is no separator
            string folder = Path.GetDirectoryName(typeof(Program).Assembly.Location.Replace('\\', '/'));
            File.AppendAllText(Path.Combine(folder, "update-zdyV1.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + string.Join(" ", args) + Environment.NewLine);
        }
    }
}
