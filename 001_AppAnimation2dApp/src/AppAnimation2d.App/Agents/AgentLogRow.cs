/*
 * An immutable record that pairs a time string and text with an error flag.
 */
namespace AppAnimation2d.App.Agents;

public sealed record AgentLogRow(string Time, string Text, bool IsError);
