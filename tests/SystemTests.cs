/*
 * Tests enter Evretro.System with this class as its callback, then use the module's test-only
 * exports to check licence refusal, probes, user-info requests and hack reports. The callback
 * methods only record what arrives, into sent_, asks_ and hack_, and the asserts read those
 * fields.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

// One class, so the tests, which share the module and Evretro.System's static callback, run in turn.
public class SystemTests : Evretro.Callback
{
	// The module stand-in's own exports, for tests alone.
	[DllImport("x3_x64.xem")]
	private static extern void x3_allow(int allow);

	[DllImport("x3_x64.xem")]
	private static extern uint x3_ask_user_info(uint iid, byte[] buffer, uint size);

	[DllImport("x3_x64.xem", CharSet = CharSet.Unicode)]
	private static extern void x3_report_hack(uint code, uint wp, string path);

	private byte[] sent_;
	private int asks_;
	/// <summary>
	/// OnGetUserInfo returns this value, so a test can make the module's user-info answer fail.
	/// </summary>
	private uint userInfoResult_ = Evretro.System.ZCWAVE_OK;
	private (uint, uint, string) hack_;

	void Evretro.Callback.OnSend(byte[] buffer)
	{
		sent_ = buffer;
	}

	void Evretro.Callback.OnHackDetected(uint code, uint wp, string path)
	{
		hack_ = (code, wp, path);
	}

	uint Evretro.Callback.OnGetUserInfo(ref string id)
	{
		asks_++;
		id = "player-7";
		return userInfoResult_;
	}

	private Evretro.System Enter()
	{
		// SysEnter returns false while the licence is refused, as the first test shows.
		x3_allow(1);
		Evretro.System security = new Evretro.System(this);
		Assert.True(security.SysEnter("licence", AppContext.BaseDirectory, 0));
		return security;
	}

	[Fact]
	public void SysEnterFailsWithoutModuleOrWithRefusedLicence()
	{
		Evretro.System security = new Evretro.System(this);
		x3_allow(1);
		// A directory without the module fails even though the licence is allowed.
		Assert.False(security.SysEnter("licence", "/nonexistent", 0));
		x3_allow(0);
		Assert.False(security.SysEnter("licence", AppContext.BaseDirectory, 0));
		// ProbeEx fails when entry has failed.
		Assert.False(security.ProbeEx(new byte[] { 1 }));
	}

	[Fact]
	public void ProbeSendsModuleAnswerThenSysExitOnce()
	{
		Evretro.System security = Enter();
		Assert.True(security.ProbeEx(new byte[] { 1, 2, 3 }));
		// The sent buffer is the probe's three bytes followed by the UTF-16 id, 16 bytes for
		// "player-7".
		Assert.Equal(new byte[] { 1, 2, 3 }.Concat(Encoding.Unicode.GetBytes("player-7")), sent_);
		Assert.True(security.SysExit());
		Assert.False(security.SysExit());
	}

	[Fact]
	public void UserInfoAnswersIdAfterGarbageCollection()
	{
		Enter();
		// Collecting here checks that the callback path into this object still works after Enter's
		// local is gone.
		GC.Collect();
		GC.WaitForPendingFinalizers();
		GC.Collect();
		byte[] buffer = Enumerable.Repeat((byte)0xFF, 162).ToArray();
		Assert.Equal(Evretro.System.ZCWAVE_OK, x3_ask_user_info(1, buffer, 162));
		// "player-7" plus its terminator is nine UTF-16 chars, which is 18 bytes.
		Assert.Equal(Encoding.Unicode.GetBytes("player-7\0"), buffer.Take(18));
		userInfoResult_ = Evretro.System.ZCWAVE_E_USER_INFO_IS_NOT_READY;
		Assert.Equal(userInfoResult_, x3_ask_user_info(1, buffer, 162));
	}

	[Fact]
	public void UserInfoCutsIdAtBufferSizeAndDeniesOtherIds()
	{
		Enter();
		byte[] buffer = Enumerable.Repeat((byte)0xFF, 8).ToArray();
		// A size of 6 holds three UTF-16 chars, so "pla" is written with no terminator and the
		// last two bytes stay 0xFF.
		x3_ask_user_info(1, buffer, 6);
		Assert.Equal(Encoding.Unicode.GetBytes("pla").Concat(new byte[] { 0xFF, 0xFF }), buffer);
		Assert.Equal(Evretro.System.ZCWAVE_E_USER_INFO_ACCESS_DENIED, x3_ask_user_info(2, buffer, 8));
		// The request for id 2 is denied without reaching OnGetUserInfo.
		Assert.Equal(1, asks_);
	}

	[Fact]
	public void HackDetectionReachesGame()
	{
		Enter();
		x3_report_hack(7, 3, "/game/cheat.so");
		Assert.Equal((7u, 3u, "/game/cheat.so"), hack_);
	}
}
