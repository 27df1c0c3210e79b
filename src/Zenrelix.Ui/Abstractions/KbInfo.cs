namespace Zenrelix.Ui.Abstractions;

/// <summary>View model backend-agnostico di IKbBackend.</summary>
public sealed record KbInfo(
    string? Name,
    int DocumentCount,
    bool SemanticAvailable,
    bool ChatAvailable,
    bool Ready,
    int ManualCount = 0,
    string? Version = null
);
