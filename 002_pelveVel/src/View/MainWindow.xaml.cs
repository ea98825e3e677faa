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
using pelveVel.Helpers;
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
                bool    is_wp_schedule_start_flag = ((wp_delete_list[0].wp.Flags & GtWaypointFlag.SCHEDULE_START) != 0);
                bool    is_wp_schedule_stop_flag  = ((wp_delete_list[wp_delete_list.Count-1].wp.Flags & GtWaypointFlag.SCHEDULE_STOP) != 0);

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
                // The route's waypoints become the pruned copy, whose first and last entries are
                // the route ends used below.
                route_item.routeDB.Waypoints = wp_list_b4;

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
                    AppRouteInfo    appRouteInfo = MainWndViewModel.GetAppRouteInfo(route_item);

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
                        wp_list_b4[0].Flags |= GtWaypointFlag.SCHEDULE_START;

                        if (upd_wp_items.IndexOf(wp_list_b4[0]) < 0)
                        {
                            upd_wp_items.Add(wp_list_b4[0]);
                        }
                    }
                    if (is_wp_schedule_stop_flag)
                    {
                        wp_list_b4.Last().Flags |= GtWaypointFlag.SCHEDULE_STOP;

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

    }
}
