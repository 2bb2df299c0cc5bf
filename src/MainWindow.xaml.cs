/*
 * Drives the main dashboard window. On load it fetches the signed-in user, then fills the fleet
 * tab with KPI cards, a site list and an alert list from Api calls, turning raw numbers into
 * formatted strings and theme brushes held in small view-model records. The analytics tab is
 * fetched the first time it is shown, and from then on _anLoaded makes every full refresh reload
 * it as well. Button handlers ask a question, acknowledge an alert, open site-detail or add-site
 * dialogs, export data to a file and sign out; acknowledging and adding reload only the fleet
 * data.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace LanteZa;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set on the first visit to the analytics tab and never cleared, so LoadAll skips analytics
    /// until the user has opened that tab once.
    /// </summary>
    bool _anLoaded;

    public MainWindow()
    {
        InitializeComponent();
        // Styles the fleet tab as selected before any click, matching the state ShowFleet
        // produces.
        UpdateTabStyles(true);
        // Loading waits for Loaded because a constructor cannot await; the async handler keeps the
        // UI thread free while requests run.
        Loaded += async (_, _) => await LoadAll();
    }

    /// <summary>
    /// The cast assumes each key passed here names a Brush in the application resources.
    /// </summary>
    static Brush B(string key) => (Brush)Application.Current.Resources[key];

    async Task LoadAll()
    {
        var me = await Api.Me();
        if (me?.user != null) OrgName.Text = $"{me.user.org}  ·  {me.user.name}";
        await LoadFleet();
        if (_anLoaded) await LoadAnalytics();
        LastUpd.Text = "updated " + DateTime.Now.ToString("HH:mm:ss");
    }

    async Task LoadFleet()
    {
        var s = await Api.GetSummary();
        var kpis = new List<KpiVm>();
        if (s != null)
        {
            // Kilowatts become megawatts with two decimals, e.g. 2345 kW gives "2.35" MW.
            kpis.Add(new KpiVm("Live power", (s.power_kw / 1000.0).ToString("0.00"), "MW", B("Emerald")));
            kpis.Add(new KpiVm("Sites online", $"{s.sites_online} / {s.sites_total}", "", B("Text")));
            kpis.Add(new KpiVm("Active alerts", s.active_alerts.ToString(), "", s.active_alerts > 0 ? B("Amber") : B("Text")));
            kpis.Add(new KpiVm("Avg SoH", s.avg_soh.ToString("0.0"), "%", B("Text")));
            kpis.Add(new KpiVm("Energy today", s.energy_today_mwh.ToString("0.0"), "MWh", B("Text")));
            kpis.Add(new KpiVm("CO₂ avoided", s.co2_avoided_t.ToString("0.0"), "t", B("Text")));
        }
        // Assigned even when the summary is null, so the cards are emptied rather than left stale.
        KpiFleet.ItemsSource = kpis;

        var sites = await Api.GetSites();
        var siteVms = new List<SiteVm>();
        if (sites?.sites != null)
        {
            foreach (var site in sites.sites)
            {
                // The SoC suffix appears only for sites with battery capacity and a latest
                // reading, e.g. soc 72.4 gives " · SoC 72%".
                var bessPart = site.bess_kwh > 0 && site.latest != null ? $" · SoC {site.latest.soc:0}%" : "";
                siteVms.Add(new SiteVm(
                    site.id,
                    site.status == "online" ? B("Emerald") : B("Muted2"),
                    site.name,
                    $"{site.location} · {site.kind} · {site.dc_kw / 1000.0:0.0} MW{bessPart}",
                    (site.latest?.ac_kw ?? 0).ToString("0") + " kW",
                    $"SoH {site.soh:0.0}%"));
            }
        }
        SitesList.ItemsSource = siteVms;

        var alerts = await Api.GetAlerts();
        var alertVms = new List<AlertVm>();
        if (alerts?.alerts != null)
        {
            foreach (var a in alerts.alerts)
            {
                // Any severity other than critical or warning gets the Emerald brush.
                Brush sev = a.severity switch { "critical" => B("Red"), "warning" => B("Amber"), _ => B("Emerald") };
                alertVms.Add(new AlertVm(sev, a.site_name, a.message, Ago(a.ts), a.id,
                    a.acked == 0 ? Visibility.Visible : Visibility.Collapsed));
            }
        }
        AlertsList.ItemsSource = alertVms;
    }

    async Task LoadAnalytics()
    {
        var an = await Api.GetAnalytics();
        var kpis = new List<KpiVm>();
        if (an != null)
        {
            kpis.Add(new KpiVm("Avg perf. ratio", an.avg_pr?.ToString("0.00") ?? "–", "", B("Emerald")));
            kpis.Add(new KpiVm("Avg SoH", an.avg_soh?.ToString("0.0") ?? "–", "%", B("Text")));
            // Degradation is shown with a leading minus sign and turns amber above 0.5, e.g. 0.62
            // gives "−0.62" in amber.
            kpis.Add(new KpiVm("7-day degradation", "−" + an.avg_degradation_7d.ToString("0.00"), "%",
                an.avg_degradation_7d > 0.5 ? B("Amber") : B("Text")));
            kpis.Add(new KpiVm("Energy today", an.energy_today_mwh.ToString("0.0"), "MWh", B("Text")));
            kpis.Add(new KpiVm("CO₂ today", an.co2_today_t.ToString("0.0"), "t", B("Text")));
            // Open alerts sums all three severities, but only a critical count above zero turns
            // the card amber.
            var totalAlerts = an.alerts.critical + an.alerts.warning + an.alerts.info;
            kpis.Add(new KpiVm("Open alerts", totalAlerts.ToString(), "", an.alerts.critical > 0 ? B("Amber") : B("Text")));

            var vms = new List<AnVm>();
            foreach (var s in an.sites)
                vms.Add(new AnVm(s.name, s.location + " · " + s.kind,
                    s.pr_24h?.ToString("0.00") ?? "–", s.soh?.ToString("0.0") ?? "–",
                    s.max_temp_24h?.ToString("0.0") ?? "–",
                    (s.max_temp_24h ?? 0) >= 44 ? B("Amber") : B("Text")));
            // Unlike the KPI list, this list is replaced only when analytics came back, so a
            // failed fetch leaves the previous rows.
            AnSitesList.ItemsSource = vms;
        }
        KpiAn.ItemsSource = kpis;

        var ins = await Api.GetInsights();
        if (ins != null)
        {
            AiSource.Text = ins.source == "fugu" ? "AI powered" : "auto";
            AiSummary.Text = ins.summary;
            AiSuggestions.ItemsSource = ins.suggestions;
        }
    }

    async void Ask_Click(object sender, RoutedEventArgs e)
    {
        var q = AskBox.Text.Trim();
        if (q.Length == 0) return;
        // The placeholder stays visible until Api.Ask returns and overwrites it.
        AskAnswer.Text = "Thinking…";
        AskAnswer.Text = await Api.Ask(q);
    }

    async void Ack_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens unless the button's Tag holds an int alert id.
        if (sender is Button btn && btn.Tag is int id)
        {
            await Api.AckAlert(id);
            await LoadFleet();
        }
    }

    async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAll();

    void Site_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is int id)
        {
            // Falls back to "Site" when the clicked element's DataContext is not a SiteVm.
            var name = (fe.DataContext as SiteVm)?.Name ?? "Site";
            var detail = new SiteDetailWindow(id, name) { Owner = this };
            detail.ShowDialog();
        }
    }

    async void AddSite_Click(object sender, RoutedEventArgs e)
    {
        var add = new AddSiteWindow { Owner = this };
        add.ShowDialog();
        // Reloads only when the dialog reports that a site was created.
        if (add.Created) await LoadFleet();
    }

    async void Export_Click(object sender, RoutedEventArgs e)
    {
        var bytes = await Api.ExportBytes();
        if (bytes == null) { MessageBox.Show("Could not export your data."); return; }
        var dl = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        // Uses Downloads under the user profile if it exists, otherwise the temp folder; the fixed
        // file name means each export overwrites the last.
        var path = Path.Combine(Directory.Exists(dl) ? dl : Path.GetTempPath(), "zalralia-export.json");
        try
        {
            await File.WriteAllBytesAsync(path, bytes);
            // Any exception from writing the file or launching Explorer lands in the catch, which
            // shows the path instead.
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
        }
        catch { MessageBox.Show("Export saved to:\n" + path); }
    }

    async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        await Api.Logout();
        new LoginWindow().Show();
        Close();
    }

    void ShowFleet(object sender, RoutedEventArgs e)
    {
        FleetView.Visibility = Visibility.Visible;
        AnalyticsView.Visibility = Visibility.Collapsed;
        UpdateTabStyles(true);
    }

    async void ShowAnalytics(object sender, RoutedEventArgs e)
    {
        FleetView.Visibility = Visibility.Collapsed;
        AnalyticsView.Visibility = Visibility.Visible;
        UpdateTabStyles(false);
        // The flag is set before awaiting, so switching tabs again during the load does not start
        // a second one.
        if (!_anLoaded) { _anLoaded = true; await LoadAnalytics(); }
    }

    void UpdateTabStyles(bool fleet)
    {
        FleetTab.Foreground = fleet ? B("Emerald") : B("Muted");
        AnTab.Foreground = fleet ? B("Muted") : B("Emerald");
    }

    static string Ago(double ts)
    {
        // Integer division truncates each unit, e.g. a difference of 7300 seconds gives 7300 /
        // 3600 = 2, so "2h ago".
        var d = (int)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - ts);
        if (d < 60) return d + "s ago";
        if (d < 3600) return d / 60 + "m ago";
        if (d < 86400) return d / 3600 + "h ago";
        return d / 86400 + "d ago";
    }

    record KpiVm(string Label, string Value, string Unit, Brush Accent);
    record SiteVm(int Id, Brush Dot, string Name, string Meta, string Power, string Soh);
    record AlertVm(Brush Bar, string Site, string Msg, string When, int Id, Visibility AckVis);
    record AnVm(string Name, string Meta, string Pr, string Soh, string Temp, Brush TempBrush);
}
