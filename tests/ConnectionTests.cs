/*
 * Drives TDServiceConnection against loopback listeners on ports the system picks. One test runs
 * the device service on a background thread and checks that each request returns the answer's data
 * and raises MessageEvent. The other tests use a bare listener or an accepted socket they control,
 * to check errors, timeouts and closing.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;
using Zalterix.ZalterixDeviceService;
using Zalterix.ZalterixDeviceService.Stubs;

public class ConnectionTests
{
	private static TcpListener Listen()
	{
		// Port 0 lets the system choose a free port, and Port reads it back.
		TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		return listener;
	}

	private static int Port(TcpListener listener)
	{
		return ((IPEndPoint)listener.LocalEndpoint).Port;
	}

	[Fact]
	public void RequestsReturnTheServiceAnswersAndRaiseMessageEvent()
	{
		TcpListener listener = Listen();
		// The thread is marked background because Serve loops forever and would otherwise keep the
		// test process alive.
		new Thread(() => DeviceService.Serve(listener)) { IsBackground = true }.Start();
		TDServiceConnection connection = new TDServiceConnection();
		List<string> events = new List<string>();
		// Each € takes three bytes in UTF-8, so the name is 60 bytes long.
		string device = new string('€', 20);
		connection.MessageEvent += (sender, ea) => events.Add(ea.Message.MessageType + " " + ea.Message.MessageName + " " + ea.Message.Data);

		Assert.True(connection.OpenTCPIPConnection("localhost", Port(listener)));
		Assert.Equal("Tester", connection.Init("Tester"));
		Assert.Equal(device, connection.Connect(device));
		Assert.Equal("10", connection.SetProperty("Speed", "10"));
		Assert.Equal("10", connection.GetProperty("Speed"));
		// Temp was never set, so the service answers with empty data.
		Assert.Equal("", connection.GetValues("Temp"));
		Assert.Equal("", connection.Disconnect());
		// There is one event per request, in request order. Init and Connect carry their type as
		// their name too.
		Assert.Equal(new[] { "Init Init Tester", "Connect Connect " + device, "SetProperty Speed 10", "GetProperty Speed 10", "GetValues Temp ", "Disconnect Disconnect " }, events);
	}

	[Fact]
	public void RequestWithoutConnectionAndOpenWhereNothingListensFail()
	{
		TDServiceConnection connection = new TDServiceConnection();
		// Before any open, the request returns error text rather than throwing.
		Assert.StartsWith("Error: 0x00001001", connection.GetProperty("Speed"));

		TcpListener listener = Listen();
		int port = Port(listener);
		// After Stop, nothing listens on the port, so the open fails.
		listener.Stop();
		Assert.False(connection.OpenTCPIPConnection("localhost", port));
	}

	[Fact]
	public void RequestTimesOutOnlyWhenTheServiceDoesNotAnswer()
	{
		TcpListener listener = Listen();
		TDServiceConnection connection = new TDServiceConnection();
		connection.TimeOutInterval = 500;

		Assert.True(connection.OpenTCPIPConnection("localhost", Port(listener)));
		// The connect succeeds through the listen backlog, but nothing accepts or answers, so the
		// 500 ms timeout gives an error.
		Assert.StartsWith("Error: 0x00001101", connection.SetProperty("Speed", "10"));

		using(Socket peer = listener.AcceptSocket())
		{
			ZalterixEncoder encoder = new ZalterixEncoder();
			// The peer queues a matching answer and an extra GetValues answer without reading any
			// request.
			peer.Send(encoder.encode(new ZalterixMessage("SetProperty", "Speed", "10")));
			peer.Send(encoder.encode(new ZalterixMessage("GetValues", "Temp", "21")));
			Assert.Equal("10", connection.SetProperty("Speed", "10"));
		}
	}

	[Fact]
	public void CloseEndsTheConnection()
	{
		TcpListener listener = Listen();
		TDServiceConnection connection = new TDServiceConnection();
		Assert.True(connection.OpenTCPIPConnection("localhost", Port(listener)));

		using(Socket peer = listener.AcceptSocket())
		{
			connection.CloseTCPIPConnection();
			// The timeout lets the test fail instead of hanging. A receive of 0 bytes shows that
			// the close reached the peer.
			peer.ReceiveTimeout = 5000;
			Assert.Equal(0, peer.Receive(new byte[16]));
		}
		// After the close, a request gives the same error as before any open.
		Assert.StartsWith("Error: 0x00001001", connection.GetProperty("Speed"));
	}
}
