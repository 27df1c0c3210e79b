using System;
using Zenrelix.Ui.Services;
using Microsoft.AspNetCore.Components;

namespace Zenrelix.Ui.Components;

/// <summary>
/// Gates an edit surface behind the single app-wide lock: shows <see cref="ChildContent"/> when
/// unlocked; otherwise a compact padlock (or a centred <see cref="Label"/> when
/// <see cref="Block"/> = true). Tree, search and graph stay interactive elsewhere.
/// </summary>
public partial class EditGate : ComponentBase, IDisposable
{
    [Inject] private EditLock Lock { get; set; } = default!;

    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>false = subtle inline padlock (default); true = full gated page.</summary>
    [Parameter] public bool Block { get; set; }

    /// <summary>Label shown while locked, in both variants.</summary>
    [Parameter] public string Label { get; set; } = "Bloccato — sblocca dal lucchetto nel menu.";

    /// <summary>
    /// Lock changes re-render the gate so content appears or hides as soon as the lock flips.
    /// </summary>
    protected override void OnInitialized() => Lock.Changed += OnChanged;

    /// <summary>
    /// The lock may raise Changed from another component's context, hence InvokeAsync.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Unsubscribe, or the lock would keep this disposed component alive and keep calling it.
    /// </summary>
    public void Dispose() => Lock.Changed -= OnChanged;
}
