/*
 * Encodes a collection-valued IPP attribute following RFC 3382. Each value is framed by a
 * begCollection record and an endCollection record, with its member entries encoded in between.
 * Only the first value carries the attribute name. Merging is refused.
 */
using PrintServer.IPP.Model.Types;
using SignedShort = PrintServer.IPP.Model.Types.SignedShort;
using String = PrintServer.IPP.Model.Types.String;

namespace PrintServer.IPP.Model.Attributes;

public class CollectionAttribute : IAttribute, IEncode
{
    public CollectionAttribute(string name, List<IType>? types)
    {
        Name = name;
        Types = types;
    }

    public string Name { get; }
    public List<IType>? Types { get; }

    public byte[] Encode()
    {
        // https://www.ietf.org/rfc/rfc3382.txt
        // 3.4.2 Encoding of begCollection

        var buffer = new List<byte>();
        // A value that is not a Collection, or has no members, still produces a begin and an end
        // record with nothing between them.
        foreach (var a in Types!.Select(static (v, i) => new { Value = v as Collection, Index = i }))
        {
            buffer.Add(Convert.ToByte(GetValueTag()));

            // Only the first value is named

            if (a.Index == 0)
            {
                buffer.AddRange(SignedShort.AbstractSignedShort._Encode(Name.Length));
                buffer.AddRange(String.AbstractString._Encode(Name));
            }
            else
            {
                // Name length 0 marks an additional value of the same attribute.
                buffer.AddRange(SignedShort.AbstractSignedShort._Encode(0));
            }
            // Collection type has no value

            buffer.AddRange(SignedShort.AbstractSignedShort._Encode(0));
            // Member entries encode themselves, in list order, between the begin and end records.
            if (a.Value?.Value != null)
            {
                foreach (var entry in a.Value.Value)
                {
                    buffer.AddRange(entry.Encode());
                }
            }

            // Encode endCollection

            buffer.Add(Convert.ToByte((int)DelimiterTag.END_COLLECTION));
            // The end record has an empty name and an empty value. An empty first value of
            // "media-col" therefore encodes as begin tag, 9, "media-col", 0, end tag, 0, 0.
            buffer.AddRange(SignedShort.AbstractSignedShort._Encode(0));
            buffer.AddRange(SignedShort.AbstractSignedShort._Encode(0));
        }

        return buffer.ToArray();
    }

    /// <summary>
    /// The tag is the begCollection delimiter, whatever the values hold.
    /// </summary>
    public int GetValueTag()
    {
        return (int)DelimiterTag.BEG_COLLECTION;
    }

    public void Merge(IAttribute attribute)
    {
        // Always throws, so all values of a collection attribute must be supplied at construction.
        throw new NotSupportedException("Collection attributes cannot be merged");
    }
}
