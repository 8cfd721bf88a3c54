/*
 * Records the result of registering a running scan: the error code, the scanner and the getter
 * delegate. Dispose hands the getter back to the scanner's DestroyCallback.
 */
using SDKScan.Core.Scan;
using SDKScan.Core.SdkTypes;

namespace SDKScan.Core;

/// <summary>
/// Unregisters running scan on dispose
/// </summary>
public struct RunningScanRegistration: IDisposable
{
	public KLAV_ERR Err;
	public readonly SdkScanner Scanner;
	public readonly DGetRunningScan? ScanGetter;

	public RunningScanRegistration(KLAV_ERR err, SdkScanner scanner, DGetRunningScan? getter)
	{
		Err = err;
		Scanner = scanner;
		ScanGetter = getter;
	}
	
	public void Dispose()
	{
	   Scanner.DestroyCallback(ScanGetter);
	}

	public delegate SdkRunningScan? DGetRunningScan();
}
