/*
 * Runs three startup steps of GameSystems through a LoadSequencer in a fixed chain: LoadConfig,
 * then LoadAssets, then ConnectServices. A DependencyMap sets that order. Each step uses a
 * different supported return shape: void, Task, and OperationExecutionState. Main starts the
 * default group and blocks until the finish callback reports success. It then prints the order the
 * steps recorded and the sequencer's final state.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LoadingSequencer.Src;

namespace Example
{
    public class GameSystems
    {
        public List<string> RanInOrder { get; } = new List<string>();

        [LoadSequencer("LoadConfig")]
        private void LoadConfig()
        {
            RanInOrder.Add("LoadConfig");
        }

        [LoadSequencer("LoadAssets")]
        private async Task LoadAssets()
        {
            await Task.Delay(50);
            RanInOrder.Add("LoadAssets");
        }

        [LoadSequencer("ConnectServices")]
        private OperationExecutionState ConnectServices()
        {
            OperationExecutionState state = new OperationExecutionState();
            // The operation counts as running until this pending task ends, so the name is only
            // recorded after the 50 ms delay.
            state.AddPendingTask(Task.Delay(50).ContinueWith(t => RanInOrder.Add("ConnectServices")));
            return state;
        }
    }

    public static class Program
    {
        public static void Main()
        {
            DependencyMap map = new DependencyMap();
            // The first argument waits on the second: LoadAssets cannot start until LoadConfig has
            // completed.
            map.AddDependency("LoadAssets", "LoadConfig");
            map.AddDependency("ConnectServices", "LoadAssets");

            GameSystems systems = new GameSystems();
            LoadSequencer sequencer = new LoadSequencer(map) { AutoStartNextOperations = true };
            sequencer.RegisterOperations(systems);

            TaskCompletionSource<bool> finished = new TaskCompletionSource<bool>();
            sequencer.RegisterFinishLoadCallback(success => finished.SetResult(success));
            sequencer.Run(LoadSequencer.DEFAULT_GROUP_NAME);

            // Blocks Main on the callback's result; without it the lines below would print before
            // the steps had run.
            bool success = finished.Task.Result;
            Console.WriteLine($"Ran in order: {string.Join(", ", systems.RanInOrder)}");
            Console.WriteLine($"Success: {success}, State: {sequencer.State}");
        }
    }
}
