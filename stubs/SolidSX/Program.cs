// Stand-in for the SolidSX visualizer and its installer: it records where it is installed, and
// says which dataset it was asked to open. It visualizes nothing.
using System;
using System.IO;
using Microsoft.Win32;

namespace SolidSX
{
    public class Program
    {
        /// <summary>
        /// SolidSX.exe --install | SolidSX.exe dataset
        /// </summary>
        public static void Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "--install")
            {
                // The install root is the folder above this program's bin folder.
                string root = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(typeof(Program).Assembly.Location)));
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey("SOFTWARE\\NorviRo\\SolidSX"))
                {
                    key.SetValue("", root);
                }
                Console.WriteLine("SolidSX installed in " + root);
                return;
            }
            Console.WriteLine("SolidSX opened " + args[0] + " (" + new FileInfo(args[0]).Length + " bytes)");
        }
    }
}
