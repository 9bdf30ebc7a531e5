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
        public static OperationExecutionState COMPLETED { get; private set; } = new OperationExecutionState() { IsComplete = true };

        public bool IsComplete { get; private set; }
        public int PendingTaskCount { get; private set; }

        private event Action m_onCompleteEvent;
        private HashSet<string> m_CallerMemberName = new HashSet<string>();

        public OperationExecutionState()
        {
            IsComplete = false;
            PendingTaskCount = 0;
        }

        public void RegisterCallback(Action onCompleteCallback)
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

        public void AddPendingTask([System.Runtime.CompilerServices.CallerMemberName] string callerMemberName = "",
            [System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "")
        {
            if (!string.IsNullOrEmpty(callerMemberName))
            {
                if (m_CallerMemberName.Contains(callerMemberName))
                {
                    UnityEngine.Debug.LogError($"{callerMemberName} already added as a Pending Task");
                    return;
                }
                m_CallerMemberName.Add(callerMemberName);
            }

            PendingTaskCount += 1;
            RedExternal.RedDebug.Log("LoadSequencer", $"{Path.GetFileNameWithoutExtension(callerFilePath)}.{callerMemberName} adding pending task count to {PendingTaskCount}\n{Environment.StackTrace}");
        }

        public void RemovePendingTask([System.Runtime.CompilerServices.CallerMemberName] string callerMemberName = "",
            [System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "")
        {
            if (!string.IsNullOrEmpty(callerMemberName) && m_CallerMemberName.Contains(callerMemberName))
            {
                m_CallerMemberName.Remove(callerMemberName);
            }
            else
            {
                UnityEngine.Debug.LogError($"{callerMemberName} not registered as a Pending Task");
                return;
            }
            PendingTaskCount -= 1;
            RedExternal.RedDebug.Log("LoadSequencer", $"{Path.GetFileNameWithoutExtension(callerFilePath)}.{callerMemberName} removing pending task count to {PendingTaskCount}\n{Environment.StackTrace}");
            Finish();
        }

        public void AddPendingTask(Task task, [System.Runtime.CompilerServices.CallerMemberName] string callerMemberName = "",
            [System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "")
        {
            if (task.IsCompleted)
            {
                Finish();
                return;
            }
            PendingTaskCount += 1;
            RedExternal.RedDebug.Log("LoadSequencer", $"{Path.GetFileNameWithoutExtension(callerFilePath)}.{callerMemberName} adding pending task count to {PendingTaskCount}\n{Environment.StackTrace}");
            task.ContinueWith((t) =>
            {
                UnityEngine.Debug.LogException(t.Exception);

            }, TaskContinuationOptions.OnlyOnFaulted);

            task.ContinueWith((t) =>
            {
                PendingTaskCount -= 1;
                RedExternal.RedDebug.Log("LoadSequencer", $"{Path.GetFileNameWithoutExtension(callerFilePath)}.{callerMemberName} removing pending task count to {PendingTaskCount}\n{Environment.StackTrace}");
                Finish();
            });
        }
        
        public bool Finish()
        {
            if (PendingTaskCount == 0)
            {
                if (m_onCompleteEvent != null)
                {
                    m_onCompleteEvent?.Invoke();
                    m_onCompleteEvent = null;
                }
                IsComplete = true;
                return true;
            }
            return false;
        }
    }
}
