using System;
using System.Text.RegularExpressions;

namespace Zalterix.ZalterixDeviceService
{
	public class ZalterixFramer : IFramer
	{
		public ZalterixFramer()
		{

		}


		public byte[] nextToken(System.IO.Stream input)
		{
			return ZalterixFramer.nextTokenDelimiter(input);
		}


		/// <summary>
		/// Reads the next frame from the input string.
		/// It will also remove the frame from the input string
		/// </summary>
		/// <param name="input">Input string</param>
		public string nextToken(ref string input)
		{
			// The string is round-tripped through a stream so both overloads share one framing
			// routine. The stream position after the call marks how much input was consumed.
			byte[] btemp = System.Text.Encoding.UTF8.GetBytes(input);
			System.IO.MemoryStream ms = new System.IO.MemoryStream(btemp);
			byte[] bresult = ZalterixFramer.nextTokenDelimiter(ms);

			// Keeps only the unconsumed tail. Any text before the matched BEGIN_MESSAGE is
			// discarded together with the frame.
			input = System.Text.Encoding.UTF8.GetString(btemp, (int)ms.Position, btemp.Length - (int)ms.Position);

			if (bresult == null)
			{
				return "";
			}
			else
			{
				return System.Text.Encoding.UTF8.GetString(bresult);
			}
		}






		/// <summary>
		/// reads the next token from the input stream.
		/// The tokens are delimited by a delimiter
		/// </summary>
		/// <param name="input">Input stream to read from.</param>
		/// <returns>A Byte array of exactly one package or null if no package avaiable anymore.</returns>
		public static byte[] nextTokenDelimiter(System.IO.Stream input)
		{
			string sregex = @"BEGIN_MESSAGE.*?END_MESSAGE";
			long start = input.Position;

			//Check for empty input array or for empty stream
			if (input.ReadByte() == -1)
			{
				return null;
			}
			// The probe byte is only an emptiness check; rewinding lets the full read start at the
			// original position.
			input.Position = start;

			Regex r = new Regex(sregex, RegexOptions.Singleline);
			byte[] btemp = new byte[input.Length - start];
			input.Read(btemp, 0, btemp.Length);
			string stemp = System.Text.Encoding.UTF8.GetString(btemp);

			Match m = r.Match(stemp);

			if(m.Success)
			{
				// The regex works in chars, but the copy works in bytes. For example, a prefix "é"
				// is 1 char but 2 bytes, so the index is converted.
				int index = System.Text.Encoding.UTF8.GetByteCount(stemp.Substring(0, m.Index));
				int messageLength = System.Text.Encoding.UTF8.GetByteCount(m.Value);
				byte[] packet = new byte[messageLength];

				//cut message from whole byte array
				System.Array.Copy(btemp, index, packet, 0, messageLength);

				// Moves past the frame only. Bytes after END_MESSAGE remain for the next call.
				input.Position = start + index + messageLength;
				return packet;

			}
			else
			{
				// With no complete frame, the position is restored so the caller can retry once
				// more data arrives.
				input.Position = start;
				return null;
			}
		}

	}
}
