/*
 * Collects methods tagged with sequencer attributes from registered objects into named groups,
 * then runs one or more groups' operations in dependency order. Run or RunGroups resets per-run
 * state and queues operations as pending. StartAnyUnblockedOperations moves to running, and
 * starts, those whose dependencies are completed here or in a waited-on loader, up to
 * MaxSimultaneousOperations. Each operation's completion callback moves it to completed or failed
 * and, with AutoStartNextOperations set, starts the next wave. Per-run name sets are guarded by
 * one lock and starting by another, and finish callbacks fire through TriggerCompletion.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace LoadingSequencer.Src
{

    public class LoadSequencer : ILoadSequencer
    {
        /// <summary>
        /// Derived on demand from the per-run sets rather than stored; see State.
        /// </summary>
        public enum LoaderState
        {
            None,
            Running,
            Failed,
            Finished,
        }

        public const string DEFAULT_GROUP_NAME = "Default";
        public const string PRE_LOAD_GROUP_NAME = "PreLoad";

        /// <summary>
        /// Only instance methods are scanned, public or not, so static methods are never
        /// registered; reflection also does not return private methods declared on base classes.
        /// </summary>
        public const BindingFlags SYSTEM_METHODS_BINDING_FLAGS = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Maps an operation name to the names it waits for; with a null map every operation counts
        /// as unblocked.
        /// </summary>
        private DependencyMap m_dependencyMap = new DependencyMap();

        /// <summary>
        /// Registration lists that outlive runs, whereas m_operationsByName holds only the
        /// operations queued by the current run.
        /// </summary>
        private Dictionary<string, List<Operation>> m_registeredOperationsByGroup = new Dictionary<string, List<Operation>>();
        private Dictionary<string, Operation> m_operationsByName = new Dictionary<string, Operation>();

        /// <summary>
        /// Per registered object, its operations; used to unregister them and to answer failure or
        /// group-completion queries by target.
        /// </summary>
        private Dictionary<object, List<Operation>> m_operationsForTarget = new Dictionary<object, List<Operation>>();

        /// <summary>
        /// During a run a queued name moves pending to running to completed or failed; Reset clears
        /// all four sets.
        /// </summary>
        private HashSet<string> m_pendingOperationNames = new HashSet<string>();
        private HashSet<string> m_runningOperationNames = new HashSet<string>();
        private HashSet<string> m_completedOperationNames = new HashSet<string>();
        private HashSet<string> m_failedOperationNames = new HashSet<string>();

        /// <summary>
        /// Loaders whose completed names also satisfy dependencies here; they are only read, never
        /// run or reset by this loader.
        /// </summary>
        private List<ILoadSequencer> m_otherLoaders = new List<ILoadSequencer>();

        public event OperationEvent OnOperationStarted;
        public event OperationEvent OnOperationFinished;

        /// <summary>
        /// The default means no cap; zero or less makes StartAnyUnblockedOperations start nothing.
        /// </summary>
        public int MaxSimultaneousOperations { get; set; } = int.MaxValue;

        /// <summary>
        /// When set, queuing and each successful completion immediately start the next unblocked
        /// operations; otherwise the caller drives StartAnyUnblockedOperations.
        /// </summary>
        public bool AutoStartNextOperations { get; set; }
        /// <summary>
        /// Checked only at the start of StartAnyUnblockedOperations; operations already running
        /// carry on.
        /// </summary>
        public bool OperationsPaused { get; set; }

        public int CompletedCount { get { return m_completedOperationNames.Count; } }
        public float TotalCount { get { return m_operationsByName.Count; } }
        /// <summary>
        /// Counts queued operations not yet completed, so failed ones stay in this count.
        /// </summary>
        public float RemainingCount { get { return m_operationsByName.Count - m_completedOperationNames.Count; } }

        /// <summary>
        /// Guards the pending, running, completed and failed sets, m_operationsByName and the
        /// finish-callback list.
        /// </summary>
        private object m_executorStatesLock = new object();

        /// <summary>
        /// Held while a batch of operations is started, so batches chosen by different callers
        /// start one after another.
        /// </summary>
        private object m_executionThreadLock = new object();

        public LoaderState State
        {
            get
            {
                lock (m_executorStatesLock)
                {
                    // A failure outranks everything else; for example, 3 queued, 1 completed and 1
                    // failed reports Failed, not Running.
                    if (m_failedOperationNames.Count > 0)
                    {
                        return LoaderState.Failed;
                    }
                    else if (m_operationsByName.Count == 0)
                    {
                        return LoaderState.None;
                    }
                    else if (RemainingCount > 0)
                    {
                        return LoaderState.Running;
                    }
                    return LoaderState.Finished;
                }
            }
        }

        /// <summary>
        /// Finish callbacks; TriggerCompletion copies and empties this list, so each registration
        /// fires at most once, and Reset leaves it alone.
        /// </summary>
        private List<OnFinishedCallback> m_OnLoaderFinished = new List<OnFinishedCallback>();

        public LoadSequencer()
        {

        }

        public LoadSequencer(DependencyMap map)
        {
            m_dependencyMap = map;
        }

        /// <summary>
        /// Replacing the map mid-run changes which pending operations count as blocked on the next
        /// start pass.
        /// </summary>
        public void SetDependencyMap(DependencyMap map)
        {
            m_dependencyMap = map;
        }

        /// <summary>
        /// Add a load sequencer that this should wait on for Dependencies.
        /// </summary>
        /// <param name="loadSequencer">This should likely be a prerequisite load sequencer that this one is depenedent on. This loader is not responsible for calling `Run` nor Reset` for the other loaderr. Another way of calling it, waitOn.</param>
        public void AddOtherLoadSequencer(ILoadSequencer loadSequencer)
        {
            m_otherLoaders.Add(loadSequencer);
        }

        /// <summary>
        /// Returns the live completed set itself; other loaders read it in IsWaitingOnDependencies,
        /// and the next Reset empties it.
        /// </summary>
        public IEnumerable<string> GetCompletedOpNames()
        {
            return m_completedOperationNames;
        }

        /// <summary>
        /// Checks pending, running and completed in that order; a failed operation, or a name not
        /// queued by the current run, reports Unregistered.
        /// </summary>
        public ILoadSequencer.OpStatus GetOperationStatus(string opName)
        {
            if (m_pendingOperationNames.Contains(opName)) return ILoadSequencer.OpStatus.Pending;
            if (m_runningOperationNames.Contains(opName)) return ILoadSequencer.OpStatus.Running;
            if (m_completedOperationNames.Contains(opName)) return ILoadSequencer.OpStatus.Completed;
            return ILoadSequencer.OpStatus.Unregistered;
        }

        public void RegisterOperations(object instance)
        {
            Type type = instance.GetType();

            // Registering the same object twice throws from Dictionary.Add before any method is
            // scanned.
            m_operationsForTarget.Add(instance, new List<Operation>());

            foreach (MethodInfo method in type.GetMethods(SYSTEM_METHODS_BINDING_FLAGS))
            {
                // A method carrying several sequencer attributes yields one operation per
                // attribute, each placed in its attribute's group.
                foreach (LoadSequencerAttribute attr in method.GetCustomAttributes<LoadSequencerAttribute>())
                {
                    string operationGroup = attr.OperationGroup;
                    // Without an explicit name, method Init on class Loader becomes "Loader.Init".
                    string opName = !string.IsNullOrEmpty(attr.OperationName) ? attr.OperationName : type.Name + "." + method.Name;

                    List<Operation> operations;
                    if(!m_registeredOperationsByGroup.TryGetValue(operationGroup, out operations))
                    {
                        operations = new List<Operation>();
                        m_registeredOperationsByGroup.Add(operationGroup, operations);
                    }


                    Attribute mainThreadAttr = method.GetCustomAttribute(typeof(RunInMainThreadAttribute));
                    Attribute systemStopAttr = method.GetCustomAttribute<SystemStopAttribute>();
                    Operation op = null;
                    // Main-thread and SystemStop methods, and void methods when
                    // AutoStartNextOperations is already set at registration time, are bound as a
                    // plain Action; the flag's value now decides, not its value at Run.
                    if (mainThreadAttr != null || systemStopAttr != null || (AutoStartNextOperations && method.ReturnType == typeof(void))) //Main thread for autodone, could be main thread only
                    {
                        op = new Operation(opName, (Action)Delegate.CreateDelegate(typeof(Action), instance, method), instance, attr);
                    }
                    else if (method.ReturnType == typeof(void))
                    {
                        // Other void methods get a factory that wraps the action in a new Task;
                        // the factory itself does not start that Task.
                        Action tempAction = (Action)Delegate.CreateDelegate(typeof(Action), instance, method);
                        Func<Task> taskWithoutResult = () => {return new Task(tempAction); };
                        op = new Operation(opName, taskWithoutResult, instance, attr);
                    }
                    else if (method.ReturnType == typeof(OperationExecutionState))
                    {
                        // Methods returning OperationExecutionState or Task are bound directly;
                        // any other return type is logged and skipped, leaving no operation for
                        // that attribute.
                        op = new Operation(opName, (Func<OperationExecutionState>)Delegate.CreateDelegate(typeof(Func<OperationExecutionState>), instance, method), instance, attr);
                    }
                    else if (method.ReturnType == typeof(Task))
                    {
                        op = new Operation(opName, (Func<Task>)Delegate.CreateDelegate(typeof(Func<Task>), instance, method), instance, attr);
                    }
                    else
                    {
                        UnityEngine.Debug.LogError(string.Format("Unable to handle operation with return type {0}", method.ReturnType));
                        continue;
                    }

                    // Stored in both the group list and the target's list, so UnregisterOperations
                    // can later find it in its group.
                    operations.Add(op);
                    m_operationsForTarget[instance].Add(op);
                }
            }
        }

        /// <summary>
        /// Only the registration lists change; a run already under way keeps the target's
        /// operations in m_operationsByName and in its state sets. Unknown objects are ignored.
        /// </summary>
        public void UnregisterOperations(object instance)
        {
            List<Operation> operations;
            if(m_operationsForTarget.TryGetValue(instance, out operations))
            {
                foreach(Operation o in operations)
                {
                    m_registeredOperationsByGroup[o.Attribute.OperationGroup].Remove(o);
                }

                m_operationsForTarget.Remove(instance);
            }
        }

        /// <summary>
        /// An unknown group returns at once without touching state; an existing group is queued
        /// after Reset, so running a second group discards the first group's progress.
        /// </summary>
        public ILoadSequencer Run(string groupName)
        {
            List<Operation> operations;
            if(!m_registeredOperationsByGroup.TryGetValue(groupName, out operations))
            {
                return this;
            }

            // Starting is accepted only with nothing queued or after every queued operation
            // completed; in Running or Failed it just logs.
            if (State != LoaderState.None && State != LoaderState.Finished)
            {
                UnityEngine.Debug.LogError(string.Format("Unable to start DependencyLoader when in state {0}", State));
                return this;
            }


            lock (m_executorStatesLock)
            {
                // Reset also drops operation-started and operation-finished handlers, so those
                // must be registered after Run, not before.
                Reset();
                foreach (Operation o in operations)
                {
                    if (HaveOperationsOnTargetFailed(o.Target))
                    {
                        continue;
                    }

                    // Indexer assignment: a later operation with the same name in the group
                    // replaces the earlier one, and the name is pending only once.
                    m_operationsByName[o.Name] = o;
                    m_pendingOperationNames.Add(o.Name);
                }
            }

            if (AutoStartNextOperations)
            {
                StartAnyUnblockedOperations();
            }
            return this;
        }

        public ILoadSequencer RunGroups(string[] groups)
        {
            // Unlike Run, only None is accepted here, so after a finished run Reset has to be
            // called first.
            if (State != LoaderState.None)
            {
                UnityEngine.Debug.LogError(string.Format("Unable to start DependencyLoader when in state {0}", State));
                return this;
            }
            

            lock (m_executorStatesLock)
            {
                Reset();
                // Groups are queued in array order and unknown ones are skipped; a name seen in an
                // earlier group keeps that group's operation, so with "A" in both of {"PreLoad",
                // "Default"}, PreLoad's A is queued.
                foreach(string group in groups)
                {
                    List<Operation> operations;
                    if (m_registeredOperationsByGroup.TryGetValue(group, out operations))
                    {
                        foreach (Operation o in operations)
                        {
                            if (HaveOperationsOnTargetFailed(o.Target))
                            {
                                continue;
                            }

                            if (!m_operationsByName.ContainsKey(o.Name))
                            {
                                m_operationsByName[o.Name] = o;
                                m_pendingOperationNames.Add(o.Name);
                            }
                        }
                    }
                }
            }

            if (AutoStartNextOperations)
            {
                StartAnyUnblockedOperations();
            }
            return this;
        }

        public void StartAnyUnblockedOperations()
        {
            int runningCount = 0;
            List<string> operationsToStart = new List<string>();
            // Returns immediately while paused, and below when the running count already meets the
            // cap.
            if (OperationsPaused)
            {
                return;
            }

            lock (m_executorStatesLock)
            {
                runningCount = m_runningOperationNames.Count;
                if (runningCount >= MaxSimultaneousOperations)
                {
                    return;
                }

                // Selection and the move to running happen in one lock hold, so concurrent callers
                // cannot pick the same name. HashSet order is unspecified, so the start order
                // among unblocked names is too. With a cap of 2 and 1 running, the first unblocked
                // name raises the count to 2 and the loop stops.
                foreach (string opName in m_pendingOperationNames)
                {
                    if (!IsWaitingOnDependencies(opName))
                    {
                        operationsToStart.Add(opName);
                        if (++runningCount >= MaxSimultaneousOperations)
                        {
                            break;
                        }
                    }
                }

                // Moved after the scan because a HashSet cannot be modified while it is being
                // enumerated.
                foreach (string opName in operationsToStart)
                {
                    m_pendingOperationNames.Remove(opName);
                    m_runningOperationNames.Add(opName);
                }
            }

            // Started outside the state lock; each StartOperation takes that lock again itself.
            lock (m_executionThreadLock)
            {
                foreach (string opName in operationsToStart)
                {
                    StartOperation(opName);
                }
            }

            // runningCount includes operations already running, so this fires only when nothing
            // runs and nothing could start because every pending name waits on something not
            // completed; the log lists what each one waits for.
            if (runningCount == 0 && m_pendingOperationNames.Count != 0)
            {
                UnityEngine.Debug.LogError("Dependency ordering failure with the following :\n" + GetMissingDependenciesWithPendingOperations());
            }
        }

        /// <summary>
        /// Useful to call on loaders that are depended on. If a loader fails, then it shouldn't go load it's dependencies.
        /// </summary>
        /// <param name="target"></param>
        /// <returns></returns>
        public bool HaveOperationsOnTargetFailed(object target)
        {
            List<Operation> operations;
            // An unknown target reports false.
            if (m_operationsForTarget.TryGetValue(target, out operations))
            {
                foreach (Operation o in operations)
                {
                    if (m_failedOperationNames.Contains(o.Name))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Vacuously true for an unknown target or for a group the target has no operations in;
        /// failed operations count as not completed.
        /// </summary>
        public bool HasOperationGroupCompletedForTarget(object target, string operationGroup)
        {
            List<Operation> operations;
            if(m_operationsForTarget.TryGetValue(target, out operations))
            {
                foreach(Operation o in operations)
                {
                    if(o.Attribute.OperationGroup == operationGroup && !m_completedOperationNames.Contains(o.Name))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// An operation waits while some listed dependency is in neither this loader's completed
        /// set nor any other loader's; a name with no map entry never waits. The lock is reentrant,
        /// so calling this while StartAnyUnblockedOperations holds it does not block.
        /// </summary>
        private bool IsWaitingOnDependencies(string opName)
        {
            lock (m_executorStatesLock)
            {
                // If we have dependencies, are any of them not complate?
                List<string> dependencies;
                if (m_dependencyMap != null && m_dependencyMap.TryGetDependencies(opName, out dependencies))
                {
                    // Except is lazy and set-based: the chain is evaluated only by Any(), against
                    // the sets as they are at that moment, and duplicate dependency names count
                    // once.
                    var nonCompletedDependenciesFromSelf = dependencies.Except(m_completedOperationNames);

                    foreach (ILoadSequencer os in m_otherLoaders)
                    {
                        nonCompletedDependenciesFromSelf = nonCompletedDependenciesFromSelf.Except(os.GetCompletedOpNames());
                    }

                    return nonCompletedDependenciesFromSelf.Any();
                }
            }

            return false;
        }

        /// <summary>
        /// Builds one line per pending operation with unmet dependencies; A waiting on B and C
        /// gives "A : B C" and a newline, and operations with nothing unmet add nothing.
        /// </summary>
        private string GetMissingDependenciesWithPendingOperations()
        {
            string retVal = "";
            if(m_dependencyMap != null)
            {
                foreach (string opName in m_pendingOperationNames)
                {
                    List<string> dependencies;
                    if (m_dependencyMap.TryGetDependencies(opName, out dependencies))
                    {
                        int numNonCompleted = 0;
                        var nonCompletedDependenciesFromSelf = dependencies.Except(m_completedOperationNames);

                        foreach (ILoadSequencer os in m_otherLoaders)
                        {
                            nonCompletedDependenciesFromSelf = nonCompletedDependenciesFromSelf.Except(os.GetCompletedOpNames());
                        }

                        foreach (string d in nonCompletedDependenciesFromSelf)
                        {
                            if (numNonCompleted == 0)
                            {
                                retVal += opName + " :";
                            }

                            retVal +=  " " + d;
                            ++numNonCompleted;
                        }

                        if (numNonCompleted > 0)
                        {
                            retVal +=  "\n";
                        }
                    }
                }
            }
            
            return retVal;
        }

        private void StartOperation(string opName)
        {
            // Fired before the operation runs and outside the state lock, when the name is already
            // in the running set.
            OnOperationStarted?.Invoke(opName);

            lock (m_executorStatesLock)
            {
                try
                {
                    Operation op = m_operationsByName[opName];
                    // The callback decides the outcome: a faulted or canceled task means failure,
                    // and anything else means success.
                    op.Run(() =>
                    {
                        if (op.ExecutingTask != null && (op.ExecutingTask.IsFaulted || op.ExecutingTask.IsCanceled))
                        {
                            UnityEngine.Debug.LogError(string.Format("Error executing {0}: {1}", opName, op.ExecutingTask.Exception));
                            lock (m_executorStatesLock)
                            {
                                m_runningOperationNames.Remove(opName);
                                m_failedOperationNames.Add(opName);
                            }
                            // On failure the finish callbacks receive false, since State is now
                            // Failed, and no further operations are started from here.
                            TriggerCompletion();
                            return;
                        }

                        // The finished event fires before the name moves to completed, so handlers
                        // still see the operation as running.
                        OnOperationFinished?.Invoke(opName);

                        lock (m_executorStatesLock)
                        {
                            m_runningOperationNames.Remove(opName);
                            m_completedOperationNames.Add(opName);
                        }

                        // Checked after the move, so the last operation to complete sees Finished.
                        if (State == LoaderState.Finished)
                        {
                            if (AutoStartNextOperations)
                            {
                                // Without auto-start the finish callbacks are not fired here, and
                                // the caller has to call TriggerCompletion.
                                TriggerCompletion();
                            }
                            // If we can't trigger setup events for another loader, then clear everything out here so handlers
                            //  don't get called multiple times for them.
                            OnOperationStarted = null;
                            OnOperationFinished = null;
                            AutoStartNextOperations = false;
                        }
                        else if (AutoStartNextOperations)
                        {
                            // Each success starts a new pass, so completing A can unblock B.
                            StartAnyUnblockedOperations();
                        }
                    });
                }
                catch (Exception e)
                {
                    // Run itself threw, so the operation is marked failed directly; the state lock
                    // is already held here.
                    UnityEngine.Debug.LogException(e);
                    m_runningOperationNames.Remove(opName);
                    m_failedOperationNames.Add(opName);
                    TriggerCompletion();
                }
            }
        }

        /// <summary>
        /// Callbacks are copied and cleared under the lock, then invoked outside it, so a callback
        /// can register a new one without altering the list being looped. Each receives true only
        /// when every queued operation completed, and an exception from one is written to the
        /// console while the rest still run.
        /// </summary>
        public void TriggerCompletion()
        {
            List<OnFinishedCallback> callbacks;
            lock (m_executorStatesLock)
            {
                callbacks = new List<OnFinishedCallback>(m_OnLoaderFinished);
                m_OnLoaderFinished.Clear();
            }

            foreach (var callback in callbacks)
            {
                try
                {
                    callback?.Invoke(State == LoaderState.Finished);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
            }
        }

        /// <summary>
        /// Returns the live registration list, or null for an unknown group.
        /// </summary>
        public List<Operation> GetOperations(string operationGroup)
        {
            List<Operation> operations;
            m_registeredOperationsByGroup.TryGetValue(operationGroup, out operations);
            return operations;
        }

        /// <summary>
        /// Clears per-run state and the operation event handlers but keeps registrations, the
        /// dependency map, other loaders and finish callbacks.
        /// </summary>
        public void Reset()
        {
            lock (m_executorStatesLock)
            {
                m_pendingOperationNames.Clear();
                m_runningOperationNames.Clear();
                m_completedOperationNames.Clear();
                m_operationsByName.Clear();
                m_failedOperationNames.Clear();
                OnOperationStarted = null;
                OnOperationFinished = null;
            }
        }

        /// <summary>
        /// Each section takes the lock separately, so the sections may reflect slightly different
        /// moments. The output is Running, Pending and Completed headings with tab-indented names,
        /// and pending names are followed by double-tabbed Dependency lines.
        /// </summary>
        public string ToDebugString()
        {

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Running");
            lock (m_executorStatesLock)
            {
                foreach (string name in m_runningOperationNames)
                {
                    sb.Append("\t").AppendLine(name);
                }
            }

            sb.AppendLine("Pending");

            lock (m_executorStatesLock)
            {
                List<string> dependencies;
                foreach (string name in m_pendingOperationNames)
                {
                    sb.Append("\t").AppendLine(name);
                    if (m_dependencyMap != null && m_dependencyMap.TryGetDependencies(name, out dependencies))
                    {
                        foreach (string d in dependencies)
                        {
                            sb.Append("\t\tDependency:");
                            sb.AppendLine(d);
                        }
                    }
                }
            }

            sb.AppendLine("Completed");

            lock (m_executorStatesLock)
            {
                foreach (string name in m_completedOperationNames)
                {
                    sb.Append("\t").AppendLine(name);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Handlers added here are dropped by Reset and again when a run finishes.
        /// </summary>
        public ILoadSequencer RegisterOperationStarted(OperationEvent callback)
        {
            OnOperationStarted += callback;
            return this;
        }

        public ILoadSequencer RegisterOperationFinished(OperationEvent callback)
        {
            OnOperationFinished += callback;
            return this;
        }

        /// <summary>
        /// Kept across Reset and removed once fired by TriggerCompletion; a callback added twice
        /// fires once per entry.
        /// </summary>
        public ILoadSequencer RegisterFinishLoadCallback(OnFinishedCallback callback)
        {
            m_OnLoaderFinished.Add(callback);
            return this;
        }

        public ILoadSequencer UnregisterOperationStarted(OperationEvent callback)
        {
            OnOperationStarted -= callback;
            return this;
        }

        public ILoadSequencer UnregisterOperationFinished(OperationEvent callback)
        {
            OnOperationFinished -= callback;
            return this;
        }

        public ILoadSequencer UnregisterFinishLoadCallback(OnFinishedCallback callback)
        {
            // Removes only the first matching entry.
            m_OnLoaderFinished.Remove(callback);
            return this;
        }

        /// <summary>
        /// Searches every group with ordinal comparison and returns the first match in dictionary
        /// enumeration order, or null if none matches.
        /// </summary>
        public Operation GetOperationFor(string operationName)
        {
            Operation retVal = null;

            foreach (KeyValuePair<string, List<Operation>> grouping in m_registeredOperationsByGroup)
            {
                if((retVal = grouping.Value.FirstOrDefault(o => o.Name.Equals(operationName, StringComparison.Ordinal))) != null)
                {
                    return retVal;
                }
            }

            return retVal;
        }
    }
}
