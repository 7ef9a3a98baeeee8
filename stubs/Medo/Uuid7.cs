// Stand-in for the Medo.Uuid7 package, which the package registry here does not serve: only the
// members the project calls, over the runtime's own UUID version 7.
namespace Medo;

public readonly struct Uuid7
{
    private readonly Guid _guid;

    private Uuid7(Guid guid)
    {
        _guid = guid;
    }

    public static Uuid7 NewUuid7() => new(Guid.CreateVersion7());

    public override string ToString() => _guid.ToString();
}
