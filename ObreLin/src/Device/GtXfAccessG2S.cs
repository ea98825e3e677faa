/*
 * Supplies, on top of GtXfAccessV2, a flash layout, settings storage and record decoding. Settings
 * live in two adjacent flash sectors: a config structure followed by a schedule table. Reads and
 * writes both require CONFIG mode, and they keep Device.Settings, mRawConfig and the alias in step
 * with flash. ParseRecords turns one raw record into waypoints. The caller passes prvPoint,
 * lastSessID and lastPendingFlags from one call to the next, so sessions, flags and distances
 * continue across records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObreLin.Utilities;
using static ObreLin.Device.GtDevice;

namespace ObreLin.Device
{
    class GtXfAccessG2S : GtXfAccessV2
    {
        private const string TAG = "XFG2S";
        /// <summary>
        /// Tick count from the latest boot entry seen in production mode, or -1 until one appears;
        /// it is kept on the instance, so later ParseRecords calls keep measuring from it.
        /// </summary>
        private long MP_mPowerOnTicks = -1;

        public GtXfAccessG2S(GtDevice device) : base(device)
        {
        }

        /// <summary>
        /// Redraws the base layout with 8 KB of config at address 0, records from 0x10000 to the
        /// end of capacity, and the last 0x40000 bytes as the DFU region; for example, a Capacity
        /// of 0x200000 puts DFU at 0x1C0000.
        /// </summary>
        internal override GtMemConfig GetMemoryConfig()
        {
            int CONF_APP_SIZE = 0x40000;
            int SIZE_CONF = 0x2000;
            int DATALOG_OFFSET = 0x10000;

            var memConfig = base.GetMemoryConfig();
            memConfig.ConfigRegion = new GtRegion(0, SIZE_CONF);
            memConfig.RecordRegion = new GtRegion(DATALOG_OFFSET, memConfig.Capacity - DATALOG_OFFSET);
            memConfig.DfuRegion = new GtRegion(memConfig.Capacity - CONF_APP_SIZE, CONF_APP_SIZE);
            return memConfig;
        }

        public override GtSettings DefaultSettings()
        {
            return g2s.MY_CONF_T.DefaultSettings;
        }

        public override GtStatus DoGetSettings(out GtSettings settings)
        {
            settings = null;
            Log.D(TAG, "DoGetSettings");

            // Any status other than ERR_NONE from the mode check is returned with settings left
            // null.
            var status = CheckRunable(GtMode.CONFIG, nameof(DoGetSettings));
            if (status != GtStatus.ERR_NONE)
                return status;

            int configRegion = mMemConfig.ConfigRegion.Location;
            // The schedule table occupies the sector right after the config sector, both here and
            // in DoSetSettings.
            int scheduleRegion = configRegion + SECTOR_SIZE;
            var buffConf = new byte[System.Runtime.InteropServices.Marshal.SizeOf(typeof(g2s.MY_CONF_T))];
            var buffSche = new byte[System.Runtime.InteropServices.Marshal.SizeOf(typeof(g2s.MY_SCH_TAB_T))];
            // A failed read of either sector ends the method with that status, and settings stays
            // null.
            if ((status = DoFlashRead(configRegion, buffConf, 0, buffConf.Length)) == GtStatus.ERR_NONE)
            {
                if ((status = DoFlashRead(scheduleRegion, buffSche, 0, buffSche.Length)) == GtStatus.ERR_NONE)
                {
                    // When the first 16 bytes are all 0xFF, the config sector is treated as
                    // erased: defaults are used and the cached raw config is cleared.
                    if (buffConf.IsFilled(0xff, 0, 16))
                    {
                        Log.D(TAG, "Config sector is empty");
                        settings = DefaultSettings();
                        this.Device.Settings = settings;
                        this.Device.mRawConfig = null;
                    }
                    else
                    {
                        var myConf = Utils.BytesToStruct<g2s.MY_CONF_T>(buffConf);
                        // An erased schedule sector leaves the table at its default value, which
                        // is still passed by ref to the decoder.
                        var myScheTab = default(g2s.MY_SCH_TAB_T);
                        if (!buffSche.IsFilled(0xff, 0, 16))
                            myScheTab = Utils.BytesToStruct<g2s.MY_SCH_TAB_T>(buffSche);
                        // Decoding also depends on the device model and on the full firmware
                        // version from the memory config.
                        settings = myConf.DecodeDeviceSettings(this.Device.Model, mMemConfig.FwVersionFull, ref myScheTab);

                        this.Device.mRawConfig = myConf;
                        this.Device.Settings = settings;
                        this.Device.DeviceInfo.Alias = settings.Feature4.AliasName;
                    }
                }
            }

            Log.D(TAG, $"DoGetSettings< status={status}, config={settings}");
            return status;
        }

        public override GtStatus DoSetSettings(GtSettings settings)
        {
            Log.D(TAG, $"DoSetSettings, config={settings}");

            var status = CheckRunable(GtMode.CONFIG, nameof(DoSetSettings));
            if (status != GtStatus.ERR_NONE)
                return status;

            int configRegion = mMemConfig.ConfigRegion.Location;
            int scheduleRegion = configRegion + SECTOR_SIZE;
            // Encoding is the reverse of DecodeDeviceSettings and uses the same model and firmware
            // inputs to produce the config struct and the schedule table.
            var (conf, sche) = g2s.MY_CONF_T.EncodeDeviceSettings(settings, this.Device.Model, mMemConfig.FwVersionFull);
            var payloadConf = Utils.StructToBytes(conf);
            var payloadSche = Utils.StructToBytes(sche);
            // The config sector is programmed first; if that fails, the schedule sector is not
            // written, and the cached settings change only after both writes succeed.
            if ((status = DoFlashProgramSector(configRegion, payloadConf, 0, payloadConf.Length)) == GtStatus.ERR_NONE)
            {
                if ((status = DoFlashProgramSector(scheduleRegion, payloadSche, 0, payloadSche.Length)) == GtStatus.ERR_NONE)
                {
                    this.Device.mRawConfig = payloadConf;
                    this.Device.Settings = settings.Copy();

                    // If the manager holds live info for this device, its key is set to the
                    // password CRC just written.
                    var liveInfo = GtDeviceManager.Instance.GetDevLiveInfo(this.Device);
                    if (liveInfo != null)
                        liveInfo.SecretKeyLong = conf.u32PasswordCrc;

                    // The restart status becomes the method's result, and the alias is set inside
                    // the callback given to DoRestart.
                    status = DoRestart(newAttachInstance =>
                    {
                        this.Device.DeviceInfo.Alias = settings.Feature4.AliasName;
                    }, 55000, out _);
                }
            }

            Log.D(TAG, $"DoSetSettings< status={status}");
            return status;
        }

        /// <summary>
        /// Decodes one record at offset into waypoints. STOP and SCHD_STOP flags found in filtered
        /// entries are attached to earlier points, and those points are queued in
        /// beUpdateWaypoints.
        /// </summary>
        internal override Data.GtWaypoint[] ParseRecords(int recordID, byte[] data, int offset, Data.GtWaypoint prvPoint,
            List<Data.GtWaypoint> beUpdateWaypoints, ref long lastSessID, ref Data.GtWaypointFlag lastPendingFlags)
        {
            // Null is returned when fewer bytes remain than one SRecordData, or when the record
            // type is not 0x000C.
            if (data.Length - offset < System.Runtime.InteropServices.Marshal.SizeOf(typeof(v2.SRecordData)))
                return null;

            var rawRec = Utils.BytesToStruct<v2.SRecordData>(data, offset, mMemConfig.RecordSize);
            if (rawRec.u16RecType != 0x000C)
                return null;

            int entrisIdx = 0;
            // The array has one slot per entry but is filled from the front with emitted waypoints
            // only, so skipped entries leave trailing nulls.
            var rs = new Data.GtWaypoint[rawRec.pos.Length];
            var isP2LFmt = ObreLin.IsProductionMode;
            // Every entry in the record shares this 48-bit tick value, built from a 16-bit high
            // half and a 32-bit low half; for example, high 0x0001 and low 0x00000002 give
            // 0x100000002.
            var rtcNow = ((ulong)rawRec.u16RtcH << 32) | rawRec.u32RtcL;

            foreach (var recEntry in rawRec.pos)
            {
                // An entry whose type, satellite, year and month bytes are all 0xFF is unwritten.
                if (recEntry.cMessageType == 0xFF && recEntry.cMSVs_QCN == 0xFF && recEntry.cYY == 0xFF && recEntry.cMM == 0xFF)
                {
                    /* as empty record */
                    continue;
                }

                // Entries with the top type bit set produce nothing and leave the pending flags
                // untouched.
                if ((recEntry.cMessageType & 0x80) != 0)
                {
                    continue;
                }

                #region split properties
                // Fields are bit-packed. cMM 0x73 gives month 3 and battery 70, and a high nibble
                // above 10 is capped at 100. cDDHHMM bytes 0x7A, 0x9E give day 15, hour 10, minute
                // 30. u16UTCSecond 45250 gives 45 s and 250 ms.
                int cYY = 2000 + recEntry.cYY;
                int cMM = recEntry.cMM & 0xf;
                int batt = Math.Min((recEntry.cMM >> 4) * 10, 100);
                int cDD = recEntry.cDDHHMM[0] >> 3;
                int cHH = ((recEntry.cDDHHMM[0] & 7) << 2) | (recEntry.cDDHHMM[1] >> 6);
                int cMin = (recEntry.cDDHHMM[1] & 0x3f);
                int cSec = recEntry.u16UTCSecond / 1000;
                int cMSec = recEntry.u16UTCSecond % 1000;
                int sates = (recEntry.cMSVs_QCN >> 4) & 0xf;
                int q_sates = (recEntry.cMSVs_QCN >> 0) & 0xf;
                // Latitude and longitude are stored as integers scaled by 1e7, so 251234567
                // becomes 25.1234567.
                double lat = recEntry.i32Latitude / 1e7;
                double lon = recEntry.i32Longitude / 1e7;
                double alt = recEntry.i32Altitude / 1e2;
                float speed = recEntry.u16Speed / 1e2f;
                float cour = recEntry.u16Course / 1e2f;
                float accu = recEntry.u16EHPE / 1e1f;
                // The high nibble of the type byte is tested for message bits; the low nibble is
                // the tag that becomes waypoint flags.
                byte msgType = (byte)(recEntry.cMessageType & 0xF0);
                var typeL4 = (v2.SRecordData.TypeFlagL4)(byte)(recEntry.cMessageType & 0xF);
                #endregion

                #region wpFlags
                Data.GtWaypointFlag wpFlags = Data.GtWaypointFlag.NORMAL;
                wpFlags |= (typeL4 == v2.SRecordData.TypeFlagL4.REC_TAG_START) ? Data.GtWaypointFlag.START : 0;
                wpFlags |= (typeL4 == v2.SRecordData.TypeFlagL4.REC_TAG_STOP) ? Data.GtWaypointFlag.STOP : 0;
                wpFlags |= (typeL4 == v2.SRecordData.TypeFlagL4.REC_TAG_PUSH2LOG) ? Data.GtWaypointFlag.LANDMARK : 0;
                wpFlags |= (typeL4 == v2.SRecordData.TypeFlagL4.REC_TAG_SCHD_START) ? Data.GtWaypointFlag.SCHD_START : 0;
                wpFlags |= (typeL4 == v2.SRecordData.TypeFlagL4.REC_TAG_SCHD_STOP) ? Data.GtWaypointFlag.SCHD_STOP : 0;
                // Boot tags are honoured only in production mode, where each one also resets the
                // tick reference.
                if (isP2LFmt)
                {
                    wpFlags |= (typeL4 == v2.SRecordData.TypeFlagL4.REC_TAG_BOOT) ? Data.GtWaypointFlag.BOOT_ : 0;
                    if ((wpFlags & Data.GtWaypointFlag.BOOT_) != 0)
                        MP_mPowerOnTicks = (long)rtcNow;
                }
                #endregion
                // Entries with message bit 0x40, or with values rejected by IsInvalidGeoValues,
                // emit no waypoint; their start, schedule-start, landmark and boot tags wait in
                // lastPendingFlags for the next valid entry.
                if ((msgType & 0x40) != 0 || GtXfAccessV1Raw.IsInvalidGeoValues(2021, cYY, cMM, cDD, cHH, cMin, cSec, lat, lon, cour))
                {
                    #region Filter add pending_flags 

                    if (isP2LFmt && (wpFlags & Data.GtWaypointFlag.BOOT_) != 0)
                        lastPendingFlags |= Data.GtWaypointFlag.BOOT_;
                    if ((wpFlags & Data.GtWaypointFlag.START) != 0)
                        lastPendingFlags |= Data.GtWaypointFlag.START;
                    if ((wpFlags & Data.GtWaypointFlag.SCHD_START) != 0)
                        lastPendingFlags |= Data.GtWaypointFlag.SCHD_START;
                    if ((wpFlags & Data.GtWaypointFlag.LANDMARK) != 0)
                        lastPendingFlags |= Data.GtWaypointFlag.LANDMARK;

                    // A stop seen while its start is still pending cancels both, so a session with
                    // no valid point leaves no start or stop mark.
                    if ((lastPendingFlags & Data.GtWaypointFlag.START) != 0 && (wpFlags & Data.GtWaypointFlag.STOP) != 0)
                    {
                        lastPendingFlags &= ~Data.GtWaypointFlag.START;
                        wpFlags &= ~Data.GtWaypointFlag.STOP;
                    }
                    if ((lastPendingFlags & Data.GtWaypointFlag.SCHD_START) != 0 && (wpFlags & Data.GtWaypointFlag.SCHD_STOP) != 0)
                    {
                        lastPendingFlags &= ~Data.GtWaypointFlag.SCHD_START;
                        wpFlags &= ~Data.GtWaypointFlag.SCHD_STOP;
                    }

                    // A stop also discards a pending landmark.
                    if ((lastPendingFlags & Data.GtWaypointFlag.LANDMARK) != 0 && (wpFlags & Data.GtWaypointFlag.STOP) != 0)
                        lastPendingFlags &= unchecked((Data.GtWaypointFlag)(~Data.GtWaypointFlag.LANDMARK));
                    #endregion

                    #region update stop flags back to prvPoint if not found in this retrieving
                    // A remaining stop is moved back to the previous valid point, or to the last
                    // queued point when prvPoint is null. That point is then queued unless one
                    // with the same timestamp is already there.
                    if ((wpFlags & (Data.GtWaypointFlag.STOP | Data.GtWaypointFlag.SCHD_STOP)) != 0)
                    {
                        var applyToPoint = prvPoint ?? beUpdateWaypoints.LastOrDefault();
                        if (applyToPoint != null)
                        {
                            applyToPoint.Flags |= wpFlags & (Data.GtWaypointFlag.STOP | Data.GtWaypointFlag.SCHD_STOP);
                            if (!beUpdateWaypoints.Exists(t => t.Timestamp == applyToPoint.Timestamp))
                                beUpdateWaypoints.Add(applyToPoint); // is not in cache AND has been not added to beUpdateWaypoints
                        }
                    }
                    #endregion
                }
                else
                {
                    // A valid entry becomes a UTC waypoint that carries its own flags plus any
                    // pending ones from filtered entries.
                    var t = new DateTime(cYY, cMM, cDD, cHH, cMin, cSec, cMSec, DateTimeKind.Utc);
                    var flags = wpFlags | lastPendingFlags;

                    // A start, whether its own or pending, clears prvPoint, so the new session's
                    // first point has zero distance.
                    if ((flags & (Data.GtWaypointFlag.START | Data.GtWaypointFlag.SCHD_START)) != 0)
                        prvPoint = null;
                    var wp = new Data.GtWaypoint(t, lat, lon, alt)
                    {
                        Flags = flags,
                        Speed = speed,
                        Course = cour,
                        Accuracy = accu,
                        Distance = prvPoint != null ? Data.GtLocationUtils.Distance(lat, lon, prvPoint.Latitude, prvPoint.Longitude) : 0f,
                        SessionID = lastSessID,
                        Satellites = (short)sates,
                        QualifiedSatellites = (short)q_sates,
                        Battery = (short)batt,
                    };

                    // A start takes the next session ID, and because lastSessID is passed by ref
                    // the numbering continues across calls; other points keep the current ID.
                    if ((wp.Flags & (Data.GtWaypointFlag.START | Data.GtWaypointFlag.SCHD_START)) != 0)
                        wp.SessionID = ++lastSessID;

                    // In production mode after a boot entry, a point whose tick value differs gets
                    // the tick difference divided by 32768.0 as its Description; for example,
                    // 65536 ticks give "2".
                    if (isP2LFmt && MP_mPowerOnTicks != -1 && MP_mPowerOnTicks != (long)rtcNow)
                    {
                        double bootTimestamp = ((long)rtcNow - MP_mPowerOnTicks) / 32768.0;
                        wp.Description = bootTimestamp.ToString();
                    }

                    rs[entrisIdx++] = wp;
                    prvPoint = wp;
                    // Pending flags go to the first emitted waypoint only.
                    lastPendingFlags = Data.GtWaypointFlag.NORMAL;
                }
            }

            return rs;
        }
    } // class GtXfAccessG2S
}
