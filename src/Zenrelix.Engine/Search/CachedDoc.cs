namespace Zenrelix.Engine.Search;

/// <summary>Dati indicizzati di un documento: testo FTS e chunk con embedding.</summary>
public sealed record CachedDoc(string FtsText, IReadOnlyList<CachedChunk> Chunks);

/// <summary>Un chunk con il suo vettore; Page è la pagina del PDF (0 per le note).</summary>
public sealed record CachedChunk(string Heading, string Text, int Page, float[] Vector);
