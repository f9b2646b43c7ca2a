/*
 * Registers or unregisters a Visual Studio add-in by writing or deleting an ObnoVel.Addin
 * description file under the user's Documents folder, as chosen by flags on the command line. Main
 * builds a Registration and calls run, which checks for --register first and looks for
 * --unregister only otherwise. register and unregister each return how many files they wrote or
 * deleted, and run treats zero as the failure or already-unregistered case. Exceptions and their
 * inner exceptions are joined into one message box, and --silent suppresses every box.
 */
using System;
using Microsoft.Win32;
using System.IO;
using System.Linq;
using System.Text;


public class Registration {


    /// <summary>
    /// Documents folder, used by register as the search root and by run in its error text.
    /// </summary>
    private String m_MyDocuments = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
    private int register()
    {
        string dll = System.Windows.Forms.Application.ExecutablePath;
        // The description file names this running executable as the add-in assembly, so the
        // hosting-process name must be turned into the real executable name.
        dll = dll.Replace(".vshost.exe", ".exe"); // when program is run from VS, executabe is "...vshost.exe"
        string dir = Path.Combine(m_MyDocuments, "Visual Studio");
        int counter = 0;
        DirectoryInfo[] subdirs = new DirectoryInfo(m_MyDocuments).GetDirectories();
        foreach (DirectoryInfo subdir in subdirs)
        {
            // StartsWith on the full path matches any sibling whose name begins with "Visual
            // Studio", e.g. both "Visual Studio" and "Visual Studio 2008".
            if (subdir.FullName.StartsWith(dir))
            {
                // this is a directory of the form "My Documents\Visual Studio*"
                DirectoryInfo addindir = new DirectoryInfo(subdir.FullName + "\\Addins");
                // Only folders that already hold an Addins subfolder get a file; none is created,
                // so with no such folder the count stays zero and run reports failure.
                if (Directory.Exists(addindir.FullName))
                {
                    string filename = addindir.FullName + "\\ObnoVel.Addin";
                    // Overwrites any earlier file and writes UTF-8 without a byte-order mark.
                    TextWriter writer = new StreamWriter(filename, false, new UTF8Encoding(false));
                    counter++;
                    writer.WriteLine(
    
"<?xml version=\"1.0\" standalone=\"no\"?>\n" +
"<Extensibility xmlns=\"http://schemas.microsoft.com/AutomationExtensibility\">\n" +
"<HostApplication><Name>Microsoft Visual Studio Macros</Name><Version>*</Version></HostApplication>\n"+
"<HostApplication><Name>Microsoft Visual Studio</Name><Version>*</Version></HostApplication>\n"+
"<Addin><FriendlyName>NorviRo Add-in</FriendlyName>\n" +
"<Description>NorviRo Visual Explorer add-in</Description>\n" +
"<AboutBoxDetails>http://www.vendor.example\r\nCopyright (c) 2007-2009 NorviRo B.V.</AboutBoxDetails>\n" +
"<Assembly src=\"file\">" + System.Security.SecurityElement.Escape(dll) + "</Assembly>\n" +
"<FullClassName>ObnoVel.Connect</FullClassName><LoadBehavior>1</LoadBehavior><CommandPreload>1</CommandPreload><CommandLineSafe>0</CommandLineSafe>\n" +        
"</Addin></Extensibility>\n"
);
                    writer.Close();
                }
            }
        }
        return counter;
    }
    private int unregister() {
        int counter = 0;
        DirectoryInfo ddir = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.Personal));
        // get all files with extension ".Addin" in the "Visual Studio*" folders, where register writes
        // them; other folders of Documents may deny access
        FileInfo[] files = ddir.GetDirectories("Visual Studio*").SelectMany(d => d.GetFiles("*.Addin", SearchOption.AllDirectories)).ToArray();
        foreach (FileInfo file in files)
        {
            // check if file name ends with ObnoVel.Addin
            if (file.FullName.EndsWith("ObnoVel.Addin"))
            {
                File.Delete(file.FullName);
                counter++;
            }
        }
        return counter;
    }
    private void run()
    {
        // Flags are found by substring anywhere in the command line; "--unregister" does not
        // contain "--register", so the first check does not catch it.
        bool silent = Environment.CommandLine.Contains("--silent");
        try
        {
            if (Environment.CommandLine.Contains("--register"))
            {
                int c = register();
                if (!silent)
                {
                    if (c > 0)
                    {
                        System.Windows.Forms.MessageBox.Show("Add-in succesfully registered.", "Info - NorviRo Add-in");
                    }
                    else
                    {
                        System.Windows.Forms.MessageBox.Show("Could not register add-in:\nThere should be a Visual Studio Add-in directory in \"" + m_MyDocuments + "\" " ,
                            "Error - NorviRo Add-in", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                    }
                }
            }
            else if (Environment.CommandLine.Contains("--unregister"))
            {
                int c = unregister();
                if (!silent)
                {
                    if (c > 0)
                    {
                        System.Windows.Forms.MessageBox.Show("Add-in succesfully unregistered.", "Info - NorviRo Add-in");
                    }
                    else
                    {
                        System.Windows.Forms.MessageBox.Show("Could not unregister add-in. It seems to be already unregistered.", "Info - NorviRo Add-in");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Each message is followed by a newline, with a colon before it when an inner
            // exception follows, e.g. outer "A" wrapping "B" gives "A:\nB\n".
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
            if (!silent)
            {
                System.Windows.Forms.MessageBox.Show(msg, "Error - NorviRo Add-in",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
            }
        }

    }

    public static void Main()
    {
        Registration r = new Registration();
        r.run();
    }
}
