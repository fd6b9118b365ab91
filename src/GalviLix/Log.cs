using System;
using System.IO;

namespace GalviLix
{
    /// <summary>Log de diagnóstico em arquivo: sem ele o Wi-Fi inteiro (probe/descoberta/join) fica invisível.
    /// Arquivo em %LOCALAPPDATA%\GalviLix\galvilix.log; apagado ao passar de 512 KB.</summary>
    public static class Log
    {
        private static readonly string LogFile = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalviLix", "galvilix.log");
        /// <summary>
        /// Callers on pool threads and the UI thread share one file; the lock keeps size check,
        /// delete and append together.
        /// </summary>
        private static readonly object Lock = new object();
        public static void Info(string msg)
        {
            try
            {
                lock (Lock)
                {
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(LogFile));
                    var fi = new FileInfo(LogFile);
                    // Past 512 KB the whole log is deleted rather than trimmed, so earlier history
                    // is lost.
                    if (fi.Exists && fi.Length > 512 * 1024) File.Delete(LogFile);
                    File.AppendAllText(LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {msg}\r\n");
                }
            }
            catch { }
        }
    }
}
