/*
 * Encodes a named IPP attribute with one or more values into the attribute layout of RFC 2910
 * section 3.1.5. Each value becomes its own record of value tag, name length, name, value length
 * and value bytes. Only the first record carries the name. Merge appends the values of a
 * same-named attribute so they encode together.
 */
using System.Text;
using PrintServer.IPP.Model.Types;
using SignedShort = PrintServer.IPP.Model.Types.SignedShort;

namespace PrintServer.IPP.Model.Attributes;

public class Attribute : IAttribute, IEncode
{
    public string Name { get; }
    public List<IType>? Types { get; }

    public Attribute(string name, List<IType>? types)
    {
        Name = name;
        Types = types;
    }

    public byte[] Encode()
    {
        // https://www.ietf.org/rfc/rfc2910.txt  => 3.1.5 Attribute
        // Each attribute consists of an attribute name, an attribute value and an OPTIONAL
        // value tag containing the type of the attribute value. 

        string name = Name;
        var buffer = new List<byte>();

        // Types must not be null; an empty list yields an empty array.
        foreach (var type in Types!)
        {
            buffer.Add(Convert.ToByte(GetValueTag()));                  // value-tag
            var nameLength = SignedShort.AbstractSignedShort._Encode(name.Length);
            buffer.AddRange(nameLength);                                // name-length
            buffer.AddRange(Encoding.UTF8.GetBytes(name));              // name
            var typeLength = SignedShort.AbstractSignedShort._Encode(type.GetLength());
            buffer.AddRange(typeLength);                                // value-length
            buffer.AddRange(type.Encode());
            // Clearing the name turns each later value into an additional value with name length
            // 0. For example, two values for "sides" give one record with name length 5 and
            // "sides", then one with name length 0 and no name bytes.
            name = "";
        }

        return buffer.ToArray();
    }

    /// <summary>
    /// Every value is written with the first value's tag; an empty Types list throws here.
    /// </summary>
    public int GetValueTag()
    {
        return Types![0].GetValueTag();
    }

    public void Merge(IAttribute attribute)
    {
        if (attribute.Name != Name)
        {
            throw new Exception($"Attributes with different names cannot be merged ({attribute.Name} <> {Name})");
        }

        // Appends the other attribute's values after the existing ones; nothing is added when this
        // attribute's Types is null.
        Types?.AddRange(attribute.Types!);
    }
}
