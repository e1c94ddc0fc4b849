namespace AppAnimation2d.Core;

using AppAnimation2d.Core.Nodes;

/// <summary>The worst problem found at one controller while the rig was walked.</summary>
/// <param name="Controller">The controller the problem was found at.</param>
/// <param name="Issue">What is wrong there.</param>
public readonly record struct RigTreeIssue(NodeId Controller, RigCheckIssue Issue);
