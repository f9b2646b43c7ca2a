using System;
using Microsoft.Win32;
using System.IO;
using System.Diagnostics;
using Extensibility;
using EnvDTE;
using EnvDTE80;
using System.Windows.Forms;
using Process = System.Diagnostics.Process;

namespace ObnoVel
{
    /// <summary>
    /// Add-in entry class. The host finds it by the full class name written into the add-in
    /// description file, so the namespace and class name must stay in step with that file.
    /// </summary>
    public class Connect : IDTExtensibility2, IDTCommandTarget
    {
        private DTE2 _applicationObject;
        private AddIn _addInInstance;
        
        public Connect()
        {
        }

        private void Lucian()
        {
        }

        /// <summary>Implements the OnConnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being loaded.</summary>
        /// <param term='application'>Root object of the host application.</param>
        /// <param term='connectMode'>Describes how the Add-in is being loaded.</param>
        /// <param term='addInInst'>Object representing this Add-in.</param>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnConnection(object application, Extensibility.ext_ConnectMode connectMode, object addInInst, ref System.Array custom)
        {
            _applicationObject = (DTE2)application;
            _addInInstance = (AddIn)addInInst;
            // The description file sets CommandPreload, so the host loads the add-in once in UI
            // setup mode, and the command is added then.
            if (connectMode == Extensibility.ext_ConnectMode.ext_cm_UISetup)
            {
                object[] contextGUIDS = new object[] { };
                Commands2 commands = (Commands2)_applicationObject.Commands;
                commands.AddNamedCommand2(_addInInstance, "ObnoVel", "NorviRo Add-in", "NorviRo Visual Explorer add-in", true, 59, ref contextGUIDS,
                    (int)vsCommandStatus.vsCommandStatusSupported + (int)vsCommandStatus.vsCommandStatusEnabled,
                    (int)vsCommandStyle.vsCommandStylePictAndText, vsCommandControlType.vsCommandControlTypeButton);
            }
        }

        /// <summary>Implements the OnDisconnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being unloaded.</summary>
        /// <param term='disconnectMode'>Describes how the Add-in is being unloaded.</param>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnDisconnection(Extensibility.ext_DisconnectMode disconnectMode, ref System.Array custom)
        {
        }
        /// <summary>Implements the OnAddInsUpdate method of the IDTExtensibility2 interface. Receives notification when the collection of Add-ins has changed.</summary>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />		
        public void OnAddInsUpdate(ref System.Array custom)
        {
        }

        /// <summary>Implements the OnStartupComplete method of the IDTExtensibility2 interface. Receives notification that the host application has completed loading.</summary>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnStartupComplete(ref System.Array custom)
        {
        }

        /// <summary>Implements the OnBeginShutdown method of the IDTExtensibility2 interface. Receives notification that the host application is being unloaded.</summary>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnBeginShutdown(ref System.Array custom)
        {
        }


        /// <summary>Implements the QueryStatus method of the IDTCommandTarget interface. This is called when the command's availability is updated</summary>
        /// <param term='commandName'>The name of the command to determine state for.</param>
        /// <param term='neededText'>Text that is needed for the command.</param>
        /// <param term='status'>The state of the command in the user interface.</param>
        /// <param term='commandText'>Text requested by the neededText parameter.</param>
        /// <seealso class='Exec' />
        public void QueryStatus(string commandName, vsCommandStatusTextWanted neededText, ref vsCommandStatus status, ref object commandText)
        {
            // Only answers plain status queries. Requests for name or description text leave the
            // status as the host set it.
            if (neededText == vsCommandStatusTextWanted.vsCommandStatusTextWantedNone)
            {
                // This name is the full command name, the class's full name plus the command's
                // short name. It must match the string checked in Exec, or the command stays
                // disabled.
                if (commandName == "ObnoVel.Connect.ObnoVel")
                {
                    // Supported marks the command as one this add-in owns. Enabled makes it
                    // clickable.
                    status = vsCommandStatus.vsCommandStatusEnabled | vsCommandStatus.vsCommandStatusSupported;
                    return;
                }
            }
        }

        /// <summary>Implements the Exec method of the IDTCommandTarget interface. This is called when the command is invoked.</summary>
        /// <param term='commandName'>The name of the command to execute.</param>
        /// <param term='executeOption'>Describes how the command should be run.</param>
        /// <param term='varIn'>Parameters passed from the caller to the command handler.</param>
        /// <param term='varOut'>Parameters passed from the command handler to the caller.</param>
        /// <param term='handled'>Informs the caller if the command was handled or not.</param>
        /// <seealso class='Exec' />
        public void Exec(string commandName, vsCommandExecOption executeOption, ref object varIn, ref object varOut, ref bool handled)
        {
            // Stays false on every path except full success, so the host treats a failed or
            // foreign command as not handled.
            handled = false;
            try
            {
                if (executeOption == vsCommandExecOption.vsCommandExecOptionDoDefault)
                {
                    if (commandName == "ObnoVel.Connect.ObnoVel")
                    {
                        // The project is taken from the active document, so a project with no open
                        // file cannot be converted.
                        if (_applicationObject.ActiveDocument == null || _applicationObject.ActiveDocument.ProjectItem == null)
                            throw new Exception("Could not find project. Please open a project first.");

                        Project proj = _applicationObject.ActiveDocument.ProjectItem.ContainingProject;

                        if (proj == null)
                            throw new Exception("Could not find project. Please open a project first.");

                        // determine project root dir, active build configuration and target file name
                        string obj_file_name, working_path, output_path, prog_file_name;
                        try
                        {
                            // The property names used here are looked up by string. An unknown
                            // name throws, and the surrounding catch reports that as a path
                            // failure.
                            obj_file_name = proj.Properties.Item("OutputFilename").Value.ToString();
                            working_path = proj.Properties.Item("FullPath").Value.ToString();
                            Properties properties = proj.ConfigurationManager.ActiveConfiguration.Properties;
                            properties.Item("IntermediatePath").Value.ToString();
                            output_path = properties.Item("OutputPath").Value.ToString();
                            // Plain concatenation with no separator added. FullPath must end in a
                            // separator and OutputPath must be relative, for example "C:\Proj\" +
                            // "bin\Debug\" + "App.exe" gives "C:\Proj\bin\Debug\App.exe".
                            prog_file_name = working_path + output_path + obj_file_name;
                        }
                        catch (Exception ex)
                        {
                            throw new Exception("Could not determine some of the paths", ex);

                        }
                        // determine path to SolidSX (search registry)
                        string bin_dir;
                        try
                        {
                            RegistryKey rk = Registry.CurrentUser;
                            string subKey = "SOFTWARE\\NorviRo\\SolidSX";
                            // Returns null when the subkey is missing, so the next line throws.
                            // That is reported as a registry failure.
                            rk = rk.OpenSubKey(subKey);
                            // Reads the key's default (unnamed) value, which holds the tool's
                            // install root.
                            Object tmp = rk.GetValue("");
                            // An empty value is rejected as well as a missing one, because an
                            // empty root would produce rooted paths such as "\bin\...".
                            if (tmp == null || tmp.ToString() == "")
                            {
                                throw new Exception("Could not read registry key \"" + subKey + "\"");
                            }
                            bin_dir = rk.GetValue("").ToString();
                            rk.Close();
                        }
                        catch (Exception ex)
                        {
                            throw new Exception("Could not read registry key", ex);
                        }

                        // create some pathnames
                        string editor_dir_name = bin_dir + "\\bin";
                        string sx_exe = bin_dir + "\\bin\\SolidSX.exe";
                        // Joined by the platform, so that Mono finds the converter's libraries beside it.
                        string dotnet2db_exe = Path.Combine(bin_dir, "bin", "dotNet2db.exe");
                        // Ends in a separator so that the file name can be appended directly.
                        string dataset_dir = bin_dir + "\\datasets\\";
                        string mms_file_name;

                        // make sure we have the dataset dir
                        if (!Directory.Exists(dataset_dir))
                        {
                            Directory.CreateDirectory(dataset_dir);
                        }

                        // One dataset per output file name, for example "App.exe" gives
                        // "App.exe.db". A rerun overwrites the earlier dataset, and projects with
                        // equal output names share a file.
                        mms_file_name = dataset_dir + obj_file_name + ".db";

                        // perform conversion with dotnet2db.exe
                        try
                        {
                            Process converter = new Process();
                            converter.StartInfo.FileName = dotnet2db_exe;
                            // Both paths are quoted so that spaces in them survive as single
                            // arguments.
                            converter.StartInfo.Arguments = "\"" + prog_file_name + "\" \"" + mms_file_name + "\"";
                            // Checked before Start so that the message names the missing program
                            // instead of a generic start failure.
                            if (!System.IO.File.Exists(dotnet2db_exe))
                            {
                                throw new Exception("Could not find \"" + dotnet2db_exe + "\"");
                            }
                            converter.Start();
                            // Blocks the host UI until conversion ends, because the visualizer
                            // must not open a half-written dataset.
                            converter.WaitForExit();
                            if (converter.ExitCode != 0)
                            {
                                // A nonzero exit code counts as failure. The empty message is
                                // wrapped by the catch below, so the user still sees a reason.
                                throw new Exception();
                            }
                        }
                        catch (Exception ex)
                        {
                            throw new Exception("Failed to perform conversion", ex);
                        }

                        /* start visualizer */
                        try
                        {
                            Process visualizer = new Process();
                            visualizer.StartInfo.FileName = sx_exe;
                            visualizer.StartInfo.Arguments = "\"" + mms_file_name + "\"";
                            // The visualizer is started from its own bin folder, which may be what
                            // it uses to resolve relative files.
                            visualizer.StartInfo.WorkingDirectory = editor_dir_name;
                            // Not awaited, so the host stays responsive while the visualizer runs.
                            visualizer.Start();
                        }
                        catch (Exception ex)
                        {
                            throw new Exception("Failed to start visualizer", ex);
                        }

                        handled = true;
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // Joins the whole inner-exception chain, one message per line, with a colon where
                // a cause follows, for example "Failed to perform conversion:\nCould not find
                // ...\n".
                string msg = "";
                while (ex != null)
                {
                    msg += ex.Message;
                    if (ex.InnerException != null)
                    {
                        msg += ":";
                    }
                    msg += "\n";
                    ex = ex.InnerException;
                }
                MessageBox.Show(msg, "Error - NorviRo Add-in", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
               
            }
        }

        public void testCodeModel()
        {
            Project proj = (Project)this._applicationObject.Solution.Projects.Item(1);

            Microsoft.VisualStudio.VCCodeModel.VCCodeModel cm = (Microsoft.VisualStudio.VCCodeModel.VCCodeModel)proj.CodeModel;
            MessageBox.Show(cm.Classes.Item(1).FullName);
        }

        public void OutlineCode(DTE2 dte) {
            // Shows each top-level code element of the active file in turn. It needs an open
            // document that belongs to a project.
            FileCodeModel fileCodeModel = dte.ActiveDocument.ProjectItem.FileCodeModel;
            CodeElements elements = null;
            elements = fileCodeModel.CodeElements;
            CodeElement element = null;
            int ii = 0;
            MessageBox.Show("about to walk top-level code elements ...");
            // EnvDTE collections are 1-based, so the loop runs from 1 to Count inclusive.
            for (ii = 1; ii <= fileCodeModel.CodeElements.Count; ii++)
            {
                element = elements.Item(ii);
                MessageBox.Show(element.FullName);
            }
        }

        /// <summary>
        /// Walks an element tree recursively, descending into namespaces and into types other than
        /// delegates. Depth is bounded only by how deeply the code nests.
        /// </summary>
        public void CollapseElt(CodeElement elt, CodeElements elts, long loc) {
  EditPoint myEdit = null;
  EditPoint myEndPoint = null;
  myEdit = elt.StartPoint.CreateEditPoint();
  myEndPoint = elt.EndPoint.CreateEditPoint();
  // Moves the edit point to the end of the element's first line.
  myEdit.EndOfLine();
  if (elt.IsCodeType & ! (elt.Kind == vsCMElement.vsCMElementDelegate)) {
    System.Windows.Forms.MessageBox.Show("got type but not a delegate, named : " + elt.Name);
    CodeType myCodeType = null;
    myCodeType = (CodeType)elt;
    CodeElements elts2 = null;
    elts2 = myCodeType.Members;
    int jj = 0;
    // 1-based, like every EnvDTE collection.
    for (jj = 1; jj <= myCodeType.Members.Count; jj++) {
      CollapseElt(elts2.Item(jj), elts2, jj);
    }
  } else if (elt.Kind == vsCMElement.vsCMElementNamespace) {
    System.Windows.Forms.MessageBox.Show("got a namespace, named: " + elt.Name);
    CodeNamespace cns = null;
    cns = (CodeNamespace)elt;
    System.Windows.Forms.MessageBox.Show("set cns = elt, named: " + cns.Name);
    CodeElements elts2 = null;
    elts2 = cns.Members;
    System.Windows.Forms.MessageBox.Show("got cns.members");
    int jj = 0;
    for (jj = 1; jj <= cns.Members.Count; jj++) {
      CollapseElt(elts2.Item(jj), elts2, jj);
    }

  }
}

    }
}
