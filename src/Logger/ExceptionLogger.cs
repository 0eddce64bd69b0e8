/*
 * Appends one line per error to a log file: the local time as yyyy-MM-dd HH:mm:ss, then the
 * source, the function and the message, separated by spaces. A single static lock serialises the
 * appends across every logger in the program, so lines written at the same moment don't
 * interleave. The exception overload writes only the exception's type name and message, not its
 * stack trace.
 */
using System;
using System.IO;

namespace Logger
{
    /// <summary>Appends a dated line for each error to a log file; an empty file name means Office365EWSWriter.log
    /// beside the program.</summary>
    public class ExceptionLogger
    {
        private static readonly object s_objLock = new object();
        private string m_strLogFilePath;

        public ExceptionLogger(string p_strLogFilePath)
        {
            m_strLogFilePath = string.IsNullOrEmpty(p_strLogFilePath)
                ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Office365EWSWriter.log")
                : p_strLogFilePath;
        }

        public void LogError(string p_strSource, string p_strFunction, string p_strMessage)
        {
            lock (s_objLock)
            {
                File.AppendAllText(m_strLogFilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + p_strSource + " " +
                    p_strFunction + " " + p_strMessage + Environment.NewLine);
            }
        }

        public void LogError(string p_strSource, string p_strFunction, Exception p_objException)
        {
            LogError(p_strSource, p_strFunction, p_objException.GetType().Name + ": " + p_objException.Message);
        }
    }
}
