namespace ScreenAssist.Agent.Core;

/// Ekranda bulunan öğe; konum ve boyut ekran pikseli.
public sealed record ScreenHit(string Name, int X, int Y, int Width, int Height);
