/*
 * Holds the list of samples that GetSeries deserializes.
 */
using System.Collections.Generic;

namespace LanteZa;
public record SeriesResp(List<SeriesPoint> series);
