using AppAnimation2d.Core.Nodes;

namespace AppAnimation2d.Core;

/// <summary>One node, in the file: its settings.</summary>
internal sealed record OrchestratorFile(int Node, OrchestratorSettings Settings);

/// <summary>One attach node, in the file: its settings.</summary>
internal sealed record AttachFile(int Node, AttachSettings? Settings);
