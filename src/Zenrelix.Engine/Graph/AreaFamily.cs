namespace Zenrelix.Engine.Graph;

/// <summary>Esito di <see cref="AreaFamily.Of"/>: nome normalizzato e posizione della famiglia.</summary>
public readonly record struct AreaFamilyInfo(string Name, int Index);

/// <summary>
/// Famiglia *topical* di un `area:` del vocabolario: l'area taggata nel
/// frontmatter viene ricondotta a una delle famiglie note, con un residuo
/// per le aree fuori vocabolario.
/// </summary>
public static class AreaFamily
{
    /// <summary>Famiglia residua: area fuori vocabolario/anomala. Resta ultima nell'ordinamento.</summary>
    public const int OtherIndex = 8;
    /// <summary>
    /// Equal to `_names[OtherIndex]`; the two must move together if families are added.
    /// </summary>
    public const string OtherName = "— altre";

    /// <summary>Le famiglie, nell'ordine topico in cui vengono elencate; l'ultima è il residuo.</summary>
    public static IReadOnlyList<string> All => _names;

    /// <summary>Nome di una famiglia per indice. L'indice è una chiave di ordinamento, mai un valore da mostrare.</summary>
    public static string NameOf(int index)
        => index >= 0 && index < _names.Length ? _names[index] : OtherName;

    /// <summary>
    /// Famiglia di un `area:` vocabolario. Mai throw: un'area fuori vocabolario
    /// cade in <see cref="OtherIndex"/>.
    /// </summary>
    public static AreaFamilyInfo Of(string area)
    {
        var a = (area ?? string.Empty).Trim();
        // Lookup is case-insensitive and trimmed, so ` Elettrico ` maps to index 1; null or blank
        // falls into the residual family.
        return a.Length > 0 && _map.TryGetValue(a, out var idx)
            ? new AreaFamilyInfo(_names[idx], idx)
            : new AreaFamilyInfo(OtherName, OtherIndex);
    }

    /// <summary>
    /// Array order is the listing order and must stay aligned with the indices in `_map` and with
    /// OtherIndex = 8 as the last slot.
    /// </summary>
    private static readonly string[] _names =
    [
        "Edile/Architettonico", "Elettrico", "Idrico", "Audio-video",
        "Clima", "Reti e ufficio", "Sicurezza", "Meccanico", OtherName,
    ];

    // Vocabolario delle aree: area → indice di famiglia.
    private static readonly Dictionary<string, int> _map = new(StringComparer.OrdinalIgnoreCase)
    {
        ["architettonico"] = 0, ["edile"] = 0, ["civile"] = 0, ["edificio"] = 0, ["cantiere"] = 0,
        ["elettrico"] = 1, ["illuminazione"] = 1,
        ["idrico"] = 2, ["idraulico"] = 2, ["reti-esterne"] = 2,
        ["audio-video"] = 3, ["citofonia"] = 3,
        ["clima"] = 4, ["climatizzazione"] = 4,
        ["rete"] = 5, ["ufficio"] = 5,
        ["sicurezza"] = 6, ["antintrusione"] = 6, ["videosorveglianza"] = 6, ["linea-vita"] = 6, ["anticaduta"] = 6, ["piano-evacuazione"] = 6,
        ["meccanico"] = 7, ["montacarichi"] = 7,
    };
}
