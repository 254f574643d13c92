// Stand-in for the Zalterix device service and the device behind it, which can't be had here.
// It answers each message with the same TYPE and NAME: SetProperty keeps the data under the NAME,
// GetProperty and GetValues answer what is kept under the NAME, any other type answers the data it was sent.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Zalterix.ZalterixDeviceService.Stubs
{
	public class DeviceService
	{
		public static void Main(string[] args)
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 20102);
			listener.Start();
			Serve(listener);
		}

		public static void Serve(TcpListener listener)
		{
			Dictionary<string, string> properties = new Dictionary<string, string>();
			ZalterixFramer framer = new ZalterixFramer();
			ZalterixDecoder decoder = new ZalterixDecoder();
			ZalterixEncoder encoder = new ZalterixEncoder();
			byte[] bytes = new byte[1024];

			while(true)
			{
				using(TcpClient client = listener.AcceptTcpClient())
				{
					NetworkStream stream = client.GetStream();
					string buffer = "";
					string packet;
					int count;

					while((count = stream.Read(bytes, 0, bytes.Length)) > 0)
					{
						buffer += Encoding.UTF8.GetString(bytes, 0, count);

						while((packet = framer.nextToken(ref buffer)).Length > 0)
						{
							ZalterixMessage msg = (ZalterixMessage)decoder.decode(Encoding.UTF8.GetBytes(packet));
							if(msg == null)
							{
								continue;
							}
							Console.WriteLine("Got: " + msg.MessageType + " " + msg.MessageName + " " + msg.Data);

							switch(msg.MessageType.ToUpper())
							{
								case "SETPROPERTY":
									properties[msg.MessageName] = msg.Data;
									break;
								case "GETPROPERTY":
								case "GETVALUES":
									msg.Data = properties.ContainsKey(msg.MessageName) ? properties[msg.MessageName] : "";
									break;
							}

							Console.WriteLine("Answer: " + msg.MessageType + " " + msg.MessageName + " " + msg.Data);
							byte[] answer = encoder.encode(msg);
							stream.Write(answer, 0, answer.Length);
						}
					}
				}
			}
		}
	}
}
