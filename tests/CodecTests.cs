/*
 * Checks the wire text both ways. The encoder writes BEGIN_MESSAGE, TYPE, NAME and a
 * BEGIN_DATA/END_DATA block, with each line ended by the platform newline. The decoder turns bytes
 * or a stream back into a message. The framer cuts whole messages one at a time out of a string
 * buffer or a stream.
 */
using System;
using System.IO;
using System.Text;
using Xunit;
using Zalterix.ZalterixDeviceService;

public class CodecTests
{
	private static string NL = Environment.NewLine;

	/// <summary>
	/// Turns the encoder's bytes into a UTF-8 string, so the framer tests can join two messages
	/// into one buffer.
	/// </summary>
	private static string Encode(string type, string name, string data)
	{
		return Encoding.UTF8.GetString(new ZalterixEncoder().encode(new ZalterixMessage(type, name, data)));
	}

	[Fact]
	public void EncodeGivesTheWireText()
	{
		Assert.Equal("BEGIN_MESSAGE" + NL + "TYPE: SetProperty" + NL + "NAME: Speed" + NL + "BEGIN_DATA" + NL + "10" + NL + "END_DATA" + NL + "END_MESSAGE" + NL, Encode("SetProperty", "Speed", "10"));
	}

	[Fact]
	public void EncodeMessageWithoutDataGivesAnEmptyDataBlock()
	{
		// The two-argument constructor leaves the data empty, so END_DATA follows BEGIN_DATA
		// directly.
		byte[] bytes = new ZalterixEncoder().encode(new ZalterixMessage("Disconnect", "Disconnect"));
		Assert.Equal("BEGIN_MESSAGE" + NL + "TYPE: Disconnect" + NL + "NAME: Disconnect" + NL + "BEGIN_DATA" + NL + "END_DATA" + NL + "END_MESSAGE" + NL, Encoding.UTF8.GetString(bytes));
	}

	[Fact]
	public void DecodeReadsBytesAndStreamAndRejectsAPacketWithoutName()
	{
		byte[] packet = Encoding.UTF8.GetBytes("BEGIN_MESSAGE\nTYPE: GetValues\nNAME: Temp\nBEGIN_DATA\n21.5\nEND_DATA\nEND_MESSAGE\n");
		ZalterixDecoder decoder = new ZalterixDecoder();
		// The same packet goes through both decode overloads. It uses a bare "\n", so the decoder
		// accepts that even where NL is "\r\n".
		foreach(ZalterixMessage msg in new object[] { decoder.decode(packet), decoder.decode(new MemoryStream(packet)) })
		{
			Assert.Equal(new[] { "GetValues", "Temp", "21.5" }, new[] { msg.MessageType, msg.MessageName, msg.Data });
		}
		// A packet with no NAME line decodes to null, not to a message with an empty name.
		Assert.Null(decoder.decode(Encoding.UTF8.GetBytes("BEGIN_MESSAGE\nTYPE: GetValues\nBEGIN_DATA\nEND_DATA\nEND_MESSAGE\n")));
	}

	[Fact]
	public void NextTokenCutsMessagesOutOfABufferInTurn()
	{
		// The "ü" takes two bytes in UTF-8, so this checks that cutting works on characters and
		// not on byte counts.
		string first = Encode("SetProperty", "Place", "Zürich");
		string second = Encode("GetValues", "Temp", "");
		string buffer = first + second;
		ZalterixFramer framer = new ZalterixFramer();

		Assert.Equal(first.Trim(), framer.nextToken(ref buffer));
		// The cut stops at END_MESSAGE, so the first message's trailing newline stays at the front
		// of the buffer. That is why the test trims the expected token.
		Assert.Equal(NL + second, buffer);
		Assert.Equal(second.Trim(), framer.nextToken(ref buffer));
		// Once no whole message is left, the string overload gives an empty string, while the
		// stream overload below gives null.
		Assert.Equal("", framer.nextToken(ref buffer));
	}

	[Fact]
	public void NextTokenReadsMessagesOutOfAStreamInTurn()
	{
		string first = Encode("SetProperty", "Place", "Zürich");
		string second = Encode("SetProperty", "Temp", "20");
		MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(first + second));
		ZalterixFramer framer = new ZalterixFramer();

		Assert.Equal(first.Trim(), Encoding.UTF8.GetString(framer.nextToken(stream)));
		Assert.Equal(second.Trim(), Encoding.UTF8.GetString(framer.nextToken(stream)));
		Assert.Null(framer.nextToken(stream));
	}
}
