using ALTEVEL.Core.Models.Domain.Entity;
using ALTEVEL.Core.Models.Infrastructure;

namespace ALTEVEL.Core.Models
{
    /// <summary>
    /// The DoH key request to the system NOC: the caller's data plus the key, its secret and the
    /// machine's product UUID.
    /// </summary>
    public static class DohKeyInitConnection
    {
        public static Task<NocResponse> GetAsync(DohKey key, string address, int port, string secret, string data, string productUuid, CancellationToken cancellationToken = default)
        {
            var body = data
                + ",tenant_name=" + Uri.EscapeDataString(key.TenantName ?? string.Empty)
                + ",doh_id=" + key.DohId
                + ",doh_uuid=" + Uri.EscapeDataString(key.DohUuid)
                + ",secret=" + Uri.EscapeDataString(secret)
                + ",product_uuid=" + Uri.EscapeDataString(productUuid);
            return NocRequest.PostAsync(address, port, body, cancellationToken);
        }
    }
}
