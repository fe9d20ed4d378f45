namespace ScreenAssist.Agent.Core;

/// Profildeki bir öğe: denetim türü ve temizlenmiş adı.
public sealed record ProfiledElement(string Role, string Name);
