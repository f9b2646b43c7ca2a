using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using EnvDTE;
using EnvDTE80;
using Extensibility;
using Microsoft.Win32;
using ObnoVel;
using VisualStudio;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The add-in, joined to the Visual Studio stand-in as that host joins it.
    /// </summary>
    public class ConnectTests
    {
        /// <summary>
        /// The add-in's full class name followed by the command name, in the form the host uses to
        /// address commands.
        /// </summary>
        private const string Command = "ObnoVel.Connect.ObnoVel";

        /// <summary>
        /// Serves both as SolidSX's install root and, in OpenProject, as the folder of the open
        /// project.
        /// </summary>
        private static readonly string SolidSXRoot = Path.Combine(RegistrationTests.Root, "build", "SolidSX");

        private static Connect Connect(DTE2 dte, ext_ConnectMode mode)
        {
            Connect connect = new Connect();
            Array custom = new object[0];
            // The AddIn object answers no member, so any call the add-in makes on it throws.
            connect.OnConnection(dte, mode, Automation.Create(new Dictionary<string, object>(), typeof(AddIn)), ref custom);
            return connect;
        }

        /// <summary>
        /// Runs the command on the open project, closing the boxes that it shows; returns
        /// handled and puts the boxes' titles into titles.
        /// </summary>
        private static bool Exec(DTE2 dte, List<string> titles)
        {
            object varIn = null;
            object varOut = null;
            // Starts true, so a false result proves that Exec itself cleared it.
            bool handled = true;
            using (Timer timer = CallGraphBuilderTests.CloseBoxes(titles))
            {
                Connect(dte, ext_ConnectMode.ext_cm_AfterStartup).Exec(Command, vsCommandExecOption.vsCommandExecOptionDoDefault, ref varIn, ref varOut, ref handled);
            }
            return handled;
        }

        /// <summary>
        /// Records SolidSX's install root in the registry, as its installer does.
        /// </summary>
        private static void Install()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey("SOFTWARE\\NorviRo\\SolidSX"))
            {
                key.SetValue("", SolidSXRoot);
            }
        }

        /// <summary>
        /// The converter itself as the open project: its output is build/SolidSX/bin/dotNet2db.exe.
        /// </summary>
        private static DTE2 OpenProject()
        {
            return Host.CreateDte(SolidSXRoot + Path.DirectorySeparatorChar, "bin" + Path.DirectorySeparatorChar, "dotNet2db.exe", new List<string>());
        }

        [Fact]
        public void OnConnectionAddsTheCommandInUISetupOnly()
        {
            List<string> commands = new List<string>();
            DTE2 dte = Host.CreateDte(null, null, null, commands);
            Connect(dte, ext_ConnectMode.ext_cm_UISetup);
            Connect(dte, ext_ConnectMode.ext_cm_AfterStartup);
            // Two connections but one command: the AfterStartup connection adds none.
            Assert.Equal(new[] { "ObnoVel" }, commands);
        }

        [Fact]
        public void QueryStatusEnablesOnlyItsOwnCommand()
        {
            Connect connect = Connect(Host.CreateDte(null, null, null, new List<string>()), ext_ConnectMode.ext_cm_UISetup);
            object text = null;
            vsCommandStatus status = vsCommandStatus.vsCommandStatusUnsupported;
            connect.QueryStatus(Command, vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref text);
            Assert.Equal(vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled, status);

            status = vsCommandStatus.vsCommandStatusUnsupported;
            connect.QueryStatus("Other.Connect.Other", vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref text);
            Assert.Equal(vsCommandStatus.vsCommandStatusUnsupported, status);
        }

        [Fact]
        public void ExecConvertsTheProjectOutputIntoADataset()
        {
            Install();
            string dataset = Path.Combine(SolidSXRoot, "datasets", "dotNet2db.exe.db");
            // The old dataset is removed first, so the later query can only succeed if this Exec
            // wrote the file.
            File.Delete(dataset);

            List<string> titles = new List<string>();
            Assert.True(Exec(OpenProject(), titles));
            // A successful conversion shows no box at all.
            Assert.Empty(titles);
            // The dataset is named after the project's output file with ".db" appended, inside
            // SolidSX's datasets folder.
            string nid = CallGraphBuilderTests.Query(dataset, "SELECT nid FROM nodeattrs WHERE key = 'fullname' AND value = ?", "CallGraphExport.CallGraphBuilder")[0][0];
            Assert.Equal("CallGraphBuilder", CallGraphBuilderTests.Query(dataset, "SELECT value FROM nodeattrs WHERE key = 'name' AND nid = ?", nid)[0][0]);
        }

        [Fact]
        public void ExecReportsAMissingProjectOrInstallInItsErrorBox()
        {
            Install();
            List<string> titles = new List<string>();
            // With no project open, Exec reports unhandled and shows a single error box.
            Assert.False(Exec(Host.CreateDte(null, null, null, new List<string>()), titles));
            Assert.Equal(new[] { "Error - NorviRo Add-in" }, titles);

            Registry.CurrentUser.DeleteSubKeyTree("SOFTWARE\\NorviRo\\SolidSX");
            titles.Clear();
            try
            {
                // The finally block reinstalls the key, so later tests still see SolidSX installed
                // even if this assertion fails.
                Assert.False(Exec(OpenProject(), titles));
            }
            finally
            {
                Install();
            }
            // Only the last box's title is checked.
            Assert.Equal("Error - NorviRo Add-in", titles[titles.Count - 1]);
        }
    }
}
