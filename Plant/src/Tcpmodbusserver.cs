using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Plant
{
	/// <summary>
	/// Static single-instance Modbus TCP server. A listener thread accepts clients, and receive
	/// callbacks hand each frame to the application through readdatabuffer and readdatatohandle.
	/// The application replies through sendframe and send().
	/// </summary>
	public static  class Tcpmodbusserver
    {
		// Incoming data from the client.
        public const int BufferSize=1024;
		
		/// <summary>
		/// Per-connection state. A null workingsocket marks the slot as free.
		/// </summary>
		public class serversocketdata
		{
			// Client  socket.
			public  Socket workingsocket;
			
			public byte [] recbuffer = new byte[BufferSize];
			public int timeout;

			/// <summary>
			/// Closes the socket and ignores any errors, then frees the slot and decrements the
			/// live connection count, never letting it go below zero. A slot already free is left
			/// as it is, so a late callback on it does not count the connection twice.
			/// </summary>
			public void free()
			{
				if (this.workingsocket==null) return;
				try {
					this.workingsocket.Shutdown(SocketShutdown.Both);
					this.workingsocket.Close();
				}
				catch (Exception e) {e=e;}
				
				this.workingsocket=null;
				if (nb_connexion>0) nb_connexion--;
				
			}
		}
		
        public static int nb_connexion =0;
        public static int nbmax_connexion = 1;
		/// <summary>
		/// Holds one slot per allowed connection. The slots are only filled by init(), so they must
		/// not be touched before init() runs.
		/// </summary>
		public static serversocketdata [] data = new serversocketdata[nbmax_connexion];
		/// <summary>
		/// Holds the byte count of the frame waiting in readdatabuffer. Zero means the buffer is
		/// free. The receive callback blocks until the application resets it to zero.
		/// </summary>
		public static int readdatatohandle=0;
		public static byte []readdatabuffer = new byte[BufferSize];
		/// <summary>
		/// Records the slot that delivered the pending frame. send() replies on this slot.
		/// </summary>
		public static int readdata_idxconnection=0;
		/// <summary>
		/// Holds the outgoing frame: 6 MBAP header bytes plus a length field of at most 282 (unit
		/// id, function code and 280 data bytes).
		/// </summary>
		public static byte []senddatabuffer= new byte[288];
		
		public static Tcpmodbusframe recframe = new Tcpmodbusframe();
		public static Tcpmodbusframe sendframe = new Tcpmodbusframe();

		
		
		static bool m_IsInitialized = false;
		
		
		static Thread m_thread = null;
		
		/// <summary>
		/// Starts the listener thread only once. Slots are created before the thread starts because
		/// the thread reads them immediately.
		/// </summary>
		public static void init()
		{
			if (m_IsInitialized==false)
			{
				m_IsInitialized=true;
				
				for (int j=0;j<nbmax_connexion;j++){data[j]=new serversocketdata();}
           		
            	m_thread = new Thread(new ThreadStart(StartListening));
            	m_thread.Priority = System.Threading.ThreadPriority.Normal;
            	m_thread.Start();
            	Thread.Sleep(1);
			}
		}
		
		public static void StartListening()
		{
			// Rebuilds the listener socket one second after any exception, and after every 4000
			// polls of 25 ms (about 100 s).
			while (true)
			{
					int n=0;
					// Establish the local endpoint for the socket.
				// Dns.GetHostName returns the name of the 
				// host running the application.
				
				// The socket is IPv4, so the first IPv4 address of the host is taken.
				IPAddress[] adresses = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
				IPEndPoint myAdresse = new IPEndPoint(Array.Find(adresses, a => a.AddressFamily == AddressFamily.InterNetwork) ?? adresses[0],502);
        		
        		Socket listenerSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
       			     
            	try
            	{
            		listenerSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            		
                	//Associe la Socket a une adresse local et un port
                	listenerSocket.Bind(myAdresse);

                	listenerSocket.Listen(1);

                	// Runs a poll loop of 25 ms per pass. A new accept is only armed while the
                	// connection count is below the limit, so at most one accept is outstanding
                	// per free slot.
                	while (n<4000)
                	{
						if (nb_connexion<nbmax_connexion)
						{
                    		// Counts the connection when the accept is armed, not when it
                    		// completes. AcceptCallback gives the count back if no slot is free.
                    		nb_connexion++;
							listenerSocket.BeginAccept(new AsyncCallback(AcceptCallback), listenerSocket);
						}
						
						for(int i=0;i<nbmax_connexion;i++)
						{
							if (data[i].workingsocket!=null)
							{
								// Treats 7200 idle passes of 25 ms (about 180 s) with no data as
								// dead and closes the client. ReadCallback resets the counter to
								// zero.
								if (data[i].timeout >=7200) data[i].free();
								data[i].timeout=data[i].timeout+1;
							}
						}
						
						Thread.Sleep(25);
					}
					listenerSocket.Close();
				}
				catch (Exception e){e=e;listenerSocket.Close();Thread.Sleep(1000);}
			}
		}

		
		
		public static void AcceptCallback(IAsyncResult ar)
		{
			int n;
			// Get the listening socket and the socket that handles the client request.
			Socket listener = (Socket) ar.AsyncState;
			// Completes the accept. Once the listener has been closed, EndAccept throws here; the
			// connection count taken when the accept was armed is then given back.
			Socket handler;
			try {handler = listener.EndAccept(ar);}
			catch (Exception e)
			{
				e=e;
				if (nb_connexion!=0) nb_connexion--;
				return;
			}
			
			for (n=0;n<nbmax_connexion;n++)
			{
				if (data[n].workingsocket==null) break;
			}
			
			// Handles the case where every slot is busy. The listener is closed and the connection
			// count released; the poll loop then recreates the listener.
			if (n>=nbmax_connexion) 
			{
				try
				{
					listener.Close();
					if (nb_connexion!=0) nb_connexion--;
				}
				catch (Exception e){e=e;}
				return;
			}
   		
			data[n].workingsocket=handler;
			data[n].timeout=0;
            try
			{
                // Passes the slot index as the async state so ReadCallback can find the
                // connection.
                handler.BeginReceive(data[n].recbuffer, 0, BufferSize, 0, new AsyncCallback(ReadCallback), n);
        
			}
            catch (Exception e)
			{
				e=e;
				handler.Close();
			}


    	}
    	
    	public static void ReadCallback(IAsyncResult ar)
  		{
            // Retrieve the connection index
            // from the asynchronous state object.
            int n=(int)ar.AsyncState;
            

            // Read data from the client socket. 
            try
            {
            	{
	                int bytesRead = data[n].workingsocket.EndReceive(ar);
					data[n].timeout=0;
		            // A read of zero bytes means the client closed the connection, so the slot is
		            // freed.
		            if (bytesRead >= 1)
		            {
		                
		                // Waits until the application has consumed the previous frame. This blocks
		                // the I/O callback thread for as long as the frame stays unhandled.
		                while (readdatatohandle!=0) 
		                {
		                	Thread.Sleep(5);
		                }
		                Buffer.BlockCopy(data[n].recbuffer, 0, readdatabuffer, 0, bytesRead);
		                // Publishes the length only after the copy, because the application polls
		                // this value.
		                readdatatohandle=bytesRead;
		                readdata_idxconnection=n;
		                // Get more.
		                data[n].workingsocket.BeginReceive(data[n].recbuffer, 0, BufferSize, 0, new AsyncCallback(ReadCallback), n);
		                
					}
					else data[n].free();
					
		            
            	}
			
            }
            catch (Exception e)
            {
        			e=e;
        			data[n].free();
            }
  		}

  			
		static byte[] byte2Array = new byte[2];
		
		/// <summary>
		/// Decodes the MBAP header from readdatabuffer. Modbus TCP fields are big-endian, so the
		/// bytes are swapped before BitConverter reads them little-endian. Returns the data byte
		/// count after the function code, -1 if length &gt; 282, or -2 if length &lt; 2. Example: a
		/// length field of 6 gives 4 data bytes.
		/// </summary>
		public static int recbytearraytoframe()
		{
			byte2Array[0]=readdatabuffer[1];byte2Array[1]=readdatabuffer[0];
			recframe.transactionId = BitConverter.ToUInt16(byte2Array,0);
			byte2Array[0]=readdatabuffer[3];byte2Array[1]=readdatabuffer[2];
			recframe.protocoleId = BitConverter.ToUInt16(byte2Array,0);
			byte2Array[0]=readdatabuffer[5];byte2Array[1]=readdatabuffer[4];
			recframe.length = BitConverter.ToUInt16(byte2Array,0);
			
			recframe.UnitId = readdatabuffer[6];
			recframe.FunctionCode = readdatabuffer[7];
			
			if (recframe.length>282) return -1;
			if (recframe.length < 2) return -2;
			// Copies length-2 bytes because the length field also counts the unit id and the
			// function code.
			Buffer.BlockCopy(readdatabuffer, 8, recframe.data, 0, recframe.length-2);
			
			return recframe.length-2;
		}
		
		public static void SendCallback(IAsyncResult ar)
        {
            // Retrieve the connection index from the state object.
            int n = (int)ar.AsyncState;

            // Complete sending the data to the remote device.
            try
            {
            	// Waits for completion. EndSend would block in any case, so this loop is
            	// redundant.
            	while (ar.IsCompleted==false)
            	{
            		Thread.Sleep(10);
            	}
                data[n].workingsocket.EndSend(ar);
            }
            catch (Exception e)
            {
            	e=e;
            	data[n].free();
            }
        }
		
		/// <summary>
		/// Encodes sendframe big-endian into senddatabuffer. Returns the total byte count, which is
		/// length+6 (the header before the unit id). Returns -1 if length is outside 2..282.
		/// </summary>
		public static int sendframetobytearray()
		{
			if (sendframe.length<2) return -1;
			if (sendframe.length>282) return -1;
			if(BufferSize<4096)
			{
				Buffer.BlockCopy(BitConverter.GetBytes(sendframe.transactionId), 0, byte2Array, 0, 2);
				senddatabuffer[0]=byte2Array[1];senddatabuffer[1]=byte2Array[0];
				Buffer.BlockCopy(BitConverter.GetBytes(sendframe.protocoleId), 0, byte2Array, 0, 2);
				senddatabuffer[2]=byte2Array[1];senddatabuffer[3]=byte2Array[0];
				Buffer.BlockCopy(BitConverter.GetBytes(sendframe.length), 0, byte2Array, 0, 2);
				senddatabuffer[4]=byte2Array[1];senddatabuffer[5]=byte2Array[0];
				senddatabuffer[6]=sendframe.UnitId;
				senddatabuffer[7]=sendframe.FunctionCode;
				
				if (sendframe.length>2) Buffer.BlockCopy(sendframe.data, 0, senddatabuffer, 8, sendframe.length-2);
			}
			
			return sendframe.length+6;
		}

		/// <summary>
		/// Sends the reply to the connection that delivered the last received frame. Nothing is
		/// sent if that connection has since gone away.
		/// </summary>
		public static void send()
		{
				if(BufferSize<4096)
				{
					if (data[readdata_idxconnection].workingsocket!=null)
					{
						
						int n=sendframetobytearray();
						
						if (n>0)
						{
							try
							{
                				data[readdata_idxconnection].workingsocket.BeginSend(senddatabuffer, 0 ,n, 0, new AsyncCallback(SendCallback), readdata_idxconnection);
							}
							catch (Exception e){e=e;data[readdata_idxconnection].free();}
							
						}
					}
				}
		}
	
		public static int getnbdatatohandle()
		{

		
		return readdatatohandle;}


		/// <summary>
		/// Must be called after a frame has been handled. Until then, further received frames block
		/// the receive callback.
		/// </summary>
		public static void resetnbdatatohandle(){readdatatohandle=0;}


    }

}
