/*
 * Holds one XML-serializable record: a list of level entries plus a type, a format string, areas
 * and properties. Each level entry pairs a key string of the form "LevelN" with a value carrying a
 * name, number and source. getLevel and updateLevel find entries by building that key from a level
 * number. hasHost checks that levels 1 to 3 are present. ToString joins name and number for levels
 * 1 to 5.
 */
namespace Acad_Tool
{
    using System.Collections.Generic;
    using System.Xml.Serialization;

    [XmlRoot("RdsXrecord")]
    public class RdsXrecord
    {
        [XmlArray("XrecordLevels")]
        [XmlArrayItem("item")]
        public List<XrecordLevelItem> XrecordLevels { get; set; }

        [XmlElement("IsStandardRDS")]
        public bool IsStandardRDS { get; set; }

        [XmlElement("RDSType")]
        public string RDSType { get; set; }

        [XmlElement("Format")]
        public string Format { get; set; }

        [XmlArray("Areas")]
        [XmlArrayItem("Area")]
        public List<string> Areas { get; set; }

        [XmlArray("Properties")]
        [XmlArrayItem("Property")]
        public List<string> Properties { get; set; }

        public RdsXrecord()
        {
            XrecordLevels = new List<XrecordLevelItem>();
            IsStandardRDS = true;
            RDSType = "RDS";
            Format = "={1}.{2}.{3}+{4}-{5}";
            Areas = new List<string>();
            Properties = new List<string>();
        }

        public XrecordLevelItem getLevel(int number)
        {
            // The key is built from the number, so 2 gives "Level2"; the match is exact and
            // case-sensitive, the first matching entry is returned, and null means no match.
            string key = string.Format("Level{0}", number);
            if (XrecordLevels != null)
            {
                foreach (XrecordLevelItem item in XrecordLevels)
                {
                    var item_key = item.key.value;
                    if (item_key == key)
                    {
                        return item;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// For a matching entry, only its value is replaced and the existing key object stays. With
        /// no match, item is appended as is, with its own key, which is not checked against number.
        /// </summary>
        public void updateLevel(int number, XrecordLevelItem item)
        {
            if (item == null)
                return;
            string key = string.Format("Level{0}", number);
            foreach (XrecordLevelItem i in XrecordLevels)
            {
                var item_key = i.key.value;
                if (item_key == key)
                {
                    i.value = item.value;
                    return;
                }
            }
            if (XrecordLevels != null)
            {
                XrecordLevels.Add(item);
            }
        }

        /// <summary>
        /// Only the keys matter here; a later entry with the same key overwrites an earlier one,
        /// and extra levels beyond 3 do not change the result.
        /// </summary>
        public bool hasHost()
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            foreach (XrecordLevelItem item in XrecordLevels)
            {
                var key = item.key.value;
                var value = item.value.value;
                dict[key] = value.Name + value.Number;
            }
            for (int ii = 0; ii < 3; ii ++)
            {
                string levelName = string.Format("Level{0}", ii + 1);
                if (!dict.ContainsKey(levelName))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Levels are read in order 1 to 5 with no separator, missing ones are skipped, and higher
        /// levels are ignored; Level1 {Name "A", Number "1"} and Level3 {"B", "2"} give "A1B2".
        /// </summary>
        public override string ToString()
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            foreach (XrecordLevelItem item in XrecordLevels)
            {
                var key = item.key.value;
                var value = item.value.value;
                dict[key] = value.Name + value.Number;
            }
            string res = "";
            for (int ii = 0; ii < 5; ii ++)
            {
                string levelName = string.Format("Level{0}", ii + 1);
                if (dict.ContainsKey(levelName))
                {
                    res = res + dict[levelName];
                }
            }
            return res;
        }
    }

    /// <summary>
    /// The parameterless constructor fills key and value with empty wrapper objects whose own
    /// strings and value are still null.
    /// </summary>
    public class XrecordLevelItem
    {
        public XrecordLevelItem()
        {
            key = new LevelIdentification();
            value = new RdsXrecordLevel();
        }

        public XrecordLevelItem(LevelIdentification k, RdsXrecordLevel v)
        {
            key = k;
            value = v;
        }

        public LevelIdentification key { get; set; }

        public RdsXrecordLevel value { get; set; }
    }

    /// <summary>
    /// Wraps the key string, written to XML as a LevelIdentification element.
    /// </summary>
    public class LevelIdentification
    {
        [XmlElement("LevelIdentification")]
        public string value { get; set; }

        public LevelIdentification()
        {
        }

        public LevelIdentification(string v)
        {
            value = v;
        }
    }

    public class RdsXrecordLevel
    {
        [XmlElement("RdsXrecordLevel")]
        public RdsXrecordLevelValue value { get; set; }

        public RdsXrecordLevel()
        {
        }

        public RdsXrecordLevel(RdsXrecordLevelValue v)
        {
            value = v;
        }
    }

    /// <summary>
    /// Name followed by Number forms the text that ToString and hasHost read for a level.
    /// </summary>
    public class RdsXrecordLevelValue
    {
        public string Name { get; set; }

        public string Number { get; set; }

        public string Source { get; set; }

        public RdsXrecordLevelValue()
        {
        }

        public RdsXrecordLevelValue(string name, string number, string source)
        {
            Name = name;
            Number = number;
            Source = source;
        }
    }
}
