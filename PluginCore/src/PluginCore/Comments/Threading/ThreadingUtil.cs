/*
 * Queues an action on the thread pool; the task is neither awaited nor observed.
 */
using System;
using System.Threading.Tasks;

namespace PluginCore.Comments.Threading
{
    public static class ThreadingUtil
    {
        public static void RunInBackground(Action action)
        {
            Task.Run(action);
        }
    }
}
