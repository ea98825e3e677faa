/*
 * Emulates a logger behind a COM port, and the OS port list. FakeLogger is the stream a UsbComPort
 * talks to: Write gathers request bytes into frames, Answer runs each command against a 1 MiB
 * flash array and the Info struct, and Reply queues response bytes that Read hands back. Tests set
 * up state through its public fields (records, lock, busy, bad checksum) and inspect Flash and
 * Commands afterwards. TestDevice lets a test pick the access class for a device on such a port.
 * TestUsbComMonitor returns whatever port list a test sets and is put into the device manager by
 * reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using ObreLin.Device;
using ObreLin.Device.v2;
using ObreLin.Utilities;
using Cmd = ObreLin.Device.GtXfAccessV1Raw.Cmd;
using Ack = ObreLin.Device.GtXfAccessV1Raw.Ack;

namespace pelveVel.Tests
{
    using Utils = ObreLin.Utilities.Utils;

    /// <summary>
    /// The logger at the far end of the COM port: the byte stream that UsbComPort reads and writes.
    /// It takes request frames, answers them from its flash image and keeps the commands it got.
    /// (A FileStream, as the port's stream is one; the file under it is not used.)
    /// </summary>
    internal class FakeLogger : FileStream
    {
        /// <summary>
        /// Capacity 0x100000 is 1 MiB and a sector (0x1000) is 4096 bytes, so one sector holds 4096
        /// / 128 = 32 records.
        /// </summary>
        public const int CAPACITY = 0x100000, SECTOR = 0x1000, RECORD_SIZE = 128;
        /// <summary>
        /// Flash map: config in the first two sectors from 0, then records from 0x10000 up to
        /// 0xC0000 (0xB0000 bytes), then the firmware upload area from 0xC0000 for 0x40000 bytes,
        /// which ends exactly at CAPACITY.
        /// </summary>
        public const int CONFIG_ADDR = 0, RECORD_ADDR = 0x10000, DFU_ADDR = 0xC0000, DFU_SIZE = 0x40000;

        /// <summary>
        /// Starts as all 0xFF, the erased state, so unwritten space reads as erased.
        /// </summary>
        public readonly byte[] Flash = Enumerable.Repeat((byte)0xFF, CAPACITY).ToArray();
        public GtXfAccessV1Raw.SDeviceInfo Info;
        /// <summary>
        /// Every command received is added, including ones answered BUSY, so tests can count
        /// attempts and check their order.
        /// </summary>
        public readonly List<Cmd> Commands = new List<Cmd>();
        /// <summary>
        /// Number of logged records: RECORD_COUNT reports it, AppendRecord advances it and
        /// CLEAR_RECORDS resets it. It is never derived from Flash.
        /// </summary>
        public int RecordCount;
        /// <summary>
        /// While true, every command is recorded and answered BUSY, and nothing else happens.
        /// </summary>
        public bool Busy;
        /// <summary>
        /// Flips the reply checksum so it never matches; it has an effect only when the logger was
        /// built with checksums on.
        /// </summary>
        public bool CorruptChecksum;
        /// <summary>
        /// UNLOCK succeeds only when its 32-bit argument equals this value.
        /// </summary>
        public uint PasswordCrc;
        /// <summary> Called when the logger restarts, e.g. to take its port away and bring it back. </summary>
        public Action Restarted;
        /// <summary>
        /// Whether each reply ends with a checksum byte; fixed at construction.
        /// </summary>
        private readonly bool mChecksum;
        /// <summary>
        /// Request bytes that do not yet form a whole frame wait here between Write calls.
        /// </summary>
        private readonly List<byte> mIn = new List<byte>();
        /// <summary>
        /// Reply bytes waiting for Read. This queue is also the lock object shared by Write and
        /// Read.
        /// </summary>
        private readonly Queue<byte> mOut = new Queue<byte>();

        public FakeLogger(GtModel model, bool checksum, string fwVersion = "1.2.230101", string address = "00188C123456")
            : base(Path.GetTempFileName(), FileMode.Open, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose)
        {
            mChecksum = checksum;
            Info = Utils.NewStruct<GtXfAccessV1Raw.SDeviceInfo>();
            Info.u16Model = (ushort)model;
            Info.cMode = (byte)GtMode.NORMAL;
            // The 12 hex digits become 6 address bytes, two digits each: "00188C123456" gives 00
            // 18 8C 12 34 56.
            Enumerable.Range(0, 6).Select(i => Convert.ToByte(address.Substring(i * 2, 2), 16)).ToArray().CopyTo(Info.cAddress, 0);
            Encoding.ASCII.GetBytes(fwVersion).CopyTo(Info.cFwVersion, 0);
            Encoding.ASCII.GetBytes("A1").CopyTo(Info.cHwVersion, 0);
            Info.u32Capacity = CAPACITY;
            Info.u16SectorSize = SECTOR;
            Info.u16PageSize = 256;
            Info.u16RecordSize = RECORD_SIZE;
            Info.u16WaypointsPerRecord = SRecordData.ENTRIES_PER_RECORD;
            (Info.u32ConfigAddr, Info.u32ConfigSize) = (CONFIG_ADDR, 2 * SECTOR);
            (Info.u32RecordAddr, Info.u32RecordSize) = (RECORD_ADDR, DFU_ADDR - RECORD_ADDR);
            (Info.u32DfuAddr, Info.u32DfuSize) = (DFU_ADDR, DFU_SIZE);
        }

        public bool IsLocked
        {
            get => (Info.cFlags & GtXfAccessV1Raw.INFO_LOCKED) != 0;
            // Sets or clears only the locked bit and leaves the other flag bits as they are.
            set => Info.cFlags = (byte)(value ? Info.cFlags | GtXfAccessV1Raw.INFO_LOCKED : Info.cFlags & ~GtXfAccessV1Raw.INFO_LOCKED);
        }

        /// <summary> A port as the monitor hands it out, talking to this logger. </summary>
        public UsbComPort CreatePort(string name = "COM7", string hwId = "VID_0DF7&PID_0920")
        {
            // not present: the property-ready path needs the program's UI thread
            var port = new UsbComPort(name, hwId, "USB\\" + name, false) { IsCtrlByExternal = true, IsOpenByExternal = true };
            // The private stream field is replaced by reflection, so every read and write on the
            // port goes to this logger.
            typeof(UsbComPort).GetField("mPortStream", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(port, this);
            return port;
        }

        /// <summary>
        /// Returns fewer bytes when the range runs past the end of Flash.
        /// </summary>
        public byte[] Read(int address, int length) => Flash.Skip(address).Take(length).ToArray();

        /// <summary> Logs one record (up to 4 positions) at the write position. </summary>
        public void AppendRecord(params SRecordData.SPosition[] entries)
        {
            var record = Utils.NewStruct<SRecordData>();
            record.u16RecType = 0x000C;
            // Unused slots are filled with 0xFF bytes, as erased flash would hold them. The
            // 32-byte pattern has to match the size of the position struct.
            for (var i = 0; i < record.pos.Length; i++)
                record.pos[i] = i < entries.Length ? entries[i] : Utils.BytesToStruct<SRecordData.SPosition>(Enumerable.Repeat((byte)0xFF, 32).ToArray());
            // Records fill a sector 32 at a time. For example, record 33 goes to 0x10000 + 1 *
            // 0x1000 + 1 * 128 = 0x11080.
            var address = RECORD_ADDR + RecordCount / (SECTOR / RECORD_SIZE) * SECTOR + RecordCount % (SECTOR / RECORD_SIZE) * RECORD_SIZE;
            // Copied straight into Flash, without the AND rule that FLASH_PROGRAM applies.
            Utils.StructToBytes(record).CopyTo(Flash, address);
            RecordCount++;
        }

        /// <summary>
        /// Packs a UTC time and position into the logger's bit layout. The year is stored as an
        /// offset from 2000 and the month in the low nibble of cMM; day, hour and minute go into
        /// two bytes as day&lt;&lt;3 | hour&gt;&gt;2 and (hour&amp;3)&lt;&lt;6 | minute. For
        /// 2026-03-01 08:00:00 that gives cYY 26, cMM 0x83 and the bytes 10 and 0. Seconds are
        /// stored in milliseconds and coordinates in units of 1e-7 degree, so 51.5 becomes
        /// 515000000. Altitude, speed and the remaining fields are constants.
        /// </summary>
        public static SRecordData.SPosition Fix(DateTime utc, double lat, double lon, SRecordData.TypeFlagL4 tag = SRecordData.TypeFlagL4.REC_TAG_NONE)
        {
            var e = Utils.NewStruct<SRecordData.SPosition>();
            e.cMessageType = (byte)tag;
            e.cMSVs_QCN = 8 << 4 | 6;
            e.cYY = (byte)(utc.Year - 2000);
            e.cMM = (byte)(utc.Month | 8 << 4);
            e.cDDHHMM[0] = (byte)(utc.Day << 3 | utc.Hour >> 2);
            e.cDDHHMM[1] = (byte)((utc.Hour & 3) << 6 | utc.Minute);
            e.u16UTCSecond = (ushort)(utc.Second * 1000 + utc.Millisecond);
            e.i32Latitude = (int)Math.Round(lat * 1e7);
            e.i32Longitude = (int)Math.Round(lon * 1e7);
            e.i32Altitude = 12345;
            e.u16Speed = 250;
            e.u16EHPE = 35;
            return e;
        }

        /// <summary> A position logged without a fix, carrying only its tag. </summary>
        public static SRecordData.SPosition NoFix(SRecordData.TypeFlagL4 tag)
        {
            var e = Utils.NewStruct<SRecordData.SPosition>();
            // Bit 0x40 together with the tag; every other field stays zero.
            e.cMessageType = (byte)(0x40 | (byte)tag);
            return e;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // Locked on mOut, so a concurrent Read never sees a reply that is only half queued.
            lock (mOut)
            {
                mIn.AddRange(buffer.Skip(offset).Take(count));
                // A frame is a lead byte, a little-endian length in bytes 1 and 2, that many
                // payload bytes and one trailing byte: length + 4 bytes in all, so length 5 needs
                // 9 bytes buffered. One Write may carry several frames or only part of one, and
                // the loop stops at an incomplete rest.
                while (mIn.Count >= 3 && mIn.Count >= (mIn[1] | mIn[2] << 8) + 4)
                {
                    var length = mIn[1] | mIn[2] << 8;
                    var payload = mIn.Skip(3).Take(length).ToArray();
                    mIn.RemoveRange(0, length + 4);
                    // The payload's first byte is the command and the rest are its arguments.
                    Answer((Cmd)payload[0], payload.Skip(1).ToArray());
                }
            }
        }

        private void Answer(Cmd cmd, byte[] args)
        {
            // Recorded before the Busy check, so busy answers are counted too.
            Commands.Add(cmd);
            // Reads a little-endian 32-bit argument at the given offset.
            int Arg(int at) => BitConverter.ToInt32(args, at);
            if (Busy)
            {
                Reply(Ack.BUSY);
                return;
            }
            switch (cmd)
            {
                case Cmd.GET_INFO: Reply(Ack.OK, Utils.StructToBytes(Info)); break;
                // The count is sent as 4 little-endian bytes followed by one zero byte.
                case Cmd.RECORD_COUNT: Reply(Ack.OK, BitConverter.GetBytes(RecordCount).Concat(new byte[] { 0 }).ToArray()); break;
                // The arguments are a 32-bit address and, after it, a 16-bit length.
                case Cmd.FLASH_READ: Reply(Ack.OK, Read(Arg(0), BitConverter.ToUInt16(args, 4))); break;
                case Cmd.SECTOR_ERASE: Erase(Arg(0), SECTOR); Reply(Ack.OK); break;
                case Cmd.FLASH_PROGRAM:
                    // Programming can only clear bits, as on NOR flash. 0xFF & 0x5A gives 0x5A,
                    // and programming 0xA5 over that gives 0x00, so a region must be erased before
                    // it is written again.
                    for (var i = 4; i < args.Length; i++)
                        Flash[Arg(0) + i - 4] &= args[i];
                    Reply(Ack.OK);
                    break;
                // Erases the whole record region up to the firmware area and zeroes the count.
                case Cmd.CLEAR_RECORDS: Erase(RECORD_ADDR, DFU_ADDR - RECORD_ADDR); RecordCount = 0; Reply(Ack.OK); break;
                case Cmd.RESTORE_FACTORY: Erase(CONFIG_ADDR, 2 * SECTOR); Reply(Ack.OK); break;
                case Cmd.SET_MODE: Info.cMode = args[0]; Reply(Ack.OK); break;
                case Cmd.UNLOCK:
                    // A matching CRC clears the locked bit. A wrong one leaves the bit set and is
                    // answered AUTH_FAIL.
                    var ok = BitConverter.ToUInt32(args, 0) == PasswordCrc;
                    IsLocked &= !ok;
                    Reply(ok ? Ack.OK : Ack.AUTH_FAIL);
                    break;
                // Restarted runs synchronously inside Write, while mOut is locked.
                case Cmd.RESTART: Info.cMode = (byte)GtMode.NORMAL; Restarted?.Invoke(); break; // no answer, it restarts
                default: Reply(Ack.UNSUPPORTED); break;
            }
        }

        private void Erase(int address, int length) => Array.Copy(Enumerable.Repeat((byte)0xFF, length).ToArray(), 0, Flash, address, length);

        private void Reply(Ack ack, byte[] data = null)
        {
            data = data ?? new byte[0];
            // A reply is the ack byte, the 16-bit little-endian data length, then the data. With
            // checksums on, one more byte holds the XOR of the data bytes: data 01 02 gives 03, or
            // 0xFC when CorruptChecksum is set. Empty data gives 0.
            foreach (var b in new[] { (byte)ack, (byte)data.Length, (byte)(data.Length >> 8) }.Concat(data))
                mOut.Enqueue(b);
            if (mChecksum)
                mOut.Enqueue((byte)(data.Aggregate((byte)0, (s, b) => (byte)(s ^ b)) ^ (CorruptChecksum ? 0xFF : 0)));
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            lock (mOut)
            {
                var n = 0;
                // Returns only what is already queued, possibly 0, and never waits for more.
                for (; n < count && mOut.Count > 0; n++)
                    buffer[offset + n] = mOut.Dequeue();
                return n;
            }
        }

        /// <summary>
        /// Nothing is buffered, so there is nothing to flush.
        /// </summary>
        public override void Flush() { }
    }

    /// <summary> A device on a port, its access class chosen by the test. </summary>
    internal class TestDevice : GtDevice
    {
        /// <summary>
        /// Called whenever the device asks for its access object, which lets each test choose the
        /// protocol.
        /// </summary>
        private readonly Func<GtDevice, IGtAccess> mCreateAccess;

        public TestDevice(UsbComPort port, Func<GtDevice, IGtAccess> createAccess)
        {
            mCreateAccess = createAccess;
            // The device is attached to the given port here in the constructor, before any test
            // call.
            Attached(new GtXferAgent(port));
        }

        internal override IGtAccess CreateXfAccessor() => mCreateAccess(this);

        /// <summary>
        /// The access object held by the transfer agent, or null when it is not a T.
        /// </summary>
        internal T Access<T>() where T : class, IGtAccess => mXferAgent.mXfer as T;
    }

    /// <summary> The port list that the OS would give the monitor. </summary>
    internal class TestUsbComMonitor : UsbComMonitor
    {
        /// <summary>
        /// Marked volatile because tests replace the array while the monitor may read it on another
        /// thread.
        /// </summary>
        public volatile UsbComPort[] Ports = new UsbComPort[0];

        public TestUsbComMonitor() : base(new Handler(), false) { }

        /// <summary>
        /// Ignores the VID/PID filter and returns the test's list.
        /// </summary>
        protected override UsbComPort[] EnumeratePorts(string[] vidPids) => Ports;

        /// <summary> Puts this monitor into the device manager, in place of the OS one. </summary>
        public void Install(GtDeviceManager manager)
        {
            // Sets the manager's private monitor field. The tests do this before opening the
            // manager, so it scans this list.
            typeof(GtDeviceManager).GetField("mUsbComMon", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(manager, this);
        }
    }
}
