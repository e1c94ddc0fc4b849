namespace AppAnimation2d.Core.Nodes;

/// <summary>
/// What the last update did with the graph, for a feeder to log and, one day,
/// for the optimiser to test a change against. Planned is level order - it says
/// how much parallelism the graph offers a serial evaluator as well as a
/// parallel one - and Computed is the work the cache could not save.
/// </summary>
public readonly record struct EvaluationStats(int Planned, int Computed, int Skipped, int Levels,
    int ParallelLevels);
