using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace LauncherV.Danmaku;

/// <summary>The little swimming whale shown while the AI is thinking; it swims faster as the reply speeds up.</summary>
internal static class DanmakuWhaleAnimation
{
    // Body and tail in a 20×16 box; scaled to the requested size.
    private const string BodyPath = "M2,9 C2,4.5 6,2 10.5,2 C15,2 18,5 18,8.5 C18,12 15,14 10.5,14 C7,14 5,13 4,12 L1,14 L1.6,10.4 Z";
    private const string SpoutPath = "M10,1.6 C9.6,0.6 9,0.2 8.4,0.2 M10,1.6 C10.4,0.6 11,0.2 11.6,0.2";

    internal sealed class WhalePlayer
    {
        private readonly Path _body;
        private readonly Path _spout;
        private readonly TranslateTransform _bob = new();
        private readonly Storyboard _swim = new();
        private readonly DoubleAnimation _bobAnimation;
        private bool _running;

        internal WhalePlayer(double width, double height)
        {
            _body = new Path { Data = Geometry(BodyPath), Stretch = Stretch.Uniform, Width = width, Height = height * 0.86 };
            _spout = new Path
            {
                Data = Geometry(SpoutPath),
                Stretch = Stretch.Uniform,
                Width = width * 0.2,
                Height = height * 0.14,
                StrokeThickness = 1,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
            };
            var grid = new Grid
            {
                Width = width,
                Height = height,
                RenderTransform = _bob,
                IsHitTestVisible = false,
            };
            grid.Children.Add(_body);
            grid.Children.Add(_spout);
            _body.VerticalAlignment = VerticalAlignment.Bottom;
            Root = grid;

            _bobAnimation = new DoubleAnimation
            {
                From = -height * 0.08,
                To = height * 0.08,
                Duration = new Duration(TimeSpan.FromMilliseconds(700)),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
            };
            Storyboard.SetTarget(_bobAnimation, _bob);
            Storyboard.SetTargetProperty(_bobAnimation, "Y");
            _swim.Children.Add(_bobAnimation);
        }

        internal FrameworkElement Root { get; }

        internal void SetInk(Windows.UI.Color ink)
        {
            var brush = new SolidColorBrush(ink);
            _body.Fill = brush;
            _spout.Stroke = brush;
        }

        /// <summary>The pace is the tail rate of <see cref="DanmakuActivity.TargetTailRate"/> for the level and measured rate.</summary>
        internal void SetSpeed(int level, double? tps, double? cps)
            => _swim.SpeedRatio = DanmakuActivity.TargetTailRate(level, tps, cps);

        internal void Start()
        {
            if (_running) return;
            _running = true;
            _swim.Begin();
        }

        internal void Stop()
        {
            if (!_running) return;
            _running = false;
            _swim.Stop();
        }

        private static Geometry Geometry(string data)
            => (Geometry)Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(Geometry), data);
    }
}
