/*
 * Disconnects a named COM add-in from the running Outlook.Application instance, runs an installer
 * executable and waits for it, then either reconnects the add-in or asks the user to restart.
 * Command-line text is parsed into key/value pairs. The add-in is found by its Description through
 * late-bound calls in ReflectionHelper, and its Connect property is toggled. The static
 * isShutdowned flag links the two SetConnect calls: reconnecting happens only when the earlier
 * disconnect actually found the add-in.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace AddinMarshallingBootstrapper
{
    static class Program
    {
        /// <summary>
        /// Set to true only when SetConnect(false) finds the add-in; Main reads it after the
        /// installer exits.
        /// </summary>
        private static bool isShutdowned = false;

        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                if(args.Length == 0)
                {
                    throw new Exception("This application require cmd arguments /addin, /installer");
                }

                var parameters = getParameters(args);
                // If either key is missing, nothing runs and the process just exits.
                if (parameters.ContainsKey("addin") && parameters.ContainsKey("installer"))
                {
                    string installerFileName = getInstaller(parameters);
                    Say("installer: " + installerFileName);

                    SetConnect(parameters, false);

                    Say("install process starting");
                    Process p = Process.Start(installerFileName);

                    Say("install process is started");
                    // Blocks until the installer ends so that its exit code can be read below.
                    p.WaitForExit();

                    Say("install process is done");
                    // An add-in that was found and disconnected is reconnected whatever the exit
                    // code; the restart prompt shows only when no add-in was disconnected and the
                    // installer returned 0.
                    if(isShutdowned)
                    {
                        SetConnect(parameters, true);
                    }
                    else if (p.ExitCode == 0)
                    {
                        MessageBox.Show("Please, restart Outlook to apply updates");
                    }
                    Say("finished");
                }
            }
            catch(Exception ex)
            {
                Say("ERROR " + ex.Message);
                System.Windows.Forms.MessageBox.Show("Error occured: " + ex.Message);
            }
            finally
            {
                // The process exit code is 0 in every case, including after an error reported
                // above.
                Environment.Exit(0);
            }
        }

        private static void SetConnect(Dictionary<string, string> parameters, bool value)
        {
            object addin = getAddin(parameters);
            if (addin != null)
            {
                // Only disconnecting (value false) raises the flag; a successful reconnect clears
                // it again.
                isShutdowned = !value;
                Say("addin is not null");
                ReflectionHelper.SetProperty(addin, "Connect", value);
                Say("addint connected value = " + value);
                Marshal.ReleaseComObject(addin);
                addin = null;
                // Forces a collection and waits for finalizers, so runtime wrappers that are no
                // longer referenced are finalized now rather than at some later point.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                Say("addin is released");
            }
            else
            {
                Say("crm addin is null");
            }
        }

        private static object getAddin(Dictionary<string, string> parameters)
        {
            object oApp = null;
            try
            {
                // Attaches to an already running instance; GetActiveObject throws when none is
                // registered, which lands in the catch below.
                oApp = Marshal.GetActiveObject("Outlook.Application");
                if(oApp == null)
                {
                    Say("Outlook application is not found");
                }

                object addins = ReflectionHelper.GetProperty(oApp, "COMAddIns");

                string addinName = parameters["addin"];
                Say("addin name: " + addinName);
                if (addinName == string.Empty)
                {
                    throw new Exception("Addin name is empty");
                }

                object addin = getCurrentAddin(addinName, addins);
                Marshal.ReleaseComObject(oApp);
                Say("addins object is released");
                return addin;
            }
            catch (Exception err)
            {
                Say("ERROR " + err.Message);
                // Any failure, including an empty add-in name, is logged and turned into a null
                // result.
                if (oApp != null)
                {
                    Marshal.ReleaseComObject(oApp);
                }
                return null;
            }
        }

        private static string getInstaller(Dictionary<string, string> parameters)
        {
            string res = parameters["installer"];
            // "setup" becomes "setup.exe"; the suffix check ignores case, so "SETUP.EXE" stays as is.
            if(!res.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                res += ".exe";
            }

            // A relative path is checked against the current working directory.
            if(!File.Exists(res))
            {
                throw new Exception("Installer is missing");
            }

            return res;
        }

        private static Dictionary<string, string> getParameters(string[] args)
        {
            Dictionary<string, string> res = new Dictionary<string, string>();
            // Example: arguments /addin My Addin /installer setup are joined into "/addin My Addin
            // /installer setup" and split on slashes into "addin My Addin " and "installer setup".
            string[] parameters = args
                .Aggregate((s1,s2) => s1 + " " + s2).Split(new string[] { @"/" }, StringSplitOptions.RemoveEmptyEntries);

            if (parameters.Length < 2)
            {
                throw new Exception("Updating bootstrapper needs correct parameters");
            }

            foreach (string prm in parameters)
            {
                // The first space separates key from value, so "addin My Addin " gives key "addin"
                // and value "My Addin" after trimming. Pieces with no space are skipped, keys are
                // case-sensitive, and for a repeated key the first value is kept.
                int spaceIndex = prm.IndexOf(' ');
                if (spaceIndex > -1)
                {
                    string key = prm.Substring(0, spaceIndex);
                    string val = prm.Substring(spaceIndex);
                    if (!res.ContainsKey(key))
                    {
                        res.Add(key, val.Trim());
                    }
                }
            }

            return res;
        }

        private static object getCurrentAddin(string name, object addins)
        {
            int numberOfAddins = Convert.ToInt32(
                                    ReflectionHelper.GetProperty(addins, "Count"));

            // The collection is indexed from 1, so the loop runs from 1 through Count inclusive.
            for (int i = 1; i <= numberOfAddins; i++)
            {
                object oCurrentAddin = ReflectionHelper.InvokeMethod(addins, "Item", new object[] { i });
                // Matching is by Description with an exact, case-sensitive comparison, and the
                // first match is returned.
                if (string.Equals(ReflectionHelper.GetProperty(oCurrentAddin, "Description").ToString(), name))
                {
                    Say("Addin found");
                    return oCurrentAddin;
                }
            }

            Say("Addin is not found");
            return null;
        }

        private static void Say(string message)
        {
            try
            {
                // If writing to the console throws, the message is shown in a dialog instead.
                Console.WriteLine(message);
            }
            catch (Exception)
            {
                MessageBox.Show(message);
            }
        }
    }
}
