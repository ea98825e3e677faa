/*
 * Loads every recorded point of a route group and counts how many would remain at a chosen
 * optimisation level, exposing those counts as display strings. PrepareViewModelData must run
 * first: it stores the group, queries each route's points, marks each route's first and last point
 * as reserved and fills group_all_waypoints. UpdateContentValue then recounts from that list. The
 * IsOptimize setter calls it again, and it can itself switch IsOptimize off. IsApplyBtnEnable
 * compares the chosen level with the group's stored OptLevel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using ObreLin;
using ObreLin.Data;
using pelveVel.Model;

namespace pelveVel.ViewModel
{
    class RouteAttrViewModel : ViewModelBase
    {
        /// <summary>
        /// UpdateContentValue resets and recounts this, so the value left here by
        /// PrepareViewModelData is replaced once the counts are shown.
        /// </summary>
        public int nOptLevelCount = 0;  // trim >= this opt_boundLevel, after excluding all WAYPOINTPOINT_REVISE_LEVEL and WAYPOINTPOINT_REDUNDANCE_LEVEL

        private RouteListView_GroupItem group_item = null;
        /// <summary>
        /// Stays null until PrepareViewModelData runs; UpdateContentValue returns at once while it
        /// is null, so no counts appear before then.
        /// </summary>
        public List<GtWaypoint> group_all_waypoints = null;

        public RouteAttrViewModel()
        {
            this.IsEnableOptimizeCK = true;
        }

        public async Task PrepareViewModelData(RouteListView_GroupItem group_item_param )
        {
            this.group_item = group_item_param;

            // TimeRange reads group_item, so its binding is refreshed right after the group is
            // stored.
            this.InvokePropertyChanged("TimeRange");

            GtDbContext db_context = GtDbManager.Instance.NewDbContext;
            int nReviseRedundantCount = 0;
            try
            {

            group_all_waypoints = new List<GtWaypoint>();
            this.nOptLevelCount = 0;

            // Threshold for the counting loop below: the group's OptLevel, raised to
            // WAYPOINTPOINT_DEFAULT_LEVEL when it is lower.
            int optBoundLevel = (group_item.OptLevel >= AppDataModel.WAYPOINTPOINT_DEFAULT_LEVEL) ? group_item.OptLevel : AppDataModel.WAYPOINTPOINT_DEFAULT_LEVEL;

            foreach (RouteListViewDataItem route in group_item.GetRouteList)
            {
                MainWndViewModel.GetAppRouteInfo(route, null);

                List<GtWaypoint> all_waypoints_tmp = await MainWndViewModel.QueryWaypointsAsync(db_context, route, AppDataModel.WAYPOINTPOINT_QUERY_MIN_LEVEL, AppDataModel.WAYPOINTPOINT_QUERY_MAX_LEVEL, true, false);
                if (all_waypoints_tmp.Count > 0 )
                {
                    //        1). always mark the 1st point-level to be WAYPOINTPOINT_RESERVED_LEVEL
                    //        2). always mark the last point-level to be WAYPOINTPOINT_RESERVED_LEVEL  
                    GtWaypoint first_point = all_waypoints_tmp.First();
                    GtWaypoint last_point = all_waypoints_tmp.Last();

                    List<GtWaypoint> change_list = new List<GtWaypoint>();
                    // For a one-point route, First and Last return the same object; once the first
                    // branch sets its Trim, the second test is false, so the point is saved only
                    // once.
                    if ( first_point.Trim != AppDataModel.WAYPOINTPOINT_RESERVED_LEVEL)
                    {
                        first_point.Trim = AppDataModel.WAYPOINTPOINT_RESERVED_LEVEL; 

                        if ( change_list.IndexOf( first_point) < 0 )
                            change_list.Add( first_point);
                    }
                    if ( last_point.Trim != AppDataModel.WAYPOINTPOINT_RESERVED_LEVEL)
                    {
                        last_point.Trim = AppDataModel.WAYPOINTPOINT_RESERVED_LEVEL; 

                        if ( change_list.IndexOf( last_point) < 0 )
                            change_list.Add( last_point);
                    }
                    // Only points whose level actually changed are written back, so an already
                    // marked route causes no database update.
                    if ( change_list.Count> 0 )
                        await MainWndViewModel.UpdateViewModelDataAndDB(change_list);

                }
                
                this.group_all_waypoints.AddRange(all_waypoints_tmp);
                // Below, only whether nReviseRedundantCount ends at zero is used; the
                // nOptLevelCount from this loop is overwritten when UpdateContentValue recounts.
                foreach(GtWaypoint wp in this.group_all_waypoints) 
                { 
                    if (wp.Trim >= optBoundLevel) 
                        this.nOptLevelCount++; 
                    else
                        nReviseRedundantCount++; 
                } 
            }
            
            }
            finally
            {
                db_context.Dispose();
            }

            // Setting IsOptimize already runs UpdateContentValue with the current OptSmoothLevel;
            // the explicit call below then recounts with the level that fits the group.
            this.IsOptimize = ((group_item.OptLevel >= AppDataModel.WAYPOINTPOINT_DEFAULT_LEVEL) ? true : false);
            // No point fell below the threshold, so nothing can be trimmed: optimisation is forced
            // off and the counts are shown at the lowest query level.
            if (nReviseRedundantCount == 0)
            {
                this.IsOptimize = false;
                this.UpdateContentValue(AppDataModel.WAYPOINTPOINT_QUERY_MIN_LEVEL);
            }
            else
            {
                this.UpdateContentValue(group_item.OptLevel);
            }
        }

        public void UpdateContentValue(int nOptLevel)
        {
            if ( group_all_waypoints == null )
                return;

            int nTotalWpCount = this.group_all_waypoints.Count();
            this.OriginalPtsCount = string.Format(@"{0}", nTotalWpCount);
            InvokePropertyChanged("OriginalPtsCount");

            Log.DebugFormat(App.LOG_CLASS, "");
            Log.DebugFormat(App.LOG_CLASS, ">>> check all waypoints level >>>");

            int nReviseCount = 0;
            foreach(GtWaypoint wp in this.group_all_waypoints)
            {
                if (wp.Trim == AppDataModel.WAYPOINTPOINT_REVISE_LEVEL) 
                    nReviseCount++; 
            }
            // Revise and redundant counts carry a leading minus because they are shown as points
            // taken off the original total.
            this.ReviseCount = string.Format(@"-{0}", nReviseCount);
            InvokePropertyChanged("ReviseCount");

            int nRedundantCount = 0;
            foreach (GtWaypoint wp in this.group_all_waypoints) 
            { 
                if (wp.Trim == AppDataModel.WAYPOINTPOINT_REDUNDANCE_LEVEL) 
                    nRedundantCount++; 
            }
            this.RedundantCount = string.Format(@"-{0}", nRedundantCount);
            InvokePropertyChanged("RedundantCount");

            // Any level below WAYPOINTPOINT_DEFAULT_LEVEL becomes 0. The OptSmoothLevel setter
            // raises only IsApplyBtnEnable, so its own change is raised on the next line.
            this.OptSmoothLevel = ( nOptLevel < AppDataModel.WAYPOINTPOINT_DEFAULT_LEVEL ) ? 0 : nOptLevel;

            InvokePropertyChanged("OptSmoothLevel");

            this.nOptLevelCount = 0;
            int nOptLevelOverCount = 0;
            // Counts the points kept at this threshold, and among them those above
            // WAYPOINTPOINT_MAX_LEVEL.
            foreach (GtWaypoint wp in this.group_all_waypoints) 
            { 
                if (wp.Trim >= this.OptSmoothLevel)
                {
                    if ( wp.Trim > AppDataModel.WAYPOINTPOINT_MAX_LEVEL )
                        nOptLevelOverCount ++;
                     this.nOptLevelCount++; 
                } 
            }
            // Smoothing removes whatever is neither revise, redundant nor kept: with 100 points, 5
            // revise, 10 redundant and 70 kept, this shows -15.
            this.OptSmoothResCount = string.Format(@"-{0}", nTotalWpCount - nReviseCount - nRedundantCount - nOptLevelCount);
            InvokePropertyChanged("OptSmoothResCount");

            // Points left after taking off revise, redundant and above-maximum points: with 100
            // points, 5 revise, 10 redundant and 20 above the maximum, this is 65, so smoothing
            // applies.
            int nOptLevel100To199Count = nTotalWpCount - nReviseCount - nRedundantCount - nOptLevelOverCount;
            this.IsSmoothOptimize = (nOptLevel100To199Count == 0) ? false : true;

            // The checkbox is disabled only when there is nothing of any kind to remove.
            // IsEnableOptimizeCK is an automatic property, so its change is raised by hand.
            this.IsEnableOptimizeCK = (nReviseCount + nRedundantCount + nOptLevel100To199Count == 0) ? false : true;

            InvokePropertyChanged("IsEnableOptimizeCK");
            // Clearing IsOptimize re-enters this method through its setter. The inner pass sees
            // IsOptimize false and skips this branch, so the recursion stops there, and this pass
            // then reports the full total as the result.
            if (!this.IsEnableOptimizeCK && this.IsOptimize)
            {
                this.IsOptimize = false;
            }

            // With optimisation on, the result is the kept count; otherwise every point stays.
            this.ResultantPtsCount = string.Format(@"{0}", this.IsOptimize ? nOptLevelCount : nTotalWpCount);
            InvokePropertyChanged("ResultantPtsCount");

            Log.DebugFormat(App.LOG_CLASS, "---");
            Log.DebugFormat(App.LOG_CLASS, "nTotalWpCount:      {0}", nTotalWpCount);
            Log.DebugFormat(App.LOG_CLASS, "nOptLevel:          {0}", nOptLevel);
            Log.DebugFormat(App.LOG_CLASS, ">= OptSmoothLevel:  {0}", this.OptSmoothLevel);
            Log.DebugFormat(App.LOG_CLASS, "-");
            Log.DebugFormat(App.LOG_CLASS, "nReviseCount:       {0}", nReviseCount);
            Log.DebugFormat(App.LOG_CLASS, "nRedundantCount:    {0}", nRedundantCount);
            Log.DebugFormat(App.LOG_CLASS, "nOptSmoothResCount: {0}", this.OptSmoothResCount);
            Log.DebugFormat(App.LOG_CLASS, "nOptLevelCount:     {0}", this.nOptLevelCount);
            Log.DebugFormat(App.LOG_CLASS, "---");
            Log.DebugFormat(App.LOG_CLASS, "nOpt<=100ResCount:  {0}", nOptLevel100To199Count);
            Log.DebugFormat(App.LOG_CLASS, "nOptLevel>100Count: {0}", nOptLevelOverCount);
            Log.DebugFormat(App.LOG_CLASS, "-");
            Log.DebugFormat(App.LOG_CLASS, "IsEnableOptimizeCK: {0}", this.IsEnableOptimizeCK);
            Log.DebugFormat(App.LOG_CLASS, "ResultantPtsCount:  {0}", this.ResultantPtsCount);
            Log.DebugFormat(App.LOG_CLASS, "<<< check all waypoints level <<<");
            Log.DebugFormat(App.LOG_CLASS, "");
        }

        public bool IsEnableOptimizeCK { get; set; }
        private bool _is_optimize = false;
        /// <summary>
        /// Each change refreshes the two properties derived from it and recounts at the current
        /// OptSmoothLevel, which keeps ResultantPtsCount in step with the checkbox.
        /// </summary>
        public bool IsOptimize
        {
            get { return this._is_optimize; }
            set
            {
                this._is_optimize = value;
                this.InvokePropertyChanged("IsOptimize");
                this.InvokePropertyChanged("IsApplyBtnEnable");

                this.InvokePropertyChanged("IsSmoothOptimize");
                this.UpdateContentValue(this.OptSmoothLevel);
            }
        }

        private bool _is_smooth_optimize = false;
        public bool IsSmoothOptimize
        {
            // Reads false whenever optimisation is off, whatever flag UpdateContentValue last
            // stored.
            get { return this._is_optimize && this._is_smooth_optimize; }
            set 
            { 
                this._is_smooth_optimize = value;
                this.InvokePropertyChanged("IsSmoothOptimize");
            }
        }

        public string TimeRange
        {
            get
            {
                if (this.group_item == null )
                    return "";

                System.DateTime start_time = this.group_item.StartTime.ToLocalTime();
                System.DateTime end_time = this.group_item.EndTime.ToLocalTime();
                // When both ends fall in the same local year, the end time drops its year;
                // otherwise both ends show it.
                if (start_time.Year == end_time.Year)
                {
                    return string.Format("{0} ~ {1}", start_time.ToString("yyyy MM/dd HH:mm:ss"), end_time.ToString("MM/dd HH:mm:ss"));
                }
                else
                {
                    return string.Format("{0} ~ {1}", start_time.ToString("yyyy MM/dd HH:mm:ss"), end_time.ToString("yyyy MM/dd HH:mm:ss"));
                }
            }
        }

        public string OriginalPtsCount { get; set; }
        public string ResultantPtsCount { get; set; }
        public string ReviseCount { get; set; }
        public string RedundantCount { get; set; }

        private int _opt_smooth_level = 0;
        public int OptSmoothLevel
        {
            get { return this._opt_smooth_level; }
            set
            {
                this._opt_smooth_level = value;
                this.InvokePropertyChanged("IsApplyBtnEnable");
            }
        }

        public string OptSmoothResCount { get; set; }

        /// <summary>
        /// Apply is offered only when the checkbox is enabled and the level that would be applied
        /// differs from the group's stored OptLevel. With optimisation off, that level is
        /// WAYPOINTPOINT_QUERY_MIN_LEVEL.
        /// </summary>
        public bool IsApplyBtnEnable
        {
            get
            {
                if (this.group_item == null) return false;

                int opt_level = AppDataModel.WAYPOINTPOINT_QUERY_MIN_LEVEL;
                if (this.IsOptimize)
                {
                    opt_level = this.OptSmoothLevel;
                } 

                return this.IsEnableOptimizeCK && this.group_item.OptLevel != opt_level;
            }
        }
    }
}
