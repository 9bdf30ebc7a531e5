/*
 * xUnit tests for LoadSequencer. Nested fixture classes declare attributed methods, and each test
 * builds a sequencer, sometimes with a DependencyMap, registers a fixture and drives a run. The
 * tests then check call order, per-operation status, final state and the finish callback.
 * OnFinished and WaitFor turn that callback into a TaskCompletionSource that is awaited for at
 * most five seconds. The cases cover registration by group and delegate kind, dependency order,
 * group chaining, pending-task states, failures, waiting on another sequencer, manual stepping
 * under a limit and pause, and a dependency nothing satisfies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LoadingSequencer.Src;
using Xunit;

namespace LoadingSequencer.Tests
{
    public class LoadSequencerTests
    {
        /// <summary>
        /// One method per attribute and return shape, so the first test can check which group and
        /// delegate kind each one is registered with.
        /// </summary>
        private class RegisteredSystem
        {
            [LoadSequencer] private void Plain() {}
            [SystemStop] private void Stop() {}
            [PreLoad, RunInMainThread] private void MainThread() {}
            [SystemStart] private Task StartAsync() => Task.CompletedTask;
            [SystemStart] private OperationExecutionState StartWithState() => OperationExecutionState.COMPLETED;
            /// <summary>
            /// Three methods carry SystemStart but the test expects only two in that group, so this
            /// int-returning one is not registered.
            /// </summary>
            [SystemStart] private int Unsupported() => 0;
        }

        /// <summary>
        /// Methods are declared in reverse of the expected run order, so the order First, Second,
        /// Third can only come from the dependency map.
        /// </summary>
        private class OrderedSystem
        {
            public List<string> Ran = new List<string>();
            [LoadSequencer("Third")] private Task Third() { Ran.Add("Third"); return Task.CompletedTask; }
            [LoadSequencer("Second")] private OperationExecutionState Second() { Ran.Add("Second"); return OperationExecutionState.COMPLETED; }
            [LoadSequencer("First")] private void First() => Ran.Add("First");
        }

        /// <summary>
        /// One method per group; RunGroups is given only the pre-load and SystemStart groups, so
        /// Other must not appear in Ran after that run.
        /// </summary>
        private class GroupedSystem
        {
            public List<string> Ran = new List<string>();
            [PreLoad] private void Early() => Ran.Add("Early");
            [SystemStart] private void Start() => Ran.Add("Start");
            [LoadSequencer] private void Other() => Ran.Add("Other");
        }

        /// <summary>
        /// Load hands back a shared state holding three pending entries: one already finished, one
        /// tied to Download and one with no task at all.
        /// </summary>
        private class StateSystem
        {
            public TaskCompletionSource<bool> Download = new TaskCompletionSource<bool>();
            public OperationExecutionState State = new OperationExecutionState();
            [LoadSequencer("Load")]
            private OperationExecutionState Load()
            {
                State.AddPendingTask(Task.CompletedTask);
                State.AddPendingTask(Download.Task);
                // This entry has no task to finish it, so the test has to clear it by hand with
                // RemovePendingTask.
                State.AddPendingTask();
                return State;
            }
        }

        /// <summary>
        /// Each method uses its own name as its group, which the theory passes to Run, so each case
        /// exercises one failure: a faulted task, a synchronous throw, a cancelled task.
        /// </summary>
        private class FailingSystem
        {
            [LoadSequencer("Faults", "Faults")] private Task Faults() => Task.FromException(new InvalidOperationException("faulted"));
            [LoadSequencer("Throws", "Throws")] private void Throws() => throw new InvalidOperationException("thrown");
            [LoadSequencer("Cancelled", "Cancelled")] private Task Cancelled() => Task.FromCanceled(new CancellationToken(true));
        }

        /// <summary>
        /// Prerequisite and dependent live in separate fixtures so they can be registered on two
        /// different sequencers.
        /// </summary>
        private class PrerequisiteSystem
        {
            [LoadSequencer("Prerequisite")] private void Prerequisite() {}
        }

        private class DependentSystem
        {
            [LoadSequencer("Dependent")] private void Dependent() {}
        }

        /// <summary>
        /// A and B have no prerequisites and Slow waits on both; Slow's task completes only when
        /// the test sets Release.
        /// </summary>
        private class SteppedSystem
        {
            public TaskCompletionSource<bool> Release = new TaskCompletionSource<bool>();
            [LoadSequencer("A"), RunInMainThread] private void A() {}
            [LoadSequencer("B"), RunInMainThread] private void B() {}
            [LoadSequencer("Slow")] private Task Slow() => Release.Task;
        }

        /// <summary>
        /// TrySetResult is used so a second call of the callback is ignored rather than throwing.
        /// </summary>
        private static TaskCompletionSource<bool> OnFinished(LoadSequencer sequencer)
        {
            TaskCompletionSource<bool> finished = new TaskCompletionSource<bool>();
            sequencer.RegisterFinishLoadCallback(success => finished.TrySetResult(success));
            return finished;
        }

        /// <summary>
        /// Fails the test if the callback has not fired within 5000 ms, otherwise returns the
        /// success flag it was given.
        /// </summary>
        private static bool WaitFor(TaskCompletionSource<bool> finished)
        {
            Assert.True(finished.Task.Wait(5000), "finish callback not called");
            return finished.Task.Result;
        }

        [Fact]
        public void RegistersAttributedMethodsByGroupAndUnregistersThem()
        {
            LoadSequencer sequencer = new LoadSequencer();
            RegisteredSystem system = new RegisteredSystem();
            sequencer.RegisterOperations(system);

            // Names take the form ClassName.MethodName; without auto-start the void method gets a
            // TaskFunction.
            Operation plain = Assert.Single(sequencer.GetOperations(LoadSequencer.DEFAULT_GROUP_NAME));
            Assert.Equal("RegisteredSystem.Plain", plain.Name);
            Assert.NotNull(plain.TaskFunction);
            Assert.NotNull(sequencer.GetOperationFor("RegisteredSystem.Stop").SynchronousFunction);
            // The RunInMainThread method sits alone in the pre-load group and is stored as a
            // synchronous function.
            Assert.Same(sequencer.GetOperationFor("RegisteredSystem.MainThread"), Assert.Single(sequencer.GetOperations(LoadSequencer.PRE_LOAD_GROUP_NAME)));
            Assert.NotNull(sequencer.GetOperationFor("RegisteredSystem.MainThread").SynchronousFunction);
            Assert.Equal(2, sequencer.GetOperations(SystemStartAttribute.GROUP_NAME).Count);
            Assert.NotNull(sequencer.GetOperationFor("RegisteredSystem.StartAsync").TaskFunction);
            // A Task return is stored as a TaskFunction, an OperationExecutionState return as an
            // AsyncFunction.
            Assert.NotNull(sequencer.GetOperationFor("RegisteredSystem.StartWithState").AsyncFunction);

            LoadSequencer autoStarting = new LoadSequencer() { AutoStartNextOperations = true };
            autoStarting.RegisterOperations(system);
            // With auto-start on, the same void method is stored as a SynchronousFunction instead
            // of a TaskFunction.
            Assert.NotNull(autoStarting.GetOperationFor("RegisteredSystem.Plain").SynchronousFunction);

            // Unregistering removes the instance's operations from both group lists and the name
            // lookup.
            sequencer.UnregisterOperations(system);
            Assert.Empty(sequencer.GetOperations(LoadSequencer.DEFAULT_GROUP_NAME));
            Assert.Null(sequencer.GetOperationFor("RegisteredSystem.Stop"));
        }

        [Fact]
        public void RunStartsOperationsInDependencyOrder()
        {
            DependencyMap map = new DependencyMap();
            // Second waits on First and Third waits on Second, giving a single chain.
            map.AddDependency("Second", "First");
            map.AddDependency("Third", "Second");
            LoadSequencer sequencer = new LoadSequencer(map) { AutoStartNextOperations = true };
            OrderedSystem system = new OrderedSystem();
            sequencer.RegisterOperations(system);
            TaskCompletionSource<bool> finished = OnFinished(sequencer);

            sequencer.Run(LoadSequencer.DEFAULT_GROUP_NAME);

            Assert.True(WaitFor(finished));
            // Ran records the actual call order, which must follow the chain.
            Assert.Equal(new[] { "First", "Second", "Third" }, system.Ran);
            Assert.Equal(LoadSequencer.LoaderState.Finished, sequencer.State);
        }

        [Fact]
        public void RunGroupsRunsTheOperationsOfEachGroup()
        {
            LoadSequencer sequencer = new LoadSequencer() { AutoStartNextOperations = true };
            GroupedSystem system = new GroupedSystem();
            sequencer.RegisterOperations(system);
            TaskCompletionSource<bool> finished = OnFinished(sequencer);
            TaskCompletionSource<bool> chained = null;
            // When the first run finishes, this callback creates a fresh completion source, so the
            // later default-group run can be awaited separately.
            sequencer.RegisterFinishLoadCallback(success => chained = OnFinished(sequencer));

            sequencer.RunGroups(new[] { LoadSequencer.PRE_LOAD_GROUP_NAME, SystemStartAttribute.GROUP_NAME });

            Assert.True(WaitFor(finished));
            // Other is absent, showing only the listed groups ran, in the order given.
            Assert.Equal(new[] { "Early", "Start" }, system.Ran);
            sequencer.AutoStartNextOperations = true;
            sequencer.Run(LoadSequencer.DEFAULT_GROUP_NAME);
            Assert.True(WaitFor(chained));
        }

        [Fact]
        public void ExecutionStateOperationRunsUntilItsPendingTasksAreDone()
        {
            LoadSequencer sequencer = new LoadSequencer() { AutoStartNextOperations = true };
            StateSystem system = new StateSystem();
            sequencer.RegisterOperations(system);
            TaskCompletionSource<bool> finished = OnFinished(sequencer);

            sequencer.Run(LoadSequencer.DEFAULT_GROUP_NAME);
            // Download is still incomplete and the bare entry remains, so Load stays Running.
            Assert.Equal(ILoadSequencer.OpStatus.Running, sequencer.GetOperationStatus("Load"));
            system.State.RemovePendingTask("Load");
            // Clearing the bare entry alone is not enough while Download is still pending.
            Assert.Equal(ILoadSequencer.OpStatus.Running, sequencer.GetOperationStatus("Load"));
            // Completing the last pending task lets Load complete and the run finish.
            system.Download.SetResult(true);

            Assert.True(WaitFor(finished));
            Assert.Equal(ILoadSequencer.OpStatus.Completed, sequencer.GetOperationStatus("Load"));
        }

        [Theory]
        [InlineData("Faults")]
        [InlineData("Throws")]
        [InlineData("Cancelled")]
        public void FailingOperationFailsTheRun(string group)
        {
            LoadSequencer sequencer = new LoadSequencer() { AutoStartNextOperations = true };
            FailingSystem system = new FailingSystem();
            sequencer.RegisterOperations(system);
            TaskCompletionSource<bool> finished = OnFinished(sequencer);

            sequencer.Run(group);

            // The callback receives false, the state becomes Failed, and the fixture instance is
            // reported as having failed operations.
            Assert.False(WaitFor(finished));
            Assert.Equal(LoadSequencer.LoaderState.Failed, sequencer.State);
            Assert.True(sequencer.HaveOperationsOnTargetFailed(system));
        }

        [Fact]
        public void OperationWaitsOnAnotherSequencersOperation()
        {
            LoadSequencer prerequisites = new LoadSequencer() { AutoStartNextOperations = true };
            prerequisites.RegisterOperations(new PrerequisiteSystem());
            DependencyMap map = new DependencyMap();
            map.AddDependency("Dependent", "Prerequisite");
            LoadSequencer sequencer = new LoadSequencer(map) { AutoStartNextOperations = true };
            sequencer.RegisterOperations(new DependentSystem());
            // Links the other sequencer so Dependent's prerequisite, registered there, can be
            // found.
            sequencer.AddOtherLoadSequencer(prerequisites);
            TaskCompletionSource<bool> finished = OnFinished(sequencer);

            sequencer.Run(LoadSequencer.DEFAULT_GROUP_NAME);
            // The other sequencer has not run yet, so Dependent is still waiting.
            Assert.Equal(ILoadSequencer.OpStatus.Pending, sequencer.GetOperationStatus("Dependent"));
            prerequisites.Run(LoadSequencer.DEFAULT_GROUP_NAME);
            // Nothing re-checks this sequencer by itself after the other one runs, so the test
            // starts unblocked operations here.
            sequencer.StartAnyUnblockedOperations();

            Assert.True(WaitFor(finished));
            Assert.Equal(ILoadSequencer.OpStatus.Completed, sequencer.GetOperationStatus("Dependent"));
        }

        [Fact]
        public void SteppingByHandStartsUnblockedOperationsUpToTheLimit()
        {
            DependencyMap map = new DependencyMap();
            map.AddDependency("Slow", "A");
            map.AddDependency("Slow", "B");
            // Auto-start is off and only one operation may run at a time, so each
            // StartAnyUnblockedOperations call advances the run by hand.
            LoadSequencer sequencer = new LoadSequencer(map) { MaxSimultaneousOperations = 1 };
            SteppedSystem system = new SteppedSystem();
            sequencer.RegisterOperations(system);
            TaskCompletionSource<bool> finished = OnFinished(sequencer);
            List<string> started = new List<string>();
            List<string> completed = new List<string>();

            sequencer.Run(LoadSequencer.DEFAULT_GROUP_NAME);
            // The registration call returns an object that accepts the next one, so both callbacks
            // chain on one line.
            sequencer.RegisterOperationStarted(started.Add).RegisterOperationFinished(completed.Add);
            sequencer.OperationsPaused = true;
            sequencer.StartAnyUnblockedOperations();
            Assert.Empty(started);
            // While paused nothing starts, and A stays Pending, showing Run itself started nothing
            // with auto-start off.
            Assert.Equal(ILoadSequencer.OpStatus.Pending, sequencer.GetOperationStatus("A"));

            sequencer.OperationsPaused = false;
            sequencer.StartAnyUnblockedOperations();
            // Under the limit of one, exactly one operation starts per step.
            Assert.Single(started);
            sequencer.StartAnyUnblockedOperations();
            // Both are done after the second step; the names are sorted because the test does not
            // fix which one ran first.
            Assert.Equal(new[] { "A", "B" }, completed.ToArray().OrderBy(n => n));
            // Slow is unblocked now but is not started until the next step.
            Assert.Equal(ILoadSequencer.OpStatus.Pending, sequencer.GetOperationStatus("Slow"));
            sequencer.StartAnyUnblockedOperations();
            Assert.Equal(ILoadSequencer.OpStatus.Running, sequencer.GetOperationStatus("Slow"));
            // A name no sequencer registered reports Unregistered rather than failing.
            Assert.Equal(ILoadSequencer.OpStatus.Unregistered, sequencer.GetOperationStatus("Missing"));

            // Running again leaves already completed operations Completed.
            sequencer.Run(LoadSequencer.DEFAULT_GROUP_NAME);
            Assert.Equal(ILoadSequencer.OpStatus.Completed, sequencer.GetOperationStatus("A"));

            system.Release.SetResult(true);
            Assert.True(SpinWait.SpinUntil(() => sequencer.State == LoadSequencer.LoaderState.Finished, 5000));
            // The state has reached Finished, yet the finish callback does not fire until
            // TriggerCompletion is called.
            Assert.False(finished.Task.IsCompleted);
            sequencer.TriggerCompletion();
            Assert.True(WaitFor(finished));
        }

        [Fact]
        public void DependencyThatNothingCompletesKeepsItsOperationPending()
        {
            DependencyMap map = new DependencyMap();
            // Nothing ever registers NeverRegistered, so Dependent can never become unblocked.
            map.AddDependency("Dependent", "NeverRegistered");
            LoadSequencer sequencer = new LoadSequencer(map) { AutoStartNextOperations = true };
            sequencer.RegisterOperations(new DependentSystem());
            // Error output is captured so the logged ordering failure can be checked; the finally
            // block restores it even if Run throws.
            TextWriter error = Console.Error;
            StringWriter captured = new StringWriter();
            Console.SetError(captured);
            try
            {
                sequencer.Run(LoadSequencer.DEFAULT_GROUP_NAME);
            }
            finally
            {
                Console.SetError(error);
            }

            Assert.Equal(ILoadSequencer.OpStatus.Pending, sequencer.GetOperationStatus("Dependent"));
            // The run never finishes: the sequencer stays Running with Dependent still Pending.
            Assert.Equal(LoadSequencer.LoaderState.Running, sequencer.State);
            Assert.Contains("Dependency ordering failure", captured.ToString());
            Assert.Contains("Dependent : NeverRegistered", captured.ToString());
        }
    }
}
