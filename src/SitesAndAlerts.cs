/*
 * Immutable positional records hold site and alert data, plus wrappers for their lists; each
 * property takes its parameter's exact lowercase or snake_case name.
 */
using System.Collections.Generic;

namespace LanteZa;

/* ---- JSON types ---- */
public record Site(int id, string name, string location, string kind,
                   double dc_kw, double bess_kwh, double soh, string status,
                   Latest latest);

public record SitesResp(List<Site> sites);

/// <summary>
/// ts is a double and acked an int rather than a bool.
/// </summary>
public record AlertItem(int id, string site_name, string severity,
                        string message, double ts, int acked);

public record AlertsResp(List<AlertItem> alerts);

public record PrRef(string site, double pr);

/// <summary>
/// Holds three integer tallies, one for each named severity.
/// </summary>
public record AlertCounts(int critical, int warning, int info);
