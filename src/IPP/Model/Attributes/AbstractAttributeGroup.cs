/*
 * Keeps a group's attributes in insertion order and encodes them after the group's tag byte.
 */
namespace PrintServer.IPP.Model.Attributes;

/// <summary>
/// A group of attributes behind its delimiter tag (RFC 8010, 3.1.2).
/// </summary>
public abstract class AbstractAttributeGroup : IAttributeGroup
{
    public List<IAttribute> Attributes { get; } = [];

    public abstract int GetGroupTag();

    public IAttributeGroup AddAttribute(IAttribute attribute)
    {
        Attributes.Add(attribute);
        return this;
    }

    /// <summary>
    /// Returns only the first match, and null when the name is absent despite the non-null return
    /// type.
    /// </summary>
    public IAttribute FindAttribute(string name) => Attributes.FirstOrDefault(attribute => attribute.Name == name)!;

    public IAttribute RemoveAttribute(string name)
    {
        var attribute = FindAttribute(name);
        Attributes.Remove(attribute);
        return attribute;
    }

    public int Length() => Attributes.Count;

    /// <summary>
    /// An empty group encodes as its tag byte alone.
    /// </summary>
    public byte[] Encode() => [(byte)GetGroupTag(), .. Attributes.SelectMany(attribute => attribute.Encode())];
}
