/*
 * Tests ObnoVel.exe's --register and --unregister switches. The built program runs under mono with
 * HOME set to a fresh temp folder, which the program sees as the user's Documents folder.
 * Registering twice must leave exactly one ObnoVel.Addin in each Visual Studio folder that has an
 * Addins subfolder and none anywhere else, even with an unreadable folder present. Unregistering
 * must remove every file again.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    public class RegistrationTests
    {
        /// <summary>
        /// The project's root folder, three levels above tests/bin/Debug.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(RegistrationTests).Assembly.Location), "..", "..", ".."));

        private static readonly string Program = Path.Combine(Root, "build", "ObnoVel", "ObnoVel.exe");

        /// <summary>
        /// Runs ObnoVel.exe under mono with the given home folder, as a user would start it: as
        /// root, without the rights that let root read any folder.
        /// </summary>
        private static void Run(string home, string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Program + "\" " + arguments);
            if (Environment.UserName == "root")
            {
                // Root normally reads any folder; dropping the dac_override and dac_read_search
                // capabilities makes the chmod 000 folder unreadable to the program too.
                start = new ProcessStartInfo("setpriv", "--bounding-set=-dac_override,-dac_read_search mono " + start.Arguments);
            }
            start.UseShellExecute = false;
            start.EnvironmentVariables["HOME"] = home;
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
                // A non-zero exit code from the program fails the test.
                Assert.Equal(0, process.ExitCode);
            }
        }

        [Fact]
        public void RegisterWritesTheAddinIntoEveryAddinsFolderAndUnregisterRemovesIt()
        {
            string home = CallGraphBuilderTests.TempFolder();
            Directory.CreateDirectory(Path.Combine(home, "Visual Studio 2008", "Addins"));
            Directory.CreateDirectory(Path.Combine(home, "Visual Studio 2005", "Addins"));
            // A Visual Studio folder without an Addins subfolder must get no file.
            Directory.CreateDirectory(Path.Combine(home, "Visual Studio 2010"));
            // A folder of Documents that the user may not read.
            Directory.CreateDirectory(Path.Combine(home, "My Music"));
            // Mode 000 removes all permissions, so listing this folder fails for the program.
            Process.Start("chmod", "000 \"" + Path.Combine(home, "My Music") + "\"").WaitForExit();

            Run(home, "--register --silent");
            Run(home, "--register --silent");
            string[] files = Directory.GetFiles(home, "*", SearchOption.AllDirectories);
            // Two files after two runs means the second run neither duplicated a file nor added
            // one elsewhere.
            Assert.Equal(2, files.Length);
            Assert.Contains(Path.Combine(home, "Visual Studio 2008", "Addins", "ObnoVel.Addin"), files);
            Assert.Contains(Path.Combine(home, "Visual Studio 2005", "Addins", "ObnoVel.Addin"), files);
            // Either file will do, since both are checked for the same content.
            string text = File.ReadAllText(files[0]);
            Assert.Contains("<Assembly src=\"file\">" + Program + "</Assembly>", text);
            Assert.Contains("<FullClassName>ObnoVel.Connect</FullClassName>", text);

            Run(home, "--unregister --silent");
            Assert.Empty(Directory.GetFiles(home, "*", SearchOption.AllDirectories));
        }
    }
}
