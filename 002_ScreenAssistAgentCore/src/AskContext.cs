namespace ScreenAssist.Agent.Core;

/// Soru ve öndeki pencereden okunanlar (api/chat/ask gövdesi).
public sealed record AskContext(string Question, string ProcessName, string WindowTitle, string ScreenText, string? Fingerprint);
