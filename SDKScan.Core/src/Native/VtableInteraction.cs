/*
 * Two-way choice between Bases and Sdk, numbered 0 and 1 implicitly.
 */
namespace SDKScan.Core.Native;

public enum VtableInteraction
{
    Bases,
    Sdk
}
