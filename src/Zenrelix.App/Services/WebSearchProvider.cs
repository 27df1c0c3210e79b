namespace Zenrelix.App.Services;

// The live web-search backend for the AI assistant.
public enum WebSearchProvider { Disabled, DuckDuckGo, Tavily }
