/*
 * Wraps one named piece of loading work, with its target object and attribute, in one of three
 * forms: a plain Action, a function returning a Task, or a function returning an
 * OperationExecutionState. Each constructor sets only its own form. Run invokes whichever form is
 * set and calls the supplied callback once that work has finished.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using UnityEngine;

namespace LoadingSequencer.Src
{
    public class Operation 
    {
        public string Name { get; private set; }
        public Action SynchronousFunction { get; private set; }
        public Func<Task> TaskFunction { get; private set; }
        public Func<OperationExecutionState> AsyncFunction { get; private set; }
        public Task ExecutingTask { get; private set; }
        public object Target { get; private set; }
        public LoadSequencerAttribute Attribute { get; private set; }

        /// <summary>
        /// True for the two forms whose completion can come after Run returns.
        /// </summary>
        public bool IsAsync => TaskFunction != null || AsyncFunction != null;

        public Operation(string name, Action function, object target, LoadSequencerAttribute attribute)
        {
            Name = name;
            SynchronousFunction = function;
            Target = target;
            Attribute = attribute;
        }

        public Operation(string name, Func<Task> function, object target, LoadSequencerAttribute attribute)
        {
            Name = name;
            TaskFunction = function;
            Target = target;
            Attribute = attribute;
        }

        public Operation(string name, Func<OperationExecutionState> function, object target, LoadSequencerAttribute attribute)
        {
            Name = name;
            AsyncFunction = function;
            Target = target;
            Attribute = attribute;
        }

        /// <summary>
        /// Checks the forms in a fixed order. The Action calls back on the same thread before Run
        /// returns. The state form calls back through RegisterCallback, at once if it is already
        /// complete.
        /// </summary>
        public void Run(Action callback)
        {
            if (SynchronousFunction != null)
            {
                SynchronousFunction();
                callback?.Invoke();
            }
            else if (AsyncFunction != null)
            {
                AsyncFunction().RegisterCallback(callback);
            }
            else if (TaskFunction != null)
            {
                ExecutingTask = TaskFunction();
                // A returned Task may be cold, created but not started; Start throws on a task
                // that is already running or finished, so only a Created task is started.
                if (ExecutingTask.Status == TaskStatus.Created)
                {
                    ExecutingTask.Start();
                }
                // The continuation runs whether the task succeeded, faulted or was cancelled, and
                // the callback is given no outcome.
                ExecutingTask.ContinueWith(t => { callback?.Invoke(); });
                return;
            }
            else
            {
                UnityEngine.Debug.LogError($"No function to run for operation {Name}");
            }

        }

        public override string ToString()
        {
            return Name;
        }
    }
}
