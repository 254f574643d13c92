/*
 * Contract for turning a byte stream or packet into a message object.
 */
using System;

namespace Zalterix.ZalterixDeviceService
{
	public interface IDecoder
	{
		object decode(System.IO.Stream source);

		object decode(Byte[] packet);
	}
}
