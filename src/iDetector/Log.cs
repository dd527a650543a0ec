using System;
using System.IO;

namespace iDetector
{
    /// <summary>
    /// Timestamped lines in CtrImagePresent.log beside the program. Writes from several threads are
    /// serialised.
    /// </summary>
    public class Log
    {
        private static readonly Log mInstance = new Log();
        private readonly object mLocker = new object();
        private readonly string mFilePath = Path.Combine(AppContext.BaseDirectory, "CtrImagePresent.log");

        public static Log Instance()
        {
            return mInstance;
        }

        /// <summary>
        /// A format without args is written as it is, so braces in a message do no harm.
        /// </summary>
        public void Write(string format, params object[] args)
        {
            string msg = args.Length == 0 ? format : string.Format(format, args);
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + msg + Environment.NewLine;
            lock (mLocker)
            {
                try
                {
                    File.AppendAllText(mFilePath, line);
                }
                catch (Exception)
                {
                    // Logging never stops the caller.
                }
            }
        }
    }
}
