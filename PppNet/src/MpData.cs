/*
 * Holds the pieces of one outgoing datagram as an ordered list of byte arrays, so a header can be
 * put in front and payload parts added after without joining them. Senders walk Multipart in order
 * for checksumming and output, and TotalLength sums the part sizes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using log4net;

namespace PppNet
{
	/// <summary>
	/// Multi part datagram
	/// </summary>
	public class MPData
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(MPData));

		private List<byte[]> multipart;


		public MPData()
		{
			multipart = new List<byte[]>();
		}


		/// <summary>
		/// Stores the array itself, so later changes to it appear in the datagram.
		/// </summary>
		public void Add(byte[] buffer)
		{
			multipart.Add(buffer);
		}


		/// <summary>
		/// Copy and Add a buffer
		/// </summary>
		public void Add(byte[] buffer, int length)
		{	byte[] copy = new byte[length];
			// Copies the first length bytes; Array.Copy throws if length exceeds the source.
			Array.Copy(buffer, copy, length);
			multipart.Add(copy);
		}


		public void Add(Object data)
		{	byte[] d = Utils.ByteArrayFromStructure(data);
			multipart.Add(d);
		}


		/// <summary>
		/// Like InsertAtFirst, this places the part at the front.
		/// </summary>
		public void Insert(byte[] buffer)
		{
			multipart.Insert(0, buffer);
		}


		public void Insert(Object data)
		{	byte[] d = Utils.ByteArrayFromStructure(data);
			multipart.Insert(0,d);
		}


		public List<byte[]> Multipart
		{
			get
			{
				return multipart;
			}
		}


		public int TotalLength
		{
			get
			{	int length = 0;

				foreach(byte[] bs in multipart)
				{	length += bs.Length;
				}

				return length;
			}
		}


		public void InsertAtFirst(byte[] buffer)
		{
			multipart.Insert(0, buffer);
		}


		public override string ToString()
		{
			if (multipart.Count == 0)
			{
				return "MpData empty";
			}

			StringWriter sw = new StringWriter();
			sw.Write("MpData(");
			foreach(byte[] m in multipart)
			{
				sw.Write("byte[{0}],", m.Length);
			}

			System.Text.StringBuilder sb = sw.GetStringBuilder();
			// Turns the trailing comma into the closing parenthesis; parts of 4 and 10 bytes give
			// "MpData(byte[4],byte[10])".
			sb.Replace(',', ')', sb.Length-1, 1);

			return sb.ToString();
		}

		public void Dump()
		{
			foreach(byte[] m in multipart)
			{
				log.DebugFormat("MPdata length={0}", m.Length);
				log.Debug(Utils.HexDump(m, 0, m.Length));
			}
		}
	}
}
