using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using ScreenAssist.Agent.Core;

namespace ScreenAssist.Agent;

/// <summary>Ekranın üstünde saydam, en üstte duran pencere; yanıtta geçen öğelerin çevresini çizer.</summary>
public sealed class HighlightOverlay : Window
{
    private readonly Canvas _canvas = new();

    public HighlightOverlay()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        IsHitTestVisible = false;
        Left = SystemParameters.VirtualScreenLeft;
        Top = SystemParameters.VirtualScreenTop;
        Width = SystemParameters.VirtualScreenWidth;
        Height = SystemParameters.VirtualScreenHeight;
        Content = _canvas;
    }

    /// <summary>İsabetleri çerçeveler; ekran pikselleri DPI ölçeğiyle WPF birimine çevrilir.</summary>
    public void Outline(IReadOnlyList<ScreenHit> hits)
    {
        _canvas.Children.Clear();
        if (hits.Count == 0) { Hide(); return; }
        Show();
        var dpi = VisualTreeHelper.GetDpi(this);
        foreach (var hit in hits)
        {
            var box = new Rectangle
            {
                Stroke = Brushes.OrangeRed, StrokeThickness = 3,
                Width = hit.Width / dpi.DpiScaleX, Height = hit.Height / dpi.DpiScaleY,
            };
            Canvas.SetLeft(box, hit.X / dpi.DpiScaleX - Left);
            Canvas.SetTop(box, hit.Y / dpi.DpiScaleY - Top);
            _canvas.Children.Add(box);
        }
    }
}
