/*
 * Contract for cutting the next frame off a stream or string input.
 */
namespace Zalterix.ZalterixDeviceService
{
	public interface IFramer
	{
		byte[] nextToken(System.IO.Stream input);

		string nextToken(ref string input);
	}
}
