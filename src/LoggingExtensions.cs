/*
 * Appends one line to a text file under a writer lock shared by every caller in this process, so
 * writers take turns; failures are printed to the console instead of thrown.
 */
namespace JalvaLin
{
    using System;
    using System.IO;
    using System.Threading;

    public static class LoggingExtensions
    {
        static ReaderWriterLock locker = new ReaderWriterLock();
        /// <summary>
        /// 寫入LOG檔中
        /// </summary>
        /// <param name="path">路徑</param>
        /// <param name="text">LOG訊息</param>
        public static void WriteDebug(string path, string text)
        {
            try
            {
                locker.AcquireWriterLock(int.MaxValue);
                // Each call adds CRLF, so one call yields one Windows-style line.
                File.AppendAllText(path, text + "\r\n");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
                Console.WriteLine(text);
            }
            finally
            {
                locker.ReleaseWriterLock();
            }
        }
    }
}
