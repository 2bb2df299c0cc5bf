// Stand-in for the operator backend that the client's Api talks to; not the real service. It keeps
// everything in memory: one operator account (appsettings.json), the sites added through the client,
// the readings their devices post to the ingest route, the alerts those readings raise, and every
// figure the client shows, computed from those readings.
using System.Security.Cryptography;

var app = WebApplication.CreateBuilder(args).Build();
var op = app.Configuration.GetSection("Operator");
var sessions = new HashSet<string>();
var sites = new List<SiteRec>();
var alerts = new List<AlertRec>();
// Tonnes of CO₂ that one MWh of solar generation keeps off the grid.
const double GridFactor = 0.4;

// One request at a time, so no handler reads the lists while another one writes them.
var gate = new SemaphoreSlim(1);
app.Use(async (ctx, next) => { await gate.WaitAsync(); try { await next(); } finally { gate.Release(); } });

var api = app.MapGroup("/api/operate");

api.MapPost("auth/login", (LoginReq req, HttpContext ctx) =>
{
    if (!string.Equals(req.email, op["email"], StringComparison.OrdinalIgnoreCase) || req.password != op["password"])
        return Results.Unauthorized();
    var sid = NewToken();
    sessions.Add(sid);
    ctx.Response.Cookies.Append("sid", sid, new CookieOptions { HttpOnly = true });
    return Results.Ok(new { ok = true });
});

// Devices post here with their site's token instead of a session.
api.MapPost("ingest", (IngestReq r) =>
{
    var site = sites.FirstOrDefault(s => s.token == r.token);
    if (site is null) return Results.Unauthorized();
    site.readings.Add(new Reading(Now(), r.ac_kw, r.load_kw, r.soc, r.batt_kw, r.batt_temp, r.soh, r.pr));
    site.soh = r.soh;
    if (r.batt_temp >= 45) Raise(site, "temp", "critical", $"Battery temperature at {r.batt_temp:0.0} °C");
    if (site.bess_kwh > 0 && r.soc <= 10) Raise(site, "soc", "warning", $"State of charge down to {r.soc:0} %");
    if (r.pr < 0.7) Raise(site, "pr", "info", $"Performance ratio at {r.pr:0.00}, below 0.70");
    return Results.Ok(new { ok = true });
});

var authed = api.MapGroup("").AddEndpointFilter(async (ctx, next) =>
    ctx.HttpContext.Request.Cookies.TryGetValue("sid", out var sid) && sessions.Contains(sid) ? await next(ctx) : Results.Unauthorized());

authed.MapPost("auth/logout", (HttpContext ctx) =>
{
    sessions.Remove(ctx.Request.Cookies["sid"]!);
    ctx.Response.Cookies.Delete("sid");
    return Results.Ok(new { ok = true });
});

authed.MapGet("me", () => new
{
    user = new { name = op["name"], email = op["email"], role = op["role"], org = op["org"], ai = op.GetValue<bool>("ai") }
});

authed.MapPost("sites", (NewSite n, HttpRequest req) =>
{
    if (string.IsNullOrWhiteSpace(n.name)) return Results.BadRequest(new { error = "Site name is required." });
    var site = new SiteRec(sites.Count + 1, n.name.Trim(), n.location ?? "", n.kind ?? "", n.dc_mw * 1000, n.bess_mwh * 1000, NewToken());
    sites.Add(site);
    return Results.Ok(new { ok = true, site.id, site.token, ingest_url = $"{req.Scheme}://{req.Host}{req.PathBase}/api/operate/ingest" });
});

authed.MapGet("sites", () => new
{
    sites = sites.Select(s => new { s.id, s.name, s.location, s.kind, s.dc_kw, s.bess_kwh, s.soh, status = Status(s), latest = s.Latest })
});

authed.MapGet("sites/{id:int}", (int id) => sites.FirstOrDefault(s => s.id == id) is { } s
    ? Results.Ok(new { site = new { s.id, s.name, s.location, s.kind, s.dc_kw, s.bess_kwh, s.soh, s.token }, latest = s.Latest, status = Status(s) })
    : Results.NotFound());

authed.MapGet("sites/{id:int}/series", (int id, int hours) => sites.FirstOrDefault(s => s.id == id) is { } s
    ? Results.Ok(new { series = Since(s, Now() - hours * 3600.0) })
    : Results.NotFound());

authed.MapGet("alerts", () => new { alerts = AlertRows() });

authed.MapPost("alerts/{id:int}/ack", (int id) =>
{
    var a = alerts.FirstOrDefault(x => x.id == id);
    if (a is null) return Results.NotFound();
    a.acked = 1;
    return Results.Ok(new { ok = true });
});

authed.MapGet("summary", () =>
{
    var online = Online();
    var energy = sites.Sum(EnergyToday);
    return new
    {
        power_kw = online.Sum(s => s.Latest!.ac_kw),
        sites_total = sites.Count,
        sites_online = online.Count,
        active_alerts = alerts.Count(a => a.acked == 0),
        avg_soh = sites.Count > 0 ? sites.Average(s => s.soh) : 0,
        cap_dc_mw = sites.Sum(s => s.dc_kw) / 1000,
        ess_mwh = sites.Sum(s => s.bess_kwh) / 1000,
        energy_today_mwh = energy,
        co2_avoided_t = energy * GridFactor,
    };
});

authed.MapGet("analytics", () =>
{
    var st = sites.Select(Stats).ToList();
    var byPr = st.Where(x => x.pr_24h != null).OrderBy(x => x.pr_24h).ToList();
    var energy = st.Sum(x => x.energy_today_mwh);
    return new
    {
        n_sites = st.Count,
        // Averages of nullable figures skip the nulls and are null when no site has one.
        avg_pr = st.Average(x => x.pr_24h),
        avg_soh = st.Average(x => x.soh),
        avg_degradation_7d = st.Count > 0 ? st.Average(x => x.degradation_7d) : 0,
        energy_today_mwh = energy,
        co2_today_t = energy * GridFactor,
        worst_pr = byPr.Count > 0 ? new { site = byPr[0].name, pr = byPr[0].pr_24h } : null,
        best_pr = byPr.Count > 0 ? new { site = byPr[^1].name, pr = byPr[^1].pr_24h } : null,
        alerts = new { critical = OpenAlerts("critical"), warning = OpenAlerts("warning"), info = OpenAlerts("info") },
        sites = st,
    };
});

authed.MapGet("ai/insights", () =>
{
    var st = sites.Select(Stats).ToList();
    var tips = new List<string>();
    foreach (var x in st)
    {
        if (x.max_temp_24h >= 45) tips.Add($"Check the battery cooling at {x.name}: it reached {x.max_temp_24h:0.0} °C in the last 24 h.");
        if (x.pr_24h < 0.7) tips.Add($"Inspect {x.name} for soiling or faults: its performance ratio is {x.pr_24h:0.00}.");
    }
    var critical = OpenAlerts("critical");
    if (critical > 0) tips.Add($"Review the {critical} open critical alert(s).");
    var pr = st.Average(x => x.pr_24h);
    var summary = st.Count == 0
        ? "The fleet has no sites yet: add a site and post its readings to get insights."
        : $"{Online().Count} of {st.Count} sites online, average PR {pr?.ToString("0.00") ?? "–"}, " +
          $"{st.Sum(x => x.energy_today_mwh):0.00} MWh generated today.";
    return new { summary, suggestions = tips, source = "auto" };
});

authed.MapPost("ai/ask", (AskReq q) =>
{
    if (string.IsNullOrWhiteSpace(q.question)) return Results.BadRequest(new { error = "Ask a question." });
    // The longest name found wins, so "North Farm 2" is not taken for "North Farm".
    var site = sites.Where(s => q.question.Contains(s.name, StringComparison.OrdinalIgnoreCase)).MaxBy(s => s.name.Length);
    var online = Online();
    var answer = site is null
        ? $"The fleet has {sites.Count} sites, {online.Count} online, generating {online.Sum(s => s.Latest!.ac_kw):0} kW, " +
          $"with {alerts.Count(a => a.acked == 0)} open alerts."
        : site.Latest is not { } l
            ? $"{site.name} is {Status(site)} and has sent no readings yet."
            : $"{site.name} is {Status(site)}: generating {l.ac_kw:0} kW against a load of {l.load_kw:0} kW, " +
              $"SoC {l.soc:0} %, battery {l.batt_temp:0.0} °C, SoH {l.soh:0.0} %, PR {l.pr:0.00}.";
    return Results.Ok(new { answer, source = "auto" });
});

authed.MapGet("export", () => new
{
    exported_at = Now(),
    sites = sites.Select(s => new { s.id, s.name, s.location, s.kind, s.dc_kw, s.bess_kwh, s.soh, s.readings }),
    alerts = AlertRows(),
});

app.Run();

double Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

// A site is online while its newest reading is under 15 minutes old.
string Status(SiteRec s) => s.Latest is { } l && Now() - l.ts < 15 * 60 ? "online" : "offline";

List<SiteRec> Online() => sites.Where(s => Status(s) == "online").ToList();

List<Reading> Since(SiteRec s, double from) => s.readings.Where(r => r.ts >= from).ToList();

int OpenAlerts(string severity) => alerts.Count(a => a.acked == 0 && a.severity == severity);

IEnumerable<object> AlertRows() => alerts.OrderByDescending(a => a.id)
    .Select(a => new { a.id, site_name = a.site.name, a.severity, a.message, a.ts, a.acked });

// A kind of alert is raised again only once the open one has been acknowledged.
void Raise(SiteRec site, string kind, string severity, string message)
{
    if (alerts.Any(a => a.site.id == site.id && a.kind == kind && a.acked == 0)) return;
    alerts.Add(new AlertRec(alerts.Count + 1, site, kind, severity, message, Now()));
}

// Trapezoids between consecutive readings since UTC midnight: kW × h gives kWh, shown as MWh.
double EnergyToday(SiteRec s)
{
    var r = Since(s, new DateTimeOffset(DateTime.UtcNow.Date).ToUnixTimeSeconds());
    return r.Zip(r.Skip(1), (a, b) => (a.ac_kw + b.ac_kw) / 2 * (b.ts - a.ts) / 3600).Sum() / 1000;
}

SiteStats Stats(SiteRec s)
{
    var day = Since(s, Now() - 24 * 3600);
    var week = Since(s, Now() - 7 * 24 * 3600);
    return new SiteStats(s.name, s.location, s.kind, Status(s),
        day.Average(r => (double?)r.pr), day.LastOrDefault()?.soh, day.Max(r => (double?)r.batt_temp),
        day.Average(r => (double?)r.ac_kw),
        // The oldest SoH of the week less the newest: a positive loss.
        week.Count > 0 ? week[0].soh - week[^1].soh : 0,
        EnergyToday(s));
}

record LoginReq(string email, string password);
record NewSite(string name, string? location, string? kind, double dc_mw, double bess_mwh);
record IngestReq(string token, double ac_kw, double load_kw, double soc, double batt_temp, double soh, double pr, double batt_kw = 0);
record AskReq(string question);
record Reading(double ts, double ac_kw, double load_kw, double soc, double batt_kw, double batt_temp, double soh, double pr);
record SiteStats(string name, string location, string kind, string status, double? pr_24h, double? soh,
                 double? max_temp_24h, double? avg_kw_24h, double degradation_7d, double energy_today_mwh);

record SiteRec(int id, string name, string location, string kind, double dc_kw, double bess_kwh, string token)
{
    public double soh { get; set; } = 100;
    public List<Reading> readings { get; } = new();
    public Reading? Latest => readings.LastOrDefault();
}

record AlertRec(int id, SiteRec site, string kind, string severity, string message, double ts)
{
    public int acked { get; set; }
}
