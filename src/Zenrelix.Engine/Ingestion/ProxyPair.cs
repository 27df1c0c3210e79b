using Zenrelix.Engine.Content;

namespace Zenrelix.Engine.Ingestion;

/// <summary>A proxy↔attachment match.</summary>
public sealed record ProxyPair(KbDocument Proxy, KbDocument Attachment);
