/*
 * Marks an operation with an optional name and a group; a null or empty group falls back to
 * LoadSequencer.DEFAULT_GROUP_NAME, so OperationGroup is never empty while OperationName may stay
 * null.
 */
using System;

namespace LoadingSequencer.Src
{
    public class LoadSequencerAttribute : Attribute
    {
        public string OperationName { get; private set; }
        public string OperationGroup { get; private set; }

        public LoadSequencerAttribute(string operationName = null, string operationGroup = null)
        {
            OperationName = operationName;
            OperationGroup = LoadSequencer.DEFAULT_GROUP_NAME;
            if (!string.IsNullOrEmpty(operationGroup))
            {
                OperationGroup = operationGroup;
            }
        }
    }
}
