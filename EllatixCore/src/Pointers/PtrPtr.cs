namespace Ellatix.Pointers;

/// <summary>
/// A native pointer to an untyped native pointer (void**), for out-parameters of native calls.
/// </summary>
public readonly unsafe struct PtrPtr : INullable
{
    private readonly void** _value;

    public PtrPtr(void** value) => _value = value;

    public ref Ptr Value => ref *(Ptr*)_value;

    public bool IsNull() => _value == null;

    public static implicit operator PtrPtr(void** value) => new(value);
    public static implicit operator void**(PtrPtr ptr) => ptr._value;
    public static implicit operator PtrPtr(Ptr* value) => new((void**)value);
}

/// <summary>
/// A native pointer to a typed native pointer (T**), for out-parameters of native calls.
/// </summary>
public readonly unsafe struct PtrPtr<T> : INullable
{
    private readonly T** _value;

    public PtrPtr(T** value) => _value = value;

    public ref Ptr<T> Value => ref *(Ptr<T>*)_value;

    public bool IsNull() => _value == null;

    public static implicit operator PtrPtr<T>(T** value) => new(value);
    public static implicit operator T**(PtrPtr<T> ptr) => ptr._value;
    public static implicit operator PtrPtr<T>(Ptr<T>* value) => new((T**)value);
}
