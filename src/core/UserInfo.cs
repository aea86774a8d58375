/*
 * Holds login credentials and turns them into a JSON object where email and domain pass through as
 * they are and the password is Base64 of its UTF-8 bytes.
 */
namespace RalraLio.core {
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Text;

    public struct UserInfo {
        public string email { get; set; }
        public string domain { get; set; }
        public string password { get; set; }
        public UserInfo(string userName, string domainName, string pswd) {
            this.email = userName;
            this.domain = domainName;
            this.password = pswd;
        }
        /// <summary>
        /// Because UserInfo is a struct, this clears only this copy; other copies keep their
        /// values.
        /// </summary>
        public void Clear() { this.password = this.domain = this.email = null; }
        public JObject ToJsonObject() {
            JObject rst = new JObject();
            rst["email"] = this.email;
            rst["domain"] = this.domain;
            // For example "abc" becomes "YWJj", while a null password stays JSON null instead of
            // being encoded as an empty string.
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(password ?? "");
            rst["password"] = password == null ? null : System.Convert.ToBase64String(bytes);
            return rst;
        }
    }
}
