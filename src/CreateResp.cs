namespace LanteZa;
// For site registration.
public record CreateResp(bool ok, int id, string token, string ingest_url);
