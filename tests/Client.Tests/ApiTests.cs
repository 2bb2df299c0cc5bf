using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using LanteZa;
using Xunit;

namespace Client.Tests;

// Starts the backend stand-in in this process on a free loopback port and points Api at it before
// Api is first used.
public class Backend
{
    public Backend()
    {
        // Binding to port 0 makes the OS choose a free port; the listener is stopped at once so
        // the backend can bind that port.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}";
        free.Stop();
        Environment.SetEnvironmentVariable("API_BASE", url + "/api/operate");
        var main = Assembly.Load("Backend").EntryPoint!;
        // The entry point runs on a background task because it blocks in app.Run; --urls binds the
        // chosen port, and --contentRoot points at the test output folder so the operator account
        // in appsettings.json is found there.
        _ = Task.Run(() => main.Invoke(null, new object[] { new[] { "--urls", url, "--contentRoot", AppContext.BaseDirectory } }));
        using var http = new HttpClient();
        // Polls for about ten seconds. GetAsync throws only when it cannot connect, so the 401
        // that "me" gives without a session still counts as started.
        for (var i = 0; i < 100; i++)
        {
            try { http.GetAsync(url + "/api/operate/me").Wait(); return; }
            catch { Thread.Sleep(100); }
        }
        throw new TimeoutException("The backend stand-in did not start.");
    }
}

// Api holds one session for the whole process, so these run one after another in one class.
public class ApiTests : IClassFixture<Backend>
{
    /// <summary>
    /// This client never signs in and so carries no sid cookie, which means ingest is exercised
    /// with the site token alone.
    /// </summary>
    static readonly HttpClient Device = new();

    // Each test signs in itself, so none rests on another's order.
    static async Task SignIn() => Assert.True(await Api.Login("operator@example.com", "change-me"));

    static async Task<(string name, CreateResp site)> NewSite()
    {
        // The random eight-character suffix keeps names unique across tests sharing one backend,
        // so a lookup by name that uses Single finds only this test's site.
        var name = "Site " + Guid.NewGuid().ToString("N")[..8];
        var site = await Api.CreateSite(new { name, location = "Tabuk", kind = "Solar + BESS", dc_mw = 12.5, bess_mwh = 20.0 });
        return (name, site!);
    }

    // The device's part: AddSiteWindow's example request, posted to the ingest_url.
    static Task<HttpResponseMessage> Post(CreateResp site, double ac_kw = 1200, double soc = 72, double batt_temp = 31, double pr = 0.8) =>
        Device.PostAsJsonAsync(site.ingest_url, new { site.token, ac_kw, load_kw = 800, soc, batt_temp, soh = 97, pr });

    [Fact]
    public async Task SignInChecksThePasswordAndBindsTheOperator()
    {
        Assert.False(await Api.Login("operator@example.com", "wrong"));
        await SignIn();
        var me = (await Api.Me())!;
        Assert.Equal("Demo Operator", me.user.name);
        Assert.Equal("Demo Energy", me.user.org);
        Assert.True(me.user.ai);
    }

    [Fact]
    public async Task AddSiteGivesATokenThatTheIngestUrlTakes()
    {
        await SignIn();
        var (_, site) = await NewSite();
        Assert.True(site.ok);
        Assert.True(site.id > 0);
        Assert.NotEmpty(site.token);
        Assert.Equal(HttpStatusCode.OK, (await Post(site)).StatusCode);
        Assert.Null(await Api.CreateSite(new { name = " ", location = "", kind = "Solar + BESS", dc_mw = 1.0, bess_mwh = 0.0 }));
        // A device whose token no site holds is turned away.
        var stranger = await Device.PostAsJsonAsync(site.ingest_url, new { token = "unknown", ac_kw = 1 });
        Assert.Equal(HttpStatusCode.Unauthorized, stranger.StatusCode);
    }

    [Fact]
    public async Task FleetShowsFiguresFromTheReadings()
    {
        await SignIn();
        // Earlier tests' sites are still online and counted, so the checks below are taken
        // relative to this snapshot.
        var before = (await Api.GetSummary())!;
        var (name, site) = await NewSite();
        await Post(site);
        // A hot battery raises one critical alert, however many hot readings follow while it is open.
        await Post(site, ac_kw: 900, soc: 65, batt_temp: 47);
        await Post(site, ac_kw: 900, soc: 65, batt_temp: 48);

        var summary = (await Api.GetSummary())!;
        // The first reading's 1200 kW is replaced by the latest one's 900, so fleet power grows by
        // 900.
        Assert.Equal(before.power_kw + 900, summary.power_kw, 6);
        Assert.Equal(before.sites_online + 1, summary.sites_online);
        var row = (await Api.GetSites())!.sites.Single(s => s.name == name);
        Assert.Equal("online", row.status);
        Assert.Equal(65, row.latest.soc);
        Assert.Equal(97, row.soh);
        // The 31 °C reading raises nothing, the 47 °C one raises the alert, and the 48 °C one is
        // suppressed while it is open, so the message shows 47.0.
        var alert = Assert.Single((await Api.GetAlerts())!.alerts, a => a.site_name == name);
        Assert.Equal("critical", alert.severity);
        Assert.Contains("47.0", alert.message);
        Assert.Equal(0, alert.acked);
    }

    [Fact]
    public async Task AcknowledgedAlertComesBackAckedAndLeavesTheCount()
    {
        await SignIn();
        var (name, site) = await NewSite();
        // Only the temperature crosses a threshold here, so exactly one alert exists for this
        // site.
        await Post(site, batt_temp: 50);
        var alert = (await Api.GetAlerts())!.alerts.Single(a => a.site_name == name);
        var before = (await Api.GetSummary())!.active_alerts;

        await Api.AckAlert(alert.id);

        Assert.Equal(1, (await Api.GetAlerts())!.alerts.Single(a => a.id == alert.id).acked);
        // active_alerts counts only unacknowledged alerts, so the acknowledgement takes exactly
        // one off.
        Assert.Equal(before - 1, (await Api.GetSummary())!.active_alerts);
    }

    [Fact]
    public async Task SiteDetailBindsTheTokenAndTheSeriesOldestFirst()
    {
        await SignIn();
        var (_, site) = await NewSite();
        await Post(site, ac_kw: 100);
        await Post(site, ac_kw: 200);

        var detail = (await Api.GetSiteDetail(site.id))!;
        Assert.Equal(site.token, detail.site.token);
        Assert.Equal(200, detail.latest.ac_kw);
        Assert.Equal("online", detail.status);
        var series = (await Api.GetSeries(site.id, 24))!.series;
        // The series keeps the order in which readings were posted, and the 24-hour window covers
        // both.
        Assert.Equal(new[] { 100.0, 200.0 }, series.Select(p => p.ac_kw));
        Assert.True(series[0].ts <= series[1].ts);
        // An unknown site reads as null rather than throwing into the window.
        Assert.Null(await Api.GetSiteDetail(int.MaxValue));
    }

    [Fact]
    public async Task AnalyticsAndInsightsBindTheFleetAndSiteFigures()
    {
        await SignIn();
        var (name, site) = await NewSite();
        // This second site gets no readings, so its figures over the 24-hour window have nothing
        // to average.
        var (quiet, _) = await NewSite();
        await Post(site, pr: 0.9, batt_temp: 46);
        await Post(site, pr: 0.7, batt_temp: 40);

        var an = (await Api.GetAnalytics())!;
        Assert.Equal(an.sites.Count, an.n_sites);
        Assert.NotNull(an.avg_pr);
        // The 46 °C reading crosses the 45 °C limit, so at least one critical alert is open.
        Assert.True(an.alerts.critical >= 1);
        var row = an.sites.Single(s => s.name == name);
        // The PR is the mean of 0.9 and 0.7; the maximum temperature comes from the first reading.
        Assert.Equal(0.8, row.pr_24h!.Value, 6);
        Assert.Equal(46, row.max_temp_24h);
        Assert.Equal(97, row.soh);
        // A site with no reading yet binds its windowed figures as null.
        Assert.Null(an.sites.Single(s => s.name == quiet).pr_24h);

        var insights = (await Api.GetInsights())!;
        Assert.Equal("auto", insights.source);
        Assert.NotEmpty(insights.summary);
        // The cooling tip formats the maximum temperature with one decimal, giving "46.0".
        Assert.Contains(insights.suggestions, s => s.Contains(name) && s.Contains("46.0"));
    }

    [Fact]
    public async Task AskAnswersWithTheNamedSitesFigures()
    {
        await SignIn();
        var (name, site) = await NewSite();
        await Post(site, ac_kw: 1234, soc: 55);

        // The question contains the unique site name, so the answer is about that site rather than
        // the fleet.
        var answer = await Api.Ask($"How is {name} doing?");

        Assert.Contains(name, answer);
        // ac_kw is formatted with no decimals and soc the same way, giving "1234 kW" and "SoC 55".
        Assert.Contains("1234 kW", answer);
        Assert.Contains("SoC 55", answer);
    }

    [Fact]
    public async Task ExportHoldsTheSiteAndItsReadings()
    {
        await SignIn();
        var (name, site) = await NewSite();
        await Post(site);

        using var doc = JsonDocument.Parse((await Api.ExportBytes())!);

        // One post gives exactly one reading in the export.
        Assert.Contains(doc.RootElement.GetProperty("sites").EnumerateArray(),
            s => s.GetProperty("name").GetString() == name && s.GetProperty("readings").GetArrayLength() == 1);
    }

    [Fact]
    public async Task SignOutEndsTheSession()
    {
        await SignIn();
        Assert.NotNull(await Api.Me());

        await Api.Logout();

        Assert.Null(await Api.Me());
        // Without a session, the test expects Me to give null and Ask to give this fixed message.
        Assert.Equal("The AI analyser is unavailable right now.", await Api.Ask("How is the fleet?"));
    }
}
