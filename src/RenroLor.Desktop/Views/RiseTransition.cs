/*
 * Runs an Avalonia page change in two phases: the leaving visual's opacity is animated from 1 to 0
 * and the visual is then hidden, after which the entering visual is shown while its opacity and a
 * vertical offset are animated together. Start drives this order, and Fade and Move both build
 * their two-keyframe animations through Frames.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Media;
using Avalonia.Styling;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RenroLor.Desktop.Views
{
    /// <summary>
    /// Snappy page switch: the leaving page fades down to 0 and is hidden,
    /// then the entering page fades back up to full opacity while rising
    /// into place.
    /// </summary>
    internal sealed class RiseTransition : IPageTransition
    {
        public TimeSpan OutDuration { get; set; } = TimeSpan.FromMilliseconds(70);
        public TimeSpan InDuration { get; set; } = TimeSpan.FromMilliseconds(200);

        /// <summary>Vertical travel, in logical pixels.</summary>
        public double Distance { get; set; } = 12;

        public async Task Start(Visual? from, Visual? to, bool forward, CancellationToken cancellationToken)
        {
            // A token that is already cancelled returns before either visual is changed.
            if (cancellationToken.IsCancellationRequested) return;

            // A null from skips the fade-out, and a null to ends the transition right after it.
            if (from != null)
            {
                await Fade(1, 0, OutDuration, new LinearEasing()).RunAsync(from, cancellationToken);
                from.IsVisible = false;
            }

            if (to is null) return;
            to.IsVisible = true;

            // The entering page starts Distance pixels below its place, 12 by default, and Move
            // brings Y back to 0.
            var offset = new TranslateTransform(0, Distance);
            to.RenderTransform = offset;

            var easing = new CubicEaseOut();
            // Both animations share the same duration and easing, so the fade-in and the rise
            // finish together before the reset below runs.
            await Task.WhenAll(
                Fade(0, 1, InDuration, easing).RunAsync(to, cancellationToken),
                Move(Distance, 0, InDuration, easing).RunAsync(offset, cancellationToken));

            // FillMode.Forward keeps the animated values in place, so these lines set the final
            // state directly.
            to.Opacity = 1;
            to.RenderTransform = null;
        }

        private static Animation Fade(double from, double to, TimeSpan duration, Easing easing)
            => Frames(Visual.OpacityProperty, from, to, duration, easing);

        private static Animation Move(double from, double to, TimeSpan duration, Easing easing)
            => Frames(TranslateTransform.YProperty, from, to, duration, easing);

        private static Animation Frames(AvaloniaProperty property, double from, double to,
            TimeSpan duration, Easing easing)
        {
            var animation = new Animation
            {
                Duration = duration,
                Easing = easing,
                // Hold the final value until cleanup resets it explicitly.
                FillMode = FillMode.Forward
            };
            animation.Children.Add(new KeyFrame
            {
                Cue = new Cue(0d),
                Setters = { new Setter(property, from) }
            });
            animation.Children.Add(new KeyFrame
            {
                Cue = new Cue(1d),
                Setters = { new Setter(property, to) }
            });
            return animation;
        }
    }
}
