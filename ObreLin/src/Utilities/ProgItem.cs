/*
 * Progress reports: Position out of Maximum; ProgItem<T> also carries the items of this step.
 */
using System.Collections.Generic;

namespace ObreLin.Utilities
{
    public class ProgItem
    {
        /// <summary>
        /// The values are stored as given; Position is not clamped to the range.
        /// </summary>
        public ProgItem(int position, int minimum, int maximum)
        {
            Position = position;
            Minimum = minimum;
            Maximum = maximum;
        }

        public int Position { get; set; }
        public int Minimum { get; set; }
        public int Maximum { get; set; }

        public override string ToString() => $"{{Pos={Position}, Min={Minimum}, Max={Maximum}}}";
    }

    public class ProgItem<T> : ProgItem
    {
        public ProgItem(int position, int minimum, int maximum) : base(position, minimum, maximum)
        {
        }

        /// <summary>
        /// Items stays null until a caller assigns it, because the constructor creates no list.
        /// </summary>
        public List<T> Items { get; set; }
    }
}
