/*
 * Shows the details of one site in a window. On opening, and whenever a range button is pressed,
 * it fetches the site's detail and a time series from Api, fills the header text and a row of
 * metric chips, then draws a generation/load chart and a state-of-charge chart onto fixed-size
 * canvases. The bess flag, derived from the detail, tells the drawing step whether to plot a
 * state-of-charge line or show a solar-only note. If the detail is missing, bess stays false and
 * only the series is drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace LanteZa
{
    public partial class SiteDetailWindow : Window
    {
        private readonly int _id;
        /// <summary>
        /// Looks up a named brush in the application resources, so every key used here must be
        /// defined there as a brush.
        /// </summary>
        private static Brush B(string k) => (Brush)Application.Current.Resources[k];

        public SiteDetailWindow(int id, string name)
        {
            InitializeComponent();
            _id = id;
            TitleTx.Text = name;
            // The first load uses the 24-hour range and runs once the window has loaded.
            Loaded += async (_, _) => await Load(24);
        }

        private async void Range24(object s, RoutedEventArgs e) => await Load(24);
        /// <summary>
        /// 168 hours is 7 × 24, a week of data.
        /// </summary>
        private async void Range7(object s, RoutedEventArgs e) => await Load(168);

        private async System.Threading.Tasks.Task Load(int hours)
        {
            var d = await Api.GetSiteDetail(_id);
            bool bess = false;
            // When the detail is null or not a SiteFull, the header and chips keep their earlier
            // content, and bess stays false.
            if (d?.site is SiteFull site)
            {
                var l = d.latest;
                bess = site.bess_kwh > 0;
                StatusDot.Fill = d.status == "online" ? B("Emerald") : B("Muted2");
                // Battery capacity is converted from kWh to MWh, so 4000 kWh shows as "4.0 MWh
                // BESS".
                Sub.Text = $"{site.location} · {site.kind} · {site.dc_kw/1000:0.0} MW DC" + (bess ? $" · {site.bess_kwh/1000.0:0.0} MWh BESS" : "");
                Token.Text = site.token ?? "—";

                // The chips are cleared first so that switching ranges does not append a second
                // set.
                Chips.Children.Clear();
                // A missing latest reading shows as 0 rather than failing.
                AddChip("Generating", $"{l?.ac_kw ?? 0:0} kW");
                AddChip("Site load", $"{l?.load_kw ?? 0:0} kW");
                if (bess) { AddChip("State of charge", $"{l?.soc ?? 0:0} %"); AddChip("Battery temp", $"{l?.batt_temp ?? 0:0.0} °C"); }
                AddChip("State of Health", $"{site.soh:0.0} %");
                AddChip("Perf. ratio", $"{l?.pr ?? 0:0.00}");

                SocTitle.Text = bess ? (hours == 24 ? "State of charge (24h)" : "State of charge (7 days)") : "State of charge";
            }
            // The series is fetched even when the detail could not be read.
            var ser = await Api.GetSeries(_id, hours);
            DrawCharts(ser?.series ?? new List<SeriesPoint>(), bess);
        }

        private void AddChip(string k, string v)
        {
            var card = new Border { Style = (Style)FindResource("Card"), Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 8, 8), MinWidth = 100 };
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = k, Foreground = B("Muted2"), FontSize = 10 });
            sp.Children.Add(new TextBlock { Text = v, FontFamily = new FontFamily("Space Grotesk, Segoe UI"), FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 2, 0, 0) });
            card.Child = sp;
            Chips.Children.Add(card);
        }

        private static Polyline Poly(IEnumerable<Point> pts, Brush stroke, double thickness, DoubleCollection dash = null)
        {
            var p = new Polyline { Stroke = stroke, StrokeThickness = thickness };
            if (dash != null) p.StrokeDashArray = dash;
            foreach (var q in pts) p.Points.Add(q);
            return p;
        }

        private void DrawCharts(List<SeriesPoint> s, bool bess)
        {
            GenCanvas.Children.Clear(); SocCanvas.Children.Clear(); SocNote.Text = "";
            // With fewer than two points there is no span to draw, so the canvases stay empty.
            if (s.Count < 2) return;
            double w1 = GenCanvas.Width, h1 = GenCanvas.Height, p = 10;
            // Equal first and last timestamps would make ToX divide by zero, so the span is
            // widened to 1.
            double t0 = s[0].ts, t1 = s[s.Count - 1].ts; if (t1 <= t0) t1 = t0 + 1;
            // Generation and load share one maximum so both lines use the same vertical scale; a
            // non-positive maximum becomes 1 to avoid dividing by zero.
            double mx = s.Max(x => Math.Max(x.ac_kw, x.load_kw)); if (mx <= 0) mx = 1;
            // Maps a timestamp linearly into the padded width; with width 400 and padding 10, the
            // midpoint of the span lands at 10 + 0.5 × 380 = 200.
            double ToX(double t, double w) => p + (t - t0) / (t1 - t0) * (w - 2 * p);
            // Canvas y grows downward, so 0 maps to h − 10 and vmax maps to 10.
            double ToY(double v, double vmax, double h) => h - p - (v / vmax) * (h - 2 * p);

            for (int i = 1; i <= 3; i++)
            {
                // Gridlines are drawn at one, two and three quarters of the padded height.
                double y = p + (i / 4.0) * (h1 - 2 * p);
                GenCanvas.Children.Add(new Line { X1 = p, Y1 = y, X2 = w1 - p, Y2 = y, Stroke = B("Line"), StrokeThickness = 1, Opacity = .4 });
            }
            // The area starts and ends on the baseline so the polygon closes beneath the
            // generation curve.
            var area = new PointCollection { new Point(ToX(s[0].ts, w1), h1 - p) };
            foreach (var q in s) area.Add(new Point(ToX(q.ts, w1), ToY(q.ac_kw, mx, h1)));
            area.Add(new Point(ToX(s[s.Count - 1].ts, w1), h1 - p));
            GenCanvas.Children.Add(new Polygon { Points = area, Fill = new LinearGradientBrush(Color.FromArgb(0x4B, 0x00, 0xE5, 0x8F), Color.FromArgb(0x00, 0x00, 0xE5, 0x8F), 90) });
            GenCanvas.Children.Add(Poly(s.Select(q => new Point(ToX(q.ts, w1), ToY(q.ac_kw, mx, h1))), B("Emerald"), 2));
            GenCanvas.Children.Add(Poly(s.Select(q => new Point(ToX(q.ts, w1), ToY(q.load_kw, mx, h1))), B("Amber"), 1.6, new DoubleCollection { 4, 4 }));

            double w2 = SocCanvas.Width, h2 = SocCanvas.Height;
            if (bess)
            {
                // State of charge is scaled against a fixed 100, treating it as a percentage, and
                // reuses the chart's time span on this canvas's width.
                SocCanvas.Children.Add(Poly(s.Select(q => new Point(ToX(q.ts, w2), ToY(q.soc, 100, h2))), B("Lime"), 2));
            }
            else
            {
                SocNote.Text = "☀ Solar-only site — no battery";
            }
        }
    }
}
