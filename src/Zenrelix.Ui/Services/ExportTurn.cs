using Zenrelix.Engine.Ai;

namespace Zenrelix.Ui.Services;

/// <summary>Un turno di conversazione da esportare, con le note citate.</summary>
public sealed record ExportTurn(bool IsUser, string Text, IReadOnlyList<Citation> Citations);
