// Stand-in for Visual Studio with one project open: it loads the registered add-in as Visual
// Studio does, runs its commands once and shuts it down. It rebuilds nothing of Visual Studio.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using EnvDTE;
using EnvDTE80;
using Extensibility;

namespace VisualStudio
{
    public class Host
    {
        /// <summary>
        /// The application object: with a project folder, output path and output file name it has
        /// that project open, with an active document in it; with null ones it has none. The names
        /// of the commands that the add-in adds are put into commands.
        /// </summary>
        public static DTE2 CreateDte(string projectFolder, string outputPath, string outputFileName, List<string> commands)
        {
            Dictionary<string, object> dte = new Dictionary<string, object>();
            dte["Commands"] = Automation.Create(new Dictionary<string, object>
            {
                { "AddNamedCommand2", new Func<object[], object>(delegate(object[] args)
                    {
                        commands.Add((string)args[1]);
                        return null;
                    }) },
            }, typeof(Commands2), typeof(Commands));
            dte["ActiveDocument"] = null;
            if (projectFolder != null)
            {
                object project = Automation.Create(new Dictionary<string, object>
                {
                    { "Properties", Properties(new Dictionary<string, object> { { "FullPath", projectFolder }, { "OutputFilename", outputFileName } }) },
                    { "ConfigurationManager", Automation.Create(new Dictionary<string, object>
                        {
                            { "ActiveConfiguration", Automation.Create(new Dictionary<string, object>
                                {
                                    { "Properties", Properties(new Dictionary<string, object> { { "OutputPath", outputPath }, { "IntermediatePath", "obj/" } }) },
                                }, typeof(Configuration)) },
                        }, typeof(ConfigurationManager)) },
                }, typeof(Project));
                dte["ActiveDocument"] = Automation.Create(new Dictionary<string, object>
                {
                    { "ProjectItem", Automation.Create(new Dictionary<string, object>
                        {
                            { "ContainingProject", project },
                        }, typeof(ProjectItem)) },
                }, typeof(Document));
            }
            return (DTE2)Automation.Create(dte, typeof(DTE2));
        }

        /// <summary>
        /// A Properties collection whose Item(name) answers the named value, and throws
        /// ArgumentException for any other name.
        /// </summary>
        private static object Properties(Dictionary<string, object> values)
        {
            return Automation.Create(new Dictionary<string, object>
            {
                { "Item", new Func<object[], object>(delegate(object[] args)
                    {
                        object value;
                        if (!values.TryGetValue((string)args[0], out value))
                        {
                            throw new ArgumentException("No property " + args[0]);
                        }
                        return Automation.Create(new Dictionary<string, object> { { "Value", value } }, typeof(Property));
                    }) },
            }, typeof(Properties));
        }

        /// <summary>
        /// VisualStudio.exe [project folder/ output path/ output file name]
        /// </summary>
        public static void Main(string[] args)
        {
            List<string> commands = new List<string>();
            DTE2 dte = args.Length < 3 ? CreateDte(null, null, null, commands) : CreateDte(args[0], args[1], args[2], commands);

            // The add-in's description file, as "ObnoVel.exe --register" writes it.
            string description = null;
            // Only the first .Addin file found under the Documents folders named Visual Studio* is
            // loaded. Visual Studio loads each add-in that its Addins folders describe.
            foreach (string folder in Directory.GetDirectories(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Visual Studio*"))
            {
                string[] files = Directory.Exists(Path.Combine(folder, "Addins")) ? Directory.GetFiles(Path.Combine(folder, "Addins"), "*.Addin") : new string[0];
                if (description == null && files.Length > 0)
                {
                    description = files[0];
                }
            }
            if (description == null)
            {
                Console.WriteLine("No add-in is registered.");
                return;
            }
            XmlDocument document = new XmlDocument();
            document.Load(description);
            string className = document.GetElementsByTagName("FullClassName")[0].InnerText;
            object instance = Assembly.LoadFrom(document.GetElementsByTagName("Assembly")[0].InnerText).CreateInstance(className);
            IDTExtensibility2 addIn = (IDTExtensibility2)instance;
            IDTCommandTarget target = (IDTCommandTarget)instance;
            Console.WriteLine("Loaded " + className + " from " + description);

            Array custom = new object[0];
            // This AddIn object answers no member, and any call on it throws. Visual Studio's
            // AddIn exposes properties such as Name and ProgID.
            addIn.OnConnection(dte, ext_ConnectMode.ext_cm_UISetup, Automation.Create(new Dictionary<string, object>(), typeof(AddIn)), ref custom);
            addIn.OnStartupComplete(ref custom);
            // Each command that reports itself enabled is executed once, with no user action.
            // Visual Studio runs a command only when it is invoked.
            foreach (string command in commands)
            {
                string name = className + "." + command;
                vsCommandStatus status = vsCommandStatus.vsCommandStatusUnsupported;
                object text = null;
                target.QueryStatus(name, vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref text);
                Console.WriteLine(name + ": " + status);
                if ((status & vsCommandStatus.vsCommandStatusEnabled) != 0)
                {
                    object varIn = null;
                    object varOut = null;
                    bool handled = false;
                    target.Exec(name, vsCommandExecOption.vsCommandExecOptionDoDefault, ref varIn, ref varOut, ref handled);
                    Console.WriteLine("handled " + handled);
                }
            }
            addIn.OnBeginShutdown(ref custom);
            addIn.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
        }
    }
}
