/*
 * Declares one method that records a dependency string against an operation name.
 */
namespace LoadingSequencer.Src
{
    public interface IDependencyMap
    {
        void AddDependency(string operationName, string dependency);
    }
}
