using VectorSlate.Core.Geometry;

namespace VectorSlate.Core.Model;

/// <summary>Objektfangstelle mit ihrer Art.</summary>
public readonly record struct SnapPoint(V2 P, SnapKind Kind);
