/*
 * Holds a display name and message, two DES string helpers, and a pipeline that thins GPS track
 * points by giving each one a Trim level. OptimizeWaypoint runs the pipeline in a fixed order.
 * Revise marks points with abnormal time gaps or speed spikes as level -2, and Reduce marks jitter
 * around stops as level -1. simplify_line then runs at 101 tolerances, and each remaining point
 * records the coarsest level from 100 down to 0 that still keeps it. The flag helpers turn
 * waypoint flags into a GPX type string and parse it back, while the database helpers page a
 * route's waypoints, reserve its first and last points and log how many points sit at each level.
 */
using GMap.NET.WindowsPresentation;
using ObreLin;
using ObreLin.Data;
using ObreLin.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace pelveVel.Model
{
    /// <summary>
    /// State plus static helpers; all waypoint work goes through static members and the static
    /// level constants near the end of the class, so instances carry only Name and Message.
    /// </summary>
    internal class AppDataModel
    {
        private string _name;

        public string Name
        {
            get
            {
                // A null or empty backing value falls back to a fixed placeholder, so assigning ""
                // reads back as the placeholder rather than as an empty string.
                return !string.IsNullOrEmpty(_name) ? _name : "[solriLio-GPS 應用程式]";
            }
            set
            {
                _name = value;
            }
        }

        public string Message { get; set; }

        /// <summary>
        /// Key and IV are taken as raw ASCII bytes, so each must encode to the 8 bytes DES expects
        /// or CreateEncryptor throws; the output is Base64 of the ciphertext and is the format
        /// DES_Decrypt reads back with the same key and IV.
        /// </summary>
        static public string DES_Encrypt(string data, string key, string iv)
        {
            byte[] byKey = System.Text.Encoding.ASCII.GetBytes(key);
            byte[] byIV = System.Text.Encoding.ASCII.GetBytes(iv);

            DESCryptoServiceProvider cryptoProvider = new DESCryptoServiceProvider();
            int i = cryptoProvider.KeySize; // 取得密鑰大小

            MemoryStream ms = new MemoryStream();
            CryptoStream cst = new CryptoStream(ms, cryptoProvider.CreateEncryptor(byKey, byIV), CryptoStreamMode.Write);

            // The writer must be flushed before FlushFinalBlock so that every text byte reaches
            // the crypto stream before the final padded block is written.
            StreamWriter sw = new StreamWriter(cst);
            sw.Write(data);
            sw.Flush();
            cst.FlushFinalBlock();
            sw.Flush();

            // GetBuffer can return an array longer than the written data, so only ms.Length bytes
            // are encoded.
            return Convert.ToBase64String(ms.GetBuffer(), 0, (int)ms.Length);
        }
        /// <summary>
        /// Reverses DES_Encrypt; badly formed Base64 returns null, while a wrong key, wrong IV or
        /// damaged ciphertext surfaces as an exception from the crypto stream during ReadToEnd
        /// rather than as null.
        /// </summary>
        static public string DES_Decrypt(string data, string key, string iv)
        {
            byte[] byKey = System.Text.Encoding.ASCII.GetBytes(key);
            byte[] byIV = System.Text.Encoding.ASCII.GetBytes(iv);

            byte[] byEnc;
            try
            {
                byEnc = Convert.FromBase64String(data);
            }
            catch
            {
                return null;
            }

            DESCryptoServiceProvider cryptoProvider = new DESCryptoServiceProvider();
            MemoryStream ms = new MemoryStream(byEnc);
            CryptoStream cst = new CryptoStream(ms, cryptoProvider.CreateDecryptor(byKey, byIV), CryptoStreamMode.Read);
            StreamReader sr = new StreamReader(cst);
            return sr.ReadToEnd();
        }
        /// <summary>
        /// Sets Trim on each waypoint of the list in place when bExecute is true; when false,
        /// existing Trim values are kept and only the flag-reservation pass and the logging run.
        /// nProgressCount grows by 100 after revise, 100 after reduce and 100 for each of the 101
        /// smoothing levels, so a call adds 10300 whether or not bExecute is set.
        /// </summary>
        static public void OptimizeWaypoint(List<GtWaypoint> routeWpoints, bool bExecute, ref int nProgressCount)
        {
            if (routeWpoints.Count == 0)
            {
                return;
            }

            GtWaypoint firstWpoint;
            GtWaypoint lastWpoint;

            GtWaypoint lastReservedWpoint = null;

            // A lone point gets a synthetic twin at the same position, 1000 timestamp units later,
            // so the stages always see a segment; lastReservedWpoint tracks the twin so that each
            // exit path removes it again (List.Remove of null just returns false when no twin was
            // added).
            if (routeWpoints.Count == 1)
            {
                firstWpoint = routeWpoints.First();

                lastWpoint = new GtWaypoint();
                lastWpoint.Timestamp = firstWpoint.Timestamp + 1000;
                lastWpoint.Latitude = firstWpoint.Latitude;
                lastWpoint.Longitude = firstWpoint.Longitude;
                lastWpoint.Altitude = firstWpoint.Altitude;
                routeWpoints.Add(lastWpoint);

                lastReservedWpoint = lastWpoint;
            }

            List<OptWaypoint> oWptList = new List<OptWaypoint>();
            OptWaypoint oWpt;

            // Executing resets every point to the undefined level first, so any level a point ends
            // with comes from this run and not from an earlier one.
            if (bExecute)
            {
                foreach (GtWaypoint wpoint in routeWpoints)
                {
                    wpoint.Trim = WAYPOINTPOINT_UNDEFINED_LEVEL;

                    oWpt = new OptWaypoint(wpoint);
                    oWptList.Add(oWpt);
                }
            }
            else
            {
                foreach (GtWaypoint wpoint in routeWpoints)
                {
                    oWpt = new OptWaypoint(wpoint);
                    oWptList.Add(oWpt);
                }
            }

            int nReviseCount = 0;
            // The revise stage runs only for more than 50 points; below that, no point is marked
            // as level -2.
            if ((bExecute == true) && (oWptList.Count > WAYPOINTPOINT_MIN_REVISE_OPTCOUNT))
            {
                foreach (OptWaypoint oPt in oWptList)
                {
                    oPt.bRemain = false;
                }
                int nTotalCount = oWptList.Count;
                if (nTotalCount <= 3)
                {
                    routeWpoints.Remove(lastReservedWpoint);
                    return;
                }
                List<sWayPoint> pWayPointArray = new List<sWayPoint>();
                foreach (OptWaypoint oPt in oWptList)
                {
                    // Each sWayPoint mirrors one OptWaypoint at the same index; a missing altitude
                    // becomes 0, a point with no speed gets lSpeed 0 (which Reduce then treats as
                    // stopped), and the timestamp is integer-divided by 1000 into tGpsTime.
                    var srcWayPoint = new sWayPoint()
                    {
                        dLatitude = oPt.raw_pt.Latitude,
                        dLongitude = oPt.raw_pt.Longitude,
                        dAltitude = oPt.raw_pt.Altitude ?? 0,
                        lSpeed = (long)((oPt.raw_pt.HasSpeed) ? oPt.raw_pt.Speed * 3600 : 0).Value,
                        tGpsTime = oPt.raw_pt.Timestamp / 1000
                    };
                    // Every candidate starts valid; the revise passes only ever clear bValidate,
                    // and they change the list entries in place through the indexer, which is why
                    // the results can be copied back by index.
                    srcWayPoint.bValidate = true;
                    pWayPointArray.Add(srcWayPoint);
                }
                nReviseCount = Revise(pWayPointArray, ref nTotalCount);
                for (int i = 0; i < nTotalCount; i++) // 過濾檢查過後要丟棄的點
                {
                    oWptList[i].bRemain = pWayPointArray[i].bValidate;
                }
                foreach (OptWaypoint oPt in oWptList)
                {
                    // Only points still undefined are demoted, so a dropped point that already has
                    // a level is not overwritten.
                    if ((oPt.bRemain == false) && (oPt.raw_pt.Trim == WAYPOINTPOINT_UNDEFINED_LEVEL))
                    {
                        oPt.raw_pt.Trim = WAYPOINTPOINT_REVISE_LEVEL;
                    }
                }
            }

            // 更新 Progress Bar
            nProgressCount += 100;

            List<OptWaypoint> oWptList4Opt = new List<OptWaypoint>();

            int nRedundanceCount = 0;
            if (bExecute == true)
            {
                oWptList4Opt.Clear();

                // Reduce sees only points that survived revise, so its indexes refer to
                // oWptList4Opt and not to the full list.
                foreach (OptWaypoint oPt in oWptList)
                {
                    if (oPt.raw_pt.Trim == WAYPOINTPOINT_UNDEFINED_LEVEL)
                    {
                        oWptList4Opt.Add(oPt);
                    }
                }

                // Stop-to-move reduction needs more than 100 surviving points; otherwise those
                // points go on to the smoothing stage untouched.
                if (oWptList4Opt.Count > WAYPOINTPOINT_MIN_OPTCOUNT)
                {
                    foreach (OptWaypoint oPt in oWptList4Opt)
                    {
                        oPt.bRemain = false;
                    }
                    int nTotalCount = oWptList4Opt.Count;
                    if (nTotalCount <= 3)
                    {
                        routeWpoints.Remove(lastReservedWpoint);
                        return;
                    }
                    List<sWayPoint> pWayPointArray = new List<sWayPoint>();
                    foreach (OptWaypoint oPt in oWptList4Opt)
                    {
                        var srcWayPoint = new sWayPoint()
                        {
                            dLatitude = oPt.raw_pt.Latitude,
                            dLongitude = oPt.raw_pt.Longitude,
                            dAltitude = oPt.raw_pt.Altitude ?? 0,
                            lSpeed = (long)((oPt.raw_pt.HasSpeed) ? oPt.raw_pt.Speed * 3600 : 0).Value,
                            tGpsTime = oPt.raw_pt.Timestamp / 1000
                        };
                        srcWayPoint.bValidate = true;
                        pWayPointArray.Add(srcWayPoint);
                    }
                    nRedundanceCount = Reduce(pWayPointArray, ref nTotalCount);
                    for (int i = 0; i < nTotalCount; i++) // 過濾檢查過後要丟棄的點
                    {
                        oWptList4Opt[i].bRemain = pWayPointArray[i].bValidate;
                    }
                    foreach (OptWaypoint oPt in oWptList4Opt)
                    {
                        if ((oPt.bRemain == false) && (oPt.raw_pt.Trim == WAYPOINTPOINT_UNDEFINED_LEVEL))
                        {
                            // Points removed as stationary jitter are set to -1, which sorts them
                            // below every smoothing level but above revised points at -2.
                            oPt.raw_pt.Trim = WAYPOINTPOINT_REDUNDANCE_LEVEL;
                        }
                    }
                }
            }

            // 更新 Progress Bar
            nProgressCount += 100;

            if (bExecute == true)
            {
                // The smoothing candidates are rebuilt from the full list, so they exclude points
                // now set to -2 or -1; when bExecute is false the list stays empty and smoothing
                // is skipped.
                oWptList4Opt.Clear();

                foreach (OptWaypoint oPt in oWptList)
                {
                    if (oPt.raw_pt.Trim == WAYPOINTPOINT_UNDEFINED_LEVEL)
                    {
                        oWptList4Opt.Add(oPt);
                    }
                }
            }
            bool bSmoothOptimize = (oWptList4Opt.Count > WAYPOINTPOINT_MIN_OPTCOUNT) ? true : false;
            int optLevel;
            // Runs from the coarsest tolerance down to the finest. A point keeps the first level
            // at which simplify_line retains it, so its Trim is the largest level that still
            // includes it. Tolerance is 0.0001 per level in raw degree units, so level 100 uses
            // 0.01 and level 0 uses 0, and at 0 every remaining undefined point is kept and
            // assigned 0.
            for (optLevel = WAYPOINTPOINT_MAX_LEVEL; optLevel >= WAYPOINTPOINT_DEFAULT_LEVEL; optLevel--)
            {
                if ((bExecute == true) && (bSmoothOptimize == true))
                {
                    double tol = 0.0001 * optLevel;
                    foreach (OptWaypoint oPt in oWptList4Opt)
                    {
                        oPt.bRemain = false;
                    }
                    int nRemainCount = 0;
                    int nTotalCount = oWptList4Opt.Count;
                    simp_pt[] points = new simp_pt[nTotalCount];
                    for (int i = 0; i < nTotalCount; i++)
                    {
                        points[i] = new simp_pt();
                        points[i].x = oWptList4Opt[i].raw_pt.Longitude;
                        points[i].y = oWptList4Opt[i].raw_pt.Latitude;
                    }
                    int[] result = new int[nTotalCount];
                    for (int i = 0; i < nTotalCount; i++)
                    {
                        result[i] = 0;
                    }
                    simplify_line(points, nTotalCount, ref result, tol);
                    for (int i = 0; i < nTotalCount; i++)
                    {
                        if (result[i] > 0)
                        {
                            oWptList4Opt[i].bRemain = true;
                            nRemainCount++;
                        }
                    }
                    // Only still-undefined points take this level; a point kept at level 100 is
                    // not lowered when it is kept again at 50.
                    foreach (OptWaypoint oPt in oWptList4Opt)
                    {
                        if ((oPt.bRemain == true) && (oPt.raw_pt.Trim == WAYPOINTPOINT_UNDEFINED_LEVEL))
                        {
                            oPt.raw_pt.Trim = optLevel;
                        }
                    }
                }

                // 更新 Progress Bar
                nProgressCount += 100;
            }

            int new_optLevel = WAYPOINTPOINT_DEFAULT_LEVEL;
            int sport_point = WAYPOINTPOINT_MAX_DISPLAYCOUNT_SPORT;
            int optWptCount = 0;
            // Finds the first level at which fewer than 11000 points have Trim at or above it;
            // undefined and reserved points at 10000 count at every level. For example, 15000
            // points at Trim ≥ 0 and 9000 at Trim ≥ 1 give level 1. If no level falls below 11000,
            // the loop ends at 101. The result is only logged.
            for (optLevel = WAYPOINTPOINT_DEFAULT_LEVEL; optLevel <= WAYPOINTPOINT_MAX_LEVEL; optLevel++)
            {
                optWptCount = 0;
                foreach (OptWaypoint oPt in oWptList)
                {
                    if (oPt.raw_pt.Trim >= optLevel)
                    {
                        optWptCount++;
                    }
                }
                if (optWptCount < sport_point)
                {
                    break;
                }
            }
            if (optLevel > new_optLevel)
            {
                new_optLevel = optLevel;
            }

            int count_point = 0;
            foreach (var wp in oWptList)
            {
                if ((wp.raw_pt.Trim < WAYPOINTPOINT_REVISE_LEVEL) || (wp.raw_pt.Trim > WAYPOINTPOINT_MAX_LEVEL))
                {
                    count_point += 1;
                }
            }
            Log.DebugFormat("DEV", "OptimizeWaypoint() ... orgWpCount: {0}, optWpCount: {1} ... level: {2}",
                            oWptList.Count, optWptCount, new_optLevel);
            Log.DebugFormat("DEV", "                       reviseCount: {0}, reductionCount: {1}",
                            nReviseCount, nRedundanceCount);

            Log.D("DEV", String.Format("-"));//test
            // Points carrying any flag value other than NORMAL or exactly AutoOrientation are
            // lifted to the reserved level, even if revise or reduce demoted them to a negative
            // level; points already above 100 are left as they are. The test compares the whole
            // value, so AutoOrientation combined with another flag is still reserved.
            foreach (OptWaypoint oPt in oWptList)
            {
                if ((oPt.raw_pt.Flags != GtWaypointFlag.NORMAL) &&
                    (oPt.raw_pt.Flags != GtWaypointFlag.AutoOrientation) &&
                    (oPt.raw_pt.Trim <= WAYPOINTPOINT_MAX_LEVEL))
                {
                    oPt.raw_pt.Trim = WAYPOINTPOINT_RESERVED_LEVEL;
                }
            }
            Log.D("DEV", String.Format("-"));//test ...

            // Logs a count for each level from -2 through 10000, scanning the whole list once per
            // level and printing only the levels that have points.
            for (optLevel = WAYPOINTPOINT_REVISE_LEVEL; optLevel <= WAYPOINTPOINT_RESERVED_LEVEL; optLevel++)
            {
                optWptCount = 0;
                foreach (OptWaypoint oPt in oWptList)
                {
                    if (oPt.raw_pt.Trim == optLevel)
                    {
                        optWptCount++;
                    }
                }
                if (optWptCount > 0)
                {
                    Log.DebugFormat("DEV", "--> optLevel: {0} ... count: {1}", optLevel, optWptCount); //test
                }
            }

            routeWpoints.Remove(lastReservedWpoint);
        }

        /// <summary>
        /// Marks interior points whose gap from the previous point exceeds dTol_Rate times the
        /// average gap; the first and last points are never marked. For example, 100 points spaced
        /// 1 s apart except for one 10 s gap give an average of 108/99 ≈ 1.09 s and a limit of
        /// about 5.45 s at rate 5, so only the point after the 10 s gap is marked.
        /// </summary>
        private static int _Revise_by_interval(List<sWayPoint> pWayPointArray, ref int nArraySize, double dTol_Rate)
        {
            double dTotal = 0;
            for (int i = 1; i < nArraySize; ++i)
            {
                dTotal += pWayPointArray[i].tGpsTime - pWayPointArray[i - 1].tGpsTime;
            }

            double dTolRate = dTotal / (nArraySize - 1) * dTol_Rate;
            int nCount = 0;
            for (int i = 1; i < nArraySize - 1; ++i)
            {
                dTotal = pWayPointArray[i].tGpsTime - pWayPointArray[i - 1].tGpsTime;

                if (dTotal > dTolRate)
                {
                    pWayPointArray[i].bValidate = false;
                    nCount++;
                }
            }
            return nCount;
        }

        /// <summary>
        /// Walks src/cmp pairs and compares the distance times 1000 per second of GPS time with
        /// dMaxAcceleration. Equal timestamps make dt 0, which gives Infinity (treated as a jump)
        /// or NaN for zero distance (treated as acceptable). It does not read bValidate, so points
        /// the interval pass already marked can still serve as src.
        /// </summary>
        private static int _Revise_max_acceleration(List<sWayPoint> pWayPointArray, ref int nArraySize, double dMaxAcceleration)
        {
            int nCount = 0;

            int srcIndex = 0, cmpIndex = 1;
            while ((srcIndex < nArraySize) && (cmpIndex < nArraySize))
            {
                var src = pWayPointArray[srcIndex];
                var cmp = pWayPointArray[cmpIndex];
                double dist = GpxPoint.GetDistance(src.dLatitude, src.dLongitude, cmp.dLatitude, cmp.dLongitude);
                long dt = (cmp.tGpsTime - src.tGpsTime);
                if ((dist * 1000 / dt) > dMaxAcceleration)
                {
                    // 最後一個 Waypoint, 若超過最大加速度判定, 則不必拿來評估, 直接丟棄
                    if (cmpIndex >= nArraySize - 1)
                    {
                        nCount++;
                        cmp.bValidate = false;
                        break;
                    }

                    bool bIsAccOK = false;
                    // Checks up to three following pairs, starting with cmp to cmp+1, and only
                    // while they stay before the last point. If any of them moves under the limit,
                    // cmp is treated as an isolated spike. For example, 500 m in 1 s into cmp
                    // followed by 10 m in 1 s out of it drops cmp.
                    for (int i = 1; i <= 3; i++)
                    {
                        if ((cmpIndex + i) < nArraySize - 1)
                        {
                            var src_i = pWayPointArray[cmpIndex + (i - 1)];
                            var cmp_i = pWayPointArray[cmpIndex + i];
                            double dist_i = GpxPoint.GetDistance(src_i.dLatitude, src_i.dLongitude, cmp_i.dLatitude, cmp_i.dLongitude);
                            long dt_i = (cmp_i.tGpsTime - src_i.tGpsTime);
                            if ((dist_i * 1000 / dt_i) < dMaxAcceleration)
                            {
                                bIsAccOK = true;
                                break;
                            }
                        }
                    }
                    // If no look-ahead pair is slow, the fast movement is taken as real and cmp
                    // becomes the new base. Otherwise cmp is dropped and the walk resumes with
                    // cmp+1 as src, so the spike is never used as a reference.
                    if (bIsAccOK == false)
                    {
                        srcIndex = cmpIndex;
                        cmpIndex++;
                    }
                    else
                    {
                        nCount++;
                        cmp.bValidate = false;
                        srcIndex = cmpIndex + 1;
                        cmpIndex += 2;
                    }
                }
                else
                {
                    srcIndex = cmpIndex;
                    cmpIndex++;
                }
            }

            return nCount;
        }

        /// <summary>
        /// Needs more than four points. It runs the interval pass and then the speed pass over the
        /// same array, and adds their counts, so a point marked by both passes is counted twice.
        /// </summary>
        private static int Revise(List<sWayPoint> pWayPointArray, ref int nArraySize)
        {
            int nRevisedCount = 0;

            if ((pWayPointArray == null) || (nArraySize <= 4))
            {
                return nRevisedCount;
            }

            nRevisedCount += _Revise_by_interval(pWayPointArray, ref nArraySize, TOL_TIME_INTERVAL_RATE);

            nRevisedCount += _Revise_max_acceleration(pWayPointArray, ref nArraySize, MAX_REVISE_ACCELERATION);

            return nRevisedCount;
        }

        /// <summary>
        /// A two-state walk over cmpIndex up to the second-last point, so the last point is never
        /// dropped. In moving state, a slow pair or a non-positive lSpeed makes cmp the stop
        /// anchor, and cmp is kept. In stop state, src is frozen and each cmp is measured against
        /// the anchor. Points too close to the anchor are dropped until a point far enough away is
        /// not followed by a return toward the stop.
        /// </summary>
        private static int _Reduce_Stop_To_Move(List<sWayPoint> pWayPointArray, ref int nArraySize, double dMinStaticAcceleration, double dMinDistance, double dMovingDistance)
        {
            int nRedundanceCount = 0;

            if ((pWayPointArray == null) || (nArraySize <= 5))
            {
                return nRedundanceCount;
            }

            int srcIndex = 0, cmpIndex = 1;
            sWayPoint enter_static_point = new sWayPoint();
            int nIdxEnterStationPt = -1;

            while (cmpIndex < nArraySize - 1)
            {
                var src = pWayPointArray[srcIndex];
                var cmp = pWayPointArray[cmpIndex];

                double distance = 0;
                if (nIdxEnterStationPt == -1)
                {
                    distance = GpxPoint.GetDistance(src.dLatitude, src.dLongitude, cmp.dLatitude, cmp.dLongitude);
                    distance *= 1000; // km to m

                    // Slowness here is distance in metres per second compared with
                    // dMinStaticAcceleration; a point without speed has lSpeed 0 and so always
                    // starts a stop.
                    if ((distance / (cmp.tGpsTime - src.tGpsTime) <= dMinStaticAcceleration) || (cmp.lSpeed <= 0))
                    {
                        nIdxEnterStationPt = cmpIndex;
                        enter_static_point = cmp;
                    }

                    srcIndex++;
                    cmpIndex++;
                }
                else
                {
                    distance = GpxPoint.GetDistance(enter_static_point.dLatitude, enter_static_point.dLongitude, cmp.dLatitude, cmp.dLongitude);
                    distance *= 1000; // km to m

                    // Reaching dMovingDistance from the anchor is only a candidate exit; the next
                    // up to COUNT_CHECK_POINT points are examined to rule out a brief jump away
                    // from the stop.
                    if ((distance >= dMovingDistance) && (cmp.lSpeed >= 0))
                    {
                        var nArraySize_4Lookpast = COUNT_CHECK_POINT;
                        if ((cmpIndex + COUNT_CHECK_POINT) > (nArraySize - 1))
                        {
                            nArraySize_4Lookpast = (nArraySize - 1) - cmpIndex;
                            if (nArraySize_4Lookpast <= 0)
                            {
                                return nRedundanceCount;
                            }
                        }
                        double[] distBuf = new double[COUNT_CHECK_POINT];
                        for (int i = cmpIndex + 1; i < cmpIndex + nArraySize_4Lookpast + 1; i++)
                        {
                            if (i < nArraySize)
                            {
                                var p = pWayPointArray[i];
                                distBuf[i - cmpIndex - 1] = GpxPoint.GetDistance(enter_static_point.dLatitude, enter_static_point.dLongitude, p.dLatitude, p.dLongitude);
                                distBuf[i - cmpIndex - 1] *= 1000; // km to m
                            }
                        }
                        // If any look-ahead point is within dMinDistance of the anchor, the track
                        // comes back to the stop, so cmp is dropped as jitter.
                        bool bMinDist = false;
                        for (int i = 0; i < nArraySize_4Lookpast; ++i)
                        {
                            if (distBuf[i] <= dMinDistance)
                            {
                                bMinDist = true;
                                DateTime time = new DateTime(pWayPointArray[cmpIndex].tGpsTime * TimeSpan.TicksPerSecond);
                                break;
                            }
                        }
                        // If any look-ahead point is closer to the anchor than cmp, the track is
                        // not yet moving steadily away, so cmp is dropped as well.
                        bool bSmallerDist = false;
                        for (int i = 0; i < nArraySize_4Lookpast; ++i)
                        {
                            if (distBuf[i] <= distance)
                            {
                                bSmallerDist = true;
                                DateTime time = new DateTime(pWayPointArray[cmpIndex].tGpsTime * TimeSpan.TicksPerSecond);
                                break;
                            }
                        }
                        if (bMinDist == true)
                        {
                            nRedundanceCount++;
                            pWayPointArray[cmpIndex].bValidate = false;
                            cmpIndex++;
                        }
                        else if (bSmallerDist == true)
                        {
                            pWayPointArray[cmpIndex].bValidate = false;
                            nRedundanceCount++;
                            cmpIndex++;
                        }
                        else
                        {
                            nIdxEnterStationPt = -1;
                            srcIndex = cmpIndex;
                            cmpIndex++;
                        }
                    }
                    else
                    {
                        // A point still inside dMovingDistance of the anchor, or one with negative
                        // lSpeed, is dropped while the stop lasts.
                        pWayPointArray[cmpIndex].bValidate = false;
                        DateTime time = new DateTime(pWayPointArray[cmpIndex].tGpsTime * TimeSpan.TicksPerSecond);
                        cmpIndex++;
                        nRedundanceCount++;
                    }
                }
            }

            Log.DebugFormat("DEV", "<<< _Reduce stop to move ###\n");

            return nRedundanceCount;
        }

        /// <summary>
        /// Sets the exit distance for a stop. It starts at START_MOVING_MAX_DISTANCE_TRIP, and for
        /// more than 50 points it is lowered to the average spacing between consecutive points when
        /// that spacing is smaller. For example, 101 points spanning 2 km average 20 m, so the
        /// track must move 20 m from the anchor to leave a stop.
        /// </summary>
        private static int Reduce(List<sWayPoint> pWayPointArray, ref int nArraySize)
        {
            int nRedundanceCount = 0;

            double dMovingDistance = 0;
            dMovingDistance = START_MOVING_MAX_DISTANCE_TRIP;
            if (nArraySize > 50)
            {
                double dTotal = 0, dMin = 0;
                for (int i = 1; i < nArraySize; ++i)
                {
                    var src = pWayPointArray[i - 1];
                    var cmp = pWayPointArray[i];
                    double dist = GpxPoint.GetDistance(src.dLatitude, src.dLongitude, cmp.dLatitude, cmp.dLongitude);
                    dTotal += dist;
                    if (dMin == 0.0)
                    {
                        dMin = dist;
                    }
                    if (dMin > dist)
                    {
                        dMin = dist;
                    }
                }
                dMin *= 1000;
                double dAvg = dTotal / (nArraySize - 1);
                dAvg *= 1000; // km to m
                if (dAvg < dMovingDistance)
                {
                    dMovingDistance = dAvg;
                }
                Log.DebugFormat("DEV", "### Reduce: total distance = {0} (km)", dTotal / 1000); //test
            }

            double dMinDistance = ENTER_STATIC_MIN_DISTANCE_TRIP;

            nRedundanceCount += _Reduce_Stop_To_Move(pWayPointArray, ref nArraySize, ENTER_STATIC_ACCELERATION, dMinDistance, dMovingDistance);

            return nRedundanceCount;
        }

        /// <summary>
        /// An iterative Douglas–Peucker pass that uses a linked stack of anchor/floater segments
        /// instead of recursion. result[i] is set to 1 for each endpoint of a segment whose
        /// interior stays within tolerance. A tolerance of zero or less keeps every point. Callers
        /// pass longitude as x and latitude as y, so distances and tolerance are in raw degrees.
        /// </summary>
        private static void simplify_line(simp_pt[] points, int count, ref int[] result, double tolerance)
        {
            int anchor, floater, i;
            double dist;
            simp_pt ap = new simp_pt();
            simp_pt afp = new simp_pt();
            double d;
            simp_pt vp = new simp_pt();
            double proj = 0;

            if (tolerance <= 0)
            {
                for (i = 0; i < count; i++)
                {
                    result[i] = 1;
                }
                return;
            }

            stack_obj Stack = new stack_obj();
            Stack.anchor = 0;
            Stack.floater = count - 1;
            Stack.prev_obj = null;
            stack_obj current_stack;

            while ((current_stack = Stack) != null)
            {
                anchor = current_stack.anchor;
                floater = current_stack.floater;

                // The segment is popped before its halves are pushed, and the stack is empty when
                // prev_obj is null, which ends the loop.
                Stack = current_stack.prev_obj;

                ap.x = points[floater].x - points[anchor].x;
                ap.y = points[floater].y - points[anchor].y;

                dist = Math.Sqrt((ap.x * ap.x) + (ap.y * ap.y));

                // For a segment of zero length the unit direction is not computed, and every
                // interior point is then measured by its distance to the anchor.
                if (dist != 0.0)
                {
                    afp.x = ap.x / dist;
                    afp.y = ap.y / dist;
                }

                // Find the point with the maximum distance
                int idx = anchor + 1;
                double dmax = 0;
                for (i = anchor + 1; i < floater; i++)
                {
                    double pdist;

                    vp.x = points[i].x - points[anchor].x;
                    vp.y = points[i].y - points[anchor].y;

                    d = Math.Sqrt((vp.x * vp.x) + (vp.y * vp.y));

                    if (dist != 0.0)
                    {
                        proj = (vp.x * afp.x) + (vp.y * afp.y);
                    }

                    // A point lying behind the anchor is measured to the anchor, a point beyond
                    // the floater is measured to the floater, and otherwise the perpendicular
                    // distance is derived as the square root of d² − proj². Math.Abs guards
                    // against tiny negative values from rounding.
                    if ((dist == 0.0) || (proj < 0))
                    {
                        pdist = d;
                    }
                    else
                    {
                        vp.x = points[floater].x - points[i].x;
                        vp.y = points[floater].y - points[i].y;

                        d = Math.Sqrt((vp.x * vp.x) + (vp.y * vp.y));

                        proj = (vp.x * afp.x) + (vp.y * afp.y);

                        if (proj < 0)
                        {
                            pdist = d;
                        }
                        else
                        {
                            pdist = Math.Sqrt(Math.Abs((d * d) - (proj * proj)));
                        }
                    }

                    if (dmax < pdist)
                    {
                        dmax = pdist;
                        idx = i;
                    }
                }
                // Within tolerance, only the two endpoints are marked and the interior points are
                // left at 0. Otherwise the segment splits at the farthest point, and the right
                // half is pushed last so it is processed first; the order does not change the
                // final marks.
                if (dmax <= tolerance)
                {
                    result[anchor] = 1;
                    result[floater] = 1;
                }
                else
                {
                    current_stack = Stack;

                    Stack = new stack_obj();
                    Stack.anchor = anchor;
                    Stack.floater = idx;
                    Stack.prev_obj = current_stack;

                    current_stack = Stack;

                    Stack = new stack_obj();
                    Stack.anchor = idx;
                    Stack.floater = floater;
                    Stack.prev_obj = current_stack;
                }
            }

        }
        /// <summary>
        /// Encodes the flags as WAYPOINT_FLAG, a colon and the integer flag value, the form
        /// GetGtWaypointFlagValue parses back; the bool is true only when the Event or User bit is
        /// set.
        /// </summary>
        static public (string, bool) GetGtWaypointFlagType(GtWaypoint gtWPoint)
        {
            bool bImportantWptType = DumpGtWaypointFlag(gtWPoint.Time, gtWPoint.Flags);

            return new ValueTuple<string, bool>($"{WAYPOINT_FLAG}:{(int)gtWPoint.Flags}",
                    ((gtWPoint.Flags & GtWaypointFlag.Event) != 0) || ((gtWPoint.Flags & GtWaypointFlag.User) != 0));
        }
        /// <summary>
        /// Accepts a Type of the form "WpFlag:&lt;number&gt;"; extra colon-separated parts are
        /// ignored. A non-numeric number makes int.Parse throw, and a null Time throws through
        /// .Value. Any other Type, including null or empty, gives NORMAL and false.
        /// </summary>
        static public (GtWaypointFlag, bool) GetGtWaypointFlagValue(GpxPoint gpxPoint)
        {
            if (!string.IsNullOrEmpty(gpxPoint.Type))
            {
                string[] type = gpxPoint.Type.Split(':');
                if ((type.Length > 1) && !string.IsNullOrEmpty(type[0]) && !string.IsNullOrEmpty(type[1]) && (WAYPOINT_FLAG.Equals(type[0])))
                {
                    GtWaypointFlag flags = (GtWaypointFlag)int.Parse(type[1]);
                    _ = DumpGtWaypointFlag(gpxPoint.Time.Value, flags); //test

                    return new ValueTuple<GtWaypointFlag, bool>(flags,
                                    ((flags & GtWaypointFlag.Event) != 0) || ((flags & GtWaypointFlag.User) != 0));
                }
            }
            return new ValueTuple<GtWaypointFlag, bool>(GtWaypointFlag.NORMAL, false);
        }
        /// <summary>
        /// Returns true when any of the Event, AutoDetect, User or Alarm bits is set, which is a
        /// wider test than the Event-or-User bool the two helpers above return; a NORMAL value
        /// returns false at once.
        /// </summary>
        static public bool DumpGtWaypointFlag(DateTime time, GtWaypointFlag flags, int trim = -10000)
        {
            bool bImportantWptType = false;

            if (flags == GtWaypointFlag.NORMAL)
            {
                return bImportantWptType;
            }

            if ((flags & GtWaypointFlag.Event) != 0)
            {
                bImportantWptType = true;
            }

            if ((flags & GtWaypointFlag.AutoDetect) != 0)
            {
                bImportantWptType = true;
            }

            if ((flags & GtWaypointFlag.User) != 0)
            {
                bImportantWptType = true;
            }

            if ((flags & GtWaypointFlag.Alarm) != 0)
            {
                bImportantWptType = true;
            }

            return bImportantWptType;
        }
        /// <summary>
        /// Does nothing unless _DEBUG is set or reserving is requested. A null dbContext is
        /// replaced with a new context that this method disposes at the end, while a context
        /// supplied by the caller is left open.
        /// </summary>
        public static async Task TraceWPointsFromDB(GtDbContext dbContext, GtDeviceInfo devInfo,
                                                    DateTime wp_bgnTime, DateTime wp_endTime, bool bReserveStartEndWpointByDay = false)
        {
            if (_DEBUG || bReserveStartEndWpointByDay)
            {
                bool bRelDbContext = false;
                if (dbContext == null)
                {
                    bRelDbContext = true;

                    dbContext = GtDbManager.Instance.NewDbContext;
                }

                Log.DebugFormat("DEV", $"%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%");
                Log.DebugFormat("DEV", $">>> TraceWPointsFromDB() >>>");
                Log.DebugFormat("DEV", $"===========================================");
                Log.DebugFormat("DEV", $"DOWNLOAD DATA's time_range:  {wp_bgnTime.ToLocalTime()}~{wp_endTime.ToLocalTime()}");//test

                // Both queries use the full level range from -2 through 10000, so revised,
                // redundant, smoothed and reserved waypoints are all returned.
                var query_routes = await GtDbUtils.GetRoutesAsync(dbContext,
                                                     GtDbUtils.DateGroup.NONE,
                                                     devInfo.RowID,
                                                     new Range<DateTime>(wp_bgnTime, wp_endTime),
                                                     new Range<int>(WAYPOINTPOINT_QUERY_MIN_LEVEL, WAYPOINTPOINT_QUERY_MAX_LEVEL),
                                                     true, true);

                Log.D("DEV", $"===========================================");

                foreach (GtRoute route in query_routes)
                {
                    var all_waypoints = new List<GtWaypoint>();
                    long queryLastRowId = 0;
                    (long, List<GtWaypoint>) query_wp;
                    // Reads waypoints in pages of 90000, each page starting after the last row id
                    // of the previous one, and stops at the first page shorter than that. For
                    // example, 200000 waypoints arrive as 90000, 90000 and 20000; a total that is
                    // an exact multiple of 90000 costs one extra empty query.
                    do
                    {
                        query_wp = await GtDbUtils.GetRouteWaypointsAsync(dbContext, route,
                                                                          new Range<int>(WAYPOINTPOINT_QUERY_MIN_LEVEL, WAYPOINTPOINT_QUERY_MAX_LEVEL),
                                                                          true, true, queryLastRowId, 90000);
                        Log.DebugFormat("DEV", $"");
                        Log.DebugFormat("DEV", $"==> ROUTE's time_range:  {route.StartTime.ToLocalTime()}~{route.EndTime.ToLocalTime()} (wp_count: {query_wp.Item2.Count})");//test

                        all_waypoints.AddRange(query_wp.Item2);
                        queryLastRowId = query_wp.Item1;
                    } while (query_wp.Item2.Count >= 90000);

                    if (bReserveStartEndWpointByDay == true)
                    {
                        // Called with the complete route list so that its first and last entries
                        // are the route's real endpoints.
                        await UpdateWPointsReserved(dbContext, all_waypoints);
                    }

                    int nTotalWpointCount = all_waypoints.Count();
                    foreach (var wp in all_waypoints)
                    {
                        if (_DEBUG)
                        {
                            if (wp.HasSpeed)
                            {
                                Log.DebugFormat("DEV", $"    time: {wp.FixedLocalTime.ToString()} ... speed: {wp.Speed} (m/s)");
                            }
                            else
                            {
                                Log.DebugFormat("DEV", $"    time: {wp.Trim} ... speed: NaN");
                            }
                        }
                        if (AppDataModel.DumpGtWaypointFlag(wp.Time, wp.Flags))
                        {
                            Log.DebugFormat("DEV", $"        --> optimize level: {wp.Trim}");
                        }
                    }
                    int nReviseCount = 0;
                    foreach (var wp in all_waypoints)
                    {
                        if (wp.Trim == WAYPOINTPOINT_REVISE_LEVEL) nReviseCount++;
                    }
                    int nRedundancyCount = 0;
                    foreach (var wp in all_waypoints)
                    {
                        if (wp.Trim == WAYPOINTPOINT_REDUNDANCE_LEVEL) nRedundancyCount++;
                    }
                    int optSouthLevel = 0;
                    int nOptLevelCount = 0;
                    int nOptLevelM100Count = 0;
                    foreach (var wp in all_waypoints)
                    {
                        if (wp.Trim >= optSouthLevel)
                        {
                            if (wp.Trim > WAYPOINTPOINT_MAX_LEVEL)
                            {
                                nOptLevelM100Count++;
                            }
                            nOptLevelCount++;
                        }
                    }
                }

                if (bRelDbContext == true)
                {
                    dbContext.Dispose();
                }

                Log.DebugFormat("DEV", $"<<< TraceWPointsFromDB() <<<");
                Log.DebugFormat("DEV", $"%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%");
            }
        }
        /// <summary>
        /// Requires a non-empty list, since an empty one makes the [0] index throw. The endpoints
        /// are reserved only if their flags are exactly NORMAL, because flagged endpoints are
        /// already reserved by OptimizeWaypoint. With a single waypoint, the same object is added
        /// to the update list twice.
        /// </summary>
        public static async Task<bool> UpdateWPointsReserved(GtDbContext dbContext, List<GtWaypoint> all_waypoints)
        {
            List<GtWaypoint> update_waypoints = null;

            int nTotalCount = all_waypoints.Count();

            var first_waypoint = all_waypoints[0];
            Log.DebugFormat("DEV", "    ### ... FIRST wp"); //test ...
            DumpGtWaypointFlag(first_waypoint.Time, first_waypoint.Flags, -10000);
            if (first_waypoint.Flags == GtWaypointFlag.NORMAL)
            {
                if (update_waypoints == null)
                {
                    update_waypoints = new List<GtWaypoint>();
                }
                first_waypoint.Trim = WAYPOINTPOINT_RESERVED_LEVEL;
                update_waypoints.Add(first_waypoint);
                Log.DebugFormat("DEV", "        ~ NORMAL --> RESERVED"); //test ...
            }
            Log.DebugFormat("DEV", "        --> optimize level: {0}", first_waypoint.Trim);

            var last_waypoint = all_waypoints[nTotalCount - 1];
            Log.DebugFormat("DEV", "    ### ... LAST wp"); //test ...
            DumpGtWaypointFlag(last_waypoint.Time, last_waypoint.Flags, -10000);
            if (last_waypoint.Flags == GtWaypointFlag.NORMAL)
            {
                if (update_waypoints == null)
                {
                    update_waypoints = new List<GtWaypoint>();
                }
                last_waypoint.Trim = WAYPOINTPOINT_RESERVED_LEVEL;
                update_waypoints.Add(last_waypoint);
                Log.DebugFormat("DEV", "        ~ NORMAL --> RESERVED"); //test ...
            }
            Log.DebugFormat("DEV", "        --> optimize level: {0}", last_waypoint.Trim);

            // Writes to the database only when at least one endpoint changed, and returns whether
            // a write took place.
            if (update_waypoints != null)
            {
                int _ret = await GtDbUtils.UpdateWaypointItemsAsync(dbContext, update_waypoints);
                Log.DebugFormat("DEV", $"    WRITE DB --> wp_list: {update_waypoints[0].FixedLocalTime}~{update_waypoints[update_waypoints.Count - 1].FixedLocalTime} ... count:{nTotalCount}, ret:{_ret}");

                return true;
            }
            return false;
        }
        /// <summary>
        /// Despite its name, it only logs level statistics and reads nothing from or writes nothing
        /// to a database; it requires a non-empty list for the first and last entries.
        /// </summary>
        static public void DumpWPointsToDB(List<GtWaypoint> all_waypoints)
        {
            var first_waypoint = all_waypoints[0];
            var last_waypoint = all_waypoints[all_waypoints.Count - 1];
            DateTime wp_bgnTime = first_waypoint.Time;
            DateTime wp_endTime = last_waypoint.Time;

            Log.DebugFormat("DEV", $"!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
            Log.DebugFormat("DEV", $">>> DumpWPointsToDB() >>>");//test
            Log.DebugFormat("DEV", $"        time_range:  {wp_bgnTime.ToLocalTime()}~{wp_endTime.ToLocalTime()}");//test

            int nTotalWpointCount = all_waypoints.Count();

            Log.DebugFormat("DEV", $"");
            Log.DebugFormat("DEV", $">>> check all waypoints level >>>");
            int nReviseCount = 0;
            foreach (var wp in all_waypoints)
            {
                if (wp.Trim == WAYPOINTPOINT_REVISE_LEVEL) nReviseCount++;
            }
            int nRedundancyCount = 0;
            foreach (var wp in all_waypoints)
            {
                if (wp.Trim == WAYPOINTPOINT_REDUNDANCE_LEVEL) nRedundancyCount++;
            }
            int optSouthLevel = 0;
            int nOptLevelCount = 0;
            int nOptLevelM100Count = 0;
            foreach (var wp in all_waypoints)
            {
                if (wp.Trim >= optSouthLevel)
                {
                    if (wp.Trim > WAYPOINTPOINT_MAX_LEVEL)
                    {
                        nOptLevelM100Count++;
                    }
                    nOptLevelCount++;
                }
            }
            // Points at -2, -1 or any Trim of 0 or more are subtracted from the total, so on
            // levels this class assigns the result is 0. For example, 1000 points with 50 revised,
            // 30 redundant and 920 at level 0 or above leave 0.
            int nOptSmoothResCount = nTotalWpointCount - nReviseCount - nRedundancyCount - nOptLevelCount;
            // Counts points that are neither revised, redundant nor above 100. For example, 1000
            // points with 50 revised, 30 redundant and 20 reserved give 900.
            int nGreaterThan100 = nTotalWpointCount - nReviseCount - nRedundancyCount - nOptLevelM100Count;
            Log.DebugFormat("DEV", "---");
            Log.DebugFormat("DEV", "nTotalWpCount:      {0}", nTotalWpointCount);
            Log.DebugFormat("DEV", "nOptLevel:          {0}", WAYPOINTPOINT_QUERY_MIN_LEVEL);
            Log.DebugFormat("DEV", ">= OptSmoothLevel:  {0}", optSouthLevel);
            Log.DebugFormat("DEV", "-");
            Log.DebugFormat("DEV", "nReviseCount:       {0}", nReviseCount);
            Log.DebugFormat("DEV", "nRedundantCount:    {0}", nRedundancyCount);
            Log.DebugFormat("DEV", "nOptSmoothResCount: {0}", nOptSmoothResCount);
            Log.DebugFormat("DEV", "nOptLevelCount:     {0}", nOptLevelCount);
            Log.DebugFormat("DEV", "---");
            Log.DebugFormat("DEV", "nOpt<=100ResCount:  {0}", nGreaterThan100);
            Log.DebugFormat("DEV", "nOptLevel>100Count: {0}", nOptLevelM100Count);
            Log.DebugFormat("DEV", $"<<< check all waypoints level <<<");
            Log.DebugFormat("DEV", "");

            Log.DebugFormat("DEV", $"<<< DumpWPointsToDB() <<<");//test
            Log.DebugFormat("DEV", $"!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
        }
        static int WAYPOINTPOINT_MIN_OPTCOUNT = 100;
        static int WAYPOINTPOINT_MIN_REVISE_OPTCOUNT = 50;
        /// <summary>
        /// The Trim scale runs from -2 (revise) through -1 (redundant) and 0–100 (smoothing) up to
        /// 10000 (reserved). Because undefined equals reserved, a point never reached by any stage,
        /// such as one left out when 100 or fewer survive reduce, keeps 10000 and reads as
        /// reserved.
        /// </summary>
        static public int WAYPOINTPOINT_DEFAULT_LEVEL = 0;
        static int WAYPOINTPOINT_MAX_DISPLAYCOUNT_SPORT = 11000;
        static public int WAYPOINTPOINT_REDUNDANCE_LEVEL = -1;
        static public int WAYPOINTPOINT_REVISE_LEVEL = -2;
        static public int WAYPOINTPOINT_MAX_LEVEL = 100;
        static public int WAYPOINTPOINT_RESERVED_LEVEL = 10000;
        static int WAYPOINTPOINT_UNDEFINED_LEVEL = WAYPOINTPOINT_RESERVED_LEVEL;
        static public int WAYPOINTPOINT_QUERY_MIN_LEVEL = WAYPOINTPOINT_REVISE_LEVEL;
        static public int WAYPOINTPOINT_QUERY_MAX_LEVEL = WAYPOINTPOINT_RESERVED_LEVEL;
        /// <summary>
        /// Used by the speed pass against distance times 1000 per second of GPS time.
        /// </summary>
        static double MAX_REVISE_ACCELERATION = 33.333333333333336;
        /// <summary>
        /// Multiplier on the average GPS time gap; a gap above five times the average marks the
        /// point.
        /// </summary>
        static double TOL_TIME_INTERVAL_RATE = 5.0f;
        /// <summary>
        /// Upper bound in metres on the distance that ends a stop, which Reduce lowers to the
        /// average point spacing when that is smaller.
        /// </summary>
        static double START_MOVING_MAX_DISTANCE_TRIP = 50.0f;
        /// <summary>
        /// Metres; a look-ahead point this close to the stop anchor means the track has returned to
        /// the stop.
        /// </summary>
        static double ENTER_STATIC_MIN_DISTANCE_TRIP = 6.0f;
        /// <summary>
        /// Slowness threshold in metres per second that starts a stop.
        /// </summary>
        static double ENTER_STATIC_ACCELERATION = 0.6;
        /// <summary>
        /// Number of points looked ahead before a stop is considered ended.
        /// </summary>
        static int COUNT_CHECK_POINT = 3;
        static public string WAYPOINT_FLAG = "WpFlag";
        static bool _DEBUG = false;
    }
}
