/*
 * Entry point of a file-encryption tool with two modes. With arguments, it allocates a console,
 * turns the switches into a WorkData, and builds either a password-based or a certificate-based
 * Cryptobject. It then runs a CryptoTask and blocks until it ends, drawing progress from the
 * task's Init, Increment, Alert and Log events. Without arguments, it picks a UI culture from a
 * fixed list and runs the main form. The shared _askFunc answers the yes/no questions that the
 * crypto objects and the task may raise.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Globalization;
using System.Resources;
using System.Threading;
using F.Security.Cryptography;
using F.Security.IO;
using System.Security.Cryptography.X509Certificates;

namespace CryptoManager
{
    /// <summary> Class that contain main program </summary>
    sealed class Program
    {
        #region Fabric

        ///<summary> Avalaible cultures </summary>
        static string[] cultures = { "fr-FR", "en-US" };

        #endregion

        #region Action

        //Function that display text with progress bar"
        ///<summary> Draw progress bar in the console </summary>
        public static void DrawPercent(int line, int val, string prefix)
        {
            // Always writing from column 0 of the same row makes each call overwrite the previous
            // bar in place.
            Console.SetCursorPosition(0, line);
            // Both the prefix and the bar are padded to 20 characters, and integer division sets
            // the bar length; for example, val 50 gives 9 '=' plus '>', val 100 gives 19 '=' plus
            // '>', and val 0 gives only '>' because Math.Max clamps the -1.
            Console.Write("{0} [{1}] {2}%", prefix.PadRight(20, ' '),
                (new string('=', Math.Max(0, (val / 5) - 1)) + ">").PadRight(20, ' '), val.ToString().PadLeft(3, ' '));
        }

        ///<summary> Execute cmd commands </summary>
        private static void RunCmdLine(string[] args)
        {
            // Set initial values
            var quiet = false;
            // The checks below treat Undefined (and null Targets) as "not yet given", and they use
            // that to reject a switch that appears twice.
            var wd = new WorkData();
            var key = string.Empty;
            var crtPath = string.Empty;
            var password = string.Empty;

            // Parse commandline parameters
            for (var i = 0; i < args.Length; ++i)
            {
                // Any unknown argument, repeated switch or missing value prints the help string
                // and returns without doing any work; -quiet only silences errors that come after
                // it on the command line.
                switch (args[i])
                {
                    case "-quiet":
                        quiet = true;
                        break;
                    case "-decrypt":
                    case "-d":
                        // Because -d and -e share one field, giving both (in any order) is
                        // rejected like a duplicate.
                        if (wd.Method != CryptoAction.Undefined)
                        {
                            if (!quiet) Console.WriteLine(Extension.GetResString("helpstr"));
                            return;
                        }
                        wd.Method = CryptoAction.Decrypt;
                        break;
                    case "-encrypt":
                    case "-e":
                        if (wd.Method != CryptoAction.Undefined)
                        {
                            if (!quiet) Console.WriteLine(Extension.GetResString("helpstr"));
                            return;
                        }
                        wd.Method = CryptoAction.Encrypt;
                        break;
                    case "-mode":
                        if (wd.EraseMode != SecureEraseMode.Undefined)
                        {
                            if (!quiet) Console.WriteLine(Extension.GetResString("helpstr"));
                            return;
                        }
                        // The pre-increment consumes the next argument as the switch's value and
                        // fails when the switch is the last argument.
                        if (++i >= args.Length)
                        {
                            if (!quiet) Console.WriteLine(Extension.GetResString("helpstr"));
                            return;
                        }
                        switch (args[i])
                        {
                            case "none":
                                wd.EraseMode = SecureEraseMode.None;
                                break;
                            case "rand":
                                wd.EraseMode = SecureEraseMode.Rand;
                                break;
                            case "rand2":
                                wd.EraseMode = SecureEraseMode.RandRand;
                                break;
                            case "rand7":
                                wd.EraseMode = SecureEraseMode.Rand7;
                                break;
                            case "r01r":
                                wd.EraseMode = SecureEraseMode.RandZeroOneRand;
                                break;
                            default:
                                if (!quiet)
                                {
                                    Console.WriteLine("Mode " + args[i] + " inconnu.");
                                    Console.WriteLine(Extension.GetResString("helpstr"));
                                }
                                return;
                        }
                        break;
                    case "-out":
                        if (wd.Output != OutputMode.Undefined)
                        {
                            if (!quiet) Console.WriteLine(Extension.GetResString("helpstr"));
                            return;
                        }
                        if (++i >= args.Length)
                        {
                            if (!quiet) Console.WriteLine(Extension.GetResString("helpstr"));
                            return;
                        }
                        switch (args[i])
                        {
                            case "normal":
                                wd.Output = OutputMode.Normal;
                                break;
                            case "rename":
                                wd.Output = OutputMode.CryptName;
                                break;
                            case "onefile":
                                wd.Output = OutputMode.Compressed;
                                break;
                            default:
                                if (!quiet) Console.WriteLine(Extension.GetResString("helpstr"));
                                return;
                        }
                        break;
                    case "-pwd":
                        // -pwd and -cert have no duplicate check, so when one is repeated the last
                        // value wins.
                        if (++i >= args.Length)
                        {
                            if (!quiet) Console.WriteLine(Extension.GetResString("helpstr"));
                            return;
                        }
                        password = args[i];
                        break;
                    case "-cert":
                        if (++i >= args.Length)
                        {
                            if (!quiet) Console.WriteLine(Extension.GetResString("helpstr"));
                            return;
                        }
                        crtPath = args[i];
                        break;
                    case "-in":
                        if (wd.Targets != null)
                        {
                            if (!quiet) Console.WriteLine(Extension.GetResString("helpstr"));
                            return;
                        }
                        if (++i >= args.Length)
                        {
                            if (!quiet) Console.WriteLine(Extension.GetResString("helpstr"));
                            return;
                        }
                        // Trimming the trailing separator lets a folder such as "C:\data\" produce
                        // the destination "C:\data" + FILE_EXT beside the folder, not a file
                        // inside it.
                        wd.Targets = new string[1] { System.IO.Path.GetFullPath(args[i]).TrimEnd(System.IO.Path.DirectorySeparatorChar) };
                        wd.Destination = wd.Targets.First() + CryptoTask.FILE_EXT;
                        break;
                    default:
                        if (!quiet) Console.WriteLine(Extension.GetResString("helpstr"));
                        return;
                }
            }

            // If needed parameters are missings, display help-string !
            if (wd.Method == CryptoAction.Undefined || wd.EraseMode == SecureEraseMode.Undefined || wd.Output == OutputMode.Undefined ||
                wd.Targets == null || !(password.Length > 0 ^ crtPath.Length > 0))
            {
                // Reached when a required switch is missing or when -pwd and -cert were both given
                // or both omitted, since the xor requires exactly one of them.
                if (!quiet) Console.WriteLine(Extension.GetResString("helpstr"));
                return;
            }
            
            Cryptobject crypto;

            // Only a non-empty password selects password mode; otherwise crtPath must be non-empty
            // because of the check above.
            if (password.Length > 0)
                crypto = new PasswordCryptobject(password, _askFunc);
            else
            {
                // Any exception from loading the file, building the crypto object or the prompt is
                // reported as an invalid certificate file.
                try
                {
                    // Load certificate
                    var cert = new X509Certificate2(crtPath);
                    crypto = new X509Cryptobject(cert, _askFunc);
                    // If the certificate object cannot decrypt, quiet mode continues without
                    // asking; otherwise the user is asked, and a No answer disposes the object and
                    // stops.
                    if (!crypto.CanDecrypt &&
                        (quiet || (MessageBox.Show(Extension.GetResString("certprivkey"), Extension.GetResString("warn"),
                                                   MessageBoxButtons.YesNo) == DialogResult.Yes)) == false)
                    {
                        // Free use of certificate (to permit deleting it)
                        crypto.Dispose();
                        GC.Collect();
                        return;
                    }
                }
                catch
                {
                    if (!quiet) Console.WriteLine(Extension.GetResString("certinvalidfile"));
                    return;
                }
            }

            // Begin tasks with cmd info
            var cnt = 0;
            // Every output row is placed relative to the cursor row at the start: the bar at +1,
            // the final cursor at +3, alerts at +4 and collected errors at +5.
            var baseline = Console.CursorTop;
            var line2 = baseline + 5;
            var line3 = baseline + 3;
            var alertLine = baseline + 4;
            // tot is a double, so the ratio in Increment is floating-point; for example, 3 of 12
            // gives 0.25 and then 25%.
            var tot = 0D;
           
            var task = new CryptoTask(crypto, wd, _askFunc);

            if (!quiet)
            {
                
                task.Init += val =>
                {
                    // Init draws a zero bar and stores the total that later increments divide by.
                    DrawPercent(baseline + 1, 0, wd.Method == CryptoAction.Decrypt ? "Decrypt in progress" : "Encrypt in progress");
                    tot = val;
                };

                // Each increment advances the shared counter and truncates the percentage to int,
                // so 1 of 3 shows 33%.
                task.Increment += () => DrawPercent(baseline + 1, (int)((++cnt) / tot * 100), wd.Method == CryptoAction.Decrypt ? "Decrypt in progress" : "Encrypt in progress");

                task.Alert += message =>
                {
                    Console.SetCursorPosition(0, alertLine);
                    Console.Write("/!\\ " + message);
                };
            }

            var errors = new StringBuilder();
            // Log is subscribed even in quiet mode, but the collected messages are shown only when
            // not quiet.
            task.Log += message => errors.AppendLine(message);

            task.Start();
            // Blocking here keeps the console allocated and the counters valid until the task
            // signals completion.
            task.ResetEvent.Wait(); // Wait for thread end.
            // Free use of certificate (to permit deleting it)
            task = null;
            GC.Collect();
            

            // Quiet mode ends without printing any summary, even when errors were logged.
            if (quiet) return;

            // Restore cursor display !
            if (errors.Length > 0)
            {
                // Collected errors go below the alert row, and the bar is then redrawn at 0% with
                // an error label.
                Console.SetCursorPosition(0, line2);
                Console.Write(errors.ToString());
                Console.SetCursorPosition(0, baseline + 1);
                DrawPercent(baseline + 1, 0, "Error occured !");
            }
            else
            {
                Console.SetCursorPosition(0, baseline + 1);
                DrawPercent(baseline + 1, 100, wd.Method == CryptoAction.Decrypt ? "Decrypt finished !" : "Encrypt finished !");
            }

            // The cursor is left below the bar so any later console text does not overwrite the
            // progress display.
            Console.SetCursorPosition(0, line3);
        }

        #endregion

        #region Event

        /// <summary> The main entry point for the application. </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // If args is not empty, run program in command mode, else : grafic mode
            if (args != null && args.Length > 0)
            {
                // Win32 call : Allocate console
                if (!NativeMethods.AllocConsole())
                    return;

                // The finally block releases the console even if RunCmdLine throws; if
                // AllocConsole fails, nothing is run at all.
                try
                {
                    RunCmdLine(args);
                }
                finally
                {
                    // Win32 call : Free console
                    NativeMethods.FreeConsole();
                }
            }
            else
            {
                // Set UI culture
                CultureInfo cultureInfo = null;
                foreach (var cult in cultures)
                {
                    // Only an exact, case-insensitive name match counts, so an installed culture
                    // such as "fr-CA" does not select "fr-FR".
                    if (!string.Equals(cult, CultureInfo.InstalledUICulture.Name, StringComparison.InvariantCultureIgnoreCase)) continue;
                    cultureInfo = new CultureInfo(cult);
                    break;
                }
                // Any culture not in the list falls back to neutral English.
                if (cultureInfo == null) cultureInfo = new CultureInfo("en");

                // Both cultures are set before the form is created so that formatting and
                // localized resources follow the chosen culture.
                Thread.CurrentThread.CurrentCulture = cultureInfo;
                Thread.CurrentThread.CurrentUICulture = cultureInfo;

                // Run Main Form
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(MainForm.Instance);
            }

        }

        #endregion

        #region Func

        /// <summary>
        /// Returns true only when the user clicks Yes; the box has an empty caption and a question
        /// icon.
        /// </summary>
        private static readonly Func<string, bool> _askFunc = question => MessageBox.Show(question, string.Empty, MessageBoxButtons.YesNo,
                          MessageBoxIcon.Question) == DialogResult.Yes;

        #endregion
    }
}
