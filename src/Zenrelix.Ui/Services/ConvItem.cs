using System.Globalization;
using Zenrelix.Ui.Abstractions;
using Microsoft.Extensions.AI;

namespace Zenrelix.Ui.Services;

/// <summary>
/// Vista di una conversazione per l'elenco nel pannello di sinistra: solo presentazione.
/// </summary>
public sealed class ConvItem
{
    public string Id { get; }
    public string Title { get; set; }
    public DateTime UpdatedUtc { get; set; }

    /// <summary>
    /// This is recomputed on every read, so the text moves along with the clock without updating
    /// UpdatedUtc.
    /// </summary>
    public string When => Relative(UpdatedUtc);

    public ConvItem(ChatConversation c)
    {
        Id = c.Id;
        Title = c.Title;
        UpdatedUtc = c.UpdatedUtc;
    }

    // UTC → locale → testo relativo in italiano ("adesso", "09:41", "ieri…", "lunedì…",
    // altrimenti "12 mag").
    private static readonly CultureInfo It = CultureInfo.GetCultureInfo("it-IT");

    /// <summary>
    /// An UpdatedUtc with Kind Local is left as is by ToLocalTime. Unspecified is treated as UTC.
    /// </summary>
    private static string Relative(DateTime utc)
    {
        var local = utc.ToLocalTime();
        var now = DateTime.Now;
        // A time in the future also gives "adesso", because the difference is negative.
        if ((now - local).TotalSeconds < 60) return "adesso";

        var hhmm = local.ToString("HH:mm", It);
        // Days are counted between calendar dates, not 24-hour spans. For example 23:50 yesterday
        // seen at 00:10 gives 1, so the result is "ieri".
        int days = (now.Date - local.Date).Days;
        // A negative value (a date in the future) shows only the time.
        if (days <= 0) return hhmm;                 // oggi: ora nuda
        if (days == 1) return "ieri alle " + hhmm;  // ieri
        // For 2 to 6 days the weekday is used, for example "lunedì alle 09:41". At 7 days or more
        // the date is used.
        if (days < 7) return local.ToString("dddd", It) + " alle " + hhmm; // entro la settimana
        // The year is added only when it differs from the current one.
        if (local.Year != now.Year) return local.ToString("d MMM yyyy", It);
        return local.ToString("d MMM", It);                                  // più vecchie
    }
}
