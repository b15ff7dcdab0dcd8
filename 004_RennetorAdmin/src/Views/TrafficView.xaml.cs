/*
 * Draws a session-count line chart from a TrafficViewModel's Snapshots onto a Canvas and shows a
 * tooltip for the sample nearest the mouse. The view listens to one view model at a time through
 * _subscribedVm. It redraws whenever that model raises PropertyChanged for Snapshots. Becoming
 * visible also runs RefreshCommand and triggers a redraw. DrawChart clears the canvas and rebuilds
 * the labels, filled area, line, baseline, time ticks and the hidden hover elements. It then
 * stores the samples and their x positions, which the mouse handlers read.
 */
using Rennetor.Admin.ViewModels;
using Rennetor.Shared.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Rennetor.Admin.Views
{
    public partial class TrafficView : System.Windows.Controls.UserControl
    {
        public TrafficView()
        {
            InitializeComponent();
            ChartCanvas.MouseMove += ChartCanvas_MouseMove;
            ChartCanvas.MouseLeave += ChartCanvas_MouseLeave;

            DataContextChanged += OnDataContextChanged;
            // Detaching on unload keeps the view model's event from holding on to this view.
            Unloaded += (_, _) => DetachVm();
            // Re-subscribes when the view is loaded again with the same DataContext, a case that
            // raises no DataContextChanged after Unloaded has detached.
            Loaded += (_, _) =>
            {
                if (_subscribedVm == null && DataContext is TrafficViewModel vm)
                {
                    _subscribedVm = vm;
                    vm.PropertyChanged += OnVmPropertyChanged;
                }
            };

            IsVisibleChanged += (_, e) =>
            {
                // Only the transition to visible refreshes and redraws; hiding does nothing.
                if ((bool)e.NewValue)
                {
                    if (DataContext is TrafficViewModel tvm) tvm.RefreshCommand.Execute(null);
                    // Queued at Loaded priority so ChartScroller has been measured first; the
                    // canvas height then follows the viewport, with a floor of 100.
                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new System.Action(() =>
                    {
                        if (ChartScroller.ActualHeight > 0)
                            ChartCanvas.Height = System.Math.Max(100, ChartScroller.ActualHeight);
                        DrawChart();
                    }));
                }
            };
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Detach first so that switching view models never leaves the old one subscribed.
            DetachVm();
            if (DataContext is TrafficViewModel vm)
            {
                _subscribedVm = vm;
                vm.PropertyChanged += OnVmPropertyChanged;
            }
        }

        private void DetachVm()
        {
            if (_subscribedVm != null)
            {
                _subscribedVm.PropertyChanged -= OnVmPropertyChanged;
                _subscribedVm = null;
            }
        }

        private void OnVmPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(TrafficViewModel.Snapshots)) return;
            // BeginInvoke queues the redraw on the UI thread after layout, whichever thread raised
            // the event.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new System.Action(() =>
            {
                // Ensure Height is set before drawing
                if (ChartScroller.ActualHeight > 0 && (double.IsNaN(ChartCanvas.Height) || ChartCanvas.Height <= 0))
                    ChartCanvas.Height = System.Math.Max(100, ChartScroller.ActualHeight);
                DrawChart();
            }));
        }

        private void ChartScroller_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Keeps the canvas height equal to the viewport height, never below 100, and redraws
            // at the new scale.
            ChartCanvas.Height = System.Math.Max(100, e.NewSize.Height);
            DrawChart();
        }

        private void DrawChart()
        {
            if (ChartCanvas == null) return;
            // Clearing comes before the checks below, so a missing view model or an empty snapshot
            // list leaves a blank canvas.
            ChartCanvas.Children.Clear();

            if (DataContext is not TrafficViewModel vm) return;

            var snaps = vm.Snapshots.ToList();
            if (snaps.Count == 0) return;

            // Prefer the canvas height (it is sized to the viewport); the scroller's
            // ActualHeight may still be 0 on first show.
            double height = ChartCanvas.Height > 0 && !double.IsNaN(ChartCanvas.Height)
                ? ChartCanvas.Height : (ChartScroller.ActualHeight > 0 ? ChartScroller.ActualHeight : ChartCanvas.ActualHeight);
            // The plot spans y=0 down to baseYAxis, leaving 30 px below for ticks and time labels,
            // and is never under 80 px; for example, a height of 300 gives baseYAxis 270.
            double baseYAxis = System.Math.Max(80, height - 10 - 20);
            double bottomY = baseYAxis;
            // The top of the scale is TotalDevices when it is positive, otherwise the busiest
            // sample; Max(1, …) keeps the later ratio division from dividing by zero.
            int maxCount = System.Math.Max(1, vm.TotalDevices > 0 ? vm.TotalDevices : snaps.Max(s => s.ActiveSessions));
            int minCount = snaps.Min(s => s.ActiveSessions);

            // Fit all samples into the viewport by default. Only stretch when there are so many
            // samples that the spacing would drop below the minimum, in which case the horizontal bar pans it.
            double viewportW = Math.Max(400, ChartScroller.ActualWidth > 0 ? ChartScroller.ActualWidth - 4 : 800);
            double fitSpacing = snaps.Count > 0 ? (viewportW - 40) / snaps.Count : viewportW;
            // The samples are fitted to the viewport, with spacing clamped to between 3 and 30 px.
            // With an 800 px viewport, 50 samples give (800-40)/50 = 15.2 px. 500 samples would
            // give 1.52, which is raised to 3, making the chart 1500 px wide so that it scrolls.
            double spacing = Math.Max(3, Math.Min(30, fitSpacing));
            double chartWidth = snaps.Count * spacing;

            var maxLabel = new TextBlock
            {
                Text = maxCount.ToString(),
                Foreground = new SolidColorBrush(Color.FromRgb(136, 146, 164)),
                FontSize = 10
            };
            Canvas.SetLeft(maxLabel, 2);
            Canvas.SetTop(maxLabel, 0);
            ChartCanvas.Children.Add(maxLabel);

            var minLabel = new TextBlock
            {
                Text = minCount.ToString(),
                Foreground = new SolidColorBrush(Color.FromRgb(136, 146, 164)),
                FontSize = 10
            };
            Canvas.SetLeft(minLabel, 2);
            Canvas.SetTop(minLabel, baseYAxis - 14);
            ChartCanvas.Children.Add(minLabel);

            var points = new Point[snaps.Count];
            for (int i = 0; i < snaps.Count; i++)
            {
                double ratio = (double)snaps[i].ActiveSessions / maxCount;
                // x starts at 40 to leave room for the min and max labels on the left.
                double x = 40 + i * spacing;
                // y is measured upward from baseYAxis, and Max(2, …) lifts zero-session samples 2
                // px so the line stays visible; for example, with baseYAxis 270 and 5 of 10
                // sessions, y = 135.
                double y = baseYAxis - System.Math.Max(2, ratio * baseYAxis);
                points[i] = new Point(x, y);
            }

            var areaPoints = new PointCollection();
            // The polygon drops to the baseline at the first and last x so the fill covers the
            // area under the line; points has at least one entry here.
            areaPoints.Add(new Point(points[0].X, bottomY));
            foreach (var p in points) areaPoints.Add(p);
            areaPoints.Add(new Point(points[^1].X, bottomY));

            var area = new Polygon { Points = areaPoints };
            area.Fill = new SolidColorBrush(Color.FromArgb(100, 0, 212, 255));
            area.Stroke = System.Windows.Media.Brushes.Transparent;
            area.StrokeThickness = 0;
            // Added before the polyline, so the line is drawn on top of the fill.
            ChartCanvas.Children.Add(area);

            var polyline = new System.Windows.Shapes.Polyline { Points = new PointCollection(points) };
            polyline.Stroke = new SolidColorBrush(Color.FromRgb(124, 92, 255));
            polyline.StrokeThickness = 2;
            polyline.StrokeLineJoin = PenLineJoin.Round;
            ChartCanvas.Children.Add(polyline);

            // Baseline
            var baseline = new Line { X1 = 40, Y1 = bottomY, X2 = 40 + chartWidth, Y2 = bottomY };
            baseline.Stroke = System.Windows.Media.Brushes.DimGray;
            baseline.StrokeThickness = 1;
            ChartCanvas.Children.Add(baseline);

            var labelColor = new SolidColorBrush(Color.FromRgb(136, 146, 164));
            // Labels every step-th sample so that labels sit at least 44 px apart; for example,
            // spacing 15.2 gives Ceiling(2.89) = 3.
            int step = System.Math.Max(1, (int)System.Math.Ceiling(44.0 / spacing));
            for (int i = 0; i < snaps.Count; i += step)
            {
                double x = points[i].X;

                var tick = new Line { X1 = x, Y1 = bottomY, X2 = x, Y2 = bottomY + 4 };
                tick.Stroke = System.Windows.Media.Brushes.DimGray;
                tick.StrokeThickness = 1;
                ChartCanvas.Children.Add(tick);

                var label = new TextBlock
                {
                    Text = snaps[i].SnapshotTime.ToString("HH:mm"),
                    Foreground = labelColor,
                    FontSize = 10
                };
                // Shifting by 15 places the HH:mm text roughly centered under its tick.
                Canvas.SetLeft(label, x - 15);
                Canvas.SetTop(label, bottomY + 5);
                ChartCanvas.Children.Add(label);
            }

            // Make the canvas content extend to the full chart and drive the horizontal scrollbar;
            // keep tooltip hit-testing in this same coordinate space.
            ChartCanvas.Width = System.Math.Max(viewportW, 40 + chartWidth);
            // The hover elements are rebuilt on each draw because Clear removed the old ones; they
            // are added last so they draw above the chart.
            _hoverSnaps = snaps;
            _hoverXs = points.Select(p => p.X).ToArray();
            _crosshair = new System.Windows.Shapes.Line
            {
                Stroke = new SolidColorBrush(Color.FromRgb(124, 92, 255)),
                StrokeThickness = 1,
                Y1 = 0,
                Y2 = bottomY,
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false
            };
            ChartCanvas.Children.Add(_crosshair);

            _hoverText = new TextBlock
            {
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold
            };
            _hoverBox = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(36, 31, 68)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(124, 92, 255)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 3, 6, 3),
                Child = _hoverText,
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false
            };
            ChartCanvas.Children.Add(_hoverBox);
        }

        private List<TrafficSnapshot> _hoverSnaps = new();
        private double[] _hoverXs = System.Array.Empty<double>();
        private System.Windows.Shapes.Line? _crosshair;
        private Border? _hoverBox;
        private TextBlock? _hoverText;

        private void ChartCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            // Does nothing until a chart with samples has been drawn.
            if (_hoverXs.Length == 0 || _crosshair == null || _hoverBox == null || _hoverText == null) return;
            double mx = e.GetPosition(ChartCanvas).X;
            int idx = 0;
            double best = double.MaxValue;
            // A linear scan picks the sample whose x is closest to the pointer; on a tie the
            // earlier sample wins because the comparison is strict.
            for (int i = 0; i < _hoverXs.Length; i++)
            {
                double d = System.Math.Abs(_hoverXs[i] - mx);
                if (d < best) { best = d; idx = i; }
            }
            double cx = _hoverXs[idx];
            _crosshair.X1 = _crosshair.X2 = cx;
            _crosshair.Visibility = Visibility.Visible;

            _hoverText.Text = $"{CalendarHelper.Format(_hoverSnaps[idx].SnapshotTime, "shortt")}   ·   {_hoverSnaps[idx].ActiveSessions} sessions";
            _hoverBox.Visibility = Visibility.Visible;
            // Measuring with unlimited space gives the box its natural width before it is
            // positioned.
            _hoverBox.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double w = _hoverBox.DesiredSize.Width;
            double left = cx + 8;
            // The box sits 8 px to the right of the crosshair, flips to the left side if it would
            // pass the canvas's right edge, and is then clamped at 0.
            if (left + w > ChartCanvas.Width) left = cx - w - 8;
            if (left < 0) left = 0;
            Canvas.SetLeft(_hoverBox, left);
            Canvas.SetTop(_hoverBox, 2);
        }

        private void ChartCanvas_MouseLeave(object sender, MouseEventArgs e)
        {
            if (_crosshair != null) _crosshair.Visibility = Visibility.Collapsed;
            if (_hoverBox != null) _hoverBox.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The single view model whose PropertyChanged this view is subscribed to, or null while
        /// detached.
        /// </summary>
        private TrafficViewModel? _subscribedVm;
    }
}
