namespace Blackbox.Core;

/// <summary>
/// A reference entry for a code: what it is called, what it means, its usual causes and the steps to take.
/// </summary>
public sealed record Ref(string Code, string Name, string Meaning, string[] Causes, string[] Steps);
