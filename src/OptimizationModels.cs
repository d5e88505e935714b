using System.Collections.Generic;

namespace WarzoneSupport
{
    public sealed class OptimizationResult
    {
        public bool Success { get; set; }
        public int ChangedCount { get; set; }
        public int VerifiedCount { get; set; }
        public bool RestartRequired { get; set; }
        public List<ActionExecution> Actions { get; set; }
    }

    public sealed class ActionExecution
    {
        public string Id { get; set; }
        public bool Changed { get; set; }
        public bool Verified { get; set; }
    }

    public sealed class OptimizationDefinition
    {
        public string Name { get; set; }
        public string Risk { get; set; }
    }

    public sealed class WarzoneConfigRoot
    {
        public string Label { get; set; }
        public string Path { get; set; }
    }
}
