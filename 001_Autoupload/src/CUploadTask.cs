using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Autoupload
{
    /// <summary>
    /// An action running on its own thread, so that each upload connection works in parallel.
    /// </summary>
    internal class CUploadTask
    {
        private readonly Task m_oTask;

        private CUploadTask(Action oAction)
        {
            m_oTask = Task.Factory.StartNew(oAction, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Null unless the action threw; its InnerException is what was thrown.
        /// </summary>
        public Exception Exception { get { return m_oTask.Exception; } }

        public static CUploadTask StartNew(Action oAction)
        {
            return new CUploadTask(oAction);
        }

        /// <summary>
        /// Waits for one of the tasks to finish and returns its index. Tasks add themselves to the
        /// list under its lock, so the copy waited on is taken under the same lock.
        /// </summary>
        public static int WaitAny(List<CUploadTask> oTasks)
        {
            Task[] aoTasks;
            lock (oTasks)
            {
                aoTasks = oTasks.Select(t => t.m_oTask).ToArray();
            }
            return Task.WaitAny(aoTasks);
        }
    }
}
