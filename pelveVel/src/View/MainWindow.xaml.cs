/*
 * Handles hide, show and delete commands on the track points selected in the main point list, and
 * routes application events to the focus, device, firmware and status-bar handlers. A command
 * handler copies and sorts the selection, shows a wait cursor and passes the list to
 * _ProcessSelectWPoints. After a short pause it raises a focus request for the item that call
 * returns. The two worker methods act on one route: they turn the selected span into time ranges,
 * change list items and map markers, write the same ranges to the database, then refresh flags,
 * distance, times and caches.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using GMap.NET;
using GMap.NET.WindowsPresentation;
using ObreLin;
using ObreLin.Data;
using ObreLin.Device;
using ObreLin.Utilities;
using pelveVel.Model;
using pelveVel.ViewModel;
using Point = System.Windows.Point;

namespace pelveVel.View
{
    ///////////////////////////////////////////////////////////////////////////////////

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        ////////////////////////////////////////////////////////////////////////////////////

        private async Task _SetVisibleWPoints_UIAndDB
        (
            GtDbContext                     _dbContext,
            RouteListViewDataItem           route_item,
            List<WPointListViewDataItem>    wp_sel_list,
            bool                            bSetVisible,
            bool                            bUpdateRouteListView
        )
        {
            // Hides or shows the given points of one route in the lists, writes the same hidden
            // state to the database by time range, then refreshes the route. The list must be
            // non-empty, since its first and last items are read by index. The database step uses
            // only the ranges that _AddNewTimeRange builds from the first and last indices, not
            // the individual items.
            Log.D("TRACE", ">>> _SetVisibleWPoints_UIAndDB() >>>");

            // Sorting puts the earliest point at index 0 and the latest at the end, so the two
            // lookups below give the start and end of the span.
            _SortingWPointListByTime(ref wp_sel_list);

            List<Range<long>>   timeRangeList = new List<Range<long>>();
            {
                int     s_index = 0, e_index = 0, sel_count = wp_sel_list.Count;
                // IndexOf searches the route's own list, and the time ranges are built from this
                // pair of indices rather than from the selected items.
                s_index = route_item.WptListViewItems.IndexOf(wp_sel_list[0]);
                e_index = route_item.WptListViewItems.IndexOf(wp_sel_list[sel_count-1]);

                // The range list is filled through ref and read by the database loop below; the
                // chosen type tells _AddNewTimeRange which operation the ranges are for.
                _AddNewTimeRange((bSetVisible) ? PROCESS_WP_TYPE.SET_VISIBLE : PROCESS_WP_TYPE.SET_HIDE,
                                 route_item, s_index, e_index, ref timeRangeList);

                Log.DebugFormat("TRACE", "           (wp_sel_count:{0}/{1})", sel_count, route_item.WptListViewItems.Count);
            }

            foreach (WPointListViewDataItem wp_item in wp_sel_list)
            {
                // Every selected item gets the new flag, but only items whose container is
                // currently realized in the active list are redrawn here; the others change in
                // data only.
                wp_item.Hidden = !bSetVisible;

                if (IsContainerItemVisible(ActiveWpListView, wp_item))
                {
                    wp_item.InvokeUpdateWpUI();
                }
            }

            //
            //  Save to DB
            //
            foreach (var timeRange in timeRangeList)
            {
                // Range bounds are tick counts, turned here into DateTime values marked as UTC for
                // the database query.
                DateTime    min_time = new DateTime(timeRange.Min, DateTimeKind.Utc);
                DateTime    max_time = new DateTime(timeRange.Max, DateTimeKind.Utc);
                var         tRange   = new Range<DateTime>(min_time, max_time);

                // The last argument is the hidden state, so true hides points and false shows
                // them; the returned flag is only logged.
                bool        ret = await GtDbUtils.SetHiddenWaypointItemsAsync
                (
                    _dbContext,
                    route_item.DeviceID,
                    tRange,
                    !bSetVisible
                );

                Log.DebugFormat("TRACE", "   ==> SetHiddenWaypointItemsAsync() ... RET_BOOL: {0}", (ret) ? "T" : "F");
                Log.DebugFormat
                (
                    "TRACE",
                    "       {0} <= items <= {1}\n",
                    tRange.Min.ToLocalTime().ToString("MM/dd HH:mm:ss.fff"),
                    tRange.Max.ToLocalTime().ToString("MM/dd HH:mm:ss.fff")
                );
            }

            // The route's hide/visible flags are updated first, then the group distance is
            // recomputed after the hidden state has changed, and only then is the route row
            // redrawn.
            route_item.UpdateAllHideVisibleFlag(true);
            route_item.GroupItem.ReCalculateDistance(true);
            route_item.GroupItem.InvokeUpdateRouteUI();

            //  Important!!
            //
            //  Update related cache data item ("route_item.Times.Count" or other things...)
            //
            RouteCacheDataItem.UpdateOtherRelativeCacheDataItem(route_item);

            Log.DebugFormat("TRACE", "");
        }


        private async Task _DeleteWPoints_UIAndDB
        (
            GtDbContext                     _dbContext,
            RouteListViewDataItem           route_item,
            List<WPointListViewDataItem>    wp_delete_list,
            bool                            bUpdateRouteListView
        )
        {
            // Removes the given points of one route from the map, the route's list, the shared
            // point list, the route's waypoint list and the database, then moves boundary flags,
            // trim and times onto the new first and last points. It returns early and changes
            // nothing when either end of the sorted span can't be found in the route's list.
            Log.D("TRACE", ">>> _DeleteWPoints_UIAndDB() >>>");

            // Sorting puts the earliest point first and the latest last, so the two lookups below
            // find the head and tail of the span.
            _SortingWPointListByTime(ref wp_delete_list);

            List<Range<long>>   timeRangeList = new List<Range<long>>();
            {
                int     s_index = 0, e_index = 0, del_count = wp_delete_list.Count;
                s_index = route_item.WptListViewItems.IndexOf(wp_delete_list[0]);

                //
                //  HACK !!
                //
                //  for: wp_delete_list[0] only the "copy"of  route_item.WptListViewItems[??],
                //       and it will get the error INDEX !!
                {
                    // When the head item is a separate object from the route's entry, IndexOf
                    // gives -1, so the route's list is searched for the first item with the same
                    // waypoint Timestamp; if none matches, s_index stays -1.
                    if (s_index == -1)
                    {
                        long    wp_delete_timestamp = wp_delete_list[0].wp.Timestamp;
                        for (int s_index_tmp=0; s_index_tmp < route_item.WptListViewItems.Count; s_index_tmp++)
                        {
                            if (route_item.WptListViewItems[s_index_tmp].wp.Timestamp == wp_delete_timestamp)
                            {
                                s_index = s_index_tmp;
                                break;
                            }
                        }
                    }
                }

                // True when the span starts at the route's first point, so after deletion the
                // start time and start trim must move to the new first point.
                bool    updateStartTime = (s_index == 0);

                e_index = route_item.WptListViewItems.IndexOf(wp_delete_list[del_count-1]);

                {
                    // Same timestamp fallback as for the head, applied to the tail item.
                    if (e_index == -1)
                    {
                        long    wp_delete_timestamp = wp_delete_list[del_count-1].wp.Timestamp;
                        for (int e_index_tmp=0; e_index_tmp < route_item.WptListViewItems.Count; e_index_tmp++)
                        {
                            if (route_item.WptListViewItems[e_index_tmp].wp.Timestamp == wp_delete_timestamp)
                            {
                                e_index = e_index_tmp;
                                break;
                            }
                        }
                    }
                }

                // Example: with 10 points and a span of indices 7 to 9, updateEndTime is true and
                // updateStartTime is false.
                bool    updateEndTime = (e_index == (route_item.WptListViewItems.Count-1));

                if (s_index == -1)
                {
                    Log.DebugFormat("TRACE", "       @@@ not found DEL_WP (head) WP: {0}", wp_delete_list[0].DisplayTime);
                }
                if (e_index == -1)
                {
                    Log.DebugFormat("TRACE", "       @@@ not found DEL_WP (tail) WP: {0}", wp_delete_list[del_count-1].DisplayTime);
                }

                // Without both ends no range can be built, so the method leaves before the map,
                // lists, database or route refresh are touched.
                if ((e_index == -1)||(s_index == -1))
                {
                    return;
                }

                // Ranges are built before any item is removed, while both indices still refer to
                // the unchanged list.
                _AddNewTimeRange
                (
                    PROCESS_WP_TYPE.DELETE_DATA,
                    route_item,
                    s_index, e_index,
                    ref timeRangeList
                );

                Log.DebugFormat("TRACE", "           (wp_sel_count:{0}/{1})",  del_count, route_item.WptListViewItems.Count);

                // Boundary flags are read from the deleted head and tail before those points are
                // removed, so they can be carried over to the remaining points below.
                bool    is_wp_start_flag          = ((wp_delete_list[0].wp.Flags & GtWaypointFlag.START) != 0);
                bool    is_wp_stop_flag           = ((wp_delete_list[wp_delete_list.Count-1].wp.Flags & GtWaypointFlag.STOP) != 0);
                bool    is_wp_schedule_start_flag = ((wp_delete_list[0].wp.Flags & GtWaypointFlag.SCHD_START) != 0);
                bool    is_wp_schedule_stop_flag  = ((wp_delete_list[wp_delete_list.Count-1].wp.Flags & GtWaypointFlag.SCHD_STOP) != 0);

                //
                //  Update WP-DB list and Remove MARKER Items
                //
                var     wp_list_b4 = new List<GtWaypoint>(route_item.routeDB.Waypoints.Cast<GtWaypoint>().ToList());
                // Removals are made on copies of the route's waypoints and the shared list items;
                // the shared list is then rebuilt and the route's waypoint list replaced in one
                // assignment.
                var     wp_list_b4_to = new List<WPointListViewDataItem>(MainWndViewModel.WPointListView_ItemList);

                // Each deleted item goes from four places: the waypoint copy, by its GtWaypoint,
                // the map markers, the route's own list, and the shared list copy.
                foreach (WPointListViewDataItem     wp_item in wp_delete_list)
                {
                    wp_list_b4.Remove(wp_item.wp);
                    ViewModel.RemoveMarkerFmMap(wp_item);
                    route_item.WptListViewItems.Remove(wp_item);
                    wp_list_b4_to.Remove(wp_item);
                }

                // Clearing and refilling keeps the same collection instance, so anything holding
                // WPointListView_ItemList sees the smaller list.
                MainWndViewModel.WPointListView_ItemList.Clear();
                foreach (WPointListViewDataItem     b4_item in wp_list_b4_to)
                {
                    MainWndViewModel.WPointListView_ItemList.Add(b4_item);
                }
                // Database removal uses the ranges computed before the in-memory lists shrank.
                foreach (var timeRange in timeRangeList)
                {
                    DateTime    min_time = new DateTime(timeRange.Min, DateTimeKind.Utc);
                    DateTime    max_time = new DateTime(timeRange.Max, DateTimeKind.Utc);
                    var         tRange   = new Range<DateTime>(min_time, max_time);

                    bool        ret = await GtDbUtils.RemoveWaypointItemsAsync
                    (
                        _dbContext,
                        route_item.DeviceID,
                        tRange
                    );

                    Log.DebugFormat("TRACE", "   ==> RemoveWaypointItemsAsync() ... RET_BOOL: {0}", (ret) ? "T" : "F");
                    Log.DebugFormat
                    (
                        "TRACE", 
                        "       {0} <= items <= {1}", 
                        tRange.Min.ToLocalTime().ToString("MM/dd HH:mm:ss.fff"),
                        tRange.Max.ToLocalTime().ToString("MM/dd HH:mm:ss.fff")
                    );
                }

                // An empty remainder skips the cache, time and flag updates, since there is no
                // first or last point to move them to; the route refresh after this block still
                // runs.
                if (wp_list_b4.Count > 0)
                {
                    // The route's waypoints become the pruned copy, whose first and last entries are
                    // the route ends used below.
                    route_item.routeDB.Waypoints = wp_list_b4;

                    //  Important!!
                    //
                    //  Remove CacheDataItem FOR: REMOVE/UPDATE WP-ITEM
                    //
                    RouteCacheDataItem.RemoveCacheDataItem(route_item);
                    // Cached data for this route is dropped first, then related cache items are
                    // updated against the changed route.
                    RouteCacheDataItem.UpdateOtherRelativeCacheDataItem(route_item);

                    // The route info is fetched before StartTime or EndTime change and passed back
                    // with the route after they do, so ReplaceAppRouteInfo gets the old info
                    // together with the updated route.
                    AppRouteInfo    appRouteInfo = MainWndViewModel.GetAppRouteInfo(route_item, null);

                    {
                        //  Important!!
                        //
                        //  Check "StartTime" + "EndTime"

                        if (updateStartTime)
                        {
                            // Example: deleting the first three of ten points makes the former
                            // fourth point wp_list_b4[0], and its Time becomes the route start.
                            route_item.StartTime = wp_list_b4[0].Time;
                        }
                        if (updateEndTime) 
                        {
                            route_item.EndTime = wp_list_b4.Last().Time;
                        }

                        ViewModel.ReplaceAppRouteInfo(route_item, appRouteInfo);
                    }

                    // Collects each waypoint whose Flags or Trim change, once only, for a single
                    // batch write; the IndexOf checks stop a point from being added twice when it
                    // gets several changes or is both first and last.
                    List<GtWaypoint>    upd_wp_items = new List<GtWaypoint>();
                    if (is_wp_start_flag)
                    {
                        // A START flag on the deleted head moves to the first remaining point; the
                        // flag is ORed in, so flags that point already has are kept.
                        wp_list_b4[0].Flags |= GtWaypointFlag.START;

                        if (upd_wp_items.IndexOf(wp_list_b4[0]) < 0)
                        {
                            upd_wp_items.Add(wp_list_b4[0]);
                        }
                    }
                    if (is_wp_stop_flag)
                    {
                        wp_list_b4.Last().Flags |= GtWaypointFlag.STOP;

                        if (upd_wp_items.IndexOf(wp_list_b4.Last()) < 0)
                        {
                            upd_wp_items.Add(wp_list_b4.Last());
                        }
                    }
                    // Schedule flags follow the same rule as START and STOP: head flags go to the
                    // first remaining point, tail flags to the last.
                    if (is_wp_schedule_start_flag)
                    {
                        wp_list_b4[0].Flags |= GtWaypointFlag.SCHD_START;

                        if (upd_wp_items.IndexOf(wp_list_b4[0]) < 0)
                        {
                            upd_wp_items.Add(wp_list_b4[0]);
                        }
                    }
                    if (is_wp_schedule_stop_flag)
                    {
                        wp_list_b4.Last().Flags |= GtWaypointFlag.SCHD_STOP;

                        if (upd_wp_items.IndexOf(wp_list_b4.Last()) < 0)
                        {
                            upd_wp_items.Add(wp_list_b4.Last());
                        }
                    }

                    if (updateStartTime)
                    {
                        // The new route ends get the reserved trim level, replacing whatever level
                        // they had.
                        wp_list_b4[0].Trim = AppDataModel.WAYPOINTPOINT_RESERVED_LEVEL;

                        if (upd_wp_items.IndexOf(wp_list_b4[0]) < 0)
                        {
                            upd_wp_items.Add(wp_list_b4[0]);
                        }
                    }
                    if (updateEndTime) 
                    {
                        wp_list_b4.Last().Trim = AppDataModel.WAYPOINTPOINT_RESERVED_LEVEL;

                        if (upd_wp_items.IndexOf(wp_list_b4.Last()) < 0)
                        {
                            upd_wp_items.Add(wp_list_b4.Last());
                        }
                    }

                    // The database is written only when some flag or trim changed.
                    if (upd_wp_items.Count > 0)
                    {
                        await GtDbUtils.UpdateWaypointItemsAsync(_dbContext, upd_wp_items);
                    }
                }
                else
                {
                    // No point is left: the route leaves the lists, and its group with it when it held no other route.
                    MainWndViewModel.DeleteRouteList_GroupItem(route_item.GroupItem, new List<RouteListViewDataItem> { route_item }, true);
                }
            }

            // These refresh steps run whether or not points remain, but are skipped by the early
            // return.
            route_item.GroupItem.ReCalculateDistance(true);
            route_item.GroupItem.InvokeUpdateRouteUI();

            route_item.UpdateAllHideVisibleFlag(true);

            Log.D("TRACE", "");
        }

        /******************************************************
         *
         *   EventHandler For WPoint (UIContextMenu)
         *
         *****************************************************/
        private async void WPointListView_Hidden(object sender, RoutedEventArgs e)
        {
            // Hide command from the list's context menu; an event already marked handled is
            // ignored.
            Log.D("TRACE", "MainWindow::WPointListView_Hidden() >>>");

            if (e.Handled) { return; }

            // SelectedItems is copied into a new list, so later changes to the selection don't
            // change the list being processed.
            List<WPointListViewDataItem>  wp_sel_list = new List<WPointListViewDataItem>(ActiveWpListView.SelectedItems.Cast<WPointListViewDataItem>());
            // Sorting by device id, then time, keeps each route's points together and in time
            // order.
            _SortingWPointListByDevIdAndTime(ref wp_sel_list);

            if (wp_sel_list.Count != 0)
            {
                Cursor  orgCursor = Mouse.OverrideCursor;
                // The wait cursor is shown for the whole await, and the previous override,
                // possibly null, is put back afterward.
                Mouse.OverrideCursor = Cursors.Wait;

                // The returned item is the one to focus afterward; null means no focus request is
                // raised.
                WPointListViewDataItem  focusItem = await _ProcessSelectWPoints(PROCESS_WP_TYPE.SET_HIDE, wp_sel_list);

                Mouse.OverrideCursor = orgCursor;

                if (focusItem != null)
                {
                    // The 100 ms sleep runs on a pool thread, so the UI thread stays free while
                    // the list applies its changes; the code after the await resumes on the UI
                    // thread.
                    await Task.Factory.StartNew(() =>
                    {
                        //  Delay time 100 ms
                        System.Threading.Thread.Sleep(100);
                    });

                    // The focus request carries a null play cursor, which
                    // FocusWPointListViewItemEvent treats the same as a cursor that isn't playing.
                    EventHandlerObject(this, new EventArgs<EVENT_TYPE, object>(EVENT_TYPE.FOCUS_WPOINT_LISTVIEW_ITEM,
                                                                               new ParamArgs<(GtMapPlayCursor, WPointListViewDataItem)>((null, focusItem))));
                }
            }

            Log.DebugFormat("TRACE", "MainWindow::WPointListView_Hidden() <<<");
        }

        private async void WPointListView_Visible(object sender, RoutedEventArgs e)
        {
            // Same flow as WPointListView_Hidden, but it processes the selection with SET_VISIBLE.
            Log.D("TRACE", "MainWindow::WPointListView_Visible() >>>");

            if (e.Handled) { return; }

            var wp_sel_list = new List<WPointListViewDataItem>(ActiveWpListView.SelectedItems.Cast<WPointListViewDataItem>());
            _SortingWPointListByDevIdAndTime(ref wp_sel_list);

            if (wp_sel_list.Count != 0)
            {
                Cursor  orgCursor = Mouse.OverrideCursor;
                Mouse.OverrideCursor = Cursors.Wait;

                WPointListViewDataItem focusItem = await _ProcessSelectWPoints(PROCESS_WP_TYPE.SET_VISIBLE, wp_sel_list);

                Mouse.OverrideCursor = orgCursor;

                if (focusItem != null)
                {
                    await Task.Factory.StartNew(() =>
                    {
                        //  Delay time 100 ms
                        System.Threading.Thread.Sleep(100);
                    });

                    EventHandlerObject(this, new EventArgs<EVENT_TYPE, object>(EVENT_TYPE.FOCUS_WPOINT_LISTVIEW_ITEM,
                                                                               new ParamArgs<(GtMapPlayCursor, WPointListViewDataItem)>((null, focusItem))));
                }
            }

            Log.DebugFormat("TRACE", "MainWindow::WPointListView_Visible() <<<");
        }

        private async void WPointListView_Delete(object sender, RoutedEventArgs e)
        {
            // Same flow as the hide and show handlers, but the user must confirm before anything
            // is deleted.
            Log.D("TRACE", "MainWindow::WPointListView_Delete() >>>");

            if (e.Handled) {return;}

            var wp_sel_list = new List<WPointListViewDataItem>(ActiveWpListView.SelectedItems.Cast<WPointListViewDataItem>());
            _SortingWPointListByDevIdAndTime(ref wp_sel_list);

            if (wp_sel_list.Count != 0)
            {
                // SelectedItem is the first selected item; its time is shown only when exactly one
                // point is selected.
                var item = ActiveWpListView.SelectedItem as WPointListViewDataItem;

                string  msg1   = App.L10String("menuDeleteWPoint");
                string  msg2_1 = App.L10String("msgDeleteWPointOneAsk");
                string  msg2_m = App.L10String("msgDeleteWPointMultiAsk");
                // The one-point question is formatted with the item's DisplayTime and the
                // multi-point one with the count; any answer other than Yes leaves the points
                // unchanged.
                if (MessageBox.Show((wp_sel_list.Count == 1) ? string.Format(msg2_1, item.DisplayTime) : string.Format(msg2_m, wp_sel_list.Count), msg1,
                                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    Cursor  orgCursor = Mouse.OverrideCursor;
                    Mouse.OverrideCursor = Cursors.Wait;

                    WPointListViewDataItem focusItem = await _ProcessSelectWPoints(PROCESS_WP_TYPE.DELETE_DATA, wp_sel_list);

                    Mouse.OverrideCursor = orgCursor;

                    if (focusItem != null)
                    {
                        await Task.Factory.StartNew(() =>
                        {
                            //  Delay time 100 ms
                            System.Threading.Thread.Sleep(100);
                        });

                        EventHandlerObject(this, new EventArgs<EVENT_TYPE, object>(EVENT_TYPE.FOCUS_WPOINT_LISTVIEW_ITEM,
                                                                                   new ParamArgs<(GtMapPlayCursor, WPointListViewDataItem)>((null, focusItem))));
                    }
                }
            }

            Log.DebugFormat("TRACE", "MainWindow::WPointListView_Delete() <<<");
        }

        /******************************************************
         *
         *   EventHandler For AppEventHandler
         *       - Handling event of need to focus specified WayPointListView item
         *
         *****************************************************/
        private void FocusWPointListViewItemEvent(GtMapPlayCursor curPlayCursor, WPointListViewDataItem focusItem)
        {
            // While selection events are being ignored, focus requests are dropped as well.
            if (ViewModel.IgnoreWPointSelectionChangedEvent)
            {
                return;
            }

            if (focusItem != null)
            {
                // A request for the item already stored in prevFocusItem does nothing; the field
                // is updated before the scroll and selection work.
                if ((prevFocusItem == null) || (!prevFocusItem.Equals(focusItem)))
                {
                    prevFocusItem = focusItem;

                        Log.DebugFormat("TRACE", "--> MainWindow::FocusWPointListViewItemEvent() ... THREAD: {0}", System.Threading.Thread.CurrentThread.ManagedThreadId);
                        Log.DebugFormat("TRACE", "                wp_item: {0}", focusItem.DisplayTime);

                        //  Bring item into view.   Sequential calls will be combined.
                        this.ActiveWpListView.ScrollIntoView(focusItem);

                        //  reset listViewItem
                        this.ActiveWpListView.SelectedItem = focusItem;

                        // Keyboard focus moves to the row only when no playback is running; during
                        // playback the row is only scrolled to and selected.
                        if ((curPlayCursor == null)            ||
                            (curPlayCursor.State != PlayState.PLAYING))
                        {
                            // A container exists only for a row that has been generated, so a null
                            // result skips focusing.
                            var container = GetContainerItemFmDataItem(this.ActiveWpListView, focusItem) as ListBoxItem;
                            if (container != null) 
                            {
                                // When the panel is expanded, the row gets focus only if the
                                // profile setting MapAlwaysOverMainWnd is on.
                                if ((!this.is_panel_expand)||
                                    (((App)App.Current).AppSettingProfile.MapAlwaysOverMainWnd))
                                {
                                    container.Focus();
                                }
                            }
                        }
                }
            }
        }

        /// <summary>
        /// Moves the map cursor to the point selected in the active list.
        /// </summary>
        private void WPointListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Log.D("TRACE", "MainWindow::WPointListView_SelectionChanged()");

            // Skipped while selection events are ignored or the shared list is empty; marking the
            // event handled stops this routed event from bubbling further.
            if ((ViewModel.IgnoreWPointSelectionChangedEvent)||
                (MainWndViewModel.WPointListView_ItemList.Count == 0))
            {
                e.Handled = true;
                Log.D("TRACE", "--> IgnoreWPointSelectionChangedEvent ... SKIP");
                return;
            }

            if (ActiveWpListView.SelectedItem is WPointListViewDataItem item)
            {
                Log.DebugFormat("TRACE", "--> SetMapCursorToWPoint() ... wp_item: {0}", item.DisplayTime);
                // Only a single WPointListViewDataItem selection moves the cursor; a null
                // selection does nothing.
                ViewModel.SetMapCursorToWPoint(item);
            }
        }

        private void GridViewColumnHeader_Loaded(object sender, RoutedEventArgs e) 
        {                          
            // Runs for each column header; if the template has no gripper thumb under that name,
            // the cursor is left unchanged.
            GridViewColumnHeader header = (GridViewColumnHeader)sender;
            var source = e.OriginalSource;
          
            // Find the thumb
            if (header.Template.FindName("PART_HeaderGripper", header) is System.Windows.Controls.Primitives.Thumb grip)                          
            {
                // change the mouse cursor so there is no feedback that we can resize (Arrow is the regular cursor)
                grip.Cursor = Cursors.Arrow;       
            }
        }

        private void MainWindow_OnLocationChanged(object sender, EventArgs e)
        {
            // Popup repositioning runs only when internalMapView exists; a window move passes
            // false and a state change passes true.
            internalMapView?.RepositionPopup(false);
        }

        private void MainWindow_OnStateChanged(object sender, EventArgs e)
        {
            // Same call as for a move, with true passed for a window state change.
            internalMapView?.RepositionPopup(true);
        }
        private void MainWndAppEventProc(object sender, EventArgs e)
        {
            Log.D("TRACE", "MainWindow::MainWndAppEventProc()");

            // e must be an EventArgs<EVENT_TYPE, object>, since any other type throws
            // InvalidCastException on these casts.
            EVENT_TYPE      event_type  = ((pelveVel.ViewModel.EventArgs<EVENT_TYPE, object>)e).event_type;
            object          event_param = ((pelveVel.ViewModel.EventArgs<EVENT_TYPE, object>)e).event_param;

            switch(event_type)
            {
                case EVENT_TYPE.FOCUS_WPOINT_LISTVIEW_ITEM:
                    {
                        // Tuple element names exist only at compile time, so this cast matches the
                        // ParamArgs built with an unnamed tuple in the list handlers; event_param
                        // must hold exactly that ParamArgs type.
                        var a = ((pelveVel.ViewModel.ParamArgs<(GtMapPlayCursor curPC, WPointListViewDataItem focusItem)>)((pelveVel.ViewModel.EventArgs<EVENT_TYPE, object>)e).event_param).param;

                        GtMapPlayCursor         curPC = a.curPC;
                        WPointListViewDataItem  focusItem = a.focusItem;

                        FocusWPointListViewItemEvent(curPC, focusItem);
                    }
                break;

                // Plug-in and plug-out events carry the GtDevice wrapped in ParamArgs<GtDevice>.
                case EVENT_TYPE.DEVICE_PLUG_IN:
                    {
                        var a = ((pelveVel.ViewModel.ParamArgs<GtDevice>)((pelveVel.ViewModel.EventArgs<EVENT_TYPE, object>)e).event_param).param;

                        GtDevice  dev_item = a;

                        ProcessDevicePlugInEvent(dev_item);
                    }
                break;

                case EVENT_TYPE.DEVICE_PLUG_OUT:
                    {
                        var a = ((pelveVel.ViewModel.ParamArgs<GtDevice>)((pelveVel.ViewModel.EventArgs<EVENT_TYPE, object>)e).event_param).param;

                        GtDevice  dev_item = a;

                        ProcessDevicePlugOutEvent(dev_item);
                    }
                break;

                // Firmware notices carry their GtNewFirmwareEventArgs wrapped in ParamArgs.
                case EVENT_TYPE.NEW_FIRMWARE_AVAILABLE:
                {
                    var a = ((pelveVel.ViewModel.ParamArgs<GtNewFirmwareEventArgs>)((pelveVel.ViewModel.EventArgs<EVENT_TYPE, object>)e).event_param).param;

                    GtNewFirmwareEventArgs eventArgs = a;

                    ProcessNewFirmwareAvailEvent(eventArgs);
                }
                break;

                // No parameter is read for the status-bar event.
                case EVENT_TYPE.UPDATE_STATUS_BAR:
                {
                    ProcessMainWndStatusBarEvent();
                }
                break;

                default:
                    // Any other event type is logged and otherwise ignored.
                    Log.DebugFormat("TRACE", "--> MainWndProcessEventFun() ... UNKNOW EVENT TYPE");
                    break;    
            }
        }

        /******************************************************
         *
         *   Window set-up, layout and start-up
         *
         *****************************************************/
        private MainWndViewModel ViewModel => (MainWndViewModel)DataContext;

        /// <summary>
        /// Raises an application event on this window, the same way the view model's events arrive.
        /// </summary>
        private EventHandler EventHandlerObject;

        private WPointListViewDataItem prevFocusItem;
        private bool is_panel_expand;
        private MapView internalMapView;
        private ExternalMapWnd externalMapWnd;
        private TreeDataNodeItem selectedTreeNode;
        private bool isClosing;

        /// <summary>
        /// The open download windows; each one skips the devices that another one has taken.
        /// </summary>
        private readonly List<DownloadWnd> download_dlg_list = new List<DownloadWnd>();

        public MainWindow()
        {
            InitializeComponent();

            DataContext = new MainWndViewModel();
            EventHandlerObject = MainWndAppEventProc;
            ViewModel.MainWnd_EventHandleObject += MainWndAppEventProc;

            // The view model's constructor has just created its static lists.
            RouteListView.ItemsSource = MainWndViewModel.RouteListView_GroupItemList;
            ActiveWpListView.ItemsSource = MainWndViewModel.WPointListView_ItemList;

            var profile = App.Current.AppSettingProfile;
            if ((profile.mainWndWidth > 0) && (profile.mainWndHeight > 0))
            {
                Left = profile.mainWndX;
                Top = profile.mainWndY;
                Width = profile.mainWndWidth;
                Height = profile.mainWndHeight;
            }
            is_panel_expand = profile.IsSelectPanelExpand;
            UpdateSelectPanelLayout();

            ShowInternalMapView();
        }

        private void MainWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            // A database of the older version is migrated before anything reads it.
            if (GtDbManager.Instance.Compatibility == GtCompatibility.DATA_UPGRADABLE)
            {
                if (MessageBox.Show(App.L10String("msgAskToUpgradeDB"), App.L10String("dlgUpgradeDB"),
                                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    Close();
                    return;
                }

                var dlg = new DBUpgradeWnd() { Owner = this };
                dlg.ShowDialog();
                if (dlg.exit_result != MessageBoxResult.OK)
                {
                    Close();
                    return;
                }
            }

            ViewModel.DeviceTreeView_ItemTree.CollectionChanged += DeviceTree_OnFirstNode;
            ViewModel.PrepareViewModelData();
            ViewModel.OpenDeviceMonitor();

            // The software settings' start-up update check
            if (App.Current.AppSettingProfile.EnableUpdateSWCheck &&
                MessageBox.Show(App.L10String("msgAskToCheckUpdateSW"), App.L10String("btnCheckUpdates"),
                                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                new CheckForUpdateWnd() { Owner = this }.ShowDialog();
            }
        }

        // PrepareViewModelData adds the all-devices node once it has read the devices; the routes
        // of that node are then queried, after PrepareViewModelData has finished.
        private void DeviceTree_OnFirstNode(object sender, NotifyCollectionChangedEventArgs e)
        {
            ViewModel.DeviceTreeView_ItemTree.CollectionChanged -= DeviceTree_OnFirstNode;

            var node = (TreeDataNodeItem)e.NewItems[0];
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(async () =>
            {
                if (DeviceTreeView.ItemContainerGenerator.ContainerFromItem(node) is TreeViewItem tree_item)
                {
                    tree_item.IsSelected = true;
                }
                else
                {
                    await QueryTreeNodeRoutes(node);
                }
            }));
        }

        private void MainWindow_OnClosing(object sender, CancelEventArgs e)
        {
            isClosing = true;

            var profile = App.Current.AppSettingProfile;
            Rect bounds = (WindowState == WindowState.Normal) ? new Rect(Left, Top, ActualWidth, ActualHeight) : RestoreBounds;
            profile.mainWndX = bounds.Left;
            profile.mainWndY = bounds.Top;
            profile.mainWndWidth = bounds.Width;
            profile.mainWndHeight = bounds.Height;
            profile.IsSelectPanelExpand = is_panel_expand;
            ViewModelBase.SharedVM.Get<MapViewModel>().SaveSettings();

            if (externalMapWnd != null)
            {
                externalMapWnd.mainWnd = null;
                externalMapWnd.Close();
                externalMapWnd = null;
            }
        }

        private void MainWindow_OnClosed(object sender, EventArgs e)
        {
            ViewModel.CloseDeviceMonitor();
            internalMapView?.Dispose();
        }

        /// <summary>
        /// Column widths and visibility of the lists come from the profile, for the normal or the
        /// expanded select panel.
        /// </summary>
        private void UpdateSelectPanelLayout()
        {
            var profile = App.Current.AppSettingProfile;
            var vm = ViewModel;

            profile.IsSelectPanelExpand = is_panel_expand;
            if (profile.SelectPanelWidth <= 0)
            {
                profile.SelectPanelWidth = SettingProfile.DEFAULT_SELECT_PANEL_WIDTH;
            }
            vm.SelectPanelWidth = is_panel_expand ? SettingProfile.EXPAND_SELECT_PANEL_WIDTH : profile.SelectPanelWidth;
            vm.LeftPanelExpandBtnTooltip = App.L10String(is_panel_expand ? "btnShowMinColumnTip" : "btnShowFullColumnTip");
            PanelExpandBtn.ToolTip = vm.LeftPanelExpandBtnTooltip;     // the view model does not announce it

            vm.RouteDevNameWidth = profile.RouteDevNameWidth;
            vm.RouteTimeRangeWidth = profile.RouteTimeRangeWidth;
            vm.RouteTimeDurationWidth = profile.RouteTimeDurationWidth;
            vm.RouteTotalDistWidth = profile.RouteTotalDistWidth;
            vm.RouteTotalWpWidth = profile.RouteTotalWpWidth;
            vm.RouteSpeedAvgWidth = profile.RouteSpeedAvgWidth;
            vm.RouteSpeedMaxWidth = profile.RouteSpeedMaxWidth;
            vm.RouteAltitudeMinWidth = profile.RouteAltitudeMinWidth;
            vm.RouteAltitudeMaxWidth = profile.RouteAltitudeMaxWidth;

            vm.WpListViewItemTimeWidth = is_panel_expand ? profile.WpExpandListViewItemTimeWidth : profile.WpListViewItemTimeWidth;
            vm.WpTimezoneWidth = is_panel_expand ? profile.WpExpandTimezoneWidth : profile.WpTimezoneWidth;
            vm.WpCountryWidth = is_panel_expand ? profile.WpExpandCountryWidth : profile.WpCountryWidth;
            vm.WpLatitudeWidth = is_panel_expand ? profile.WpExpandLatitudeWidth : profile.WpLatitudeWidth;
            vm.WpLongitudeWidth = is_panel_expand ? profile.WpExpandLongitudeWidth : profile.WpLongitudeWidth;
            vm.WpAltitudeWidth = is_panel_expand ? profile.WpExpandAltitudeWidth : profile.WpAltitudeWidth;
            vm.WpDistanceWidth = is_panel_expand ? profile.WpExpandDistanceWidth : profile.WpDistanceWidth;
            vm.WpSpeedValueWidth = is_panel_expand ? profile.WpExpandSpeedValueWidth : profile.WpSpeedValueWidth;
            vm.WpCourseWidth = is_panel_expand ? profile.WpExpandCourseWidth : profile.WpCourseWidth;
            vm.WpBatteryWidth = is_panel_expand ? profile.WpExpandBatteryWidth : profile.WpBatteryWidth;
            vm.WpSatellitesWidth = is_panel_expand ? profile.WpExpandSatellitesWidth : profile.WpSatellitesWidth;
            vm.WpSatellitesQualifiedWidth = is_panel_expand ? profile.WpExpandSatellitesQualifiedWidth : profile.WpSatellitesQualifiedWidth;
            vm.WpAccuracyWidth = is_panel_expand ? profile.WpExpandAccuracyWidth : profile.WpAccuracyWidth;

            // Time zone and country are shown in the expanded panel only.
            vm.IsTimezoneVisible = is_panel_expand && profile.IsTimezoneVisible;
            vm.IsCountryVisible = is_panel_expand && profile.IsCountryVisible;
            vm.IsAltitudeVisible = profile.IsAltitudeVisible;
            vm.IsDistanceVisible = profile.IsDistanceVisible;
            vm.IsCourseVisible = profile.IsCourseVisible;
            vm.IsBatteryVisible = profile.IsBatteryVisible;
            vm.IsSatellitesVisible = profile.IsSatellitesVisible;
            vm.IsSatellitesQualifiedVisible = profile.IsSatellitesQualifiedVisible;
            vm.IsAccuracyVisible = profile.IsAccuracyVisible;

            vm.UpdateSelectPanelLayout();
        }

        private void PanelExpand_Click(object sender, RoutedEventArgs e)
        {
            is_panel_expand = !is_panel_expand;
            UpdateSelectPanelLayout();
            // The time column shows the long or the short form with the panel width.
            ViewModel.ReConstructWpData();
        }

        /******************************************************
         *
         *   Device tree, route list and point list helpers
         *
         *****************************************************/
        private async void DeviceTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (e.NewValue is TreeDataNodeItem node)
            {
                selectedTreeNode = node;
                await QueryTreeNodeRoutes(node);
            }
        }

        /// <summary>
        /// Shows the routes of a device node, or of all devices under a group node.
        /// </summary>
        private async Task QueryTreeNodeRoutes(TreeDataNodeItem node)
        {
            var devices = new List<GtDeviceInfo>();
            if (node.NodeType == NODE_TYPE.DEVICE)
            {
                devices.Add(node.DevInfo);
                ViewModel.PrepareStatusBarMessage(node);
            }
            else
            {
                devices.AddRange(node.NodeItems.Where(n => n.DevInfo != null).Select(n => n.DevInfo));
            }

            await ViewModel.QueryAllRouteDataAsync(devices);
        }

        /// <summary>
        /// A right click selects the node under the mouse, which the context menu then acts on.
        /// </summary>
        private void DeviceTreeView_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            for (var obj = e.OriginalSource as DependencyObject; obj is System.Windows.Media.Visual; obj = System.Windows.Media.VisualTreeHelper.GetParent(obj))
            {
                if (obj is TreeViewItem tree_item)
                {
                    tree_item.IsSelected = true;
                    break;
                }
            }
        }

        private void SelectTreeNode(TreeDataNodeItem node)
        {
            if (DeviceTreeView.ItemContainerGenerator.ContainerFromItem(node) is TreeViewItem tree_item)
            {
                tree_item.IsSelected = true;
            }
        }

        private void DeviceTreeMenu_Opened(object sender, RoutedEventArgs e)
        {
            var node = selectedTreeNode;
            bool is_group = (node?.NodeType == NODE_TYPE.GROUP);
            bool is_device = (node?.NodeType == NODE_TYPE.DEVICE);

            TreeAddDeviceMenu.Items.Clear();
            if (is_group)
            {
                foreach (var dev_node in ViewModel.GetNoExistDevicesInGroup(node))
                {
                    var item = new MenuItem() { Header = dev_node.NodeName };
                    item.Click += (s, arg) => { ViewModel.AddNewDeviceToGroup(node, dev_node.DevInfo.DeviceID); ReQueryRoutes(); };
                    TreeAddDeviceMenu.Items.Add(item);
                }
            }
            TreeAddDeviceMenu.IsEnabled = TreeAddDeviceMenu.HasItems;
            TreeRenameMenu.Header = App.L10String(is_device ? "menuRenameDevice" : "menuRenameGroup");
            TreeRenameMenu.IsEnabled = is_group || is_device;
            TreeRemoveGroupMenu.IsEnabled = is_group;
            TreeRemoveDeviceMenu.IsEnabled = is_device;
        }

        private void TreeAddGroup_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.AddUserDefineGroup(null, null, true);
        }

        private void TreeRename_Click(object sender, RoutedEventArgs e)
        {
            var node = selectedTreeNode;
            var box = new TextBox() { Text = node.NodeName, MinWidth = 240, Margin = new Thickness(8) };
            var dlg = new Window()
            {
                Owner = this, Title = (string)TreeRenameMenu.Header, Content = box, ShowInTaskbar = false,
                SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            box.Loaded += (s, arg) => { box.SelectAll(); box.Focus(); };
            box.KeyDown += (s, arg) => { if (arg.Key == Key.Enter) dlg.DialogResult = true; else if (arg.Key == Key.Escape) dlg.Close(); };
            if ((dlg.ShowDialog() != true) || (box.Text.Trim().Length == 0))
            {
                return;
            }

            node.NodeName = box.Text.Trim();
            if (node.NodeType == NODE_TYPE.DEVICE)
            {
                ViewModel.RenameAllDeviceItem(node);
                ViewModel.RenameRouteDeviceItem(node);
                ViewModel.PrepareStatusBarMessage(node);
            }
            else
            {
                var groups = App.Current.AppSettingProfile.UserGroups;
                int index = groups.FindIndex(x => x.Item2.Equals(node.UniqueID));
                groups[index] = (node.NodeName, node.UniqueID, groups[index].Item3);
                node.InvokeUpdateUI();
            }
        }

        private void TreeRemoveGroup_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(App.L10String("msgRemoveGroupAsk"), Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                ViewModel.RemoveGroup(selectedTreeNode);
                SelectTreeNode(ViewModel.DeviceTreeView_ItemTree[0]);
            }
        }

        /// <summary>
        /// Removed from the all-devices node, the device and its data leave the database.
        /// </summary>
        private void TreeRemoveDevice_Click(object sender, RoutedEventArgs e)
        {
            var node = selectedTreeNode;
            string ask = (node.Parent.NodeType == NODE_TYPE.SYSTEM_GROUP) ? "msgRemoveSysDeviceAsk" : "msgRemoveDeviceAsk";
            if (MessageBox.Show(App.L10String(ask), Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                ViewModel.RemoveDeviceFmGroup(node.Parent, node);
                SelectTreeNode(node.Parent);
            }
        }

        /// <summary>
        /// Queries the selected tree node again (its devices may have changed), e.g. after new data
        /// came into the database.
        /// </summary>
        private async void ReQueryRoutes()
        {
            ViewModel.ResetQueryWptsCondition();
            if (selectedTreeNode != null)
            {
                await QueryTreeNodeRoutes(selectedTreeNode);
            }
            else
            {
                ViewModel.QueryAllRouteDataAsync();
            }
        }

        private void RouteListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ViewModel.IgnoreRouteSelectionChangedEvent)
            {
                return;
            }

            if ((RouteListView.SelectedItem is RouteListView_GroupItem group_item) && (group_item.GroupMapRouteData != null))
            {
                ViewModel.FocusRoute(group_item.GetRouteList[0]);
            }
        }

        private async void RouteCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // The binding has stored the new check state; the point list and the map follow it.
            if (((FrameworkElement)sender).DataContext is RouteListView_GroupItem group_item)
            {
                await RefreshRouteGroup(group_item, false);
            }
        }

        private async Task RefreshRouteGroup(RouteListView_GroupItem group_item, bool bForce)
        {
            ViewModel.UpdateAppRouteInfoForGroupItems(group_item, false);
            await ViewModel.UpdateWpointListView(group_item, bForce);
            ViewModel.UpdateRouteOnMap(group_item, true);
            ViewModel.InvokeSelectCountMessage();
        }

        private void _SortingWPointListByTime(ref List<WPointListViewDataItem> wp_list)
        {
            wp_list.Sort((x, y) => x.wp.Timestamp.CompareTo(y.wp.Timestamp));
        }

        private void _SortingWPointListByDevIdAndTime(ref List<WPointListViewDataItem> wp_list)
        {
            wp_list.Sort((x, y) =>
            {
                int order = string.CompareOrdinal(x.route_item.DeviceID, y.route_item.DeviceID);
                return (order != 0) ? order : x.wp.Timestamp.CompareTo(y.wp.Timestamp);
            });
        }

        /// <summary>
        /// Adds the time span of the route's points s_index..e_index, as UTC ticks, for the database
        /// step of the given operation.
        /// </summary>
        private void _AddNewTimeRange(PROCESS_WP_TYPE process_type, RouteListViewDataItem route_item, int s_index, int e_index,
                                      ref List<Range<long>> timeRangeList)
        {
            if ((s_index < 0) || (e_index < s_index) || (e_index >= route_item.WptListViewItems.Count))
            {
                return;
            }

            long min_ticks = route_item.WptListViewItems[s_index].wp.Time.Ticks;
            long max_ticks = route_item.WptListViewItems[e_index].wp.Time.Ticks;
            timeRangeList.Add(new Range<long>(min_ticks, max_ticks));

            Log.DebugFormat("TRACE", "    _AddNewTimeRange({0}) ... index {1}~{2}", process_type, s_index, e_index);
        }

        /// <summary>
        /// Hides, shows or deletes the selected points (sorted by device and time), one run of
        /// consecutive points of one route at a time, then redraws the point list and the routes.
        /// Returns the point to focus afterwards.
        /// </summary>
        private async Task<WPointListViewDataItem> _ProcessSelectWPoints(PROCESS_WP_TYPE process_type, List<WPointListViewDataItem> wp_sel_list)
        {
            var runs = new List<_DataSelRangeInfo>();
            var indexOf = new Dictionary<WPointListViewDataItem, int>();
            int prev_index = -2;
            foreach (var wp_item in wp_sel_list)
            {
                _DataSelRangeInfo run = (runs.Count > 0) ? runs[runs.Count - 1] : null;
                if ((run == null) || (run.route_item != wp_item.route_item))
                {
                    indexOf.Clear();
                    for (int i = 0; i < wp_item.route_item.WptListViewItems.Count; i++)
                    {
                        indexOf[wp_item.route_item.WptListViewItems[i]] = i;
                    }
                }

                int index = indexOf.TryGetValue(wp_item, out int found) ? found : -1;
                if ((run == null) || (run.route_item != wp_item.route_item) || (index < 0) || (index != prev_index + 1))
                {
                    run = new _DataSelRangeInfo(wp_item.route_item, null, new List<WPointListViewDataItem>());
                    runs.Add(run);
                }
                run.wp_select_list.Add(wp_item);
                prev_index = index;
            }

            int focus_index = Math.Max(0, MainWndViewModel.WPointListView_ItemList.IndexOf(wp_sel_list[0]));

            ViewModel.IgnoreWPointSelectionChangedEvent = true;
            var _dbContext = GtDbManager.Instance.NewDbContext;
            try
            {
                foreach (var run in runs)
                {
                    if (process_type == PROCESS_WP_TYPE.DELETE_DATA)
                    {
                        await _DeleteWPoints_UIAndDB(_dbContext, run.route_item, run.wp_select_list, false);
                    }
                    else
                    {
                        await _SetVisibleWPoints_UIAndDB(_dbContext, run.route_item, run.wp_select_list,
                                                         (process_type == PROCESS_WP_TYPE.SET_VISIBLE), false);
                    }
                }

                foreach (var group_item in runs.Select(r => r.route_item.GroupItem).Distinct().ToList())
                {
                    await ViewModel.UpdateWpointListView(group_item, false);
                    // A group that lost its last route is gone from the list: all groups are drawn anew, without it.
                    ViewModel.UpdateRouteOnMap(MainWndViewModel.RouteListView_GroupItemList.Contains(group_item) ? group_item : null, true);
                }
            }
            finally
            {
                _dbContext.Dispose();
                ViewModel.IgnoreWPointSelectionChangedEvent = false;
            }

            var wp_list = MainWndViewModel.WPointListView_ItemList;
            if (wp_list.Contains(wp_sel_list[0]))
            {
                return wp_sel_list[0];
            }
            return (wp_list.Count == 0) ? null : wp_list[Math.Min(focus_index, wp_list.Count - 1)];
        }

        private static DependencyObject GetContainerItemFmDataItem(ListView listView, object item)
        {
            return listView.ItemContainerGenerator.ContainerFromItem(item);
        }

        /// <summary>
        /// True when the item's row exists (it is not virtualized away) and is shown.
        /// </summary>
        private static bool IsContainerItemVisible(ListView listView, object item)
        {
            return (GetContainerItemFmDataItem(listView, item) is ListBoxItem container) && container.IsVisible;
        }

        /******************************************************
         *
         *   Device, firmware and status-bar events
         *
         *****************************************************/
        private void ProcessDevicePlugInEvent(GtDevice device)
        {
            ViewModel.IsDevicePlugIn = true;

            var (_, dev_node) = ViewModel.AddDeviceToSystemNode(device.DeviceInfo, true);
            if ((dev_node != null) && (dev_node == selectedTreeNode))
            {
                ViewModel.PrepareStatusBarMessage(dev_node);
            }

            if (App.Current.AppSettingProfile.LaunchPlugInDevice)
            {
                OpenDownloadWnd();
            }
        }

        private void ProcessDevicePlugOutEvent(GtDevice device)
        {
            ViewModel.IsDevicePlugIn = GtDeviceManager.Instance.AttachedDevices.Any(d => d.DeviceID != device.DeviceID);

            if (selectedTreeNode?.DevInfo?.DeviceID == device.DeviceID)
            {
                ViewModel.PrepareStatusBarMessage(selectedTreeNode);
            }
        }

        private void ProcessNewFirmwareAvailEvent(GtNewFirmwareEventArgs eventArgs)
        {
            if (!App.Current.AppSettingProfile.EnableUpdateFWCheck)
            {
                return;
            }

            // The dialog is modal, so it is opened after the device event has been handled.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var upgrade_node = ViewModel.FindTreeDataNodeItemFmDevice(eventArgs.Device);
                var dlg = new FWUpgradeWnd()
                {
                    Owner = this,
                    device = eventArgs.Device,
                    fwInfo = eventArgs.Info,
                    upgrade_node = upgrade_node,
                };
                dlg.ShowDialog();

                if ((dlg.exit_result == MessageBoxResult.OK) && (upgrade_node != null))
                {
                    ViewModel.UpdateDevInfoForSameDevID(upgrade_node);
                }
            }));
        }

        private void ProcessMainWndStatusBarEvent()
        {
            ViewModel.InvokeSelectCountMessage();

            if (selectedTreeNode?.NodeType == NODE_TYPE.DEVICE)
            {
                ViewModel.PrepareStatusBarMessage(selectedTreeNode);
            }
        }

        /******************************************************
         *
         *   Menus: the other windows
         *
         *****************************************************/
        private void MenuDownload_Click(object sender, RoutedEventArgs e)
        {
            OpenDownloadWnd();
        }

        private void OpenDownloadWnd()
        {
            lock (download_dlg_list)
            {
                // A window still waiting for a device takes the next one itself.
                if (download_dlg_list.Any(w => w.device == null))
                {
                    return;
                }
            }

            var dlg = new DownloadWnd()
            {
                Owner = this,
                DataContext = new DownloadViewModel(),
                download_dlg_list = download_dlg_list,
            };
            lock (download_dlg_list)
            {
                download_dlg_list.Add(dlg);
            }
            dlg.Closed += DownloadWnd_Closed;
            dlg.Show();
        }

        private void DownloadWnd_Closed(object sender, EventArgs e)
        {
            var dlg = (DownloadWnd)sender;
            lock (download_dlg_list)
            {
                download_dlg_list.Remove(dlg);
            }

            if (!isClosing && (dlg.exit_result == MessageBoxResult.OK) && (dlg.devInfo != null))
            {
                ViewModel.AddDeviceToSystemNode(dlg.devInfo, true);
                ReQueryRoutes();
            }
        }

        private void MenuClearLog_Click(object sender, RoutedEventArgs e)
        {
            bool bResetSetting = "True".Equals(((FrameworkElement)sender).Tag);
            GtDevice device = SelectedOrAttachedDevice;
            if (device == null)
            {
                return;
            }

            string title = App.L10String(bResetSetting ? "dlgHWSettingReset" : "btnClearLogTip");
            if (MessageBox.Show(App.L10String(bResetSetting ? "msgClearDevSetting" : "msgClearDevDataAsk"), title,
                                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            if (device.IsLocked)
            {
                var password_dlg = new PasswordDlg()
                {
                    Owner = this,
                    device = device,
                    image_style = dialog_mode.CLEAR_LOG,
                    Title = $"{title} - {App.L10String("dlgPassword")}",
                };
                password_dlg.ShowDialog();
                if (password_dlg.exit_result != MessageBoxResult.OK)
                {
                    return;
                }
            }

            var dlg = new ClearLogWnd()
            {
                Owner = this,
                Title = title,
                m_Device = device,
                bResetSetting = bResetSetting,
            };
            dlg.ShowDialog();
        }

        /// <summary>
        /// The attached device of the selected device node (none when it is not plugged in); when no
        /// device node is selected, the first attached device.
        /// </summary>
        private GtDevice SelectedOrAttachedDevice =>
            (selectedTreeNode?.NodeType == NODE_TYPE.DEVICE) ? ViewModel.FindDeviceFmTreeDataNodeItem(selectedTreeNode)
                                                              : GtDeviceManager.Instance.AttachedDevices.FirstOrDefault();

        private void MenuHWSetting_Click(object sender, RoutedEventArgs e)
        {
            GtDevice device = SelectedOrAttachedDevice;
            if (device != null)
            {
                new HWSettingWnd() { Owner = this, m_Device = device }.ShowDialog();
            }
        }

        private void MenuSWSetting_Click(object sender, RoutedEventArgs e)
        {
            var profile = App.Current.AppSettingProfile;
            bool combineScheduledWps = profile.CombineScheduledWps;

            var dlg = new SWSettingWnd() { Owner = this };
            dlg.ShowDialog();
            if (dlg.exit_result != MessageBoxResult.OK)
            {
                return;
            }

            ViewModel.MeasureUnitChanged();
            ViewModel.UpdateWpListHeaderUI();
            ViewModel.IsShowStartIconOnMapUI();
            ViewModel.UpdateIsCombineScheduledUI();
            if (combineScheduledWps != profile.CombineScheduledWps)
            {
                ReQueryRoutes();
            }
        }

        private void MenuExit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void MenuZoomToFit_Click(object sender, RoutedEventArgs e)
        {
            if ("MARKERS".Equals(((FrameworkElement)sender).Tag))
            {
                ViewModel.ZoomToFitAllMarkers();
            }
            else
            {
                ViewModel.ZoomToFitAllRoutes();
            }
        }

        private void MenuExternalMap_Click(object sender, RoutedEventArgs e)
        {
            if (externalMapWnd != null)
            {
                CloseExternalMapWnd(this);
                return;
            }

            // The map moves into its own window.
            internalMapView?.Dispose();
            internalMapView = null;
            MapHost.Child = null;

            externalMapWnd = new ExternalMapWnd() { mainWnd = this };
            externalMapWnd.Show();
            ExternalMapMenu.IsChecked = true;
            ViewModel.ReConstructMapViewAndWpData(externalMapWnd);
        }

        private void ShowInternalMapView()
        {
            internalMapView = new MapView();
            MapHost.Child = internalMapView;
        }

        /// <summary>
        /// Closes the external map window and shows the map in the main window again. The external
        /// window calls this when the user closes it.
        /// </summary>
        public static void CloseExternalMapWnd(MainWindow mainWindow)
        {
            var wnd = mainWindow.externalMapWnd;
            if (wnd == null)
            {
                return;
            }

            mainWindow.externalMapWnd = null;
            // Closed by the user, the window waits for this, its close cancelled.
            if (wnd.IsVisible)
            {
                wnd.mainWnd = null;     // lets the window's Closing handler close it
                wnd.Close();
            }

            mainWindow.ShowInternalMapView();
            mainWindow.ExternalMapMenu.IsChecked = false;
            mainWindow.ViewModel.ReConstructWpData();
        }

        private RouteListView_GroupItem SelectedRouteGroup => RouteListView.SelectedItem as RouteListView_GroupItem;

        private static string GetColorName(System.Windows.Media.Color color)
        {
            return typeof(System.Windows.Media.Colors).GetProperties()
                .FirstOrDefault(p => (System.Windows.Media.Color)p.GetValue(null, null) == color)?.Name;
        }

        private void RouteChangeColor_Click(object sender, RoutedEventArgs e)
        {
            var group_item = SelectedRouteGroup;
            if (group_item == null)
            {
                return;
            }

            var dlg = new ColorPicker() { Owner = this, dlg_title = App.L10String("menuChangeColor") };
            dlg.color_name = GetColorName(group_item.RouteColor) ?? dlg.color_name;
            dlg.ShowDialog();
            if (dlg.exit_result == MessageBoxResult.OK)
            {
                ViewModel.UpdateRouteColor(group_item, dlg.color_name);
            }
        }

        private void RouteCursorColor_Click(object sender, RoutedEventArgs e)
        {
            var group_item = SelectedRouteGroup;
            if (group_item == null)
            {
                return;
            }

            var app_dev_info = App.Current.AppSettingProfile.GetAppDeviceInfo(group_item.DeviceID, true);
            var dlg = new ColorPicker() { Owner = this, dlg_title = App.L10String("menuMapCursorColor") };
            dlg.color_name = app_dev_info.MapCursorColor;
            dlg.ShowDialog();
            if (dlg.exit_result == MessageBoxResult.OK)
            {
                app_dev_info.MapCursorColor = dlg.color_name;
                ViewModel.UpdateAllDevicRouteColorOnMap(group_item.DeviceID, dlg.color_name);
            }
        }

        private async void RouteOptimize_Click(object sender, RoutedEventArgs e)
        {
            var group_item = SelectedRouteGroup;
            if (group_item == null)
            {
                return;
            }

            var dlg = new RouteAttribute()
            {
                Owner = this,
                DataContext = new RouteAttrViewModel(),
                group_item = group_item,
            };
            dlg.ShowDialog();

            // The points are read again at the group's new optimisation level.
            await RefreshRouteGroup(group_item, (dlg.exit_result == MessageBoxResult.OK));
        }

        private void RouteSetVisible_Click(object sender, RoutedEventArgs e)
        {
            bool bVisible = "Visible".Equals(((FrameworkElement)sender).Tag);
            foreach (var group_item in MainWndViewModel.RouteListView_GroupItemList.Where(g => g.IsChecked).ToList())
            {
                ViewModel.SetVisibleWPointInRoute(group_item, bVisible);
            }

            // The query writes the changed points to the database before it reads the routes again.
            ReQueryRoutes();
        }

        private static EXPORT_DATA_FMT GetExportFormat(object sender)
        {
            return "CSV".Equals(((FrameworkElement)sender).Tag) ? EXPORT_DATA_FMT.CSV_FMT : EXPORT_DATA_FMT.GPX_FMT;
        }

        private void RouteExport_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedRouteGroup != null)
            {
                ExportTracks(SelectedRouteGroup.GetRouteList.ToList(), GetExportFormat(sender));
            }
        }

        private void MenuExportTracks_Click(object sender, RoutedEventArgs e)
        {
            var routes = MainWndViewModel.RouteListView_GroupItemList.Where(g => g.IsChecked).SelectMany(g => g.GetRouteList).ToList();
            if (routes.Count > 0)
            {
                ExportTracks(routes, GetExportFormat(sender));
            }
        }

        private void ExportTracks(List<RouteListViewDataItem> routes, EXPORT_DATA_FMT data_fmt)
        {
            var sfd = new Microsoft.Win32.SaveFileDialog()
            {
                Filter = (data_fmt == EXPORT_DATA_FMT.GPX_FMT) ? "GPX (*.gpx)|*.gpx" : "CSV (*.csv)|*.csv",
            };
            if (sfd.ShowDialog(this) != true)
            {
                return;
            }

            new ExportGPSStatus()
            {
                Owner = this,
                exportRoutes = routes,
                data_fmt = data_fmt,
                outFilePath = sfd.FileName,
            }.ShowDialog();
        }

        private void MenuExportGw1_Click(object sender, RoutedEventArgs e)
        {
            var sfd = new Microsoft.Win32.SaveFileDialog() { Filter = "GW1 (*.gw1)|*.gw1" };
            if (sfd.ShowDialog(this) != true)
            {
                return;
            }

            // The same time span as the route query.
            var dlg = new ExportGW1Status()
            {
                Owner = this,
                exportFileName = sfd.FileName,
                queryBgnTime = ViewModel.IsAllTimeRange ? new DateTime(2000, 1, 1) : ViewModel.SelectBgnDateTime,
                queryEndTime = ViewModel.IsAllTimeRange ? DateTime.Now : ViewModel.SelectEndDateTime.AddSeconds(86399),
            };
            dlg.group_list.AddRange(ViewModel.DeviceTreeView_ItemTree.Where(n => n.NodeType == NODE_TYPE.GROUP));
            dlg.device_list.AddRange(ViewModel.GetAllDeviceNodeItem);
            dlg.ShowDialog();
        }

        private void MenuImportGw1_Click(object sender, RoutedEventArgs e)
        {
            var ofd = new Microsoft.Win32.OpenFileDialog() { Filter = "GW1 (*.gw1)|*.gw1" };
            if (ofd.ShowDialog(this) != true)
            {
                return;
            }

            var dlg = new ImportGW1Status()
            {
                Owner = this,
                dic = ZipHelper.UnzipData(ofd.FileName),
                szGW1FileName = ofd.FileName,
                validateEndDate = ViewModel.ValidateEndDate,
                wp_bgnTime = DateTime.MaxValue,
                wp_endTime = DateTime.MinValue,
            };
            dlg.ShowDialog();

            foreach (var devInfo in dlg.devInfoList)
            {
                ViewModel.AddDeviceToSystemNode(devInfo, false);
            }
            foreach (var (group_name, dev_list) in dlg.groupDevInfoList)
            {
                var group_node = ViewModel.FindUserDefineGroupByName(group_name) ?? ViewModel.AddUserDefineGroup(group_name, null, true);
                dev_list.ForEach(devInfo => ViewModel.AddNewDeviceToGroup(group_node, devInfo.DeviceID));
            }
            ReQueryRoutes();
        }

        private void MenuImportGpx_Click(object sender, RoutedEventArgs e)
        {
            var ofd = new Microsoft.Win32.OpenFileDialog() { Filter = "GPX (*.gpx)|*.gpx" };
            if (ofd.ShowDialog(this) != true)
            {
                return;
            }

            List<GpxObject> gpxImportObjList;
            GpxAttributes gpxAttrib;
            try
            {
                using (var reader = new GpxReader(System.IO.File.OpenRead(ofd.FileName)))
                {
                    gpxAttrib = reader.Attributes;
                    gpxImportObjList = reader.ReadBody();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(App.L10String("msgGPSFileProcessError"), ofd.FileName, ex.HResult) + "\n(" + ex.Message + ")",
                                Title, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The user names the device the file belongs to.
            var attrDlg = new ImportGPXAttr() { Owner = this, devInfo = null };
            attrDlg.ShowDialog();
            if (attrDlg.exit_result != MessageBoxResult.OK)
            {
                return;
            }

            GtDeviceInfo devInfo = GtDbUtils.GetDeviceItem(attrDlg.devInfo.DeviceID) ?? GtDbUtils.AddDeviceItem(attrDlg.devInfo, true);
            App.Current.AppSettingProfile.GetAppDeviceInfo(devInfo.DeviceID, true).Style = device_style.IMPORT_FILE;
            App.Current.AppSettingProfile.Save();

            new ImportGPXStatus()
            {
                Owner = this,
                deviceID = devInfo.DeviceID,
                szFileName = ofd.FileName,
                devInfo = devInfo,
                // Files written by this program store speeds in km/h.
                bGpxSpeed_km_per_hr = "DorveTo http://www.dorveto.com/".Equals(gpxAttrib?.Creator),
                gpxImportObjList = gpxImportObjList,
                validateEndDate = ViewModel.ValidateEndDate,
                wp_bgnTime = DateTime.MaxValue,
                wp_endTime = DateTime.MinValue,
            }.ShowDialog();

            ViewModel.AddDeviceToSystemNode(devInfo, false);
            ReQueryRoutes();
        }

        /******************************************************
         *
         *   Helpers called by the import and export windows
         *
         *****************************************************/

        /// <summary>
        /// A Bluetooth model's ID ("MMMM-AABBCCDDEEFF") names its own model, which wins over the
        /// given one; any other ID keeps the given model.
        /// </summary>
        public static (string, GtModel) GetRealDeviceID(string deviceId, GtModel model)
        {
            string id = deviceId?.Trim() ?? "";
            GtModel id_model = StringUtils.ToModel(id);
            if ((id_model != GtModel.UNKNOWN) && StringUtils.IsNotEmpty(id.ToBluetoothAddress()))
            {
                return (id, id_model);
            }
            return (id, model);
        }

        /// <summary>
        /// The device list of a user group as a GW1 ".dev" entry, with the MD5 of its XML.
        /// </summary>
        public static (GW1DevListFile, string) _GetDevListFileInfo(TreeDataNodeItem groupNode)
        {
            var profile = App.Current.AppSettingProfile;
            var devListFile = new GW1DevListFile()
            {
                DevBasInfoList = new List<DevBasInfo>(),
                DevDatInfoList = new List<DevDatInfo>(),
            };

            foreach (var dev_node in groupNode.NodeItems.Where(n => n.DevInfo != null))
            {
                var app_dev_info = profile.GetAppDeviceInfo(dev_node.DevInfo.DeviceID, true);
                devListFile.DevBasInfoList.Add(new DevBasInfo()
                {
                    AliasName = dev_node.NodeName,
                    BTAddress = dev_node.DevInfo.BluetoothAddress,
                    IsPwdValid = app_dev_info.IsEnablePwd,
                    PrivateToken = app_dev_info.PrivateToken,
                });
                devListFile.DevDatInfoList.Add(new DevDatInfo()
                {
                    AliasName = dev_node.NodeName,
                    BTAddress = dev_node.DevInfo.BluetoothAddress,
                });
            }

            byte[] xml = devListFile.WriteToMem()?.ToArray() ?? new byte[0];
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                return (devListFile, BitConverter.ToString(md5.ComputeHash(xml)).Replace("-", ""));
            }
        }

        /// <summary>
        /// The queried routes of one device.
        /// </summary>
        public static List<RouteListViewDataItem> _GetAllRoutes(TreeDataNodeItem deviceNode)
        {
            return MainWndViewModel.RouteListView_QueryDbItems.Where(r => r.DeviceID == deviceNode.DevInfo.DeviceID).ToList();
        }

    }
}
