/*
 * A Blazor modal, built by hand in BuildRenderTree, that either sets the first edit password or
 * unlocks with an existing one through the injected EditLock. Open clears the input and error and
 * shows the modal. Submit, reached from the primary button or Enter, checks the password and
 * closes on success. Close, reached from the backdrop, ×, Cancel or Escape, hides it and clears
 * state. Subscribing to Lock.Changed in OnInitialized and unsubscribing in Dispose keeps the
 * IsSet-dependent texts current.
 */
using System;
using System.Threading.Tasks;
using Zenrelix.Ui.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Zenrelix.App.Components;

public class UnlockDialog : ComponentBase, IDisposable
{
    [Inject] private EditLock Lock { get; set; } = default!;
    public bool IsOpen { get; private set; }

    private string _pwd = "";
    private ElementReference _input;
    /// <summary>
    /// Set once focus has been tried for the current opening; Open resets it so each opening
    /// focuses the input once.
    /// </summary>
    private bool _focused;
    /// <summary>
    /// Message shown under the input; null omits the error paragraph entirely.
    /// </summary>
    private string? _err;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // While closed the component renders no markup at all.
        if (!IsOpen) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "unlock-backdrop");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.CloseElement();
        builder.AddMarkupContent(3, "\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "unlock-modal");
        builder.AddAttribute(6, "role", "dialog");
        builder.AddAttribute(7, "aria-modal", "true");
        builder.AddAttribute(8, "aria-label", "Modalità modifica");
        // Clicks inside the modal do not bubble to ancestor onclick handlers.
        builder.AddEventStopPropagationAttribute(9, "onclick", true);

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "unlock-head");
        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "unlock-title");
        // Title, subtitle, placeholder and primary label all switch on Lock.IsSet: first-time
        // setup versus unlock.
        builder.AddContent(14, Lock.IsSet ? "Modalità modifica" : "Imposta la password di modifica");
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n");
        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "class", "unlock-x");
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddAttribute(19, "aria-label", "Chiudi");
        builder.AddMarkupContent(20, "×");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(21, "\n");

        builder.OpenElement(22, "p");
        builder.AddAttribute(23, "class", "unlock-sub");
        builder.AddContent(24, Lock.IsSet
            ? "Inserisci la password per sbloccare aggiunta/modifica della KB, redazione e statistiche."
            : "Protegge le modifiche alla knowledge base e la redazione. La consultazione resta sempre libera.");
        builder.CloseElement();
        builder.AddMarkupContent(25, "\n");

        builder.OpenElement(26, "input");
        builder.AddAttribute(27, "type", "password");
        builder.AddAttribute(28, "class", "field-input");
        builder.AddAttribute(29, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        builder.AddAttribute(30, "placeholder", Lock.IsSet ? "password" : "nuova password");
        // Value plus the oninput binder form a two-way binding, so clearing _pwd in code also
        // empties the visible field.
        builder.AddAttribute(31, "value", BindConverter.FormatValue(_pwd));
        builder.AddAttribute(32, "oninput", EventCallback.Factory.CreateBinder(this, v => _pwd = v!, _pwd));
        builder.SetUpdatesAttributeName("value");
        // Reference used by OnAfterRenderAsync to focus the field.
        builder.AddElementReferenceCapture(33, r => _input = r);
        builder.CloseElement();

        if (_err != null)
        {
            builder.OpenElement(34, "p");
            builder.AddAttribute(35, "class", "kb-err");
            builder.AddContent(36, _err);
            builder.CloseElement();
        }

        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "unlock-actions");
        builder.OpenElement(39, "button");
        builder.AddAttribute(40, "class", "btn-secondary");
        builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddContent(42, "Annulla");
        builder.CloseElement();
        builder.AddMarkupContent(43, "\n");
        builder.OpenElement(44, "button");
        builder.AddAttribute(45, "class", "btn-primary");
        builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Submit));
        builder.AddContent(47, Lock.IsSet ? "Sblocca" : "Imposta e sblocca");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        Lock.Changed += OnChanged;
    }

    /// Apre la modale vuota.
    public void Open()
    {
        _pwd = "";
        _err = null;
        _focused = false;
        IsOpen = true;
        StateHasChanged();
    }

    public void Close()
    {
        IsOpen = false;
        _pwd = "";
        _err = null;
        StateHasChanged();
    }

    private void Submit()
    {
        // Only length is checked: empty is rejected and the modal stays open, but whitespace-only
        // passes.
        if (_pwd.Length < 1) { _err = "Password vuota."; return; }
        // With no password yet, whatever was typed becomes the password without comparison.
        if (!Lock.IsSet)
        {
            Lock.SetPassword(_pwd);           // prima impostazione ⇒ sbloccato
            Close();
        }
        else if (Lock.Unlock(_pwd))
        {
            Close();
        }
        else
        {
            // Wrong password keeps the modal open, shows the error and clears the field for retry.
            _err = "Password errata.";
            _pwd = "";
        }
    }

    private void OnKey(KeyboardEventArgs e)
    {
        // Other keys are ignored here; typed text arrives through oninput.
        if (e.Key == "Enter") Submit();
        else if (e.Key == "Escape") Close();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The input exists only while open, so focus must wait for a render; setting _focused
        // before awaiting stops re-renders during the await from retrying.
        if (IsOpen && !_focused)
        {
            _focused = true;
            // A failed focus is ignored and not retried for this opening.
            try { await _input.FocusAsync(); } catch { /* noop */ }
        }
    }

    /// <summary>
    /// InvokeAsync runs the re-render on the component's dispatcher whatever thread raises Changed.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Detaches the handler so the lock stops calling into a disposed component.
    /// </summary>
    public void Dispose() => Lock.Changed -= OnChanged;
}
