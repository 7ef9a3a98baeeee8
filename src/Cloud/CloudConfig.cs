/*
 * Serializable holder for one customer's cloud connection settings; ToString shows only the
 * customer id and the Tusio server.
 */
namespace PrintServer.Cloud;

[Serializable]
public class CloudConfig : ICloudConfig
{
    public int? CustomerId { get; set; }

    public string? PublicKey { get; set; }

    public string? TusioServer { get; set; }

    public string? ParseEndpoint { get; set; }

    public string? ApiEndpoint { get; set; }

    public override String ToString()
    {
        return $"Cloud config for customer: {CustomerId} Tusio: {TusioServer}";
    }
}
