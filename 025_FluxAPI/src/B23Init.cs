/*
 * Thin public wrapper that forwards each call to the inner B::Flux.B23Init held in Q. It wraps
 * returned inner objects again before handing them back.
 */
extern alias B;

namespace Flux.API {

using Flux;
using System.Collections.Immutable;
using B::Flux;

[CS(60021)]
public class B23Init {
    internal readonly B::Flux.B23Init Q;

    public B23Init() {
        Q = new B::Flux.B23Init();
    }

    protected internal B23Init(B::Flux.B23Init q) {
        Q = q;
    }

    /// <summary>
    /// Null stays null, so InitializeTools can pass a null result straight through.
    /// </summary>
    internal static B23Init Wrap(B::Flux.B23Init q) => q is null ? null : new(q);

    public ImmutableArray<BToolList> Inventory => Q.Inventory.Select(BToolList.Wrap).ToIArray();

    public override string ToString() => Q.ToString();
    public override int GetHashCode() => Q.GetHashCode();
    /// <summary>
    /// Equality and hashing defer to Q, so two wrappers around equal inner objects compare equal.
    /// </summary>
    public override bool Equals(object obj) => obj is B23Init a && a.Q.Equals(Q);

    public void Exec() => Q.Exec();

    public int InitializeMachine(string xmlFile = null, string testDir = null) => Q.InitializeMachine(xmlFile, testDir);

    public B23Init InitializeTools(string jsonFile = null) => Wrap(Q.InitializeTools(jsonFile));
}

}
