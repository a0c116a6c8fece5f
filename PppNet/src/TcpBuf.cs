namespace PppNet
{
	internal class TcpBuf
	{
		public const int MaxLen = 1400;		// Maximum segment length
		public const int UbufSize = 1400;	// Size of unacknowledged datagram
		/// <summary>
		/// One more than eight full segments of 1400 bytes, so eight can be held with one slot left
		/// free.
		/// </summary>
		public const int BufSize = 11201;	// Size of send tcp buffer

		public const int OptLaySend = 1;

		public int seq;		// Head of current send queue
		public int wi;		// Write index - insert datagrams
		public int ri;		// Read index - extract datagrams
		public byte[] buffer;
        
		public TcpBuf () 
        {
            this.buffer = new byte[BufSize];
        }
	}
}
