// The library's example: sends each request to a Zalterix device service and prints what it answers.
// Arguments: [host] [port], default localhost 20102.
using System;
using Zalterix.ZalterixDeviceService;

public class Example
{
	public static void Main(string[] args)
	{
		TDServiceConnection connection = new TDServiceConnection();
		if(args.Length > 0)
		{
			connection.HostName = args[0];
		}
		if(args.Length > 1)
		{
			// int.Parse throws on a port argument that is not a whole number in Int32 range.
			connection.Port = int.Parse(args[1]);
		}
		// Attached before any request so that every answer the service sends is printed.
		connection.MessageEvent += delegate(object sender, TDServiceConnection.ZalterixMessageEventArgs ea)
		{
			Console.WriteLine("MessageEvent: " + ea.Message.MessageType + " " + ea.Message.MessageName + " " + ea.Message.Data);
		};

		// Requests need this open connection. Without it they return an "Error: ..." string rather
		// than throwing.
		Console.WriteLine("OpenTCPIPConnection: " + connection.OpenTCPIPConnection());
		Console.WriteLine("Init: " + connection.Init("Example"));
		Console.WriteLine("Connect: " + connection.Connect("Device1"));
		Console.WriteLine("SetProperty Speed 10: " + connection.SetProperty("Speed", "10"));
		Console.WriteLine("GetProperty Speed: " + connection.GetProperty("Speed"));
		Console.WriteLine("GetValues Speed: " + connection.GetValues("Speed"));
		Console.WriteLine("Disconnect: " + connection.Disconnect());
		Console.WriteLine("CloseTCPIPConnection: " + connection.CloseTCPIPConnection());
	}
}
