using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using TFTPServer.Service.PacketParser;

namespace TFTPServer.Service
{
	/// <summary>
	/// Listens on the TFTP port, opens a connection for each transfer and drops those that are over.
	/// </summary>
	public class ConnectionPool
	{
		/// <summary>
		/// The running transfer sessions.
		/// </summary>
		internal List<Transmission> ActiveTransmissions
		{
			get { return activeTransmissions; }
		}

		public void Start()
		{
			mainReceivers.Add(new Connection(this, IPAddress.Any, true, AddressFamily.InterNetwork));
			if (Socket.OSSupportsIPv6)
				mainReceivers.Add(new Connection(this, IPAddress.IPv6Any, true, AddressFamily.InterNetworkV6));
			foreach (Connection receiver in mainReceivers)
				receiver.DoBeginReceive();
			timer = new Timer(UtilizeConnections, null, NumericalConstants.TFTPTimeOut, NumericalConstants.TFTPTimeOut);
		}

		/// <summary>
		/// Opens a connection for the transfer that a read or write request asks for.
		/// </summary>
		public void ProcessPacket(RequestPacket packet, Connection receivingConnection)
		{
			Connection connection = new Connection(this, receivingConnection.LocalEndpoint.AddressFamily);
			if (packet.OpCode == Packet.OpCodes.READ_REQUEST)
				connection.Transmission = new TransmissionGet(this, packet);
			else
				connection.Transmission = new TransmissionPut(this, packet);
			connection.DoBeginReceive();
			lock (connections)
			{
				connections.Add(connection);
			}
		}

		public void StopService()
		{
			if (timer != null)
				timer.Dispose();
			lock (connections)
			{
				foreach (Connection connection in connections)
					connection.Dispose();
				connections.Clear();
			}
			foreach (Connection receiver in mainReceivers)
				receiver.Dispose();
		}

		private void UtilizeConnections(Object state)
		{
			lock (connections)
			{
				connections.RemoveAll(connection => connection.Utilize());
			}
		}

		private readonly List<Connection> mainReceivers = new List<Connection>();
		private readonly List<Connection> connections = new List<Connection>();
		private readonly List<Transmission> activeTransmissions = new List<Transmission>();
		private Timer timer;
	}
}
