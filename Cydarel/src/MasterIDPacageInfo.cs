using System;
using System.IO;
using System.Runtime.InteropServices;
using PppNet;

namespace Cydarel
{
  /// <summary>
  /// Parse a partitioned MasterId package file nonrecursively
  /// </summary>
  public class MasterIDPacageInfo
  {
    private int length;
    private int headerLength;
    private string name;

    /// <summary>
    /// Length of the parsed partition
    /// </summary>
    public int Length { get { return length; } }
    /// <summary>
    /// Length of the parsed partition header
    /// </summary>
    public int HeaderLength { get { return headerLength; } }
    /// <summary>
    /// Name of the parsed partition
    /// </summary>
    public string Name { get { return name; } }

    // private state machine states
    enum MaIDHeaderState
    {
      WaitPartitionTag,
      PartitionTag,
      Crc16,
      HeaderLen,
      Reserved,
      Name,
      WaitOptionalInfoTag0,
      OptionalInfoTag0,
      OptionalInfoTag1,
      OptionalInfoLen,
      OptionalInfoData
    }

    /// <summary>
    /// Explicit offsets fix the on-disk layout: two tag bytes, then crc16 at 2, partition length at
    /// 4, header length at 8 and reserved at 10. Pack 1 keeps its size at 14 bytes, unpadded.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    struct PartitionHeaderFixed
    {
      [FieldOffset(0)]
      public byte tagA;
      [FieldOffset(1)]
      public byte tagB;
      [FieldOffset(2)]
      public NUint16 crc16;
      [FieldOffset(4)]
      public NUint32 partitionLength;
      [FieldOffset(8)]
      public NUint16 headerLength;
      [FieldOffset(10)]
      public NUint32 reserved;
    }
    /// <summary>
    /// empty constructor
    /// </summary>
    public MasterIDPacageInfo()
    {
    }

    /// <summary>
    /// Extract any struct from a stream
    /// </summary>
    /// <param name="structType">type of the struct to extract</param>
    /// <param name="stream">stream to extract from</param>
    /// <returns>the extracted struct</returns>
    public static object StructFromStream(Type structType, Stream stream)
    {
      int objsize = Marshal.SizeOf(structType);
      byte[] myPartitionHeaderBytes = new byte[objsize];

      for (int i = 0; i < objsize; i++)
      {
        int b = stream.ReadByte();
        if (b >= 0)
        {
          myPartitionHeaderBytes[i] = (byte)b;
        }
      }

      // The buffer is pinned so its address stays fixed while the struct is copied out, and
      // released straight after.
      GCHandle myStructHandle = GCHandle.Alloc(myPartitionHeaderBytes, GCHandleType.Pinned);
      object headerStruct = Marshal.PtrToStructure(myStructHandle.AddrOfPinnedObject(), structType);
      myStructHandle.Free();
      return headerStruct;
    }

    /// <summary>
    /// Parse a stream to extract information on a MasterId package partition
    /// </summary>
    /// <param name="package">MasterId package stream input as a memory stream</param>
    /// <returns>true if input was a parsable MasterId partition</returns>
    public bool Parse(Stream package)
    {
      // Start position is kept so a seekable stream can be rewound and the caller can read the
      // partition from its beginning.
      var pos0 = package.Position;
      var myPartitionHeader = (PartitionHeaderFixed)StructFromStream(typeof(PartitionHeaderFixed), package);
      // The tag must be "dR"; otherwise the stream is no partition, and Length and HeaderLength
      // keep their earlier values.
      if (myPartitionHeader.tagA == 'd' &&
      myPartitionHeader.tagB == 'R')
      {
        length = (int)myPartitionHeader.partitionLength.u32;
        headerLength = myPartitionHeader.headerLength.u16;
      }
      else
      {
        return false;
      }
      int foundChar;
      string sName = "";
      name = sName;
      int mySizeOfMyPartitionHeader = Marshal.SizeOf(myPartitionHeader);
      // Reads the zero-terminated partition name directly after the fixed header.
      while ((foundChar = package.ReadByte()) >= 0)
      {
        if (foundChar == 0)
        {
          break;
        }
        sName += ((char)foundChar).ToString();
        // Fails when the name and its terminating zero do not fit in the declared header length.
        if (mySizeOfMyPartitionHeader + sName.Length >= myPartitionHeader.headerLength.u16)
        {
          return false; // MasterId name not terminated within header as expected
        }
      }
      while ((foundChar = package.ReadByte()) == 0)
      {
        if (foundChar == 0)
        {
          break;
        }
        sName += ((char)foundChar).ToString();
        if (mySizeOfMyPartitionHeader > myPartitionHeader.headerLength.u16)
        {
          return false;
        }
      }
      name = sName;
      if (mySizeOfMyPartitionHeader > myPartitionHeader.headerLength.u16)
      {
        return false; // MasterId name not terminated within header as expected
      }
      // reset position if allowed
      if (package.CanSeek)
      {
        package.Position = pos0;
      }
      return true;
    }
  }
}
