using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

using TFTPServer.Service.PacketParser;

namespace TFTPServer.Service
{
	/// <summary>
	/// A transfer session with one client, served through a Connection.
	/// </summary>
	public abstract class Transmission : IDisposable
	{
		#region Constructors

		protected Transmission(ConnectionPool owner, RequestPacket firstPacket)
		{
			this.owner = owner;
			this.firstPacket = firstPacket;
			peerEndPoint = firstPacket.Sender;
			fileName = Path.Combine(TFTPSettings.RootDirectory, firstPacket.FileName);
			blockSize = firstPacket.BlockSize ?? 512;
			lastPacketTime = DateTime.Now;
		}

		#endregion

		#region Properties

		/// <summary>
		/// The client's end point.
		/// </summary>
		public IPEndPoint PeerEndPoint
		{
			get { return peerEndPoint; }
		}

		public Boolean IsDisposed
		{
			get { return isDisposed; }
		}

		public abstract String Operation { get; }

		#endregion

		#region Methods

		/// <summary>
		/// Starts the session on the connection that serves it.
		/// </summary>
		public void Begin(Connection connection)
		{
			this.connection = connection;
			Begin(firstPacket);
		}

		public abstract void Begin(RequestPacket firstPacket);

		public void ProcessPacket(Packet packet)
		{
			lastPacketTime = DateTime.Now;
			switch (packet.OpCode)
			{
				case Packet.OpCodes.DATA:
					ProcessDataPacket((DataPacket)packet);
					break;
				case Packet.OpCodes.ACKNOWLEDGEMENT:
					ProcessAcknowledgePacket((AcknowledgePacket)packet);
					break;
				case Packet.OpCodes.ERROR:
					ProcessErrorPacket((ErrorPacket)packet);
					break;
			}
		}

		/// <summary>
		/// True when the session is over, or when the client sent nothing for too long.
		/// </summary>
		public Boolean Utilize()
		{
			return isDisposed || (DateTime.Now - lastPacketTime).TotalMilliseconds > NumericalConstants.TFTPTimeOut;
		}

		public void Dispose()
		{
			lock (this)
			{
				if (isDisposed)
					return;
				isDisposed = true;
			}
			OnDispose();
			lock (owner.ActiveTransmissions)
			{
				owner.ActiveTransmissions.Remove(this);
			}
		}

		protected void Send(OutgoingPacket packet)
		{
			if (packet.PDUType == (UInt32)Packet.OpCodes.DATA)
				lastDataPacket = packet;
			connection.Send(packet, PeerEndPoint);
		}

		/// <summary>
		/// Sends the last data packet again.
		/// </summary>
		protected void SendPreviousChunk()
		{
			if (lastDataPacket != null)
				Send(lastDataPacket);
		}

		protected void AddActiveTransmission()
		{
			lock (owner.ActiveTransmissions)
			{
				owner.ActiveTransmissions.Add(this);
			}
		}

		/// <summary>
		/// Returns a copy of the list of running sessions.
		/// </summary>
		protected List<Transmission> GetActiveTransmissions()
		{
			lock (owner.ActiveTransmissions)
			{
				return new List<Transmission>(owner.ActiveTransmissions);
			}
		}

		protected abstract void OnDispose();

		protected abstract void ProcessDataPacket(DataPacket packet);

		protected abstract void ProcessAcknowledgePacket(AcknowledgePacket packet);

		protected abstract void ProcessErrorPacket(ErrorPacket packet);

		#endregion

		#region Instance variables

		/// <summary>
		/// Full name of the file transferred.
		/// </summary>
		protected internal readonly String fileName;

		protected readonly Int32 blockSize;

		private readonly ConnectionPool owner;
		private readonly RequestPacket firstPacket;
		private readonly IPEndPoint peerEndPoint;
		private Connection connection;
		private OutgoingPacket lastDataPacket;
		private DateTime lastPacketTime;
		private Boolean isDisposed;

		#endregion
	}
}
