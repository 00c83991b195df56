using System.Collections.Generic;

namespace Constella.Core;

/// <summary>What the apply step achieved.</summary>
public sealed record ArrangeOutcome(int OnShapeCount, int TrayCount, string Warn);

/// <summary>
/// The result of an apply, expressed without touching the desktop.
/// </summary>
public sealed record ApplyPlan(
    IReadOnlyList<(int X, int Y)> Start,
    IReadOnlyList<(int X, int Y)> End,
    ArrangeOutcome Outcome);
