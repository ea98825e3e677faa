/*
 * The serial flash protocol of the loggers that the library drives itself (no vendor DLL).
 *
 * A request is one frame: sync (0xA5 command, 0x5A data), payload length (u16 LE), payload
 * (opcode, then its little-endian arguments), and the XOR of the payload. It is written in packets
 * of at most GtFwLimits.MaxCmdPacketLength / MaxDataPacketLength bytes. The device answers with a
 * RespAckLength-byte preamble (ack code, payload length u16 LE), the payload, and, when
 * GtFwLimits.RespChecksum, the XOR of the payload. The flash holds a config region, the record
 * region (fixed-size records, never across a sector) and a firmware (DFU) region, all described by
 * the device's info block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ObreLin.Data;
using ObreLin.Device.v1;
using ObreLin.Device.v2;
using ObreLin.Utilities;
using ObreLin.Utilities.Crypto;

namespace ObreLin.Device
{
    /// <summary>
    /// Drives a logger over its serial port without a vendor library: it builds framed requests,
    /// sends them with retries, and on top of that reads device info, settings and records, and
    /// erases and programs flash sectors. The device info and the memory layout are cached.
    /// CheckRunable fills the layout before any flash or record call uses it, and DoRestart clears
    /// it again.
    /// </summary>
    internal class GtXfAccessV1Raw : IGtAccess
    {
        private const string TAG = "XFR1R";

        internal const int SECTOR_SIZE = 0x1000;
        /// <summary>
        /// Every frame starts with a sync byte. CreateRequest uses SYNC_CMD for command frames and
        /// SYNC_DATA for data frames; the only data frames here are the FLASH_PROGRAM pages.
        /// </summary>
        internal const byte SYNC_CMD = 0xA5;
        internal const byte SYNC_DATA = 0x5A;
        /// <summary>
        /// Bit masks for SDeviceInfo.cFlags; DoGetDeviceInfo tests them to set Device.IsLocked and
        /// Device.IsRtcTimeSynced.
        /// </summary>
        internal const byte INFO_LOCKED = 0x01;
        internal const byte INFO_RTC_SYNCED = 0x02;
        /// <summary>
        /// Execute passes this as MaxRetryTimes. SendRequest returns once attempt reaches it, so a
        /// command goes out at most three times, and only on ERR_BAD_ACK or ERR_DEVICE_IO.
        /// </summary>
        private const int MAX_RETRY = 2;
        /// <summary>
        /// Timeout for the slow operations: sector erase, clearing records and factory restore.
        /// </summary>
        private const int LONG_TIMEOUT = 60000;
        /// <summary>
        /// How long DoRestart waits for the device manager to see the restarted device come back.
        /// </summary>
        private const int RESTART_TIMEOUT = 30000;

        /// <summary>
        /// The opcode is the first payload byte of a request; Execute places it ahead of the
        /// arguments.
        /// </summary>
        internal enum Cmd : byte
        {
            GET_INFO = 0x01,
            RECORD_COUNT = 0x02,
            FLASH_READ = 0x03,
            SECTOR_ERASE = 0x04,
            FLASH_PROGRAM = 0x05,
            CLEAR_RECORDS = 0x06,
            RESTART = 0x07,
            UNLOCK = 0x08,
            SET_MODE = 0x09,
            RESTORE_FACTORY = (byte)EGtFlashCmd.RestoreFactorySetting,
        }

        /// <summary> First byte of the device's answer. </summary>
        internal enum Ack : byte
        {
            /// <summary>
            /// ToStatus turns each value into a GtStatus; any byte outside this list becomes
            /// ERR_BAD_ACK, which SendRequest retries.
            /// </summary>
            OK = 0,
            BUSY = 1,
            DENIED = 2,
            AUTH_FAIL = 3,
            BAD_PARAM = 4,
            UNSUPPORTED = 5,
        }

        /// <summary> Answer to <see cref="Cmd.GET_INFO"/>. </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct SDeviceInfo
        {
            /// <summary>
            /// With Pack = 1 the fields lie back to back in declaration order, so Marshal.SizeOf
            /// gives 2+1+1+6+16+8+4+4×2+6×4 = 70 bytes, the exact reply length ReadDeviceInfo asks
            /// for; adding, resizing or reordering a field changes the expected answer.
            /// </summary>
            internal ushort u16Model;   // GtModel
            internal byte cMode;        // GtMode
            internal byte cFlags;       // INFO_LOCKED, INFO_RTC_SYNCED
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            internal byte[] cAddress;   // Bluetooth address / serial, most significant byte first
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            internal byte[] cFwVersion; // ASCII, NUL padded, e.g. "1.2.220512"
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            internal byte[] cHwVersion; // ASCII, NUL padded
            internal uint u32Capacity;
            internal ushort u16SectorSize;
            internal ushort u16PageSize;
            /// <summary>
            /// A record size of zero is how CheckRunable recognises a layout that has not been
            /// loaded yet.
            /// </summary>
            internal ushort u16RecordSize;
            internal ushort u16WaypointsPerRecord;
            /// <summary>
            /// Each address and size pair becomes a GtRegion in GetMemoryConfig.
            /// </summary>
            internal uint u32ConfigAddr, u32ConfigSize;
            internal uint u32RecordAddr, u32RecordSize;
            internal uint u32DfuAddr, u32DfuSize;
        }

        public GtDevice Device { get; set; }
        /// <summary>
        /// Null when no device is set; callers compare IsOpen with true so that a null port counts
        /// as not open.
        /// </summary>
        internal UsbComPort Port => Device?.Port;
        /// <summary>
        /// Every request takes the source that is current when CreateRequest runs, so a replacement
        /// set later does not reach requests that already exist.
        /// </summary>
        internal CancellationTokenSource mCancellationSource = new CancellationTokenSource();
        /// <summary>
        /// Stays default, with RecordSize 0, until CheckRunable or DoGetDeviceInfo loads it; the
        /// reattach callback in DoRestart resets it.
        /// </summary>
        internal GtMemConfig mMemConfig;
        /// <summary>
        /// Its MaxCmdPacketLength and MaxDataPacketLength split frames into port writes,
        /// MaxDataPacketLength also bounds each flash read, and RespAckLength and RespChecksum set
        /// the shape of the reply.
        /// </summary>
        internal GtFwLimits mLimit = new GtFwLimits(16, 256);
        /// <summary>
        /// Filled by each successful GET_INFO so that GetMemoryConfig does not ask again; cleared
        /// on reattach after a restart.
        /// </summary>
        private SDeviceInfo? mInfo;
        /// <summary>
        /// Holds one whole write and read cycle, so two threads cannot interleave frames or read
        /// each other's answers on the shared port.
        /// </summary>
        private readonly object mLock = new object();

        public GtXfAccessV1Raw(GtDevice device)
        {
            Device = device;
        }

        #region Port and requests

        public bool Open(UsbComPort port) => port.Open();

        public void Close(UsbComPort port) => port.Close();

        /// <summary>
        /// Affects only requests created after this call.
        /// </summary>
        public void SetCancellationTokenSource(CancellationTokenSource src)
        {
            mCancellationSource = src;
        }

        /// <summary>
        /// Frame layout: sync, payload length low byte then high byte, the payload, then the XOR of
        /// the payload. For example, GET_INFO with no arguments gives the payload 01 and the frame
        /// A5 01 00 01 01.
        /// </summary>
        public GtRequest CreateRequest(bool cmd, byte[] data, int expectAckLen, int maxRetry)
        {
            // The four extra bytes are the sync byte, the two length bytes and the checksum.
            var frame = new ByteArrayBuffer(data.Length + 4);
            frame.Append(cmd ? SYNC_CMD : SYNC_DATA);
            frame.Append(data.Length);
            frame.Append(data.Length >> 8);
            frame.Append(data, 0, data.Length);
            frame.Append(Checksum(data, 0, data.Length));
            // The packet size follows the frame kind, so a data frame is written in chunks of up
            // to MaxDataPacketLength bytes.
            return new GtRequest(frame.Buffer, 0, frame.Length, cmd ? mLimit.MaxCmdPacketLength : mLimit.MaxDataPacketLength,
                expectAckLen, maxRetry, mCancellationSource);
        }

        /// <summary>
        /// Each attempt first checks for cancellation, then clears the port, writes the frame and
        /// reads the answer under mLock. Errors the device reports itself, such as BUSY or DENIED,
        /// are returned at once without retry.
        /// </summary>
        public GtResponse SendRequest(GtRequest request)
        {
            // The data buffer is sized for the largest answer expected; a negative expectation
            // counts as zero.
            var response = new GtResponse(Math.Max(request.ExpectedAckLength, 0));
            var port = Port;
            for (var attempt = 0; ; attempt++)
            {
                if (request.IsCanceled)
                {
                    response.Status = GtStatus.ERR_CANCELED;
                    return response;
                }
                try
                {
                    lock (mLock)
                    {
                        // Both buffers are cleared so that bytes left from an earlier or failed
                        // attempt are not read as this answer.
                        port.ClearBuffers(true, true);
                        // Port.Write takes the buffer, a count and an offset; a 70-byte frame with
                        // a 16-byte limit goes out as 16, 16, 16, 16 and 6 bytes.
                        for (var off = 0; off < request.Data.Length; off += request.MaxPacketLength)
                            port.Write(request.Data, Math.Min(request.MaxPacketLength, request.Data.Length - off), off);

                        // Requests that expect no answer, such as the restart, succeed as soon as
                        // the frame has been written, and the response stays empty.
                        if (request.IsNoAckExpected)
                        {
                            response.Status = GtStatus.ERR_NONE;
                            return response;
                        }
                        if (request.ResponseDelayMs > 0)
                            Thread.Sleep(request.ResponseDelayMs);
                        response.Status = ReadResponse(port, request, response);
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is TimeoutException)
                {
                    // Timeouts and I/O errors become a status here; if that status is
                    // ERR_DEVICE_IO it is retried like a bad answer.
                    response.Status = ex.ToGtStatusPort(port);
                }

                // With MaxRetryTimes 0, as in DoRestart, a request is sent exactly once.
                var retryable = response.Status == GtStatus.ERR_BAD_ACK || response.Status == GtStatus.ERR_DEVICE_IO;
                if (response.Status == GtStatus.ERR_NONE || !retryable || attempt >= request.MaxRetryTimes)
                    return response;
                Log.W(TAG, $"SendRequest retry #{attempt + 1}, status={response.Status}");
            }
        }

        private GtStatus ReadResponse(UsbComPort port, GtRequest request, GtResponse response)
        {
            // Without a source, the default token never cancels, so only the timeout ends a read.
            var token = request.CancellationTokenSource?.Token ?? default;
            var length = response.ExpectedLength;
            var ack = Ack.OK;
            if (!request.IsNoAckPreamble)
            {
                // The ack and the two length bytes are taken from indexes 0 to 2, so RespAckLength
                // must be at least 3.
                var preamble = new byte[mLimit.RespAckLength];
                var n = port.ReadAll(preamble, preamble.Length, 0, request.Timeout, token);
                // ReadAll returns a negative count when canceled; a short count means the device
                // fell silent.
                if (n != preamble.Length)
                    return n < 0 ? GtStatus.ERR_CANCELED : GtStatus.ERR_DEVICE_IO;
                ack = (Ack)preamble[0];
                length = preamble[1] | (preamble[2] << 8);
                // Without a minimum, an OK answer must be exactly the expected length. For
                // RECORD_COUNT, which expects 5, an announced length of 4 or 6 gives ERR_BAD_ACK.
                var minLength = request.MinExpectedAckLength > 0 ? request.MinExpectedAckLength : response.ExpectedLength;
                if (ack == Ack.OK && (length > response.ExpectedLength || length < minLength))
                    return GtStatus.ERR_BAD_ACK;
                if (ack != Ack.OK)
                    length = 0; // an error answer has no payload
            }
            // When there is no preamble, the expected length is read as it stands.
            if (length > 0 && port.ReadAll(response.Data, length, 0, request.Timeout, token) != length)
                return request.IsCanceled ? GtStatus.ERR_CANCELED : GtStatus.ERR_DEVICE_IO;
            response.Length = length;

            // The checksum byte is read before the ack is judged, so an error answer is read in
            // full as well.
            var sum = new byte[1];
            if (mLimit.RespChecksum && port.ReadAll(sum, 1, 0, request.Timeout, token) != 1)
                return GtStatus.ERR_DEVICE_IO;
            if (ack != Ack.OK)
                return ToStatus(ack);
            // IsIgnoreCheck skips only the comparison; the byte has already been read.
            if (mLimit.RespChecksum && !request.IsIgnoreCheck && sum[0] != Checksum(response.Data, 0, length))
                return GtStatus.ERR_BAD_ACK;
            return GtStatus.ERR_NONE;
        }

        /// <summary>
        /// XOR of the bytes in the range: 03 10 00 gives 0x13, and an empty range gives 0.
        /// </summary>
        internal static byte Checksum(byte[] data, int offset, int length)
        {
            byte sum = 0;
            for (var i = offset; i < offset + length; i++)
                sum ^= data[i];
            return sum;
        }

        private static GtStatus ToStatus(Ack ack)
        {
            switch (ack)
            {
                case Ack.OK: return GtStatus.ERR_NONE;
                case Ack.BUSY: return GtStatus.ERR_BUSY;
                case Ack.DENIED: return GtStatus.ERR_DENIED;
                case Ack.AUTH_FAIL: return GtStatus.ERR_AUTH_FAIL;
                case Ack.BAD_PARAM: return GtStatus.ERR_BAD_PARAM;
                case Ack.UNSUPPORTED: return GtStatus.ERR_NOT_SUPPORT;
                default: return GtStatus.ERR_BAD_ACK;
            }
        }

        /// <summary> Sends one command and waits for an answer of replyLength bytes. </summary>
        private GtResponse Execute(Cmd cmd, byte[] args, int replyLength = 0, int timeoutMs = GtRequest.DEFAULT_REQ_TIMEOUT,
            bool dataFrame = false)
        {
            // The payload is the opcode followed by the packed arguments. dataFrame switches to
            // SYNC_DATA and the data packet size.
            var payload = new byte[1 + args.Length];
            payload[0] = (byte)cmd;
            args.CopyTo(payload, 1);
            var request = CreateRequest(!dataFrame, payload, replyLength, MAX_RETRY);
            request.Timeout = timeoutMs;
            return SendRequest(request);
        }

        /// <summary>
        /// BitConverter uses the machine's byte order, which is the little-endian wire order on
        /// little-endian hosts. Args(0x2000, (ushort)256) gives 00 20 00 00 00 01. A plain int
        /// literal always takes four bytes, so single-byte arguments must be cast, as in
        /// Args((byte)mode); any other type throws ArgumentException.
        /// </summary>
        private static byte[] Args(params object[] values)
        {
            return values.SelectMany(v => v switch
            {
                int i => BitConverter.GetBytes(i),
                uint u => BitConverter.GetBytes(u),
                ushort s => BitConverter.GetBytes(s),
                byte b => new[] { b },
                byte[] a => a,
                _ => throw new ArgumentException(),
            }).ToArray();
        }

        #endregion

        #region Device state

        /// <summary>
        /// Asks for exactly the marshalled size of SDeviceInfo. On failure the out value is default
        /// and the cache keeps its old content.
        /// </summary>
        private GtStatus ReadDeviceInfo(out SDeviceInfo info)
        {
            var size = Marshal.SizeOf(typeof(SDeviceInfo));
            var response = Execute(Cmd.GET_INFO, Args(), size);
            info = response.Status == GtStatus.ERR_NONE ? Utils.BytesToStruct<SDeviceInfo>(response.Data) : default;
            if (response.Status == GtStatus.ERR_NONE)
                mInfo = info;
            return response.Status;
        }

        /// <summary>
        /// When the info cannot be read, the default it returns has RecordSize 0, which
        /// CheckRunable reports as ERR_DEVICE_IO.
        /// </summary>
        internal virtual GtMemConfig GetMemoryConfig()
        {
            SDeviceInfo info;
            if (mInfo.HasValue)
                info = mInfo.Value;
            else if (ReadDeviceInfo(out info) != GtStatus.ERR_NONE)
                return default;

            var fwVersion = AsciiZ(info.cFwVersion);
            // The parts that do not parse become 0, and FwVersion packs major and minor as major ×
            // 256 + minor: "1.2.220512" gives 0x0102, which is 258. An empty version splits into
            // one empty part, which gives 0.
            var parts = fwVersion.Split('.').Select(s => int.TryParse(s, out var v) ? v : 0).ToArray();
            return new GtMemConfig
            {
                FwVersion = (parts[0] << 8) | (parts.Length > 1 ? parts[1] : 0),
                FwVersionFull = fwVersion,
                Capacity = (int)info.u32Capacity,
                PageSize = info.u16PageSize,
                SectorSize = info.u16SectorSize,
                RecordSize = info.u16RecordSize,
                WaypointsPerRecord = info.u16WaypointsPerRecord,
                ConfigRegion = new GtRegion((int)info.u32ConfigAddr, (int)info.u32ConfigSize),
                RecordRegion = new GtRegion((int)info.u32RecordAddr, (int)info.u32RecordSize),
                DfuRegion = new GtRegion((int)info.u32DfuAddr, (int)info.u32DfuSize),
            };
        }

        /// <summary>
        /// Takes the bytes up to the first NUL, or all of them if there is none, and trims spaces.
        /// </summary>
        private static string AsciiZ(byte[] bytes)
        {
            var len = Array.IndexOf(bytes, (byte)0);
            return Encoding.ASCII.GetString(bytes, 0, len < 0 ? bytes.Length : len).Trim();
        }

        /// <summary>
        /// The port must be open and the memory layout known; the device is switched to
        /// <paramref name="mode"/> if it is in another one.
        /// </summary>
        internal GtStatus CheckRunable(GtMode mode, string logName)
        {
            // Runs in this order: port check, then the layout, then the mode. The layout is loaded
            // at most once until a restart resets it.
            var status = GtStatus.ERR_NONE;
            if (Port?.IsOpen != true)
            {
                status = GtStatus.ERR_NOT_OPEN;
            }
            else
            {
                if (mMemConfig.RecordSize == 0)
                    mMemConfig = GetMemoryConfig();
                // Non-zero sizes are a precondition of DoFlashProgramSector and of the record
                // address math, which divide by them.
                if (mMemConfig.RecordSize == 0 || mMemConfig.SectorSize == 0)
                    status = GtStatus.ERR_DEVICE_IO;
                else if (Device.WorkingMode != mode
                    && (status = Execute(Cmd.SET_MODE, Args((byte)mode)).Status) == GtStatus.ERR_NONE)
                    Device.WorkingMode = mode;
            }
            if (status != GtStatus.ERR_NONE)
                Log.E(TAG, $"{logName} fail! status={status}");
            return status;
        }

        /// <summary>
        /// Keeps the current mode, so no SET_MODE is ever sent.
        /// </summary>
        private GtStatus CheckRunable(string logName) => CheckRunable(Device.WorkingMode, logName);

        /// <summary>
        /// Always asks the device again, which also refreshes the mInfo cache, instead of using the
        /// cached block.
        /// </summary>
        public GtStatus DoGetDeviceInfo(out GtDeviceInfo info)
        {
            info = null;
            Log.D(TAG, "DoGetDeviceInfo");
            if (Port?.IsOpen != true)
                return GtStatus.ERR_NOT_OPEN;

            var status = ReadDeviceInfo(out var block);
            if (status == GtStatus.ERR_NONE)
            {
                var model = (GtModel)block.u16Model;
                var address = ByteUtils.ToHexString(block.cAddress, 0, block.cAddress.Length);
                // The model number is padded to four digits ahead of the hex address, so model 12
                // gives "0012-" followed by the address, and Name uses the last four characters of
                // that ID.
                var deviceID = $"{(int)model:D4}-{address}";
                info = new GtDeviceInfo(model)
                {
                    DeviceID = deviceID,
                    Name = $"{model}-{deviceID.Substring(deviceID.Length - 4)}",
                    SerialNumber = address,
                    FirmwareVersion = AsciiZ(block.cFwVersion),
                    HardwareVersion = AsciiZ(block.cHwVersion),
                    Capacity = (int)block.u32Capacity,
                };
                // ReadDeviceInfo has just filled mInfo, so this builds the layout without a second
                // GET_INFO.
                mMemConfig = GetMemoryConfig();
                Device.DeviceInfo = info;
                Device.WorkingMode = (GtMode)block.cMode;
                Device.IsLocked = (block.cFlags & INFO_LOCKED) != 0;
                Device.IsRtcTimeSynced = (block.cFlags & INFO_RTC_SYNCED) != 0;
            }
            Log.D(TAG, $"DoGetDeviceInfo< status={status}, info={info}");
            return status;
        }

        public GtStatus DoGetMemoryUsage(out GtMemUsage info)
        {
            info = null;
            var status = CheckRunable(nameof(DoGetMemoryUsage));
            if (status == GtStatus.ERR_NONE && (status = ReadRecordCount(out var count, out var cycled)) == GtStatus.ERR_NONE)
            {
                // Once the log has cycled, every slot counts as used; otherwise the count is
                // capped. With MaxRecords 1000, a count of 1200 gives 1000 and a count of 300
                // gives 300.
                var used = cycled ? mMemConfig.MaxRecords : Math.Min(count, mMemConfig.MaxRecords);
                info = new GtMemUsage
                {
                    UsedRecords = used,
                    TotalRecords = mMemConfig.MaxRecords,
                    UsedSize = used * mMemConfig.RecordSize,
                    TotalSize = mMemConfig.RecordRegion.Size,
                    IsCycled = cycled,
                };
                Device.MemoryUsage = info;
            }
            Log.D(TAG, $"DoGetMemoryUsage< status={status}, info={info}");
            return status;
        }

        /// <summary> The index of the record the device writes next. </summary>
        internal GtStatus DoGetRecordCount(out int count) => ReadRecordCount(out count, out _);

        private GtStatus ReadRecordCount(out int count, out bool cycled)
        {
            // The 5-byte answer is a 32-bit count followed by a flag byte; on failure the count is
            // -1 and cycled is false.
            var response = Execute(Cmd.RECORD_COUNT, Args(), 5);
            var ok = response.Status == GtStatus.ERR_NONE;
            count = ok ? BitConverter.ToInt32(response.Data, 0) : -1;
            cycled = ok && response.Data[4] != 0;
            return response.Status;
        }

        public GtStatus DoGetAccSensorValue(out Vector3 vector)
        {
            // This protocol offers no sensor reading, so the vector stays zero.
            vector = new Vector3();
            return GtStatus.ERR_NOT_SUPPORT;
        }

        #endregion

        #region Flash

        /// <summary>
        /// Reads in chunks of MaxDataPacketLength, each answer being exactly its chunk: with 256,
        /// 600 bytes take 256, 256 and 88. It stops at the first error and leaves the buffer partly
        /// filled.
        /// </summary>
        internal GtStatus DoFlashRead(int address, byte[] buffer, int offset, int length)
        {
            var status = GtStatus.ERR_NONE;
            for (var done = 0; done < length && status == GtStatus.ERR_NONE;)
            {
                var chunk = Math.Min(mLimit.MaxDataPacketLength, length - done);
                var response = Execute(Cmd.FLASH_READ, Args(address + done, (ushort)chunk), chunk);
                if ((status = response.Status) == GtStatus.ERR_NONE)
                    Array.Copy(response.Data, 0, buffer, offset + done, chunk);
                done += chunk;
            }
            return status;
        }

        /// <summary> Erases the sector at <paramref name="address"/> and programs it with the data. </summary>
        internal GtStatus DoFlashProgramSector(int address, byte[] data, int offset, int length)
        {
            // The length must fit one sector and the address must be sector aligned: with 0x1000
            // sectors, 0x2000 passes and 0x2100 gives ERR_BAD_PARAM. The whole sector is erased
            // even when fewer bytes are written.
            var sectorSize = mMemConfig.SectorSize;
            if (length > sectorSize || (address % sectorSize) != 0)
                return GtStatus.ERR_BAD_PARAM;

            var status = Execute(Cmd.SECTOR_ERASE, Args(address), 0, LONG_TIMEOUT).Status;
            // A page size of zero falls back to 256, so a full 4096-byte sector takes sixteen
            // FLASH_PROGRAM data frames after the erase.
            var pageSize = mMemConfig.PageSize > 0 ? mMemConfig.PageSize : 256;
            for (var done = 0; done < length && status == GtStatus.ERR_NONE; done += pageSize)
            {
                var chunk = new byte[Math.Min(pageSize, length - done)];
                Array.Copy(data, offset + done, chunk, 0, chunk.Length);
                status = Execute(Cmd.FLASH_PROGRAM, Args(address + done, chunk), 0, GtRequest.DEFAULT_REQ_TIMEOUT, true).Status;
            }
            return status;
        }

        /// <summary>
        /// Records are packed per sector and never cross one. With 15 records per sector,
        /// 0x1000-byte sectors and 0x110-byte records, index 17 lies in sector 1, slot 2, at
        /// Location + 0x1000 + 0x220.
        /// </summary>
        internal int RecordAddress(int recordIndex)
        {
            var perSector = mMemConfig.MaxRecordsPerSector;
            return mMemConfig.RecordRegion.Location + (recordIndex / perSector) * mMemConfig.SectorSize
                + (recordIndex % perSector) * mMemConfig.RecordSize;
        }

        /// <summary>
        /// Reverses RecordAddress: offset 0x1220 with the numbers above gives 1 × 15 + 0x220 /
        /// 0x110, which is 17.
        /// </summary>
        internal int RecordIndexFromAddress(int address)
        {
            var offset = address - mMemConfig.RecordRegion.Location;
            return (offset / mMemConfig.SectorSize) * mMemConfig.MaxRecordsPerSector
                + (offset % mMemConfig.SectorSize) / mMemConfig.RecordSize;
        }

        internal int SectorIndexFromRecord(int recordIndex) => recordIndex / mMemConfig.MaxRecordsPerSector;

        #endregion

        #region Settings

        /// <summary>
        /// Used by DoGetSettings when the config region is blank.
        /// </summary>
        public virtual GtSettings DefaultSettings()
        {
            var settings = new GtSettings();
            settings.Feature0.LogInterval = 5;
            settings.Feature0.IsLedEnabled = true;
            settings.Feature0.IsButtonEnabled = true;
            settings.Feature1.IsSupported = true;
            settings.Feature2.IsSupported = true;
            settings.Feature3.IsSupported = true;
            settings.Feature4.IsSupported = false;
            return settings;
        }

        public virtual GtStatus DoGetSettings(out GtSettings settings)
        {
            settings = null;
            var status = CheckRunable(GtMode.CONFIG, nameof(DoGetSettings));
            if (status != GtStatus.ERR_NONE)
                return status;

            // Only the marshalled size of SFlashCommand is read, from the start of the config
            // region.
            var buffer = new byte[Marshal.SizeOf(typeof(SFlashCommand))];
            if ((status = DoFlashRead(mMemConfig.ConfigRegion.Location, buffer, 0, buffer.Length)) == GtStatus.ERR_NONE)
            {
                // Erased flash reads as 0xFF, so a blank first 16 bytes means no settings are
                // stored yet; the raw block is cleared so that later encoding does not build on
                // it.
                if (buffer.IsFilled(0xff, 0, 16))
                {
                    settings = DefaultSettings();
                    Device.mRawConfig = null;
                }
                else
                {
                    var flashCmd = Utils.BytesToStruct<SFlashCommand>(buffer);
                    settings = flashCmd.DecodeDeviceSettings(Device.Model, mMemConfig.FwVersion);
                    // Kept so that DoSetSettings can pass the last raw block to
                    // EncodeDeviceSettings.
                    Device.mRawConfig = flashCmd;
                }
                Device.Settings = settings;
            }
            Log.D(TAG, $"DoGetSettings< status={status}, config={settings}");
            return status;
        }

        public virtual GtStatus DoSetSettings(GtSettings settings)
        {
            Log.D(TAG, $"DoSetSettings, config={settings}");
            var status = CheckRunable(GtMode.CONFIG, nameof(DoSetSettings));
            if (status != GtStatus.ERR_NONE)
                return status;

            // The encoded block must fit one sector, or DoFlashProgramSector returns ERR_BAD_PARAM
            // before it erases anything.
            var flashCmd = SFlashCommand.EncodeDeviceSettings(settings, Device.Model, mMemConfig.FwVersion, Device.mRawConfig);
            var payload = Utils.StructToBytes(flashCmd);
            if ((status = DoFlashProgramSector(mMemConfig.ConfigRegion.Location, payload, 0, payload.Length)) == GtStatus.ERR_NONE)
            {
                Device.mRawConfig = flashCmd;
                Device.Settings = settings.Copy();
                // The restart follows a successful write; its status becomes the result.
                status = DoRestart(null, RESTART_TIMEOUT, out _);
            }
            Log.D(TAG, $"DoSetSettings< status={status}");
            return status;
        }

        public GtStatus DoRemoveSettings(bool restart = true)
        {
            Log.D(TAG, $"DoRemoveSettings, restart={restart}");
            var status = CheckRunable(GtMode.CONFIG, nameof(DoRemoveSettings));
            if (status == GtStatus.ERR_NONE)
                status = Execute(Cmd.RESTORE_FACTORY, Args(), 0, LONG_TIMEOUT).Status;
            if (status == GtStatus.ERR_NONE)
                status = DoGetSettings(out _);
            if (status == GtStatus.ERR_NONE && restart)
                status = DoRestart(null, RESTART_TIMEOUT, out _);
            Log.D(TAG, $"DoRemoveSettings< status={status}");
            return status;
        }

        #endregion

        #region Records

        public async ValueTask<(GtStatus, List<GtWaypoint>)> DoDownloadAsync(bool removeAfter, IProgress<ProgItem<GtWaypoint>> progress)
        {
            var status = CheckRunable(nameof(DoDownloadAsync));
            if (status != GtStatus.ERR_NONE)
                return (status, new List<GtWaypoint>());

            // Run by the downloader only when removeAfter is set; its status is only logged and
            // does not change the download result.
            Action clearAfter = () =>
            {
                var cleared = DoRemoveRecords(null);
                Log.D(TAG, $"DoDownloadAsync, remove after download, status={cleared}");
            };
            var downloader = new GtDownloader(this, progress, removeAfter ? clearAfter : null);
            return await downloader.DownloadAsync();
        }

        public GtStatus DoRemoveRecords(IProgress<ProgItem> progress)
        {
            Log.D(TAG, "DoRemoveRecords");
            var status = CheckRunable(nameof(DoRemoveRecords));
            if (status == GtStatus.ERR_NONE)
            {
                // Progress is reported as 0 of 1 before the clear and as 1 of 1 after it succeeds.
                progress?.Report(new ProgItem(0, 0, 1));
                status = Execute(Cmd.CLEAR_RECORDS, Args(), 0, LONG_TIMEOUT).Status;
            }
            if (status == GtStatus.ERR_NONE)
            {
                progress?.Report(new ProgItem(1, 0, 1));
                // The usage is refreshed for Device.MemoryUsage; its status does not change the
                // result.
                DoGetMemoryUsage(out var usage);
                if (Device.IsAttached)
                    Device.OnPostPropertyReady(usage, Device.Settings);
            }
            Log.D(TAG, $"DoRemoveRecords< status={status}");
            return status;
        }

        public GtStatus DoReset(IProgress<ProgItem> progress)
        {
            Log.D(TAG, "DoReset");
            // Settings are removed without their own restart, so the whole reset ends with a
            // single restart.
            var status = DoRemoveSettings(false);
            if (status == GtStatus.ERR_NONE)
                status = DoRemoveRecords(progress);
            if (status == GtStatus.ERR_NONE)
                status = DoRestart(null, RESTART_TIMEOUT, out _);
            Log.D(TAG, $"DoReset< status={status}");
            return status;
        }

        /// <summary> The device compares the CRC-32 of the UTF-8 password with the one it keeps. </summary>
        public GtStatus DoUnlockDevice(string password)
        {
            var status = CheckRunable(nameof(DoUnlockDevice));
            if (status == GtStatus.ERR_NONE)
            {
                // A null password counts as empty; the lock flag is cleared only when the device
                // accepts.
                var crc = CryptoUtils.CRC32(Encoding.UTF8.GetBytes(password ?? ""));
                if ((status = Execute(Cmd.UNLOCK, Args(crc)).Status) == GtStatus.ERR_NONE)
                    Device.IsLocked = false;
            }
            Log.D(TAG, $"DoUnlockDevice< status={status}");
            return status;
        }

        internal static bool IsInvalidGeoValues(int minYear, int year, int month, int day, int hour, int minute, int second,
            double latitude, double longitude, float course)
        {
            // The order of the checks matters: month is checked before DateTime.DaysInMonth, which
            // throws for months outside 1 to 12. A position of exactly 0, 0 counts as invalid.
            return year < minYear || month < 1 || month > 12 || day < 1 || day > DateTime.DaysInMonth(year, month)
                || hour > 23 || minute > 59 || second > 59
                || Math.Abs(latitude) > 90 || Math.Abs(longitude) > 180 || (latitude == 0 && longitude == 0)
                || course < 0 || course > 360;
        }

        /// <summary>
        /// Turns one record (<see cref="SRecordData"/>) into waypoints. A position without a fix
        /// passes its start and landmark tags on to the next fix, and its stop tags back to the
        /// previous point (added to <paramref name="beUpdateWaypoints"/> to be saved again).
        /// </summary>
        internal virtual GtWaypoint[] ParseRecords(int recordID, byte[] data, int offset, GtWaypoint prvPoint,
            List<GtWaypoint> beUpdateWaypoints, ref long lastSessID, ref GtWaypointFlag lastPendingFlags)
        {
            // Callers get null for a buffer too short for SRecordData or for any other record
            // type, and an array, possibly empty, otherwise.
            if (data.Length - offset < Marshal.SizeOf(typeof(SRecordData)))
                return null;
            var record = Utils.BytesToStruct<SRecordData>(data, offset, mMemConfig.RecordSize);
            if (record.u16RecType != 0x000C)
                return null;

            const GtWaypointFlag STOPS = GtWaypointFlag.STOP | GtWaypointFlag.SCHD_STOP;
            const GtWaypointFlag STARTS = GtWaypointFlag.START | GtWaypointFlag.SCHD_START;
            var points = new List<GtWaypoint>();
            foreach (var e in record.pos)
            {
                if ((e.cMessageType & 0x80) != 0) // not a position (or erased)
                    continue;

                GtWaypointFlag flags;
                // The low four bits of the message type carry the tag; tags not listed become
                // NORMAL.
                switch ((SRecordData.TypeFlagL4)(e.cMessageType & 0xF))
                {
                    case SRecordData.TypeFlagL4.REC_TAG_START: flags = GtWaypointFlag.START; break;
                    case SRecordData.TypeFlagL4.REC_TAG_STOP: flags = GtWaypointFlag.STOP; break;
                    case SRecordData.TypeFlagL4.REC_TAG_PUSH2LOG: flags = GtWaypointFlag.LANDMARK; break;
                    case SRecordData.TypeFlagL4.REC_TAG_SCHD_START: flags = GtWaypointFlag.SCHD_START; break;
                    case SRecordData.TypeFlagL4.REC_TAG_SCHD_STOP: flags = GtWaypointFlag.SCHD_STOP; break;
                    default: flags = GtWaypointFlag.NORMAL; break;
                }
                // Day is the top five bits of the first byte; hour joins its low three bits with
                // the top two bits of the second byte, and minute is that byte's low six bits.
                // Bytes 0x7A 0x9E give day 15 at 10:30.
                int year = 2000 + e.cYY, month = e.cMM & 0xf, day = e.cDDHHMM[0] >> 3;
                int hour = ((e.cDDHHMM[0] & 7) << 2) | (e.cDDHHMM[1] >> 6), minute = e.cDDHHMM[1] & 0x3f;
                // Coordinates are stored as degrees × 10^7, so 525200000 becomes 52.52; altitude,
                // speed and course are in hundredths, and accuracy in tenths.
                double lat = e.i32Latitude / 1e7, lon = e.i32Longitude / 1e7;
                float course = e.u16Course / 1e2f;

                if ((e.cMessageType & 0x40) != 0
                    || IsInvalidGeoValues(2010, year, month, day, hour, minute, e.u16UTCSecond / 1000, lat, lon, course))
                {
                    // Start and landmark tags wait in lastPendingFlags for the next valid point.
                    // Stop tags go to the previous point or the last pending waypoint, and that
                    // point is listed at most once by timestamp.
                    lastPendingFlags |= flags & (STARTS | GtWaypointFlag.LANDMARK);
                    var applyToPoint = (flags & STOPS) != 0 ? prvPoint ?? beUpdateWaypoints.LastOrDefault() : null;
                    if (applyToPoint != null)
                    {
                        applyToPoint.Flags |= flags & STOPS;
                        if (!beUpdateWaypoints.Exists(t => t.Timestamp == applyToPoint.Timestamp))
                            beUpdateWaypoints.Add(applyToPoint);
                    }
                    continue;
                }

                // Pending tags land on the first valid point, and lastPendingFlags and lastSessID
                // carry over between records through their ref arguments.
                flags |= lastPendingFlags;
                lastPendingFlags = GtWaypointFlag.NORMAL;
                // A start opens a new session and drops the previous point, so the first point of
                // a session has distance 0.
                if ((flags & STARTS) != 0)
                {
                    prvPoint = null;
                    ++lastSessID;
                }
                // The seconds field is in milliseconds: 45500 adds 45.5 seconds to the minute, and
                // the validity check keeps it below 60000.
                var time = new DateTime(year, month, day, hour, minute, 0, DateTimeKind.Utc).AddMilliseconds(e.u16UTCSecond);
                var wp = new GtWaypoint(time, lat, lon, e.i32Altitude / 1e2)
                {
                    Flags = flags,
                    Speed = e.u16Speed / 1e2f,
                    Course = course,
                    Accuracy = e.u16EHPE / 1e1f,
                    Distance = prvPoint != null ? GtLocationUtils.Distance(lat, lon, prvPoint.Latitude, prvPoint.Longitude) : 0,
                    SessionID = lastSessID,
                    Satellites = (short)((e.cMSVs_QCN >> 4) & 0xf),
                    QualifiedSatellites = (short)(e.cMSVs_QCN & 0xf),
                };
                points.Add(wp);
                prvPoint = wp;
            }
            return points.ToArray();
        }

        #endregion

        #region Restart and firmware

        /// <summary>
        /// Restarts the device. While the device manager watches its port, waits (up to
        /// <paramref name="timeoutMs"/>) for the device to come back, moves the new port under this
        /// device and calls <paramref name="onReattached"/> with the new, temporary instance.
        /// </summary>
        internal GtStatus DoRestart(Action<GtDevice> onReattached, int timeoutMs, out GtDevice reattached)
        {
            // Flow: register a tolerant detach, send RESTART with no answer and no retry, wait for
            // the callback, and withdraw the registration on failure. When the port is not
            // watched, it returns right after sending and reattached is null.
            Log.D(TAG, $"DoRestart, timeout={timeoutMs}");
            var manager = GtDeviceManager.Instance;
            var device = Device;
            var watched = manager.CheckPortAttached(device.Port, false);
            GtDevice back = null;
            var backEvent = new ManualResetEvent(false);
            if (watched)
            {
                // The handler is registered before the restart is sent, so a quick reattach is not
                // missed.
                manager.AddTolerantDetach(device, p =>
                {
                    back = p as GtDevice;
                    if (back?.mXferAgent != null)
                        device.mXferAgent.SwapPort(back.mXferAgent);
                    if (!string.IsNullOrEmpty(back?.DeviceID)) // its info was read back
                        (device.IsLocked, device.WorkingMode) = (back.IsLocked, back.WorkingMode);
                    // The caches are reset so that the next CheckRunable reads the layout again
                    // from the restarted device.
                    mInfo = null;
                    mMemConfig = default;
                    onReattached?.Invoke(back);
                    backEvent.Set();
                }, timeoutMs);
            }

            var request = CreateRequest(true, new[] { (byte)Cmd.RESTART }, 0, 0);
            request.IsNoAckExpected = true;
            var status = SendRequest(request).Status;
            if (watched && status == GtStatus.ERR_NONE)
                status = Utils.WaitingLoop(backEvent, timeoutMs);
            if (watched && status != GtStatus.ERR_NONE)
                manager.RemoveTolerantDetach(device);
            reattached = back;
            Log.D(TAG, $"DoRestart< status={status}, reattached={back != null}");
            return status;
        }

        /// <summary>
        /// Writes the firmware, patched for this device, into the DFU region; the device installs it
        /// when it restarts. Without an image, the manager's copy of the manifest's image is used.
        /// </summary>
        public GtStatus DoUpdateFirmware(GtFirmware firmware, IProgress<ProgItem> progress)
        {
            Log.D(TAG, $"DoUpdateFirmware, firmware={firmware}");
            var status = CheckRunable(nameof(DoUpdateFirmware));
            if (status != GtStatus.ERR_NONE)
                return status;

            // The given firmware is used as it is when it has an image or has no manifest;
            // otherwise the manager's copy of the manifest's image is used.
            var uniform = firmware?.Content != null || firmware?.Info == null ? firmware
                : GtDeviceManager.Instance.GetUniformFirmware(firmware.Info);
            var patcher = new GtFirmwarePatcher(uniform);
            patcher.SetFirmwareTarget(Device.DeviceInfo.BluetoothAddress);
            var image = patcher.getTargetFirmware()?.Content;
            var dfu = mMemConfig.DfuRegion;
            // A missing image or one larger than the DFU region gives ERR_BAD_PARAM before
            // anything is erased.
            if (image == null || image.Length > dfu.Size)
            {
                Log.E(TAG, $"DoUpdateFirmware fail! image={image?.Length}, dfu={dfu.Size}");
                return GtStatus.ERR_BAD_PARAM;
            }

            var sectorSize = mMemConfig.SectorSize;
            // Writes sector by sector: a 10000-byte image in 4096-byte sectors takes 4096, 4096
            // and 1808 bytes, reporting progress at 0, 4096 and 8192, then 10000.
            for (var done = 0; done < image.Length && status == GtStatus.ERR_NONE; done += sectorSize)
            {
                progress?.Report(new ProgItem(done, 0, image.Length));
                status = DoFlashProgramSector(dfu.Location + done, image, done, Math.Min(sectorSize, image.Length - done));
            }
            if (status == GtStatus.ERR_NONE)
            {
                progress?.Report(new ProgItem(image.Length, 0, image.Length));
                // The version is copied from the reattached device only when one came back.
                status = DoRestart(back =>
                {
                    if (back != null)
                        Device.DeviceInfo.FirmwareVersion = back.DeviceInfo.FirmwareVersion;
                }, RESTART_TIMEOUT, out _);
            }
            Log.D(TAG, $"DoUpdateFirmware< status={status}");
            return status;
        }

        #endregion
    }
}
