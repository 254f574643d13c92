/*
 * Parses a UTF-8 frame into a ZalterixMessage with three regexes: the first "TYPE: " line, the
 * first "NAME: " line, and the text between the first BEGIN_DATA and END_DATA, each trimmed. If
 * any of the three is missing, it returns null.
 */
using System.Text;
using System.IO;
using System.Text.RegularExpressions;

namespace Zalterix.ZalterixDeviceService
{
	public class ZalterixDecoder : IDecoder
	{
		public ZalterixDecoder()
		{
		}


		#region IDecoder Members

		public object decode(System.IO.Stream source)
		{
			byte[] buffer = new byte[source.Length];

			source.Read(buffer, 0, (int)source.Length);

			return this.decode(buffer);
		}

		public object decode(byte[] packet)
		{
			string str = System.Text.Encoding.UTF8.GetString(packet);

			// Because ".*" stops at the end of a line, the match is the rest of that line.
			Regex reg1 = new Regex("TYPE: .*");
			Regex reg2 = new Regex("NAME: .*");
			Regex reg3 = new Regex("BEGIN_DATA.*?END_DATA", RegexOptions.Singleline);

			Match m1 = reg1.Match(str);
			Match m2 = reg2.Match(str);
			Match m3 = reg3.Match(str);

			if(m1.Success && m2.Success && m3.Success)
			{
				ZalterixMessage tm = new ZalterixMessage();

				tm.MessageType = m1.Value.Replace("TYPE:","").Trim();
				tm.MessageName = m2.Value.Replace("NAME:","").Trim();
				tm.Data = m3.Value.Replace("BEGIN_DATA","").Replace("END_DATA","").Trim();

				return tm;
			}

			return null;
		}


		#endregion
	}
}
