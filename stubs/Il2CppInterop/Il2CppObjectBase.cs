// Stand-in for Il2CppInterop's managed wrapper of a native object: a unique non-zero Pointer per
// object and TryCast, which gives the object as T or null.
namespace Il2CppInterop.Runtime.InteropTypes;

public abstract class Il2CppObjectBase
{
    private static long _lastPointer;

    protected Il2CppObjectBase()
    {
        Pointer = (nint)Interlocked.Increment(ref _lastPointer);
    }

    public nint Pointer { get; }

    public T? TryCast<T>() where T : Il2CppObjectBase => this as T;
}
