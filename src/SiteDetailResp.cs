/*
 * Holds the single-site detail response that GetSiteDetail deserializes.
 */
namespace LanteZa;
public record SiteDetailResp(SiteFull site, Latest latest, string status);
