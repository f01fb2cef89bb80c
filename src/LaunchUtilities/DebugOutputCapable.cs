using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace LaunchUtilities
{
    /// <summary>
    /// Base that builds thread-aware debug categories from DebugName.
    /// </summary>
    public abstract class DebugOutputCapable : IDebugNamed
    {
        #region DebugReportMessage helpers
        /// <summary>
        /// Appends a space and the formatted elapsed time to the timestamped category.
        /// </summary>
        public string GetDebugCategory(DateTime timeStamp, TimeSpan elapsedSinceLast)
        {
            var returnValue = new System.Text.StringBuilder();
            returnValue.Append(GetDebugCategory(timeStamp));
            returnValue.Append(" ");
            returnValue.Append(DiagStatsUtils.FormatTimestamp(elapsedSinceLast));
            return returnValue.ToString();
        }
        /// <summary>
        /// Appends "; " and the short time string to the category.
        /// </summary>
        public string GetDebugCategory(DateTime timeStamp)
        {
            var returnValue = new System.Text.StringBuilder();
            returnValue.Append(GetDebugCategory());
            returnValue.Append("; ");
            returnValue.Append(timeStamp.ToShortTimeString());
            return returnValue.ToString();
        }

        /// <summary>
        /// Output has the form "#&lt;managed thread id&gt; - &lt;thread name&gt;; &lt;class
        /// name&gt;", and a null or empty className falls back to DebugName.
        /// </summary>
        public virtual string GetDebugCategory(string className = null) // provides the Debug ring a more accurate screen listing
        {
            /*
             * Since SA is implemented using a large number of User Ingterface interactions,
             * we can't assume all threads are "TheadPool" style so pick up thread's name and error
             * gracefully if the thread's name isn't specified.
             */
            if (string.IsNullOrEmpty(className))
            {
                className = DebugName;
            }
            var currentThread = Thread.CurrentThread;
            var threadName = currentThread.Name;

            if (string.IsNullOrEmpty(threadName))
            {
                // UI threads may be unnamed, so unnamed threads are labelled "Thread Pool" or
                // "Unknown" instead of leaving the name blank.
                threadName = (currentThread.IsThreadPoolThread) ? "Thread Pool" : "Unknown";
            }
            string debugCat = String.Format("#{0} - {1}; {2}", currentThread.ManagedThreadId, threadName,
                className);
            return debugCat;
        }
        #endregion

        #region IDebugNamed
        public virtual string DebugName { get { return this.GetType().Name; } }
        #endregion
    }
}
