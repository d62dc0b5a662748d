/*
 * Per-user application settings built on ApplicationSettingsBase and exposed as one synchronized
 * shared instance. Each property reads and writes the settings store under its own name and falls
 * back to its declared default; changes are stored only when Save is called on the instance.
 */
using System.Configuration;

namespace Acad_Tool.Properties
{
    internal sealed partial class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so it can be used from several threads.
        /// </summary>
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// User scope gives each Windows user a separate stored value.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string index_config
        {
            // The indexer key must match the property name, because the settings store looks the
            // value up by that name.
            get { return (string)this["index_config"]; }
            set { this["index_config"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int rindex_jump
        {
            // Default strings are converted to the property type, so "0" becomes the int 0.
            get { return (int)this["rindex_jump"]; }
            set { this["rindex_jump"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string plusn_tag
        {
            get { return (string)this["plusn_tag"]; }
            set { this["plusn_tag"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("1")]
        public int plusn_increment
        {
            get { return (int)this["plusn_increment"]; }
            set { this["plusn_increment"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string block_flip_axis
        {
            get { return (string)this["block_flip_axis"]; }
            set { this["block_flip_axis"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string block_swap_first
        {
            get { return (string)this["block_swap_first"]; }
            set { this["block_swap_first"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string block_swap_second
        {
            get { return (string)this["block_swap_second"]; }
            set { this["block_swap_second"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string cp_bag_folder
        {
            get { return (string)this["cp_bag_folder"]; }
            set { this["cp_bag_folder"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string cp_load_folder
        {
            get { return (string)this["cp_load_folder"]; }
            set { this["cp_load_folder"] = value; }
        }
    }
}
