/*
 * A named, encodable IPP attribute holding a list of IType values and a value tag.
 */
using PrintServer.IPP.Model.Types;
using System.Collections.Generic;

namespace PrintServer.IPP.Model.Attributes
{

  public interface IAttribute : IEncode
  {
    string Name { get; }

    List<IType> Types { get; }


    int GetValueTag();

    void Merge(IAttribute attribute);
  }
}
