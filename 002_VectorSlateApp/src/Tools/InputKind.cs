namespace VectorSlate.App.Tools;

/// Che tipo di input distingue il tool: decide la scorciatoia dei numeri e cosa fa
/// un click (punto di costruzione / pick infissa / selezione).
public enum InputKind { Point, Pick, Select, Number, None }
