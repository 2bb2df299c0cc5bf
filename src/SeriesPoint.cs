/*
 * One timestamped sample of numeric readings for a site's series.
 */
namespace LanteZa;
public record SeriesPoint(double ts, double ac_kw, double load_kw, double soc, double batt_kw, double batt_temp);
