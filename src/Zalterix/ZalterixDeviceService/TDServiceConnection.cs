/*
 * Maintains a TCP connection to the device service and exchanges framed text messages with it. A
 * Windows Forms timer polls the socket every 50 ms, appends the decoded UTF-8 text to m_buffer,
 * cuts complete frames out with ZalterixFramer and decodes them with ZalterixDecoder, and raises
 * MessageEvent for each frame. The request methods send a message and then pump the message loop
 * until a reply with the same type and name arrives or the timeout timer fires. The wait fields
 * m_waitForType, m_waitForName, m_lastMessage, m_waitForData and m_timeout are shared between the
 * timer handlers and the waiting code. OpenTCPIPConnection must succeed before any request can be
 * sent.
 */
using System;
using System.Runtime.CompilerServices;
using System.Net.Sockets;
using System.Windows.Forms;

namespace Zalterix.ZalterixDeviceService
{
	public class TDServiceConnection
	{
		#region Event stuff

		public delegate void MessageEventHandler(object sender, TDServiceConnection.ZalterixMessageEventArgs ea);

		/// <summary>
		/// Carries one message to MessageEvent subscribers; the parameterless constructor leaves
		/// Message null.
		/// </summary>
		public class ZalterixMessageEventArgs
		{
			public ZalterixMessageEventArgs()
			{

			}

			public ZalterixMessageEventArgs(ZalterixMessage msg)
			{
				this.m_message = msg;
			}

			public ZalterixMessageEventArgs(string type, string name)
			{
				this.m_message = new ZalterixMessage(type, name);
			}

			public ZalterixMessageEventArgs(string type, string name, string data)
			{
				this.m_message = new ZalterixMessage(type, name, data);
			}

			private ZalterixMessage m_message;
			public ZalterixMessage Message
			{
				get
				{
					return this.m_message;
				}
				set
				{
					this.m_message = value;
				}
			}

		}

		/// <summary>
		/// Raised from the poll timer's Tick for every decoded message, whether or not it answers a
		/// pending request.
		/// </summary>
		public event MessageEventHandler MessageEvent;

		#endregion


		#region Private member

		private TcpClient m_tcpClient;
		private NetworkStream m_netStream;
		private Timer m_tmrTCPIP;
		/// <summary>
		/// Stays disabled except while a request waits; its Tick only sets m_timeout.
		/// </summary>
		private Timer m_tmrTimeout;

		/// <summary>
		/// Received text not yet framed; an incomplete frame stays here across ticks until the rest
		/// arrives.
		/// </summary>
		private string m_buffer = "";
		/// <summary>
		/// A stateful decoder, so a multi-byte UTF-8 character split across two 32-byte reads is
		/// completed on the next read.
		/// </summary>
		private System.Text.Decoder m_decoder = System.Text.Encoding.UTF8.GetDecoder();
		/// <summary>
		/// Milliseconds a request waits for its reply.
		/// </summary>
		private int m_timeOutInterval = 5000;
		private string m_hostName = "localhost";
		private int m_port = 20102;
		private bool m_timeout = false;
		/// <summary>
		/// Non-empty while a request is awaiting its reply; WaitInitMessage spins on this so
		/// requests do not overlap.
		/// </summary>
		private string m_waitForType = "";
		private string m_waitForName = "";
		/// <summary>
		/// Data of the most recent matching reply, returned by WaitForMessage.
		/// </summary>
		private string m_waitForData = "";
		/// <summary>
		/// Set only when an incoming message matches the pending wait; ReceivedAnswer polls it.
		/// </summary>
		private ZalterixMessage m_lastMessage = null;

		#endregion


		#region Properties

		public int TimeOutInterval
		{
			get
			{
				return this.m_timeOutInterval;
			}
			set
			{
				m_timeOutInterval = value;

				// Before a connection is opened the timer does not exist yet, and the value is
				// applied when OpenTCPIPConnection creates it.
				if (this.m_tmrTimeout != null)
				{
					this.m_tmrTimeout.Interval = this.m_timeOutInterval;
				}
			}
		}

		public string HostName
		{
			get
			{
				return this.m_hostName;
			}
			set
			{
				this.m_hostName = value;
			}
		}

		public int Port
		{
			get
			{
				return this.m_port;
			}
			set
			{
				this.m_port = value;
			}
		}

		#endregion


		#region public functions

		public bool OpenTCPIPConnection()
		{
			return this.OpenTCPIPConnection(this.m_hostName, this.m_port);
		}

		public bool OpenTCPIPConnection(string host)
		{
			return this.OpenTCPIPConnection(host, this.m_port);
		}

		/// <summary>
		/// Any exception while connecting, such as an unreachable host, makes this return false
		/// instead of throwing.
		/// </summary>
		public bool OpenTCPIPConnection(string host, int port)
		{
			try
			{
				//close existing connection
				CloseTCPIPConnection();

				this.m_hostName = host;
				this.m_port = port;

				//connect tpc socket

				this.m_tcpClient = new TcpClient(m_hostName, m_port);

				//get networkstream
				m_netStream = m_tcpClient.GetStream();

				//create timer
				this.m_tmrTCPIP = new Timer();
				m_tmrTCPIP.Interval = 50;
				m_tmrTCPIP.Tick += new EventHandler(m_tmrTCPIP_Tick);
				m_tmrTCPIP.Enabled = true;

				// A new timer starts disabled; InitWaitFor starts it for each request.
				m_tmrTimeout = new Timer();
				m_tmrTimeout.Interval = m_timeOutInterval;
				m_tmrTimeout.Tick += new EventHandler(m_tmrTimeout_Tick);
			}
			catch(Exception)
			{
				return false;
			}
			
			return this.m_tcpClient.Connected;
		}

		private void m_tmrTimeout_Tick(object sender, EventArgs e)
		{
			m_timeout = true;
		}

		/// <summary>
		/// Returns at once when there is no connection, so the timer can keep ticking after
		/// CloseTCPIPConnection.
		/// </summary>
		private void m_tmrTCPIP_Tick(object sender, System.EventArgs e)
		{
			byte[] chunk = new byte[32];
			int bytesRead;

			if(m_tcpClient == null || !m_tcpClient.Connected)
			{
				return;
			}

			//if message is available
			//get all datas
			if(m_netStream.DataAvailable) 
			{

                System.Text.StringBuilder myCompleteMessage = new System.Text.StringBuilder();

				while(m_netStream.DataAvailable)
				{

					bytesRead = m_netStream.Read(chunk, 0, chunk.Length);
					char[] chars = new char[this.m_decoder.GetCharCount(chunk, 0, bytesRead)];
					this.m_decoder.GetChars(chunk, 0, bytesRead, chars, 0);
                    myCompleteMessage.Append(chars);

				}

                this.m_buffer += myCompleteMessage.ToString();
				
				//trim buffer to remove unwanted spaces
				this.m_buffer = this.m_buffer.Trim();

				ZalterixFramer framer = new ZalterixFramer();
				string packet = "";

				// Each nextToken call removes one BEGIN_MESSAGE…END_MESSAGE frame, and any text
				// before it, from m_buffer. It returns "" when no complete frame remains, which
				// ends the loop and leaves the incomplete tail for the next tick.
				do
				{
					packet = framer.nextToken(ref m_buffer);
					if(packet.Length > 0)
					{
						ZalterixDecoder decoder = new ZalterixDecoder();
						// The decoder returns null when TYPE, NAME or the data block is missing,
						// and such frames are dropped without an event.
						ZalterixMessage tm = (ZalterixMessage)decoder.decode(System.Text.Encoding.UTF8.GetBytes(packet));
						
						if(tm != null)
						{
							RaiseMessage(tm);
						}
					}

				} while(packet.Length > 0);

			}
		}

		/// <summary>
		/// Setting the client to null is what the tick handler and SendMessage check; the timers
		/// are not stopped here. This always returns true.
		/// </summary>
		public bool CloseTCPIPConnection()
		{
			if(this.m_tcpClient != null)
			{
				this.m_tcpClient.Close();
				this.m_tcpClient = null;
			}

			return true;
		}




		/// <summary>
		/// The type and name are compared case-insensitively. A reply "getproperty"/"Speed" matches
		/// a wait for "GetProperty"/"Speed", so it is stored for ReceivedAnswer before the event is
		/// raised. When nothing is pending, m_waitForType is "" and no message with a non-empty
		/// type matches.
		/// </summary>
		private void RaiseMessage(ZalterixMessage msg)
		{
			if(this.m_waitForType.ToUpper() == msg.MessageType.ToUpper() && this.m_waitForName.ToUpper() == msg.MessageName.ToUpper())
			{
				this.m_lastMessage = msg;
				this.m_waitForData = msg.Data;
				RaiseMessageEvent(new ZalterixMessageEventArgs(msg));
			}
			else
			{
				RaiseMessageEvent(new ZalterixMessageEventArgs(msg));
			}
		}

		
		private void RaiseMessageEvent(ZalterixMessageEventArgs ea)
		{
			if(this.MessageEvent != null)
			{
				this.MessageEvent(this, ea);
			}
		}


		/// <summary>
		/// When no connection is open, the message is dropped silently. Otherwise the calling
		/// thread sleeps 100 ms before each write.
		/// </summary>
		public void SendMessage(string type, string name, string data)
		{
			if(this.m_tcpClient != null && this.m_tcpClient.Connected)
			{
				System.Threading.Thread.Sleep(100);

				ZalterixMessage tm = new ZalterixMessage(type, name, data);
				ZalterixEncoder encoder = new ZalterixEncoder();
				
				byte[] packet = encoder.encode(tm);

				m_netStream.Write(packet, 0, packet.Length);
			}
		}

		/// <summary>
		/// Each request method first waits for any pending request, then sends and returns the
		/// reply's data or an error text.
		/// </summary>
		public string GetProperty(string name)
		{
			WaitInitMessage();
			return WaitForMessage("GetProperty", name, "");
		}

		public string SetProperty(string name, string data)
		{
			WaitInitMessage();
			return WaitForMessage("SetProperty", name, data);
		}

		public string GetValues(string valueName)
		{
			WaitInitMessage();
			return WaitForMessage("GetValues", valueName, "");
		}

		/// <summary>
		/// The type and the name are both "Connect", and the device name is sent as the data.
		/// </summary>
		public string Connect(string name)
		{
			WaitInitMessage();
			return WaitForMessage("Connect", "Connect", name);
		}

		public string Disconnect()
		{
			WaitInitMessage();
			return WaitForMessage("Disconnect", "Disconnect", "");
		}

		public string Init(string name)
		{
			WaitInitMessage();
			return WaitForMessage("Init", "Init", name);
		}

		/// <summary>
		/// InitWaitFor clears m_lastMessage and restarts the timeout before sending, so an earlier
		/// reply cannot satisfy this wait.
		/// </summary>
		private string WaitForMessage(string type, string name, string data)
		{
			if(this.m_tcpClient != null && this.m_tcpClient.Connected)
			{
				InitWaitFor(type, name);
				SendMessage(type, name, data);

				while(!this.m_timeout && !ReceivedAnswer(type, name))
				{
					// DoEvents pumps the message loop so the poll and timeout timers can tick
					// while the caller is blocked. Event handlers may run and issue further
					// requests here.
					Application.DoEvents();
				}

				// When the reply and the timeout both arrive, the timeout is checked first and
				// wins.
				if(this.m_timeout)
				{
					ResetWaitFor();
					return "Error: 0x00001101" + System.Environment.NewLine + "Description: Time out. Device is not responding.";
				}
				else
				{
					ResetWaitFor();
					// ResetWaitFor does not clear m_waitForData, so this is still the data stored
					// by RaiseMessage.
					return this.m_waitForData;
				}
			}
			else
			{
				return "Error: 0x00001001" + System.Environment.NewLine + "Description: TCP/IP connection not established.";
			}
		}

		/// <summary>
		/// This also stops once m_timeout is set, even if another request is still pending.
		/// </summary>
		private void WaitInitMessage()
		{
			while(!this.m_timeout && this.m_waitForType != "")
			{
				Application.DoEvents();
			}
		}
		#endregion

		private bool ReceivedAnswer(string type, string name)
		{
			if(this.m_lastMessage == null)
			{
				return false;
			}
			else
			{
				return this.m_lastMessage.MessageType.ToUpper() == type.ToUpper() && this.m_lastMessage.MessageName.ToUpper() == name.ToUpper();
			}
		}

		/// <summary>
		/// Disabling and then re-enabling the timer restarts the countdown from the full interval.
		/// </summary>
		private void InitWaitFor(string type, string name)
		{
			this.m_lastMessage = null;
			this.m_waitForType = type;
			this.m_waitForName = name;

			this.m_timeout = false;

			this.m_tmrTimeout.Enabled = false;
			this.m_tmrTimeout.Enabled = true;
		}

		/// <summary>
		/// Clearing m_waitForType releases callers spinning in WaitInitMessage, and m_lastMessage
		/// is left as it was.
		/// </summary>
		private void ResetWaitFor()
		{
			this.m_tmrTimeout.Enabled = false;
			this.m_timeout = false;
			this.m_waitForType = "";
			this.m_waitForName = "";
		}
	}
}
