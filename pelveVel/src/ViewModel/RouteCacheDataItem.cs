/*
 * Keeps a most-recently-used list of route items in the static QueryDbItemsCacheList, which has no
 * initializer and so must be assigned before any static method here runs. Each entry is keyed by a
 * string built from the route's device name, its local start and end times to the second, the
 * display mode, the combined flag and the optimisation level. New items and lookups with bArrange
 * set put the item at index 0, so GarbageCollection evicts from the tail while the machine's
 * memory load is above the given percentage. Other methods drop one item or all of a device's
 * items, or flag cached routes of the same device whose times overlap an updated one.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using ObreLin;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Windows;
using System.Runtime.ExceptionServices;
using static GMap.NET.Entity.OpenStreetMapGraphHopperEntity;
using System.Windows.Controls;


namespace pelveVel.ViewModel
{
    public class RouteCacheDataItem
    {
        /// <summary>
        /// Computed once in the constructor; SetRouteItem replaces the route but does not recompute
        /// this key.
        /// </summary>
        private string cacheID;
        private DateTime recentRefTime;
        private RouteListViewDataItem route_item;

        public static List<RouteCacheDataItem> QueryDbItemsCacheList { get; set; }

        public RouteCacheDataItem(RouteListViewDataItem route_item_param)
        {
            this.cacheID = GetCacheID(route_item_param);
            this.SetRouteItem(route_item_param);
        }
        public System.DateTime GetRefTime()
        {
            return this.recentRefTime;
        }
        public string GetCacheID()
        {
            return this.cacheID;
        }
        public string GetDeviceID()
        {
            return this.route_item.DeviceID;
        }
        public RouteListViewDataItem GetRouteItem()
        {
            return this.route_item;
        }
        public void SetRouteItem(RouteListViewDataItem route_item_param)
        {
            // Every call refreshes the reference time to local now, including the call from the
            // constructor.
            this.recentRefTime = DateTime.Now;
            this.route_item = route_item_param;
        }

        public static string GetCacheID(RouteListViewDataItem route_item_param)
        {
            // Combined tracks are keyed by OptLevel_Group and others by OptLevel, so one route can
            // be cached once for each display mode, combined flag and level.
            bool isCombinedTrack = route_item_param.GetIsComnined();
            return NewCacheID(route_item_param, route_item_param.DisplayMode, isCombinedTrack,
                                isCombinedTrack ? route_item_param.OptLevel_Group : route_item_param.OptLevel);
        }

        public static string NewCacheID(RouteListViewDataItem route_item_param, DISPLAY_MODE displayMode, bool isNeedCombined, int optLevel)
        {
            // Times are local and cut to whole seconds, so two routes of one device name that
            // differ only below a second get the same key.
            return string.Format(@"{0}_[{1}~{2}]_{3}_{4}_({5})",
                                        route_item_param.DeviceName, route_item_param.StartTime.ToLocalTime().ToString("yyMMdd HH:mm:ss"),
                                            route_item_param.EndTime.ToLocalTime().ToString("yyMMdd HH:mm:ss"),
                                                    displayMode, isNeedCombined ? "C" : "X", optLevel);
        }

        public static bool ContainRelativeDataItem(RouteListViewDataItem src_route_item, RouteListViewDataItem dst_route_item)
        {
            if (src_route_item.DeviceName.Equals(dst_route_item.DeviceName))
            {
                Int64 left1 = src_route_item.StartTime.Ticks;
                Int64 right1 = src_route_item.EndTime.Ticks;
                Int64 left2 = dst_route_item.StartTime.Ticks;
                Int64 right2 = dst_route_item.EndTime.Ticks;
                // True only for the same device name with overlapping time ranges, ends included:
                // src [10,20] and dst [20,30] touch at 20 and match; src [10,40] around dst
                // [15,30] fails this test but passes the next, because 15 lies in [10,40].
                if ((left2 <= left1 && left1 <= right2) || (left2 <= right1 && right1 <= right2))
                {
                    return true;
                }
                if ((left1 <= left2 && left2 <= right1) || (left1 <= right2 && right2 <= right1))
                {
                    return true;
                }
            }

            return false;
        }

        public static void AddCacheDataItem(RouteListViewDataItem route_item_param)
        {
            // A route without waypoints is never cached.
            if (route_item_param.routeDB.Waypoints == null || route_item_param.routeDB.Waypoints.Count() == 0)
            {
                return;
            }

            // When the key is already cached, that item is only moved to the front and keeps its
            // stored route.
            RouteCacheDataItem query_item = RouteCacheDataItem.FindCacheDataItem(route_item_param, true);
            if (query_item == null)
            {
                query_item = new RouteCacheDataItem(route_item_param);
                QueryDbItemsCacheList.Insert(0, query_item);
            }
        }

        public static void AddAllRouteItemsToCache(MemoryUsageInfo memUsageInfo, uint MaxMemUsagePercentageForCache, List<RouteListViewDataItem> RouteItemsQueryFmDB)
        {
            List<RouteListViewDataItem> tmpAddItemsToCache = new List<RouteListViewDataItem>();

            foreach (RouteListViewDataItem iter_item in RouteItemsQueryFmDB)
            {
                AddCacheDataItem(iter_item);
            }

            // Eviction runs once, after all items are added; with a null memUsageInfo nothing is
            // evicted.
            var ret = GarbageCollection(memUsageInfo, MaxMemUsagePercentageForCache);
            var usedMem = ret.Item1;
            var memPercentage = ret.Item2;

            if (memPercentage <= MaxMemUsagePercentageForCache)
            {
                foreach (var item in tmpAddItemsToCache)
                {
                    var query_item = new RouteCacheDataItem(item);
                    QueryDbItemsCacheList.Insert(0, query_item);
                }
            }
        }

        public static void RemoveAllChcheItemsFmCache(string szDeviceID)
        {
            List<RouteCacheDataItem> tmpAddItemsToCache = new List<RouteCacheDataItem>();

            int index = 0;
            // The list is rebuilt afterwards instead of being changed inside this foreach, since
            // changing a List while enumerating it throws.
            foreach (RouteCacheDataItem iter_item in QueryDbItemsCacheList)
            {
                // Matches DeviceID with case-sensitive Equals, while ContainRelativeDataItem
                // compares DeviceName.
                if (szDeviceID.Equals(iter_item.GetDeviceID()))
                {
                    {
                        Log.DebugFormat("KIRA", "remove route [{0}]: CACHE_ID: \"{1}\"", index, iter_item.cacheID);
                    }
                }
                else
                {
                    tmpAddItemsToCache.Add(iter_item);
                }

                ++index;
            }

            QueryDbItemsCacheList.Clear();
            QueryDbItemsCacheList.AddRange(tmpAddItemsToCache);
        }
        
        private static (Int64, uint) GarbageCollection(MemoryUsageInfo memUsageInfo, uint MaxMemUsagePercentageForCache)
        {
            if (memUsageInfo == null)
            {
                return (-1, 0);
            }

            // This first reading forces a collection, so memory of items that are no longer
            // referenced is not counted.
            var parameter = memUsageInfo.GetMemoryUsed(true, false);
            Int64 usedMem = parameter.Item1;
            uint memPercentage = parameter.Item2;

            int countToRemove = 0;
            // The percentage is the machine-wide physical memory load; a failed reading gives 0,
            // which ends the loop.
            while (memPercentage > MaxMemUsagePercentageForCache && QueryDbItemsCacheList.Count > 0)
            {
                if (QueryDbItemsCacheList.Count <= 0)
                {
                    break;
                }
                countToRemove++;
                // The tail holds the least recently used item, because hits and new items go in at
                // index 0.
                RouteCacheDataItem removeItem = QueryDbItemsCacheList.ElementAt<RouteCacheDataItem>(QueryDbItemsCacheList.Count - 1);
                QueryDbItemsCacheList.Remove(removeItem);

                // Only every 100th removal (100, 200, ...) forces a collection before reading; the
                // other readings can still include memory of removed items.
                var parameter2 = memUsageInfo.GetMemoryUsed((countToRemove % 100 == 0), false);
                usedMem = parameter2.Item1;
                memPercentage = parameter2.Item2;
            }

            // The last reading is logged and collects only when the removal count modulo 100 is
            // above 50: 170 removals collect (70), while 150 or 0 do not.
            var parameter3 = memUsageInfo.GetMemoryUsed((countToRemove % 100 > 50), true);
            usedMem = parameter3.Item1;
            memPercentage = parameter3.Item2;

            Log.DebugFormat("KIRA", "CACHE 數：{0}", QueryDbItemsCacheList.Count);
            Log.DebugFormat("KIRA", "***");

            return (usedMem, memPercentage);
        }

        public static void RemoveCacheDataItem(RouteListViewDataItem old_route_item)
        {
            // Looked up without moving it to the front, since it is removed next.
            RouteCacheDataItem found_query_item = RouteCacheDataItem.FindCacheDataItem(old_route_item, false);
            if (found_query_item != null)
            {
                QueryDbItemsCacheList.Remove(found_query_item);
            }
        }

        public static RouteCacheDataItem FindCacheDataItem(RouteListViewDataItem route_item_param, bool bArrange)
        {
            return FindCacheDataItem(GetCacheID(route_item_param), bArrange);
        }
        public static RouteCacheDataItem FindCacheDataItem(string searchID, bool bArrange)
        {
            if (bArrange)
            {
                foreach (RouteCacheDataItem query_item in QueryDbItemsCacheList)
                {
                    if (searchID.Equals(query_item.GetCacheID()))
                    {
                        //歸隊。把找到的item放在當前隊伍头部，表示最近使用過，不會被清掉。
                        if (QueryDbItemsCacheList.Remove(query_item))
                        {
                            RouteCacheDataItem query_item2 = query_item;
                            QueryDbItemsCacheList.Insert(0, query_item2);
                        }

                        // Returning straight after Remove and Insert keeps this foreach valid;
                        // moving on to the next element of the changed List would throw.
                        return query_item;
                    }
                }
            }
            else
            {
                foreach (RouteCacheDataItem query_item in QueryDbItemsCacheList)
                {
                    if (searchID.Equals(query_item.GetCacheID()))
                    {
                        return query_item;
                    }
                }
            }

            return null;
        }

        public static void UpdateOtherRelativeCacheDataItem(RouteListViewDataItem route_item_param)
        {
            string cache_id = GetCacheID(route_item_param);
            foreach (RouteCacheDataItem query_item in QueryDbItemsCacheList)
            {
                // The entry with this route's own key is skipped; every other cached route of the
                // same device name that overlaps in time gets DataIsUpdatedInDB set.
                if (cache_id.Equals(query_item.GetCacheID()) == false)
                {
                    RouteListViewDataItem old_route_item = query_item.GetRouteItem();
                    string old_id = GetCacheID(old_route_item);
                    if (ContainRelativeDataItem(route_item_param, old_route_item))
                    {
                        old_route_item.DataIsUpdatedInDB = true;
                    }
                }
            }
        }
    }
}
