/*
 * Names conveyor types and sorts them into categories that are returned as string lists. The
 * static instances act as named values that convert to their text. Each static method builds and
 * returns a new list on every call, so a caller can change its list without affecting anyone
 * else's. The lists hold plain strings, and some entries, such as T131, T132 and T133, have no
 * matching static instance.
 */
using System.Collections.Generic;


namespace Acad_Tool
{
    public class ConveyorNames
    {

        public static ConveyorNames T1 { get; } = new ConveyorNames("T1");
        public static ConveyorNames T2 { get; } = new ConveyorNames("T2");
        public static ConveyorNames T3 { get; } = new ConveyorNames("T3");
        public static ConveyorNames T10 { get; } = new ConveyorNames("T10");
        public static ConveyorNames T11 { get; } = new ConveyorNames("T11");
        public static ConveyorNames T21 { get; } = new ConveyorNames("T21");
        public static ConveyorNames T22 { get; } = new ConveyorNames("T22");
        public static ConveyorNames T23 { get; } = new ConveyorNames("T23");
        public static ConveyorNames T31 { get; } = new ConveyorNames("T31");
        public static ConveyorNames T32 { get; } = new ConveyorNames("T32");
        public static ConveyorNames T33 { get; } = new ConveyorNames("T33");

        protected readonly string Name;
        /// <summary>
        /// Protected so that the fixed set of values above can grow only through this class or a
        /// derived one.
        /// </summary>
        protected ConveyorNames(string name)
        {
            Name = name;
        }
        public override string ToString()
        {
            return Name;
        }
        public static implicit operator string(ConveyorNames @enum)
        {
            return @enum.Name;
        }
        /// <summary>
        /// Returns thirteen names in this order, with T11 before T10, and includes T131 and T132,
        /// which have no static instance.
        /// </summary>
        public static List<string> supported_types()
        {
            List<string> list = new List<string>();

            list.Add("T1");
            list.Add("T2");
            list.Add("T3");
            list.Add("T11");
            list.Add("T10");
            list.Add("T21");
            list.Add("T22");
            list.Add("T23");
            list.Add("T31");
            list.Add("T32");
            list.Add("T33");
            list.Add("T132");
            list.Add("T131");

            return list;
        }

        public static List<string> noseover_types_incline()
        {
            List<string> list = new List<string>();

            list.Add("T22");
            list.Add("T32");
            list.Add("T132");

            return list;
        }
        public static List<string> noseover_types_decline()
        {
            List<string> list = new List<string>();

            list.Add("T23");
            list.Add("T33");
            list.Add("T133");

            return list;
        }
        /// <summary>
        /// Starts from a fresh decline list and appends the incline list, so the result reads T23,
        /// T33, T133, T22, T32, T132. Because both lists are new, appending to the first changes no
        /// other list.
        /// </summary>
        public static List<string> noseover_types()
        {
            List<string> list = noseover_types_decline();
            List<string> list2 = noseover_types_incline();
            list.AddRange(list2);

            return list;
        }

        /// <summary>
        /// The three tail_ lists together cover T1, T2, T10, T11, T21, T22, T23, T31, T32 and T33,
        /// with no name in more than one list. T3 and the T13x names appear in none of them.
        /// </summary>
        public static List<string> tail_219()
        {
            List<string> list = new List<string>();

            list.Add("T1");
            list.Add("T11");

            return list;
        }
        public static List<string> tail_145()
        {
            List<string> list = new List<string>();

            list.Add("T2");
            list.Add("T10");
            list.Add("T21");
            list.Add("T31");
            list.Add("T23");
            list.Add("T33");

            return list;
        }
        public static List<string> tail_165()
        {
            List<string> list = new List<string>();

            list.Add("T22");
            list.Add("T32");

            return list;
        }


        /// <summary>
        /// Holds the same two names as tail_219, but in its own list, so changing one leaves the
        /// other as it was.
        /// </summary>
        public static List<string> girder166_headdrive()
        {
            List<string> list = new List<string>();

            list.Add("T1");
            list.Add("T11");

            return list;
        }
        public static List<string> girder255_headdrive()
        {
            List<string> list = new List<string>();

            list.Add("T2");
            list.Add("T3");

            return list;
        }
        public static List<string> girder255_enddrive()
        {
            List<string> list = new List<string>();

            list.Add("T10");

            return list;
        }
        public static List<string> straight_centerdrive()
        {
            List<string> list = new List<string>();

            list.Add("T21");
            list.Add("T31");
            list.Add("T131");

            return list;
        }
    }
}
