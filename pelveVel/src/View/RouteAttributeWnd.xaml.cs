/*
 * Lets the user set optimisation for a group of routes while keeping each route's original
 * waypoint sequence so it can be put back. OnLoaded first snapshots every route's Waypoints in
 * list order, then awaits the view model's preparation of the group. Apply stores the chosen level
 * on the group, and Cancel writes the snapshots back in the same order. The caller reads
 * exit_result after the window closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using GMap.NET;
using GMap.NET.WindowsPresentation;
using ObreLin;
using ObreLin.Data;
using pelveVel.Model;
using pelveVel.ViewModel;

namespace pelveVel.View
{
    /// <summary>
    /// RouteAttribute.xaml 的互動邏輯
    /// </summary>
    public partial class RouteAttribute : Window
    {
        /// <summary>
        /// Must be assigned before the window loads, because OnLoaded reads its route list.
        /// </summary>
        public RouteListView_GroupItem group_item;
        public List<IEnumerable<GtWaypoint>> old_route_waypoints;

        /// <summary>
        /// Stays Cancel unless Apply is pressed, so closing the window any other way reports
        /// Cancel.
        /// </summary>
        public MessageBoxResult exit_result = MessageBoxResult.Cancel;
        private RouteAttrViewModel ViewModel
        {
            get { return (RouteAttrViewModel)DataContext; }
        }
        public RouteAttribute()
        {
            InitializeComponent();

            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            this.Loaded += OnLoaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            Log.DebugFormat("APPLOG", "RouteAttribute::OnLoaded()");

            this.Title += " (" + App.L10String("uiRouteIncHide") + ")";
            this.ResizeMode = ResizeMode.NoResize;

            // Cancel stays unavailable until the view model has finished preparing the group.
            CancelBtn.IsEnabled = false;
            this.old_route_waypoints = new List<IEnumerable<GtWaypoint>>();
            foreach (var item in this.group_item.GetRouteList)
            {
                this.old_route_waypoints.Add(item.routeDB.Waypoints);
            }

            await ViewModel.PrepareViewModelData(group_item);
            CancelBtn.IsEnabled = true;
        }

        private void ApplyBtn_Click(object sender, RoutedEventArgs e)
        {
            Log.D("APPLOG", $"[ACTION] --> RouteAttribute::ApplyBtn_Click()");

            exit_result = MessageBoxResult.OK;
            // With optimisation off, the level falls back to the minimum query level instead of
            // the spinner value.
            group_item.OptLevel = ViewModel.IsOptimize ? ViewModel.OptSmoothLevel : AppDataModel.WAYPOINTPOINT_QUERY_MIN_LEVEL;
            this.Close();
        }
        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            Log.D("APPLOG", $"[ACTION] --> RouteAttribute::CancelBtn_Click()");

            // Restores first-in, first-out, so GetRouteList must yield the same routes in the same
            // order as at load. For example, with routes A, B and C the snapshots are [a, b, c]; A
            // gets a and the list becomes [b, c].
            foreach (var item in this.group_item.GetRouteList)
            {
                item.routeDB.Waypoints = this.old_route_waypoints.First();
                this.old_route_waypoints.RemoveAt(0);
            }

            this.Close();
        }

        private void SmoothLevelTxt_ValueChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Log.D("APPLOG", $"[ACTION] --> RouteAttribute::SmoothLevelTxt_ValueChanged()");
            Log.D("APPLOG", $"             SENDER:    {sender.ToString()}");

            ViewModel.UpdateContentValue(this.SmoothLevelTxt.Value);
        }
    }
}
