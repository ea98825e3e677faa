/*
 * Plain data holders used by the view. One holds a waypoint selection between a route and the
 * route after it. One holds a processing request for a route group, with its lists attached
 * afterwards. One holds a snapshot of a group's checked state and first-route identity, taken
 * before the group changes.
 */
using System.Collections.Generic;

namespace pelveVel.View
{
    public class _DataSelRangeInfo
    {
        public ViewModel.RouteListViewDataItem route_item;
        public ViewModel.RouteListViewDataItem next_route_item;
        public List<ViewModel.WPointListViewDataItem> wp_select_list;
        public _DataSelRangeInfo(ViewModel.RouteListViewDataItem route_item_param, ViewModel.RouteListViewDataItem next_route_item_param,
            List<ViewModel.WPointListViewDataItem> wp_select_list_param)
        {
            route_item = route_item_param;
            next_route_item = next_route_item_param;
            wp_select_list = wp_select_list_param;
        }
    }
    public class _DataProcessInfo
    {
        public PROCESS_WP_TYPE process_type;
        public ViewModel.RouteListView_GroupItem group_item;
        public List<ViewModel.RouteListViewDataItem> route_together_list;
        public List<ViewModel.RouteListViewDataItem> route_one_by_one_list;
        public List<ViewModel.WPointListViewDataItem> wp_select_list;
        public _DataProcessInfo(PROCESS_WP_TYPE process_type_param, ViewModel.RouteListView_GroupItem group_item_param)
        {
            process_type = process_type_param;
            group_item = group_item_param;
            // All three lists start null, so any reader must check for null before using whichever
            // list the process type relies on.
            route_together_list = null;
            route_one_by_one_list = null;
            wp_select_list = null;
        }
    }
    public class GroupStatusInfo
    {
        public ViewModel.RouteListView_GroupItem group_item;
        public bool IsChecked;
        public string old_RouteIdentifyName;
        public Model.AppRouteInfo old_route_info;
        public GroupStatusInfo(ViewModel.MainWndViewModel view_model, ViewModel.RouteListView_GroupItem group_item_param)
        {
            // The route info is updated before any values are read, so the snapshot reflects the
            // state after this update.
            view_model.UpdateAppRouteInfoForGroupItems(group_item_param, false);
            group_item = group_item_param;
            IsChecked = group_item_param.IsChecked;
            // Only the group's first route is used, so the group must contain at least one route
            // or this index fails.
            old_RouteIdentifyName = group_item_param.GetRouteList[0].RouteIdentifyName;
            // The snapshot of the first route's app info is taken with null passed as the second
            // argument.
            old_route_info = ViewModel.MainWndViewModel.GetAppRouteInfo(group_item_param.GetRouteList[0], null);
        }
    }
}
