/*
 * Lists the five AI backends a caller can choose between.
 */
namespace Zenrelix.App.Services;

public enum AiProvider { DeepSeek, OpenAi, Anthropic, Gemini, Ollama }
