/*
 * Turns encoded bytes into T; out makes T covariant for reference types.
 */
namespace PrintServer.IPP
{

  public interface IIppParser<out T>
  {

    T Parse(byte[] encoded);
  }
}
