/*
 * An exception type for connection failures, with the usual constructors plus one that appends an
 * error number to the message; for example, ("Timeout. ", 5) gives "Timeout. Error number 5".
 */
using System;
using System.Net.Sockets;
using Microsoft.Win32;

namespace Cydarel
{
  [Serializable]
  public class ConnectionException : Exception
  {
    public ConnectionException()
    {}
    protected ConnectionException(
  System.Runtime.Serialization.SerializationInfo info,
  System.Runtime.Serialization.StreamingContext context)
      : base(info, context) { }


    public ConnectionException(string message, Exception innerException)
      : base(message, innerException)
    { }

    public ConnectionException(string msg)
      : base(msg)
    { }

    public ConnectionException(string msg, int number)
      : base(msg + "Error number " + number.ToString())
    { }
  }

}
