namespace Zenrelix.Ui.Services;

using Microsoft.AspNetCore.Components;

/// <summary>
/// Authored (new/edit) draft grid. Holds only the draft's fields — no nav-away
/// or close-guard logic lives here.
/// </summary>
public sealed class AuthoredDraftState
{
    public string Title { get; set; } = "";
    public string Area { get; set; } = "";
    public string Tipo { get; set; } = "";
    public string Body { get; set; } = "";
    public MarkupString DraftHtml { get; set; }
    /// <summary>
    /// Set by the editor; nothing here resets it on save.
    /// </summary>
    public bool Dirty { get; set; }

    /// <summary>
    /// Null for a new draft; set when editing an existing note.
    /// </summary>
    public string? ExistingSlug { get; set; }
    public bool ExistingIsLocal { get; set; }
}
