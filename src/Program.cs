/*
 * Closes a running program, chosen by the full path of its executable, from the command line. Main
 * parses one application argument plus optional /F and /T= switches, and takes the timeout in
 * seconds from /T= or the ApplicationCloseTimeout setting. It hands these to CloseApplication,
 * which tries three steps for each matching process: ask the main window to close, fall back to
 * SendCloseMessage, then kill the process when /F was given. SendCloseMessage walks the top-level
 * windows and sends close and end-session messages to the process's window. The same timeout
 * bounds each wait, and progress goes to the console.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
namespace CloseApp
{
    internal class Program
    {

        /* Window Management Imports */
        [DllImport("user32.dll", SetLastError = true)]
        public static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint lpdwProcessId);

        [DllImport("user32.dll", ExactSpelling = true, CharSet = CharSet.Auto)]
        public static extern IntPtr GetParent(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "GetWindow", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr GetNextWindow(IntPtr hwnd,
          [MarshalAs(UnmanagedType.U4)] int wFlag);

        /* Window management related code via pInvoke */        
        [DllImport("user32.dll")]
        private static extern IntPtr GetTopWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, uint wParam, uint lParam);

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint Msg, uint wParam, uint lParam,
           uint fuFlags, uint uTimeout, out IntPtr lpdwResult);

        [DllImport("user32.dll")]
        private static extern IntPtr GetWindowText(IntPtr hWnd,
           System.Text.StringBuilder Text, int maxCount);

        /// <summary>
        /// Returns true at its only exit, so callers learn nothing from the result and check
        /// HasExited instead; timeout is in seconds and is turned into milliseconds for every wait.
        /// </summary>
        private static bool SendCloseMessage(int ProcessId, int timeout)
        {
            // With a null handle this returns the first top-level window in Z order, the start of
            // the walk that GetNextWindow continues.
            IntPtr TopWind = GetTopWindow(IntPtr.Zero);
            // Throws if the process is already gone; that happens outside the loop's try and
            // reaches the caller's catch.
            Process proc = Process.GetProcessById(ProcessId);
            bool windowHandled = false;
            while (TopWind != IntPtr.Zero && !windowHandled)
            {
                // Any exception while handling one window, such as from proc.HasExited, skips only
                // that window and the walk goes on.
                try
                {
                    uint lpdwProcessId;
                    GetWindowThreadProcessId(TopWind, out lpdwProcessId);
                    if (ProcessId == lpdwProcessId)
                    {
                        IntPtr pwind = TopWind;

                        System.Text.StringBuilder title = new System.Text.StringBuilder(250);

                        List<IntPtr> windowChain = new List<IntPtr>();
                        windowChain.Add(pwind);

                        // Climbs parents or owners to the outermost window, so the title check and
                        // the messages target the root window rather than a child or dialog.
                        while (GetParent(pwind) != IntPtr.Zero)
                        {
                            windowChain.Add(GetParent(pwind));
                            pwind = GetParent(pwind);
                        }

                        // Titles longer than the 250-character buffer are cut short; a window with
                        // an empty title is skipped and the walk continues.
                        GetWindowText(pwind, title, title.Capacity);

                        if (title.ToString() != string.Empty)
                        {

                            Console.Out.WriteLine("Closing window: " + title);

                            // Setting this ends the walk, so only the first titled window of the
                            // process is sent messages.
                            windowHandled = true;
                            // Flag 2 is SMTO_ABORTIFHUNG: a send to a hung window gives up at once and
                            // no send waits longer than the timeout; one that gives up leaves zero.
                            IntPtr ret, ret2, ignored;
                            SendMessageTimeout(pwind, 0x0010, 0, 0x80000000, 2, (uint)(timeout * 1000), out ret);//WM_CLOSE
                            // The 0x80000000 lParam is ENDSESSION_LOGOFF, so the window is told
                            // the user is logging off.
                            SendMessageTimeout(pwind, 0x0011, 0, 0x80000000, 2, (uint)(timeout * 1000), out ignored);//WM_QUERYENDSESSION
                            SendMessageTimeout(pwind, 0x16, 0, 0x80000000, 2, (uint)(timeout * 1000), out ret2);//WM_ENDSESSION
                            // A zero result from the close or end-session send leads to a wait of
                            // up to the full timeout for the process to exit.
                            if (!proc.HasExited && (ret == IntPtr.Zero || ret2 == IntPtr.Zero))
                            {
                                proc.WaitForExit(timeout * 1000);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    //Ignore
                }
                // Flag 2 is GW_HWNDNEXT, the next window below in Z order; a zero handle ends the
                // loop.
                TopWind = GetNextWindow(TopWind,2);
            }
            return true;
        }

        /// <summary>
        /// Matches processes by full executable path, case-insensitively, so "C:\Tools\app.exe"
        /// matches "c:\tools\APP.EXE" but a bare "app.exe" matches nothing.
        /// </summary>
        private static void CloseApplication(string applicationName, bool force, int timeout) 
        {
            Process[] processes = Process.GetProcesses();
            bool applicationFound = false;
            foreach (Process p in processes)
            {
                try
                {
                    // Reading MainModule can throw for processes this program may not inspect; the
                    // outer catch then skips that process.
                    if (p.MainModule.FileName.Equals(applicationName, StringComparison.CurrentCultureIgnoreCase))
                    {
                        applicationFound = true;
                    
                        if (p.MainWindowHandle != IntPtr.Zero)
                        {
                            Console.Out.WriteLine("Closing application and waiting for response...");
                            // CloseMainWindow only posts a close request, so WaitForExit gives the
                            // process up to the timeout to actually exit.
                            p.CloseMainWindow();                        
                            bool result = p.WaitForExit(timeout * 1000);
                            if (!result)
                            {
                                Console.Out.WriteLine("Timeout while closing application; will search for windows to close.");
                            }
                        }
                        else
                        {
                            Console.Out.WriteLine("Application does not have a open window; will search for windows to close.");
                        }
                        // Runs the window walk whenever the process survived, whether or not it
                        // had a main window.
                        if (!p.HasExited) SendCloseMessage(p.Id, timeout);
                        if (!p.HasExited)
                        {
                            Console.Out.Write("Process NOT closed");
                            if (force)
                            {
                                Console.Out.WriteLine(", closing application by force (kill)");
                                bool killed = false;
                                try
                                {
                                    p.Kill();
                                    // Kill does not wait, so the process gets the same timeout to exit.
                                    killed = p.WaitForExit(timeout * 1000);
                                }
                                catch (Exception)
                                {
                                    // A refused kill, such as access denied, is reported below as a failure.
                                }
                                if (!killed)
                                {
                                    Console.Out.WriteLine("Closing FAILED!");
                                }
                            }
                            else
                            {
                                Console.Out.WriteLine(", use force option to close.");
                            }

                        }
                        else
                        {
                            Console.Out.WriteLine("Application is closed.");
                        }
                    }
                }
                catch
                {
                    //Ignore
                }
            }
            // Stays false when no process path matched or every matching process threw before the
            // flag was set.
            if (!applicationFound)
            {
                Console.Out.WriteLine("Application not running or no rights to close application...");
            }
        }


        private static void PrintHeader()
        {            
            // Prints the executable's file name and assembly version as a banner.
            Console.Out.WriteLine(Path.GetFileName(System.Reflection.Assembly.GetExecutingAssembly().Location) + " version " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString() + " by Sam Sample (sam.sample@mail.example)" + Environment.NewLine);
        }
        private static void PrintUsage(string error)
        {
            // Prints nothing when error is null; Main only calls it with an error.
            if (error != null)
            {
                Console.Out.WriteLine("Error: " + error);
                Console.Out.WriteLine(Environment.NewLine + Environment.NewLine);
                Console.Out.WriteLine("Usage: " + Path.GetFileName(System.Reflection.Assembly.GetExecutingAssembly().Location) + " [/F] [/T=30] application" );
                Console.Out.WriteLine("\t /F    : Force kill application");
                Console.Out.WriteLine("\t /T=60 : timeout in seconds to wait for application exit");
            }
        }

        private static void Main(string[] args)
        {
            PrintHeader();

            List<string> parameters = new List<String>();
            string applicationName = null;
            //Parse the arguments.
            foreach (string arg in args)
            {
                if (arg.StartsWith("/"))
                {
                    // Upper-casing lets "/f" and "/t=30" match the "/F" and "/T=" checks below.
                    parameters.Add(arg.ToUpper());
                }
                else
                {
                    applicationName = arg;
                    // The length check keeps a lone quote character from reaching Substring with a
                    // negative length.
                    if (applicationName.Length >= 2 && applicationName.StartsWith("\"") && applicationName.EndsWith("\"")) 
                    {
                        applicationName = applicationName.Substring(1, applicationName.Length -2);
                    }
                    
                }
                    
            }
            // Exactly one argument must not start with "/": with no arguments Count is 0 against
            // -1, and with two application names Count is two short, so both print usage.
            if (parameters.Count != args.Length - 1)
            {
                PrintUsage("Invalid or no parameters encountered.");
                // Waiting for input under a debugger keeps the console window open to read the
                // output.
                if (System.Diagnostics.Debugger.IsAttached)
                    Console.In.ReadLine();
                return;
            }


            // Read from the application setting, whose declared default is 60 seconds.
            int timeout = Properties.Settings.Default.ApplicationCloseTimeout;
            int i = 0;
            // Stops at the first "/T=" switch, so a later one is ignored.
            for (i = 0; i < parameters.Count; i++)
            {
                if (parameters[i].StartsWith("/T="))
                    break;
            }
            if (i < parameters.Count)
            {
                // A non-numeric value such as "/T=abc" keeps the setting.
                int seconds;
                // Substring(3) drops "/T=", so "/T=30" gives 30 seconds, used as 30000 ms in each
                // wait.
                if (int.TryParse(parameters[i].Substring(3), out seconds))
                    timeout = seconds;
            }
            // Force is set only by an exact "/F" after upper-casing; "/FORCE" is accepted by the
            // parser but does not force.
            CloseApplication(applicationName, parameters.Contains("/F"), timeout);
            Console.Out.WriteLine("Done...");
            if (System.Diagnostics.Debugger.IsAttached)
                Console.In.ReadLine();
        }
    }
}
