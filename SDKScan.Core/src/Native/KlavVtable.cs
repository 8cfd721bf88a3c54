using System.Runtime.InteropServices;

namespace SDKScan.Core.Native;

/// <summary>
/// A native table of function pointers over managed delegates, in slot order; the delegates stay
/// rooted until Dispose.
/// </summary>
public class KlavVtable : IDisposable
{
    private readonly Abi Abi;
    private readonly VtableInteraction Type;
    private List<(GCHandle?, nint)> Callbacks = new();

    /// <summary>Address of the table.</summary>
    public nint Ptr { get; private set; }

    public KlavVtable(Abi abi, VtableInteraction type)
    {
        Abi = abi;
        Type = type;
    }

    /// <summary>Each slot names the delegate type of its native signature; a null delegate leaves the slot zero.</summary>
    protected void InitVtable(params (Type, Delegate)[] slots)
    {
        foreach (var (type, d) in slots)
            if (d != null && !type.IsInstanceOfType(d))
                throw new ArgumentException($"Delegate for {type.Name} has type {d.GetType().Name}");
        Callbacks = Abi.CreateFunctionCallbacks(slots.Select(x => x.Item2).ToArray(), Type);
        Ptr = Marshal.AllocHGlobal(IntPtr.Size * slots.Length);
        for (int i = 0; i < Callbacks.Count; i++)
            Marshal.WriteIntPtr(Ptr, i * IntPtr.Size, Callbacks[i].Item2);
    }

    public void Dispose()
    {
        foreach (var cb in Callbacks)
            Abi.RemoveFunctionCallback(cb, Type);
        Callbacks.Clear();
        if (Ptr != 0)
            Marshal.FreeHGlobal(Ptr);
        Ptr = 0;
        GC.SuppressFinalize(this);
    }
}

/// <summary>A native object whose first field points to a KlavVtable, as the engine expects of an interface.</summary>
public class KlavInterface : IDisposable
{
    public readonly KlavVtable Vtable;
    private nint Iface;

    public KlavInterface(KlavVtable vtable)
    {
        Vtable = vtable;
        Iface = Marshal.AllocHGlobal(Marshal.SizeOf<FakeObjectVftable>());
        Marshal.StructureToPtr(new FakeObjectVftable { vftable = vtable.Ptr }, Iface, false);
    }

    public IntPtr GetNativeIface() => Iface;

    public void Dispose()
    {
        if (Iface != 0)
            Marshal.FreeHGlobal(Iface);
        Iface = 0;
    }
}
