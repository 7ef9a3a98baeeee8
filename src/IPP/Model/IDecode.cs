/*
 * Decodes a byte array into T; out makes T covariant.
 */
namespace PrintServer.IPP.Model
{

  public interface IDecode<out T>
  {
    T Decode(byte[] encoded);
  }
}
