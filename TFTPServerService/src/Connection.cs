/*
 * Wraps one UDP socket that either listens on the TFTP port for new requests or serves a single
 * transfer on a port the OS picks, and routes each datagram it receives. DoBeginReceive starts an
 * asynchronous receive. Its callback, ProcessPacketAsync, parses the datagram and hands read and
 * write requests to the ConnectionPool on a thread-pool thread. Other packets go to the attached
 * Transmission; if none is usable, the sender gets an error. The callback then starts the next
 * receive. Most members are marked Synchronized, so they lock this instance, and the receive
 * callback, disposal and attaching a transmission do not interleave.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using ValteMex.Logging;
using TFTPServer.Service.PacketParser;
using TFTPServerStringResources;

using TranslationManager;

namespace TFTPServer.Service
{
	/// <summary>
	/// This object encapsulates socket and works in conjunction with Transmission object.
	/// </summary>
	public class Connection :IDisposable
	{
		#region Constructors

		/// <summary>
		/// Builds a per-transfer connection: with isMainPortReceiver false the address argument is
		/// not used and the socket binds to the any-address of the given family on port 0.
		/// </summary>
		public Connection(ConnectionPool pool, AddressFamily addressFamily) :this(pool, IPAddress.Any,false, addressFamily)
		{
		}
		#endregion

		#region Properties

		/// <summary>
		/// Transmission session extending this connection.
		/// </summary>
		public Transmission Transmission
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			get
			{
				return transmission;
			}

			// Attaching a transmission reopens the socket when Dispose has closed it, so the
			// connection gets a fresh socket and port before Begin runs with this connection.
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			set
			{
				transmission = value;
				if (socket == null)
				{
					socket = CreateSocket();
				}
				transmission.Begin(this);
			}
		}

		public string InitializerIp
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			get { return initializerIp; }

			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			set { initializerIp = value; }
		}
		#endregion

		#region Methods

		#region Public

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		public Connection(ConnectionPool parentConnectionPool, IPAddress addr, Boolean isMainPortReceiver, AddressFamily addressFamily)
		{
			if (_log.IsDebugEnabled)
			{
				_log.DebugFormat("New listening port is being created. It's {0}main port receiver.", isMainPortReceiver ? "" : "not ");
			}

			pool = parentConnectionPool;

			this.isMainPortReceiver = isMainPortReceiver;
			// Only the main listener binds the fixed TFTP port; port 0 lets the OS choose a free
			// port, and CreateSocket reads the chosen port back into localEndPoint.
			desiredPortNumber = isMainPortReceiver ? NumericalConstants.TFTP_Port : 0;
			localAddress = isMainPortReceiver ? addr : CreateAnyIPAddress(addressFamily);
			socket = CreateSocket();
		}

		private Socket CreateSocket()
		{
			Byte[] inValue = { Convert.ToByte(false) };		
			Byte[] outValue = null;

			socket = new Socket(localAddress.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
			// Passing false for this control code turns off reporting of ICMP port-unreachable
			// messages, so a client that has gone away does not make the next receive on this
			// socket fail with a connection-reset SocketException.
			if (Environment.OSVersion.Platform == PlatformID.Win32NT)
				socket.IOControl(unchecked((int)0x9800000C), inValue, outValue); // SIO_UDP_CONNRESET, Windows only
			socket.ReceiveBufferSize = NumericalConstants.MaxValue; // 65536
			socket.SendBufferSize = NumericalConstants.MaxValue; // 65536
			socket.ReceiveTimeout = Timeout.Infinite;
			socket.Bind(new IPEndPoint(localAddress, desiredPortNumber));
			// Read back after Bind because with port 0 only the bound socket knows which port the
			// OS assigned.
			localEndPoint = (IPEndPoint)socket.LocalEndPoint;

			return socket;
		}

		private IPAddress CreateAnyIPAddress(AddressFamily family)
		{
			if (family == AddressFamily.InterNetworkV6)
				return IPAddress.IPv6Any;
			return IPAddress.Any;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		public void DoBeginReceive()
		{
			DoBeginReceiveInternal();
		}

		public IPEndPoint LocalEndpoint
		{
			get { return localEndPoint; }
		}

		/// <summary>
		/// Starts listening on the port for any connection.
		/// </summary>
		private void DoBeginReceiveInternal()
		{
			if (IsDisposed)
				return;
			if (_log.IsDebugEnabled)
			{
				_log.DebugFormat("DoBeginReceive() from {0}", this);
			}

			receivedPacketFrom = new IPEndPoint(CreateAnyIPAddress(socket.AddressFamily), 0);
			EndPoint ep = receivedPacketFrom;
			try
			{
				socket.BeginReceiveFrom(packetBuffer, 0, packetBuffer.Length, SocketFlags.None, ref ep, ProcessPacketAsync, socket);
			}
			catch (SocketException se)
			{
				ProcessSocketException(se);
			}
		}

		private void ProcessSocketException(SocketException se)
		{
			_log.Warn(String.Format("SocketException('{0}') was caught while listening {1}.", se.Message, localEndPoint));
			// A failure on the main listener means no new requests can arrive, so the whole pool
			// is stopped; a per-transfer port only closes itself and its transmission.
			if (isMainPortReceiver)
			{
				pool.StopService();
				return;
			}
			Dispose();
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		private void ProcessPacketAsync(IAsyncResult ar)
		{
			Packet receivedPacket;

			// A null socket means Dispose ran; a receive still pending when the socket was closed
			// completes into this callback and must not touch the socket.
			if (socket == null)
				return;

			// Completions from an earlier socket, one replaced by the Transmission setter after
			// Dispose, are dropped here rather than ended through the new socket.
			if (!(ar.AsyncState as Socket).Equals(socket))
				return;

			if (_log.IsDebugEnabled)
			{
				_log.Debug("###########################");
				_log.DebugFormat("{0} has received packet.", this);
			}

			EndPoint remoteEp = null;
			try
			{
				TranslationHelper.ApplyLocalization(TranslationManager.TranslationHelper.LastAppliedThreadLocalization);

				remoteEp = new IPEndPoint(CreateAnyIPAddress(socket.AddressFamily), 0);
				Int32 read = socket.EndReceiveFrom(ar, ref remoteEp);

				if (_log.IsDebugEnabled)
				{
					_log.DebugFormat("\tfrom {0}, {1} bytes long", remoteEp.ToString(), read);
				}
								
				// Datagrams shorter than four bytes throw IncorrectTftpPacketException here, which
				// the catch below answers with an ILLEGAL_TFTP_OPERATION error before receiving
				// again.
				IncomingPacket packet = new IncomingPacket(read, (IPEndPoint) remoteEp, packetBuffer);
				
				receivedPacket = Packet.Parse(packet);
				
				if (receivedPacket.OpCode == Packet.OpCodes.READ_REQUEST ||
					receivedPacket.OpCode == Packet.OpCodes.WRITE_REQUEST)
				{
					// New read and write requests go to the pool on a thread-pool thread, so
					// setting up a transfer runs outside this instance's lock and does not delay
					// the next receive; localization is applied again because the work runs on
					// another thread.
					ThreadPool.QueueUserWorkItem((obj) =>
					                             	{
					                             		TranslationHelper.ApplyLocalization(TranslationManager.TranslationHelper.LastAppliedThreadLocalization);
														pool.ProcessPacket((RequestPacket)receivedPacket, this);
					                             	});
				}
				else
				{
					// Any other opcode belongs to the transfer attached to this connection; with
					// none, or a disposed one, the sender gets an UNKNOWN_TRANSFER_ID error.
					if (transmission != null && !transmission.IsDisposed)
						transmission.ProcessPacket(receivedPacket);
					else
					{
						_log.WarnFormat("Packet received from {0}, the related transmission session for this end point already closed.", remoteEp.ToString()); 						
						Send(ErrorPacket.CreateOutgoingPacket(TFTPErrors.UNKNOWN_TRANSFER_ID, TFTPServerStrings.TFTPServerService_Errors_NotEstablishedConnection),remoteEp);
					}
				}
				// Re-arming the receive after each packet keeps the port listening; it returns at
				// once if handling the packet disposed this connection.
				DoBeginReceiveInternal(); 
			}
			catch (IncorrectTftpOperationException iex)
			{
				_log.WarnFormat("Recoverable error: Incorrect operation received: {0}.", iex);
				Send(ErrorPacket.CreateOutgoingPacket(TFTPErrors.ILLEGAL_TFTP_OPERATION, iex.Message),remoteEp);
				DoBeginReceiveInternal();
			}
			catch (IncorrectTftpPacketException ipex)
			{
				_log.WarnFormat("Recoverable error, incorrect TFTP packet: {0}.", ipex);
				Send(ErrorPacket.CreateOutgoingPacket(TFTPErrors.ILLEGAL_TFTP_OPERATION, ipex.Message),remoteEp);
				DoBeginReceiveInternal();
			}
			catch (SocketException se)
			{
				ProcessSocketException(se);
			}
			catch(Exception ex)
			{
				_log.WarnFormat("Caught exception processing initial packet: {0}", ex);
				DoBeginReceiveInternal();
			}
		}

		/// <summary>
		/// Only the address changes; the new family takes effect the next time CreateSocket runs,
		/// for example from the Transmission setter after Dispose.
		/// </summary>
		public void Recreate(AddressFamily addressFamily)
		{
			localAddress = CreateAnyIPAddress(addressFamily);
		}

		/// <summary>
		/// Sends the packet contents to its receiver.
		/// </summary>
		public void Send(OutgoingPacket packet, EndPoint remoteEndPoint)
		{
			if (socket == null)
				return;

			if (_log.IsDebugEnabled)
			{
				_log.Debug(">>>>>>>>>>>>>>>>>>>");
				_log.DebugFormat("Sending response from local end-point {0} to end-point {1}, packet type: {2}", localEndPoint, remoteEndPoint, packet.PDUType);
			}
			// Unlike receiving, sending is not marked Synchronized and runs on the caller's
			// thread; a SocketException from SendTo reaches that caller.
			socket.SendTo(packet.Data, remoteEndPoint);
		}

		public override string ToString()
		{
			return "Port on " + localEndPoint;
		}

		public Boolean IsDisposed
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			get { return socket == null; }
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		public Boolean Utilize()
		{
			// Returns true when the connection is free: either there is no transmission, or the
			// transmission's own Utilize returned true, in which case both are disposed; false
			// leaves everything open.
			if (transmission != null)
			{
				if(transmission.Utilize())
				{
					Dispose();
					return true;
				}
				return false;
			}
			return true;
		}
		#endregion

		#region Private

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		public void Dispose()
		{
			try
			{
				if (socket != null)
				{
					if (_log.IsDebugEnabled)
					{
						_log.Debug("Closing connection");
					}
					socket.Close();
					socket = null;
				}
			}
			catch
			{
				_log.Warn("Failed to close socket");
			}

			if (transmission != null)
			{
				transmission.Dispose();
				transmission = null;
				Array.Clear(packetBuffer, 0, packetBuffer.Length);
			}
		}
		#endregion

		#endregion

		#region Instance variables

		/// <summary>
		/// Holds the pointer to transmission session using this connection.
		/// </summary>
		private Transmission transmission;
		private String initializerIp;

		private readonly Boolean isMainPortReceiver;
		private readonly Int32 desiredPortNumber;
		private ConnectionPool pool;
		private IPEndPoint receivedPacketFrom, localEndPoint;
		private Socket socket;
		private IPAddress localAddress;
		/// <summary>
		/// One receive buffer reused for every datagram on this socket and handed to IncomingPacket
		/// as is.
		/// </summary>
		private Byte[] packetBuffer = new Byte[NumericalConstants.MaxValue];

		/// <summary>
		/// Logging facility for this class
		/// </summary>
		private static readonly Log _log = new Log();
		#endregion
	}
}
