/*
 * Cloud connection settings; CustomerId is nullable, so it may be absent.
 */
namespace PrintServer.Cloud
{

  public interface ICloudConfig
  {
    int? CustomerId { get; set; }
    string PublicKey { get; set; }
    string TusioServer { get; set; }
  }
}
