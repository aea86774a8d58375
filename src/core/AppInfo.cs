/*
 * Holds descriptive fields about an application, such as name, version, update notes and links,
 * with no logic; isValid is a plain flag that callers set themselves.
 */
namespace RalraLio.core {
    public class AppInfo {
        public string name { get; set; }
        public string title { get; set; }
        public string iconUrl { get; set; }
        public string description { get; set; }
        public string version { get; set; }
        public string updateTime { get; set; }
        public string updateContent { get; set; }
        public string linkUrl { get; set; }
        public bool isValid { get; set; }
    }
}
