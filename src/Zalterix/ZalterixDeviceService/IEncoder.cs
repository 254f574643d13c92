/*
 * Contract for turning a message object into a byte packet for sending.
 */
using System;

namespace Zalterix.ZalterixDeviceService
{
	public interface IEncoder
	{
		Byte[] encode(Object o);
	}
}
