/*
 * Maps each operation name to the names it must wait for, creating the list on the first
 * AddDependency for that name; entries are never removed here.
 */
using System.Collections.Generic;

namespace LoadingSequencer.Src
{
    public class DependencyMap : Dictionary<string, List<string>>, IDependencyMap
    {
        public void AddDependency(string operationName, string dependency)
        {
            List<string> dependencies;
            if(!TryGetValue(operationName, out dependencies))
            {
                dependencies = new List<string>();
                Add(operationName, dependencies);
            }
            // Duplicates are kept; for example, adding B to A twice lists B twice.
            dependencies.Add(dependency);
        }

        public bool TryGetDependencies(string operationName, out List<string> dependencies)
        {
            return TryGetValue(operationName, out dependencies);
        }
    }
}
