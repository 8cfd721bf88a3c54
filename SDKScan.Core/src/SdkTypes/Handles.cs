using System.Runtime.InteropServices;

namespace SDKScan.Core.SdkTypes;

/// <summary>Object processing context of the engine; used only by pointer.</summary>
public struct kav_context { }

/// <summary>Engine instance with its loaded bases; used only by pointer.</summary>
public struct KAV_Session { }

/// <summary>Engine behind a session; used only by pointer.</summary>
public struct KLAV_Engine { }

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct KAV_version_t
{
    public uint Major;
    public uint Minor;
    public uint Build;
    public uint Revision;

    public KAV_version_t(uint major, uint minor, uint build, uint revision)
    {
        Major = major;
        Minor = minor;
        Build = build;
        Revision = revision;
    }

    public override string ToString() => $"{Major}.{Minor}.{Build}.{Revision}";
}

/// <summary>Pointer wrappers, so pointers can pass through members that are not unsafe.</summary>
public unsafe struct pkav_context
{
    public kav_context* ctx;
    public pkav_context(kav_context* c) => ctx = c;
}

public unsafe struct PKLAV_Properties
{
    public KLAV_Properties* props;
    public PKLAV_Properties(KLAV_Properties* p) => props = p;
}

public unsafe struct PKLAV_Context
{
    public KLAV_Context* ctx;
    public PKLAV_Context(KLAV_Context* c) => ctx = c;
}

public unsafe struct PKLAV_Engine
{
    public KLAV_Engine* engine;
    public PKLAV_Engine(KLAV_Engine* e) => engine = e;
}
