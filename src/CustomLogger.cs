/*
 * Appends one timestamped line of id, log type, message and any exception text to CutKeycard.log
 * beside the running assembly.
 */
using System;
using System.IO;
using Infrastructure.Common.Enums;

namespace Logging
{
    /// <summary>
    /// Appends one line per entry to CutKeycard.log in the service's folder.
    /// </summary>
    public static class CustomLogger
    {
        private static readonly object mLock = new object();

        public static void CreateLog(int pID, LordaliaLogType pLogType, string pMessage, Exception pException = null)
        {
            string tLine = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + pID.ToString() + " " + pLogType.ToString() + " " + pMessage;
            if (pException != null)
            {
                // With an empty message this leaves two spaces before the exception text, as in
                // "General  System...".
                tLine += " " + pException.ToString();
            }

            // The lock stops lines from concurrent callers from interleaving in the file.
            lock (mLock)
            {
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CutKeycard.log"), tLine + Environment.NewLine);
            }
        }
    }
}
