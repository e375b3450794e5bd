/*
 * Contract through which the host receives outgoing data, detection reports and user-id requests.
 */
namespace Evretro
{
	public interface Callback
	{
		void OnSend(byte[] buffer);
		void OnHackDetected(uint code, uint wp, string path);
		uint OnGetUserInfo(ref string id);
	}
}
