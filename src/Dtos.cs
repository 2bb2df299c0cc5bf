/*
 * Positional records hold user, fleet summary and telemetry data. Latest has the fields posted in
 * the sample ingest payload, plus batt_kw.
 */
namespace LanteZa;

public record MeResp(UserInfo user);
public record UserInfo(string name, string email, string role, string org, bool ai);

public record Summary(
    double power_kw,
    int sites_total,
    int sites_online,
    int active_alerts,
    double avg_soh,
    double cap_dc_mw,
    double ess_mwh,
    double energy_today_mwh,
    double co2_avoided_t);

public record Latest(
    double ac_kw,
    double load_kw,
    double soc,
    double batt_kw,
    double batt_temp,
    double soh,
    double pr);
