/*
 * Unsupported attribute group; GetGroupTag returns its fixed tag, 5.
 */
namespace PrintServer.IPP.Model.Attributes;

public class UnsupportedAttributesGroup : AbstractAttributeGroup
{
    internal const int TAG = 5;

    public override int GetGroupTag()
    {
        return TAG;
    }
}
