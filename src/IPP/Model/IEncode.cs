/*
 * Common contract for IPP model parts that serialize themselves to a byte array.
 */
namespace PrintServer.IPP.Model
{

  public interface IEncode
  {
    byte[] Encode();
  }
}
