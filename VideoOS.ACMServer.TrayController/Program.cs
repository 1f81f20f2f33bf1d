/*
 * The entry point has two modes. With an argument, it performs one service command and exits; this
 * is how the relaunch from ACMServiceDelegate runs. Without an argument, it starts the tray UI,
 * allowing only one instance at a time through a named mutex. Errors in either mode are shown in a
 * message box instead of ending the process with an exception.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

[assembly: Guid("924df10c-d617-4b59-83d9-88f73730021f")]

namespace VideoOS.ACMServer.TrayController
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                if (args.Length >= 1)
                {
                    var manager = new ACMServiceManager();
                    // Matching ignores case. An unrecognised argument matches no case, so the
                    // process exits without doing anything.
                    switch (args[0].ToUpperInvariant())
                    {
                        case "-STARTSERVICE":
                            manager.Start();
                            break;
                        case "-RESTARTSERVICE":
                            manager.Restart();
                            break;
                        case "-STOPSERVICE":
                            manager.Stop();
                            break;
                    }
                }
                else
                {
                    bool created;
                    // The GUID from the assembly attribute serves as the mutex name.
                    string appGuid = Assembly.GetExecutingAssembly().GetCustomAttribute<GuidAttribute>().Value;
                    // If another instance already created this mutex, created is false and this
                    // copy returns at once. The using block keeps the mutex alive for the whole
                    // message loop.
                    using (new Mutex(false, appGuid, out created))
                    {
                        if (!created)
                            return;
                        Application.EnableVisualStyles();
                        Application.SetCompatibleTextRenderingDefault(false);
                        try
                        {
                            // Blocks until Application.Exit is called, from the Exit menu item or
                            // when the service cannot be found.
                            Application.Run(new ViewManager());
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(ex.Message, "Error");
                        }

                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "Error");
            }
        }
    }
}
