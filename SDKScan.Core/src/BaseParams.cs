/*
 * Holds the manifest, kdl and temp paths plus the Info and Silent flags used to load bases, and
 * chooses the native call layer. Constructors that take no Abi build one by chaining DetectAbi
 * into SelectAbi. DetectAbi checks whether the kdl file starts with the ELF magic, which picks
 * SysV or Ms conventions, and pairs that choice with the running OS. SelectAbi maps the pair to a
 * concrete Abi or throws for unsupported combinations.
 */
using System.Runtime.InteropServices;
using SDKScan.Core.Native;

namespace SDKScan.Core;

public class BaseParams
{
	public Abi Abi;
	public bool Silent;
	public bool Info;
	public string? MftPath;
	public string? KdlPath;
	public string? TmpPath;

	public BaseParams(){}

	public BaseParams(string mft): this(mft, null, null, false, false)
	{}

	public BaseParams(string mft, string? kdl): this(mft, kdl, null, false, false)
	{}

	public BaseParams(string mft, string? kdl, string? tmp): this(mft, kdl, tmp, false, false)
	{}

	public BaseParams(string mft, string? kdl, string? tmp, bool needInfo, bool needSilent): this(mft, kdl, tmp, needInfo, needSilent, SelectAbi(DetectAbi(kdl, mft)))
	{
		MftPath = mft;
		KdlPath = kdl;
		TmpPath = tmp;
		Info = needInfo;
		Silent = needSilent;
	}
	
	public BaseParams(string mft, string? kdl, string? tmp, bool needInfo, bool needSilent, Abi abi)
	{
		MftPath = mft;
		KdlPath = kdl;
		TmpPath = tmp;
		Info = needInfo;
		Silent = needSilent;
		Abi = abi;
	}
	
	public static CallAbi DetectAbi(string? kdl, string mft)
	{
		// Without a kdl path it looks next to the manifest: mft "/bases/main.mft" gives
		// "/bases/kavbase.kdl".
		string kdlPath = kdl ?? Path.Combine(Path.GetDirectoryName(mft) ?? ".", "kavbase.kdl");
		if(File.Exists(kdlPath))
		{
			byte[] buf = new byte[4];
			using(FileStream fs = File.OpenRead(kdlPath))
			{
				fs.Read(buf, 0, buf.Length);
			}
			// A file shorter than 4 bytes leaves zeros in buf, so it counts as not ELF.
			bool isElf = buf[0] == 0x7f && buf[1] == 'E' && buf[2] == 'L' && buf[3] == 'F';
			if(RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				if(isElf)//bases for linux, Application runs on windows
					return new CallAbi(Platform.Windows, TargetAbi.SysV);
				else
					return new CallAbi(Platform.Windows, TargetAbi.Ms);
			}
			else if(RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
			{
				if(isElf)
					return new CallAbi(Platform.Linux, TargetAbi.SysV);
				else
					return new CallAbi(Platform.Linux, TargetAbi.Ms);
			}
			else
				throw new NotImplementedException("Unknwon platform");
		}
		// With no kdl file present, the OS default is used: Ms on Windows, SysV on Linux.
		if(RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			return new CallAbi(Platform.Windows, TargetAbi.Ms);
		else if(RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
			return new CallAbi(Platform.Linux, TargetAbi.SysV);
		else
			throw new NotImplementedException("Unknwon platform");
	}
	
	/// <summary>
	/// Windows accepts only Ms targets, while Linux accepts both, with Ms routed to its own
	/// implementation.
	/// </summary>
	public static Abi SelectAbi(CallAbi abi)
	{
		if(abi.Platform == Platform.Windows)
		{
			if(abi.TargetAbi != TargetAbi.Ms)
				throw new NotImplementedException("Can load only MSABI bases on windows");
			return new AbiMsOnWindows();
		}
		else if(abi.Platform == Platform.Linux)
		{
			if(abi.TargetAbi == TargetAbi.SysV)
				return new AbiSysvOnLinux();
			else if(abi.TargetAbi == TargetAbi.Ms)
				return new AbiMsOnLinuxLite();
			else
				throw new NotImplementedException("Can load only SYSV bases on linux");
		}
		else
			throw new NotImplementedException("Unknwon platform");
	}

}
