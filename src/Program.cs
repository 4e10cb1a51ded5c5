/*
 * Runs as a hidden console launcher where the parsed mode picks one action. It can restart a
 * dsicnode.exe child running index.bundle.js (with or without a port) or kill it. It can also
 * write the clipboard to stdout as Base64, or print a barcode from a JSON file under the temp
 * ClientWorker folder. Each step is logged to a daily file in that folder. After the action, Main
 * may wipe the log folder for /initstart and deletes log files not accessed within the configured
 * number of days.
 */
namespace JalvaLin
{
    using CommandLine;
    using TorradorBarCodePrint;
    using Newtonsoft.Json;
    using System;
    using System.Configuration;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Windows.Forms;

    class Program
    {
        /// <summary>
        /// Show-command values for ShowWindow; 0 hides the window.
        /// </summary>
        private const int SW_HIDE = 0;
        private const int SW_SHOW = 5;

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// These paths are rebuilt from the user's temp folder on each access; logs and barcode
        /// JSON files live in subfolders of it.
        /// </summary>
        public static string ClientWorkerPath => Path.Combine(Path.GetTempPath(), "ClientWorker");
        public static string LogPath => Path.Combine(ClientWorkerPath, "Log");
        public static string BarCodePath => Path.Combine(ClientWorkerPath, "BarCode");

        [STAThread]
        static void Main(string[] args)
        {
            WriteLog("Main Start");
            // expireday is the log retention in days; a missing or non-numeric value such as "abc"
            // falls back to 30 and is logged.
            var expireday = ConfigurationManager.AppSettings["expireday"];
            int iexpireday = 30;
            if (!int.TryParse(expireday, out iexpireday))
            {
                iexpireday = 30;
                WriteLog("expireday 設定錯誤");
            }
            var handle = GetConsoleWindow();
            // Only the console window is hidden; text written to stdout still goes out.
            ShowWindow(handle, SW_HIDE);
            var nodeName = "dsicnode";
            // With no arguments nothing else runs, including log cleanup, which relies on args[0]
            // existing.
            if (args.Length == 0) return;
            try
            {
                WriteLog(string.Join("\r\n", args));
                // Parses -m/--mode, -p/--port and -b/--barcode into Options; input the parser
                // rejects reaches WithNotParsed, which prints ERROR.
                var result = Parser.Default.ParseArguments<Options>(args);
                result.WithParsed(o =>
                {
                    string portText = string.Empty;
                    int port = 0;
                    if (!string.IsNullOrEmpty(o.port))
                    {
                        portText = o.port.Replace("clientworker://", "").Replace("/", "");
                        if (!int.TryParse(portText, out port))
                        {
                            port = 0;
                        }
                    }
                    switch (o.mode)
                    {
                        case Mode.InitStart:
                            WriteLog("開始執行 /initstart");
                            //監控模式

                            killProcess(nodeName);
                            WriteLog("執行結束 /initstart killProcess");
                            // The child is started and the handle disposed at once; disposing a
                            // Process does not stop the child, so it keeps running after this
                            // launcher exits.
                            using (Process p = new Process())
                            {
                                p.StartInfo = new ProcessStartInfo()
                                {
                                    UseShellExecute = false,
                                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                                    FileName = $"{nodeName}.exe",
                                    Arguments = "index.bundle.js",
                                    WindowStyle = ProcessWindowStyle.Normal,
                                    CreateNoWindow = true
                                };
                                p.Start();
                            }
                            WriteLog("執行結束 /initstart");
                            break;
                        case Mode.Start:
                            WriteLog("開始執行 /Start");
                            killProcess(nodeName);
                            WriteLog("執行結束 killProcess");
                            // With port 0 the child receives --port= with an empty value.
                            WriteLog($"index.bundle.js --port={(port == 0 ? string.Empty : port.ToString())}");
                            using (Process p = new Process())
                            {
                                p.StartInfo = new ProcessStartInfo()
                                {
                                    UseShellExecute = false,
                                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                                    FileName = $"{nodeName}.exe",
                                    Arguments = $"index.bundle.js --port={(port == 0 ? string.Empty : port.ToString())}",
                                    WindowStyle = ProcessWindowStyle.Normal,
                                    CreateNoWindow = true
                                };
                                p.Start();
                            }
                            WriteLog("執行結束 /Start");
                            break;
                        case Mode.Delete:
                            WriteLog("開始執行 /delete");
                            killProcess(nodeName);
                            WriteLog("執行結束 /delete");
                            break;
                        case Mode.Paste:
                            WriteLog("開始執行 /paste");
                            // Clipboard access needs the STA thread that [STAThread] on Main
                            // provides.
                            var text = Clipboard.GetText();
                            WriteLog("paste：" + text);
                            // Base64 of the UTF-8 bytes keeps non-ASCII and multi-line text on one
                            // stdout line, e.g. "é" becomes "w6k=".
                            text = Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
                            WriteLog("paste：" + text);
                            Console.Out.WriteLine(text);
                            WriteLog("執行結束 /paste");
                            break;
                        case Mode.Print:
                            WriteLog("開始執行 /print");
                            // The base path gets exactly one trailing separator, so the prefix
                            // check below cannot match a sibling folder such as BarCodeX.
                            string barCodeBase = Path.GetFullPath(BarCodePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                            // A missing -b value makes Path.Combine throw, which the outer catch
                            // logs.
                            FileInfo file = new FileInfo(Path.Combine(BarCodePath, o.barCodeFileName));
                            // Returning from the lambda ends this mode without the end log line
                            // when the resolved path leaves the barcode folder (e.g. through ..\
                            // segments) or the file is absent.
                            if (!file.FullName.StartsWith(barCodeBase, StringComparison.OrdinalIgnoreCase)) return;
                            if (!file.Exists) return;
                            // Only a successful print writes True to stdout; a failed print writes
                            // nothing.
                            if (PrintBarCode(file.FullName))
                            {
                                Console.Out.WriteLine(true);
                            }
                            WriteLog("執行結束 /print");
                            break;
                    }
                });
                result.WithNotParsed(p =>
                {
                    WriteLog("輸入內容不允許");
                    Console.Out.WriteLine("ERROR");
                });
            }
            catch (Exception ex)
            {
                WriteLog("Main Err:" + ex.Message);
                WriteLog(ex.StackTrace);
            }
            WriteLog("Main End");
            var deleteLogSetting = ConfigurationManager.AppSettings["initstartafterdeletelog"];
            bool isDeleteLog = false;
            bool.TryParse(deleteLogSetting, out isDeleteLog);
            // The log folder is wiped only when the first raw argument is /initstart in any letter
            // case and initstartafterdeletelog parses as true; a missing or invalid setting leaves
            // isDeleteLog false.
            if (args[0].ToLower() == "/initstart" & isDeleteLog)
            {
                if (Directory.Exists(LogPath)) Directory.Delete(LogPath, true);
            }
            if (Directory.Exists(LogPath))
            {
                foreach (var item in Directory.GetFiles(LogPath))
                {
                    FileInfo fileInfo = new FileInfo(item);
                    // A file is deleted once its last access time is more than iexpireday days
                    // old, e.g. with 30, a file last accessed 31 days ago is removed.
                    if (DateTime.Now > fileInfo.LastAccessTime.AddDays(iexpireday)) fileInfo.Delete();
                }
            }
        }
        /// <summary>
        /// 結束指定服務
        /// </summary>
        /// <param name="processname"></param>
        static void killProcess(string processname)
        {
            try
            {
                // A missing or invalid deleteAllProcess setting means false, so only processes in
                // this session are killed.
                if (!bool.TryParse(ConfigurationManager.AppSettings["deleteAllProcess"], out bool isDeleteAll)) isDeleteAll = false;
                var processes = GetProcessesInSameSession(processname, isDeleteAll);
                // ToList runs the lazy filter before killing, and each Process is disposed after
                // Kill; an exception on one process ends the loop and is logged.
                processes.ToList().ForEach(p => { using (p) p.Kill(); });
            }
            catch (Exception ex)
            {
                WriteLog("killProcess Err:" + ex.Message);
                WriteLog(ex.StackTrace);
            }
        }
        public static System.Collections.Generic.IEnumerable<Process> GetProcessesInSameSession(string processName, bool isDeleteAll)
        {
            int currentSessionID;
            // The session id keeps processes from other logon sessions out of the default kill
            // list.
            using (Process current = Process.GetCurrentProcess()) currentSessionID = current.SessionId;
            var allprocess = Process.GetProcessesByName(processName);
            if (isDeleteAll)
                return allprocess;
            else
                return allprocess.Where(p => p.SessionId == currentSessionID);
        }
        private static void WriteLog(string message)
        {
            // The log folder is checked before every write; if creating it fails, the append fails
            // too and WriteDebug reports it on the console.
            createIfEmpty();
            // One log file per local day, named from the yyyyMMdd date.
            string datestr = DateTime.Now.ToString("yyyyMMdd") + ".log";
            string logFilePath = Path.Combine(LogPath, datestr);
            // "HH" is the 24-hour clock, so morning and evening times stay apart.
            LoggingExtensions.WriteDebug(logFilePath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss:fff}] - {message}");
        }
        /// <summary>
        /// 列印條碼
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private static bool PrintBarCode(string path)
        {
            // The file is read as UTF-8 and deserialized into PrintControl, and its PrintBarCode
            // result becomes this method's result; a file holding JSON null makes the call throw,
            // which Main's catch logs.
            return JsonConvert.DeserializeObject<PrintControl>(File.ReadAllText(path, Encoding.UTF8)).PrintBarCode();
        }
        private static void createIfEmpty()
        {
            try
            {
                if (Directory.Exists(LogPath)) return;
                Directory.CreateDirectory(LogPath);
            }
            catch (Exception ex)
            {
                Console.WriteLine("createIfEmpty ERR");
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
            }
        }

        /// <summary>
        /// 參數切換
        /// </summary>
        public class Options
        {
            /// <summary>
            /// No option is marked required, so leaving out -m keeps mode at its default value,
            /// InitStart (0).
            /// </summary>
            [Option('m', "mode", HelpText ="StartService")]
            public Mode mode { get; set; }

            [Option('p', "port", HelpText = "Port Number")]
            public string port { get; set; }

            /// <summary>
            /// The value is combined with BarCodePath and used as a file name inside that folder.
            /// </summary>
            [Option('b', "barcode", HelpText = "BarCode File Hash")]
            public string barCodeFileName { get; set; }
        }
        /// <summary>
        /// 模式
        /// </summary>
        public enum Mode
        {
            /// <summary>
            /// 啟動[監控]服務
            /// </summary>
            InitStart = 0,
            /// <summary>
            /// 啟動服務
            /// </summary>
            Start = 1,
            /// <summary>
            /// 刪除服務
            /// </summary>
            Delete = 2,
            /// <summary>
            /// 剪貼簿
            /// </summary>
            Paste = 3,
            /// <summary>
            /// 條碼
            /// </summary>
            Print = 4,
        }
    }
}
