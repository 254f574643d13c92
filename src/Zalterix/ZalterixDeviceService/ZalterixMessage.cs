/*
 * Holds a message's type, name and data text. Type and name are null unless a constructor sets
 * them.
 */
namespace Zalterix.ZalterixDeviceService
{
	public class ZalterixMessage
	{
		public ZalterixMessage() {}

		public ZalterixMessage(string type, string name)
		{
			m_messageType = type;
			m_messageName = name;
		}

		public ZalterixMessage(string type, string name, string data)
		{
			m_messageType = type;
			m_messageName = name;
			m_data = data;
		}

		private string m_messageType;
		public string MessageType
		{
			get
			{
				return m_messageType;
			}
			set
			{
				m_messageType = value;
			}
		}



		private string m_messageName;
		public string MessageName
		{
			get
			{
				return m_messageName;
			}
			set
			{
				m_messageName = value;
			}
		}


		/// <summary>
		/// Starts as "", because the encoder reads Data.Length and would fail on null.
		/// </summary>
		private string m_data = "";
		public string Data
		{
			get
			{
				return m_data;
			}
			set
			{
				m_data = value;
			}
		}

	}
}
