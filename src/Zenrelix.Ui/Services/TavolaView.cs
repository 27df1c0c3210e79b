/*
 * Three view choices, each with a fixed explicit integer value from zero to two.
 */
namespace Zenrelix.Ui.Services;

public enum TavolaView
{
    Tavola = 0,
    Descrizione = 1,
    Entrambi = 2,
}
