/*
 * Operation attribute group; GetGroupTag returns its fixed tag, 1.
 */
namespace PrintServer.IPP.Model.Attributes;

public class OperationsAttributesGroup : AbstractAttributeGroup
{
    internal const int TAG = 1;

    public override int GetGroupTag()
    {
        return TAG;
    }
}
