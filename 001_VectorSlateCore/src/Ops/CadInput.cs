using VectorSlate.Core.Geometry;

namespace VectorSlate.Core.Ops;

/// <summary>
/// Normalised command input. Typing a coordinate, hitting a keyword, and
/// clicking a point all flow through the kernel as the same shape. Records
/// give value equality.
/// </summary>
public abstract record CadInput;

/// <summary>A resolved model point — from a click, a coordinate entry, or osnap.</summary>
public sealed record PointInput(V2 P) : CadInput;

/// <summary>A number — a distance, a count, an angle.</summary>
public sealed record NumberInput(double Value) : CadInput;

/// <summary>A keyword chosen from the command's offered options.</summary>
public sealed record KeywordInput(string Keyword) : CadInput;

/// <summary>Input the kernel could not turn into anything usable.</summary>
public sealed record ErrorInput(string Message) : CadInput;
