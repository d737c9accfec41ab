namespace Neo.Ui;

/// Tipo di messaggio mostrato da un dialogo.
public enum DialogKind { Info, Question, Warning, Error }
