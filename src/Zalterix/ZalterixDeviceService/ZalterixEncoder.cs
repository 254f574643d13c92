/*
 * Builds the frame that the framer and decoder parse. It writes the BEGIN_MESSAGE, TYPE, NAME,
 * data block and END_MESSAGE lines, separated by Environment.NewLine and encoded as UTF-8. Any
 * object that is not a ZalterixMessage gives null.
 */
using System;
using System.Text;

namespace Zalterix.ZalterixDeviceService
{
	public class ZalterixEncoder : IEncoder
	{
		public ZalterixEncoder()
		{

		}

		public byte[] encode(Object o)
		{
			if(o is ZalterixMessage)
			{
				ZalterixMessage msg = o as ZalterixMessage;
				string buffer = "BEGIN_MESSAGE" + System.Environment.NewLine;
				buffer += "TYPE: " + msg.MessageType + System.Environment.NewLine;
				buffer += "NAME: " + msg.MessageName + System.Environment.NewLine;
				buffer += "BEGIN_DATA" + System.Environment.NewLine;
				// When the data is empty, END_DATA follows BEGIN_DATA directly, and the decoder
				// reads that back as "".
				if(msg.Data.Length > 0) {
					buffer += msg.Data.Trim() + System.Environment.NewLine;
				}
				buffer += "END_DATA" + System.Environment.NewLine;
				buffer += "END_MESSAGE" + System.Environment.NewLine;

				return System.Text.Encoding.UTF8.GetBytes(buffer);
			}


		return null;
		}
	}
}
