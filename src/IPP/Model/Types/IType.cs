/*
 * An encodable IPP value with its tag and length; GetValue is dynamic, so its type is only checked
 * at run time.
 */
namespace PrintServer.IPP.Model.Types
{

  public interface IType : IEncode
  {
    int GetValueTag();

    int GetLength();

    dynamic GetValue();
  }
}
