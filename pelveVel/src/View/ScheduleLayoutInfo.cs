/*
 * Holds plain mutable state for a schedule editing session: the current edit mode plus grid and
 * rect ids. Drag and popup ids start at -1, while block and bound ids start at 0.
 */
namespace pelveVel.View
{
	public class ScheduleLayoutInfo
	{
		public ScheduleEditType cur_edit_mode;
		public int drag_grid_id = -1;
		public int drag_rect_id = -1;
		public int popmenu_grid_id = -1;
		public int popmenu_rect_id = -1;
		public int popmenu_block_bgn_rect_id;
		public int popmenu_block_end_rect_id;
		public int move_block_bgn_rect_id;
		public int move_block_end_rect_id;
		public int move_bound_bgn_rect_id;
		public int move_bound_end_rect_id;

		 public ScheduleLayoutInfo ()
		{
		}


	}
}
