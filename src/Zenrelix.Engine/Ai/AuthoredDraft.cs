namespace Zenrelix.Engine.Ai;

/// <summary>A complete note draft written by the agent through <c>write_document</c>.</summary>
public sealed record AuthoredDraft(string Title, string Area, string Tipo, string Body);
