/*
 * Search modes that IKbBackend.SearchAsync takes, each with a fixed explicit integer value.
 */
namespace Zenrelix.Ui.Abstractions;

public enum KbSearchMode
{
    Hybrid = 0,
    Semantic = 1,
    Fulltext = 2,
    Title = 3,
}
