using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// A managed array pinned for native calls. It wraps the array it is given without copying, so a
/// native call writing through the pointer writes into that array. arr is a field so that it can
/// be passed by ref; if a callee replaces it, the new array is pinned at the next conversion. A
/// pointer made from it keeps it (and so the pin) alive for as long as the pointer lives.
/// </summary>
public class PinnedArray<T> where T : struct
{
    public T[] arr;

    private GCHandle handle;
    private T[] pinned;
    private static readonly ConditionalWeakTable<object, PinnedArray<T>> pointers = new ConditionalWeakTable<object, PinnedArray<T>>();

    public PinnedArray(int n) : this(new T[n])
    {
    }

    public PinnedArray(T[] src)
    {
        arr = src;
    }

    public T this[int i]
    {
        get { return arr[i]; }
        set { arr[i] = value; }
    }

    private IntPtr pointer
    {
        get
        {
            lock (this)
            {
                if (!ReferenceEquals(pinned, arr))
                {
                    if (handle.IsAllocated) handle.Free();
                    handle = GCHandle.Alloc(arr, GCHandleType.Pinned);
                    pinned = arr;
                }
                return handle.AddrOfPinnedObject();
            }
        }
    }

    ~PinnedArray()
    {
        if (handle.IsAllocated) handle.Free();
    }

    public static implicit operator SWIGTYPE_p_float(PinnedArray<T> a)
    {
        if (a == null) return null;
        SWIGTYPE_p_float p = new SWIGTYPE_p_float(a.pointer, false);
        pointers.Add(p, a);
        return p;
    }

    public static implicit operator SWIGTYPE_p_int(PinnedArray<T> a)
    {
        if (a == null) return null;
        SWIGTYPE_p_int p = new SWIGTYPE_p_int(a.pointer, false);
        pointers.Add(p, a);
        return p;
    }
}
