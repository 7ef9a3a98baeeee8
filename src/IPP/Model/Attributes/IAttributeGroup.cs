/*
 * An encodable IPP attribute group with a group tag, whose attributes are found and removed by
 * name.
 */
namespace PrintServer.IPP.Model.Attributes
{

  public interface IAttributeGroup : IEncode
  {

    int GetGroupTag();

    /// <summary>
    /// Returns the group, so additions can be chained.
    /// </summary>
    IAttributeGroup AddAttribute(IAttribute attribute);

    IAttribute FindAttribute(string name);

    IAttribute RemoveAttribute(string name);

    int Length();
  }
}
