/*
 * Enumerates four search modes: hybrid, semantic, full-text and title.
 */
namespace Zenrelix.Engine.Search;

public enum SearchMode { Hybrid, Semantic, Fulltext, Title }
