/*
 * Attributes that tag methods as operations in fixed groups for LoadSequencer.RegisterOperations,
 * each optionally naming the operation; without a name the class and method names are used.
 * RunInMainThreadAttribute is a marker that makes registration bind the method as a plain Action.
 */
using System;

namespace LoadingSequencer.Src
{
    public class PreLoadAttribute : LoadSequencerAttribute
    {
        public PreLoadAttribute(string operationName = null) :
            base(operationName, LoadSequencer.PRE_LOAD_GROUP_NAME)
        {
        }
    }

    public class SystemStartAttribute : LoadSequencerAttribute
    {
        public const string GROUP_NAME = "SystemStart";
        public SystemStartAttribute(string operationName = null) :
            base(operationName, GROUP_NAME) {}
    }

    /// <summary>
    /// Registration also binds every SystemStop method as a plain Action.
    /// </summary>
    public class SystemStopAttribute : LoadSequencerAttribute
    {
        public const string GROUP_NAME = "SystemStop";
        public SystemStopAttribute(string operationName = null) :
            base(operationName, GROUP_NAME) {}
    }

    public class ExperimentalPlaymodeRestartAttribute : LoadSequencerAttribute
    {
        public const string GROUP_NAME = "ExperimentalPlaymodeRestart";
        public ExperimentalPlaymodeRestartAttribute(string operationName = null) :
            base(operationName, GROUP_NAME)
        {
        }
    }

    public class RunInMainThreadAttribute : Attribute
    {
        public RunInMainThreadAttribute()
        {
        }
    }
}
