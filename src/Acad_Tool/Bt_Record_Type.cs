/*
 * Defines a closed set of named block-record kinds as three shared static instances. The
 * constructor is protected, so other instances come only from subclasses. Equals is not
 * overridden, so comparison is by reference.
 */
namespace Acad_Tool
{
    public class bt_record_type
    {
        public string name
        {
            get;

            // The name is assigned only through the constructor.
            private set;
        }

        protected bt_record_type(string _name)
        {
            name = _name;
        }

        public static bt_record_type btr
        {
            get;
        } = new bt_record_type("normal block table record");

        public static bt_record_type dynamic_btr
        {
            get;
        } = new bt_record_type("dynamic block table record");

        public static bt_record_type anonymous_btr
        {
            get;
        } = new bt_record_type("anoymous block table record");
    }
}
