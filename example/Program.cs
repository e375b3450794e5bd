// The game's part: enters the module with a licence, sends it one probe and leaves.
// Arguments: LICENCE PLAYER_ID PROBE_HEX
using System;

class Game : Evretro.Callback
{
	private readonly string id_;

	private Game(string id)
	{
		id_ = id;
	}

	public void OnSend(byte[] buffer)
	{
		Console.WriteLine("OnSend: " + BitConverter.ToString(buffer));
	}

	public void OnHackDetected(uint code, uint wp, string path)
	{
		Console.WriteLine("OnHackDetected: " + code + " " + wp + " " + path);
	}

	public uint OnGetUserInfo(ref string id)
	{
		id = id_;
		return Evretro.System.ZCWAVE_OK;
	}

	static int Main(string[] args)
	{
		Evretro.System security = new Evretro.System(new Game(args[1]));
		bool entered = security.SysEnter(args[0], AppContext.BaseDirectory, 0);
		Console.WriteLine("SysEnter: " + entered);
		if (!entered)
		{
			return 1;
		}
		Console.WriteLine("ProbeEx: " + security.ProbeEx(Convert.FromHexString(args[2])));
		Console.WriteLine("SysExit: " + security.SysExit());
		return 0;
	}
}
