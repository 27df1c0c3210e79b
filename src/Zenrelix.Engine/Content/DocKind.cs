namespace Zenrelix.Engine.Content;

/// Tipo di documento: markdown, PDF o immagine.
public enum DocKind { Markdown, Pdf, Image }
