/*
 * Declares a sequencer that registers operations from object instances and runs them by group
 * name. It raises start and finish callbacks that carry the operation name, and reports overall
 * completion through a success flag. Run, RunGroups and every callback register or unregister
 * method return the sequencer, so calls can be chained. RegisterOperations, UnregisterOperations
 * and AddOtherLoadSequencer return nothing.
 */
using System.Collections.Generic;

namespace LoadingSequencer.Src
{
    public interface ILoadSequencer
    {
        void RegisterOperations(object instance);

        void UnregisterOperations(object instance);

        ILoadSequencer Run(string operationGroup);

        ILoadSequencer RunGroups(string[] operationGroups);

        ILoadSequencer RegisterOperationStarted(OperationEvent callback);

        ILoadSequencer UnregisterOperationStarted(OperationEvent callback);

        ILoadSequencer RegisterOperationFinished(OperationEvent callback);

        ILoadSequencer UnregisterOperationFinished(OperationEvent callback);

        ILoadSequencer RegisterFinishLoadCallback(OnFinishedCallback callback);
        ILoadSequencer UnregisterFinishLoadCallback(OnFinishedCallback callback);

        void AddOtherLoadSequencer(ILoadSequencer loadSequencer);

        /// <summary>
        /// State values that GetOperationStatus returns for an operation name.
        /// </summary>
        enum OpStatus
        {
            Unregistered,
            Pending,
            Running,
            Completed
        }

        OpStatus GetOperationStatus(string opName);

        IEnumerable<string> GetCompletedOpNames();
    }

    public delegate void OnFinishedCallback(bool success);

    public delegate void OperationEvent(string operationName);

    public delegate bool RunFilter(string groupName, string operationName);
}
