/*
 * Spins the Rotation transform from the markup through a full turn every 0.9 seconds, repeating
 * forever, while the control is loaded.
 */
using System.Windows;
using System.Windows.Media.Animation;

namespace EmailJanitor.Desktop.Controls;

public partial class ProgressRing
{
    public ProgressRing()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        var animation = new DoubleAnimation
        {
            From = 0,
            To = 360,
            Duration = TimeSpan.FromSeconds(0.9),
            RepeatBehavior = RepeatBehavior.Forever,
        };

        Rotation.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, animation);
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Passing null removes the running animation, so an unloaded ring stops rotating and a
        // later load starts a fresh one.
        Rotation.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, null);
    }
}
