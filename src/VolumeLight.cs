/*
 * Defines a small round activity light whose visibility follows incoming peak readings.
 */
using System.Windows;
using System.Windows.Media;

namespace Separatit;

/// <summary>
/// A round light that shows dimly while its track carries any signal and stays dark in silence.
/// </summary>
sealed class VolumeLight : FrameworkElement
{
    const float SignalThreshold = 0.0003f;
    const double LitOpacity = 0.35;

    internal Brush Lit { get; set; } = Brushes.LimeGreen;

    public VolumeLight()
    {
        Opacity = 0;
    }

    internal void Update(float peak)
    {
        // Any finite peak at or above 0.0003 sets a fixed dim opacity of 0.35; lower, NaN or
        // infinite readings hide the light, with no fade between the two.
        Opacity = float.IsFinite(peak) && peak >= SignalThreshold ? LitOpacity : 0;
    }

    protected override void OnRender(DrawingContext context)
    {
        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        // The circle fits the smaller side and is centred.
        var radius = Math.Min(ActualWidth, ActualHeight) / 2;
        context.DrawEllipse(Lit, null, center, radius, radius);
    }
}
