// Stand-in for the game's network layer (Game1: Service, Session_ME, Session_ME2, Controller,
// Message, myReader, myWriter). No socket is opened: connections keep their address, sent
// messages are kept with their bytes, and the host hands server messages to Controller.onMessage.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace Game1
{
    /// <summary>
    /// What the stand-in game was asked to do, in order, for actions it can't carry out here.
    /// </summary>
    public static class GameCalls
    {
        public static readonly List<string> log = new List<string>();
    }

    /// <summary>
    /// The game's requests to the server; each call is kept with its arguments.
    /// </summary>
    public class Service
    {
        private static Service instance;

        public static Service gI() { return instance ??= new Service(); }

        public void openUIZone() { GameCalls.log.Add("openUIZone"); }
        public void requestChangeZone(int zoneId, int indexUI) { GameCalls.log.Add($"requestChangeZone({zoneId},{indexUI})"); }
        public void wakeUpFromDead() { GameCalls.log.Add("wakeUpFromDead"); }
        public void returnTownFromDead() { GameCalls.log.Add("returnTownFromDead"); }
        public void charMove() { GameCalls.log.Add("charMove"); }
        public void useItem(sbyte type, sbyte where, sbyte index, short template) { GameCalls.log.Add($"useItem({type},{where},{index},{template})"); }
        public void getItem(sbyte type, sbyte id) { GameCalls.log.Add($"getItem({type},{id})"); }
    }

    public class Session_ME
    {
        private static Session_ME instance;
        public string host;
        public int port;
        public readonly List<(sbyte command, byte[] data)> sent = new List<(sbyte command, byte[] data)>();

        public static Session_ME gI() { return instance ??= new Session_ME(); }

        public void sendMessage(Message m) { sent.Add((m.command, m.getData())); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void connect(string host, int port)
        {
            this.host = host;
            this.port = port;
        }
    }

    public class Session_ME2
    {
        private static Session_ME2 instance;
        public string host;
        public int port;

        public static Session_ME2 gI() { return instance ??= new Session_ME2(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void connect(string host, int port)
        {
            this.host = host;
            this.port = port;
        }
    }

    /// <summary>
    /// The game's message handler, for the commands the plug-in's reads touch: -42 fills the
    /// player's stats; -60 and -12 take a readLong damage, -9 and -56 a readDouble damage, from
    /// the player's HP. Other commands read nothing.
    /// </summary>
    public class Controller
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void onMessage(Message msg)
        {
            myReader r = msg.reader();
            Char c = Char.myCharz();
            switch (msg.command)
            {
                case -42:
                    c.cHP = r.readIntToLongDQT();
                    c.cHPFull = r.readIntToLongDQT();
                    c.cMP = r.readIntToLongDQT();
                    c.cMPFull = r.readIntToLongDQT();
                    c.cDamFull = r.readIntToLongDQT();
                    c.cDefull = r.readIntToLongDQT();
                    c.cCriticalFull = r.readIntToLongDQT();
                    break;
                case -60:
                case -12:
                    c.cHP -= r.readLong();
                    break;
                case -9:
                case -56:
                    c.cHP -= r.readDouble();
                    break;
            }
        }
    }

    public class Message
    {
        public sbyte command;
        private readonly myReader dataReader;
        private readonly myWriter dataWriter = new myWriter();

        public Message(int command)
        {
            this.command = (sbyte)command;
        }

        /// <summary>
        /// A message from the server, read from its bytes.
        /// </summary>
        public Message(int command, byte[] data) : this(command)
        {
            dataReader = new myReader(data);
        }

        public myReader reader() { return dataReader; }
        public myWriter writer() { return dataWriter; }
        internal byte[] getData() { return dataWriter.stream.ToArray(); }
        public void cleanup() { }
    }

    /// <summary>
    /// Big-endian writes.
    /// </summary>
    public class myWriter
    {
        internal readonly MemoryStream stream = new MemoryStream();

        public void writeByte(sbyte value) { stream.WriteByte((byte)value); }

        public void writeShort(short value)
        {
            stream.WriteByte((byte)(value >> 8));
            stream.WriteByte((byte)value);
        }
    }

    /// <summary>
    /// Big-endian reads over a byte array. Reading past the end throws.
    /// </summary>
    public class myReader
    {
        public byte[] buffer;
        public int posRead;

        public myReader(byte[] data)
        {
            buffer = data;
        }

        public int available() { return buffer.Length - posRead; }
        public sbyte readByte() { return (sbyte)buffer[posRead++]; }
        public int readUnsignedByte() { return buffer[posRead++]; }
        public short readShort() { return BinaryPrimitives.ReadInt16BigEndian(Take(2)); }
        public int readInt() { return BinaryPrimitives.ReadInt32BigEndian(Take(4)); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public long readLong() { return BinaryPrimitives.ReadInt64BigEndian(Take(8)); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public double readDouble() { return BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64BigEndian(Take(8))); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public double readStatLong() { return BinaryPrimitives.ReadInt64BigEndian(Take(8)); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public double readIntToLongDQT() { return BinaryPrimitives.ReadInt64BigEndian(Take(8)); }

        /// <summary>
        /// A 2-byte length, then that many UTF-8 bytes.
        /// </summary>
        public string readUTF()
        {
            int length = (ushort)readShort();
            return Encoding.UTF8.GetString(Take(length));
        }

        private ReadOnlySpan<byte> Take(int count)
        {
            ReadOnlySpan<byte> span = buffer.AsSpan(posRead, count);
            posRead += count;
            return span;
        }
    }
}
