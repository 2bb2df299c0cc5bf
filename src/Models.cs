/*
 * Immutable records carrying fleet data: per-site readings roll up into one Analytics result,
 * alongside text insights, question answers and full site settings.
 */
using System.Collections.Generic;

namespace LanteZa {
    /// <summary>
    /// Nullable readings may be missing for a site, while degradation and today's energy always
    /// hold a number.
    /// </summary>
    public record AnSite(string name, string location, string kind, string status, double? pr_24h,
                         double? soh, double? max_temp_24h, double? avg_kw_24h, double degradation_7d, double energy_today_mwh);

    /// <summary>
    /// The sites list holds the AnSite rows behind these fleet totals.
    /// </summary>
    public record Analytics(int n_sites, double? avg_pr, double? avg_soh, double avg_degradation_7d,
                            double energy_today_mwh, double co2_today_t, PrRef worst_pr, PrRef best_pr,
                            AlertCounts alerts, List<AnSite> sites);

    public record Insights(string summary, List<string> suggestions, string source);
    public record AskResp(string answer, string source);
    public record SiteFull(int id, string name, string location, string kind,
                           double dc_kw, double bess_kwh, double soh, string token);
}
