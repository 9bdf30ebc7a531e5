/*
 * Tracks when asynchronous loading work is done by counting pending tasks under one lock. Work is
 * added either by caller member name, to be paired later with RemovePendingTask from a member of
 * the same name, or as a Task that removes itself when it ends. Once the count is zero, Finish
 * fires the queued callbacks and clears them. A new state starts incomplete with a count of zero,
 * so its callbacks wait until Finish runs, either directly or through a removal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using RedExternal;
using UnityEngine;

namespace LoadingSequencer.Src
{
    public class OperationExecutionState
    {
        /// <summary>
        /// Shared instance that is complete from the start, so callbacks registered on it run at
        /// once; adding tasks to it changes it for every holder.
        /// </summary>
        public static OperationExecutionState COMPLETED { get; private set; } = new OperationExecutionState() { IsComplete = true };

        public bool IsComplete { get; private set; }
        public int PendingTaskCount { get; private set; }

        private event Action m_onCompleteEvent;
        /// <summary>
        /// Keyed by member name only, so each member may hold one name-based pending task at a
        /// time, whichever file it is in.
        /// </summary>
        private HashSet<string> m_callerMemberNames = new HashSet<string>();
        private object m_pendingTasksLock = new object();

        public OperationExecutionState()
        {
            IsComplete = false;
            PendingTaskCount = 0;
        }

        /// <summary>
        /// The IsComplete check and the handler addition share the lock with Finish's snapshot, so
        /// a callback either runs now or is caught by the next Finish.
        /// </summary>
        public void RegisterCallback(Action onCompleteCallback)
        {
            lock (m_pendingTasksLock)
            {
                if (IsComplete)
                {
                    RedExternal.RedDebug.Log("LoadSequencer", "Operation completed, invoking immediately.");
                    onCompleteCallback?.Invoke();
                }
                else
                {
                    m_onCompleteEvent += onCompleteCallback;
                }
            }
        }

        public void AddPendingTask([System.Runtime.CompilerServices.CallerMemberName] string callerMemberName = "",
            [System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "")
        {
            lock (m_pendingTasksLock)
            {
                // An empty name is counted but not tracked, and RemovePendingTask rejects empty
                // names, so that count cannot be removed by name.
                if (!string.IsNullOrEmpty(callerMemberName))
                {
                    if (m_callerMemberNames.Contains(callerMemberName))
                    {
                        UnityEngine.Debug.LogError($"{callerMemberName} already added as a Pending Task");
                        return;
                    }
                    m_callerMemberNames.Add(callerMemberName);
                }

                PendingTaskCount += 1;
                // Reopens a state that has already finished, so callbacks registered later wait
                // for the next Finish.
                IsComplete = false;
                RedExternal.RedDebug.Log("LoadSequencer", $"{Path.GetFileNameWithoutExtension(callerFilePath)}.{callerMemberName} adding pending task count to {PendingTaskCount}\n{Environment.StackTrace}");
            }
        }

        /// <summary>
        /// The name must match an earlier add, and a lambda inside the adding method reports the
        /// enclosing method's name. Example: with adds from A and B, removing A leaves 1 and Finish
        /// returns false; removing B leaves 0 and the callbacks run.
        /// </summary>
        public void RemovePendingTask([System.Runtime.CompilerServices.CallerMemberName] string callerMemberName = "",
            [System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "")
        {
            lock (m_pendingTasksLock)
            {
                if (!string.IsNullOrEmpty(callerMemberName) && m_callerMemberNames.Contains(callerMemberName))
                {
                    m_callerMemberNames.Remove(callerMemberName);
                }
                else
                {
                    UnityEngine.Debug.LogError($"{callerMemberName} not registered as a Pending Task");
                    return;
                }
                PendingTaskCount -= 1;
                RedExternal.RedDebug.Log("LoadSequencer", $"{Path.GetFileNameWithoutExtension(callerFilePath)}.{callerMemberName} removing pending task count to {PendingTaskCount}\n{Environment.StackTrace}");
            }
            Finish();
        }

        public void AddPendingTask(Task task, [System.Runtime.CompilerServices.CallerMemberName] string callerMemberName = "",
            [System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "")
        {
            // An already finished task adds no count, but Finish still runs and may complete the
            // state.
            if (task.IsCompleted)
            {
                Finish();
                return;
            }
            lock (m_pendingTasksLock)
            {
                PendingTaskCount += 1;
                IsComplete = false;
                RedExternal.RedDebug.Log("LoadSequencer", $"{Path.GetFileNameWithoutExtension(callerFilePath)}.{callerMemberName} adding pending task count to {PendingTaskCount}\n{Environment.StackTrace}");
            }
            // Logs only faults; the next continuation decrements for every outcome and may run off
            // the calling thread.
            task.ContinueWith((t) =>
            {
                UnityEngine.Debug.LogException(t.Exception);

            }, TaskContinuationOptions.OnlyOnFaulted);

            task.ContinueWith((t) =>
            {
                lock (m_pendingTasksLock)
                {
                    PendingTaskCount -= 1;
                    RedExternal.RedDebug.Log("LoadSequencer", $"{Path.GetFileNameWithoutExtension(callerFilePath)}.{callerMemberName} removing pending task count to {PendingTaskCount}\n{Environment.StackTrace}");
                }
                Finish();
            });
        }
        
        public bool Finish()
        {
            // Handlers are copied and cleared under the lock but invoked outside it, so each fires
            // once and none runs while the lock is held.
            Action onCompleteEvent;
            lock (m_pendingTasksLock)
            {
                if (PendingTaskCount != 0)
                {
                    return false;
                }
                onCompleteEvent = m_onCompleteEvent;
                m_onCompleteEvent = null;
                IsComplete = true;
            }
            onCompleteEvent?.Invoke();
            return true;
        }
    }
}
