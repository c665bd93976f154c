using System;
using System.Collections.Generic;

namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    /// <summary>
    /// Reads values from raw buffers. Pointer overloads do no bounds checking, so startIndex plus
    /// the value size must lie inside the buffer.
    /// </summary>
    static unsafe class UnsafeBitConverter
    {
        public static ushort ToUInt16(byte* value, int startIndex)
        {
            // Always little-endian. Example: bytes 0x34, 0x12 give 0x1234.
            return (ushort)((int)value[startIndex] + (int)value[startIndex + 1] * 256);
        }

        public static ushort ToUInt16(byte[] value, int startIndex)
        {
            // BitConverter uses the machine's byte order, which matches the pointer overload only
            // on little-endian hosts.
            return BitConverter.ToUInt16(value, startIndex);
        }

        public static uint ToUInt32(byte[] value, int startIndex)
        {
            return BitConverter.ToUInt32(value, startIndex);
        }

        public static ulong ToUInt64(byte* value, int startIndex)
        {
            // Copies eight bytes into a managed array and reuses the byte[] overload.
            return UnsafeBitConverter.ToUInt64(UnsafeBitConverter.CopyArray(value, startIndex, 8), 0);
        }

        public static ulong ToUInt64(byte[] value, int startIndex)
        {
            return BitConverter.ToUInt64(value, startIndex);
        }

        public static float ToSingle(byte* value, int startIndex)
        {
            return UnsafeBitConverter.ToSingle(UnsafeBitConverter.CopyArray(value, startIndex, 4), 0);
        }

        public static float ToSingle(byte[] value, int startIndex)
        {
            return BitConverter.ToSingle(value, startIndex);
        }

        public static double ToDouble(byte* value, int startIndex)
        {
            return UnsafeBitConverter.ToDouble(UnsafeBitConverter.CopyArray(value, startIndex, 8), 0);
        }

        public static double ToDouble(byte[] value, int startIndex)
        {
            return BitConverter.ToDouble(value, startIndex);
        }

        public static TIMEDATE ToTimeDate(byte[] value, int startIndex)
        {
            return new TIMEDATE() { Innards0 = ToUInt64(value, startIndex) };
        }

        public static TIMEDATE ToTimeDate(byte* value, int startIndex)
        {
            return new TIMEDATE() { Innards0 = ToUInt64(value, startIndex) };
        }

        public static TIMEDATE_PAIR ToTimeDatePair(byte[] value, int startIndex)
        {
            // Upper starts eight bytes after Lower.
            return new TIMEDATE_PAIR()
                {
                    Lower = ToTimeDate(value, startIndex),
                    Upper = ToTimeDate(value, startIndex + TIMEDATE.GetSize())
                };
        }

        public static TIMEDATE_PAIR ToTimeDatePair(byte* value, int startIndex)
        {
            return new TIMEDATE_PAIR()
                {
                    Lower = ToTimeDate(value, startIndex),
                    Upper = ToTimeDate(value, startIndex + TIMEDATE.GetSize())
                };
        }

        public static RANGE ToRange(byte[] value, int startIndex)
        {
            return new RANGE()
                {
                    ListEntries = ToUInt16(value, startIndex),
                    RangeEntries = ToUInt16(value, startIndex + 2)
                };
        }

        public static RANGE ToRange(byte* value, int startIndex)
        {
            return new RANGE()
                {
                    ListEntries = ToUInt16(value, startIndex),
                    RangeEntries = ToUInt16(value, startIndex + 2)
                };
        }

        public static OBJECT_DESCRIPTOR ToObjectDescriptor(byte[] value, int startIndex)
        {
            // RRV follows ObjectType directly at +2, with no padding.
            return new OBJECT_DESCRIPTOR()
                {
                    ObjectType = ToUInt16(value, startIndex),
                    RRV = ToUInt32(value, startIndex + 2)
                };
        }

        /// <summary>
        /// FileNameLength is read at +6 and HostType at +8. Only these three members are filled;
        /// any others keep their defaults.
        /// </summary>
        public static FILEOBJECT ToFileObject(byte[] value, int startIndex)
        {
            return new FILEOBJECT()
                {
                    Header = ToObjectDescriptor(value, startIndex),
                    FileNameLength = ToUInt16(value, startIndex + OBJECT_DESCRIPTOR.GetSize()),
                    HostType = ToUInt16(value, startIndex + OBJECT_DESCRIPTOR.GetSize() + 2)
                };
        }

        static byte[] CopyArray(byte* value, int startIndex, int length)
        {
            byte[] destination = new byte[length];
            for (int index = 0; index < length; ++index)
                destination[index] = value[startIndex + index];

            return destination;
        }

        /// <summary>
        /// Returns the same list instance, not a copy. A string becomes a one-item list; a null obj
        /// throws NullReferenceException from GetType.
        /// </summary>
        public static List<string> ToStringList(object obj)
        {
            if (obj as List<string> != null)
                return (obj as List<string>);

            if (obj as string != null)
                return new List<string>(1) { obj as string };

            throw new ArgumentException("Unhandled type: " + (obj.GetType() == null ? null : obj.GetType().ToString()));
        }
    }
}
