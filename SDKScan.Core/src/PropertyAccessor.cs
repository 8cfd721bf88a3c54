/*
 * Binds a scanner to one native property block, so callers get and set properties by code alone.
 * Every member forwards to the scanner's internal helper of the same name together with the stored
 * pointer, which lets code outside the assembly use those helpers. The accessor doesn't own the
 * block and never frees it. The pointer must therefore stay valid for as long as the accessor is
 * used.
 */
using SDKScan.Core.SdkTypes;

namespace SDKScan.Core;

public class PropertyAccessor
{
	private AbstractSdkScanner scanner;
	
	public unsafe PropertyAccessor(AbstractSdkScanner scann, PKLAV_Properties props) : this(scann, props.props) { }

	public unsafe PropertyAccessor(AbstractSdkScanner scann, KLAV_Properties* props)
	{
		param = props;
		scanner = scann;
	}

	public unsafe KLAV_Properties* param { get; private set; }
	
	public unsafe int SetPropertyStr(KLAV_PROPS code, string? value) => scanner.SetPropertyStr(param, code, value);
	public unsafe int SetPropertyBin(KLAV_PROPS code, byte[] data) => scanner.SetPropertyBin(param, code, data);
	public unsafe int SetPropertyInt(KLAV_PROPS code, int value) => scanner.SetPropertyInt(param, code, value);
	public unsafe int SetPropertyLong(KLAV_PROPS code, long value) => scanner.SetPropertyLong(param, code, value);
	public unsafe int SetPropertyULong(KLAV_PROPS code, ulong value) => scanner.SetPropertyULong(param, code, value);
	public unsafe int SetPropertyTime(KLAV_PROPS code, ulong value) => scanner.SetPropertyTime(param, code, value);

	public unsafe string? GetPropertyStr(KLAV_PROPS code) => scanner.GetPropertyStr(param, code);
	public unsafe byte[]? GetPropertyBin(KLAV_PROPS code) => scanner.GetPropertyBin(param, code);
	public unsafe int GetPropertyInt(KLAV_PROPS code) => scanner.GetPropertyInt(param, code);
	public unsafe uint GetPropertyUInt(KLAV_PROPS code) => scanner.GetPropertyUInt(param, code);
	public unsafe long GetPropertyLong(KLAV_PROPS code) => scanner.GetPropertyLong(param, code);
	public unsafe ulong GetPropertyULong(KLAV_PROPS code) => scanner.GetPropertyULong(param, code);
	public unsafe ulong GetPropertyTime(KLAV_PROPS code) => scanner.GetPropertyTime(param, code);
	public unsafe void* GetPropertyPtr(KLAV_PROPS code) => scanner.GetPropertyPtr(param, code);
	
	/// <summary>
	/// Returns the pointer as nint so callers without an unsafe context can hold it.
	/// </summary>
	public unsafe nint GetPropertyPtrSafe(KLAV_PROPS code) => new IntPtr(scanner.GetPropertyPtr(param, code));
}
