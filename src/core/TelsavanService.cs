/*
 * Keeps the plugin's settings in an application settings store, encrypts each string value with
 * Utils.Encrypt, and ties reads to the current machine. StorageKey names the allowed entries.
 * Storage.Save writes them in memory, Persist commits them, and Reset and Reload act on the whole
 * store. PersistMachineId records an encrypted BIOS manufacturer and serial under "lastVisit"
 * once. Every later Get compares that record with the live BIOS values and reports nothing when
 * they differ or are missing, so PersistMachineId must have run before any stored string can be
 * read back.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

using System.Management;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using Newtonsoft.Json;
using System.Windows.Forms;
using RalraLio.core.resource;
using RalraLio.Properties;
using System.Net.NetworkInformation;

namespace RalraLio.core
{
    /// <summary>
    /// Each property returns a new instance, so keys are compared by their Value string, not by
    /// reference. The stored name is the Value text, which for some entries, such as UserPWD and
    /// UserToken, differs from the property name.
    /// </summary>
    public sealed class StorageKey
    {
        private StorageKey(String value)
        {
            this.Value = value;
        }
        public string Value { get; set; }
        public static StorageKey UserName { get { return new StorageKey("userName"); } }
        public static StorageKey UserDomain { get { return new StorageKey("userDomain"); } }
        public static StorageKey UserPWD { get { return new StorageKey("domainId"); } }
        public static StorageKey FakedUserPWD { get { return new StorageKey("userPassword"); } }
        public static StorageKey UserToken { get { return new StorageKey("serverVersion"); } }
        public static StorageKey FakedUserToken { get { return new StorageKey("userToken"); } }
        public static StorageKey ServerAddress { get { return new StorageKey("serverAddress"); } }


        public static StorageKey LastDownloadTableName { get { return new StorageKey("lastDownloadTableName"); } }
        public static StorageKey LastDownloadTableId { get { return new StorageKey("lastDownloadTableId"); } }
        public static StorageKey LastDownloadDisplayType { get { return new StorageKey("lastDownloadDisplayType"); } }
        public static StorageKey ApplicationVersion { get { return new StorageKey("applicationVersion"); } }
        public static StorageKey RememberLogin { get { return new StorageKey("rememberLogin"); } }
    }

    public sealed class Storage
    {
        enum StorageKeyType
        {
            UNKNOWN = -1,
            INT = 0,
            STRING = 1,
            FLOAT = 2
        };
        /// <summary>
        /// Whitelist of the twelve StorageKey values. The "lastVisit" entry used for the machine
        /// check is not on it, and only the private code below reads or writes it, directly.
        /// </summary>
        private static bool IsValidKey(String key)
        {
            if (key == StorageKey.UserDomain.Value) { return true; }
            if (key == StorageKey.ServerAddress.Value) { return true; }
            if (key == StorageKey.UserName.Value) { return true; }
            if (key == StorageKey.UserPWD.Value) { return true; }
            if (key == StorageKey.UserToken.Value) { return true; }
            if (key == StorageKey.LastDownloadTableId.Value) { return true; }
            if (key == StorageKey.LastDownloadTableName.Value) { return true; }
            if (key == StorageKey.LastDownloadDisplayType.Value) { return true; }
            if (key == StorageKey.ApplicationVersion.Value) { return true; }
            if (key == StorageKey.FakedUserPWD.Value) { return true; }
            if (key == StorageKey.FakedUserToken.Value) { return true; }
            if (key == StorageKey.RememberLogin.Value) { return true; }
            return false;
        }
        /// <summary>
        /// Every key is treated as a string, so Get's type check always passes and RestoreItem
        /// always blanks the value.
        /// </summary>
        private static StorageKeyType GetKeyType(String key)
        {
            return StorageKeyType.STRING;
        }
        /// <summary>
        /// Writes the encrypted text only to the in-memory settings, and nothing is committed until
        /// Persist runs. Returns false for a key outside the whitelist.
        /// </summary>
        public static bool Save(StorageKey key, string content)
        {
            string theKey = key.Value;
            if (!IsValidKey(theKey)) { return false; }
            string encryptedString = Utils.Encrypt(content);
            RalraLio.Properties.LanvaVio.Default[theKey] = encryptedString;
            return true;
        }
        /// <summary>
        /// Stores the number as it is, without encryption.
        /// </summary>
        public static bool Save(StorageKey key, float number)
        {
            string theKey = key.Value;
            if (!IsValidKey(theKey)) { return false; }
            RalraLio.Properties.LanvaVio.Default[theKey] = number;
            return true;
        }
        public static void Persist()
        {
            RalraLio.Properties.LanvaVio.Default.Save();
        }
        /// <summary>
        /// Reset and Reload act on the whole settings object, not on single keys. Reset returns to
        /// defaults, and Reload discards in-memory changes by reading the stored values again.
        /// </summary>
        public static void Reset()
        {
            RalraLio.Properties.LanvaVio.Default.Reset();
        }
        public static void Reload()
        {
            RalraLio.Properties.LanvaVio.Default.Reload();
        }
        /// <summary>
        /// Blanks a whitelisted entry in memory only, and callers Persist to commit it. An empty
        /// entry then reads as absent in GetStringKey.
        /// </summary>
        public static void RestoreItem(StorageKey key)
        {
            string theKey = key.Value;
            if (!IsValidKey(theKey)) { return; }
            StorageKeyType keyType = GetKeyType(theKey);
            if (keyType == StorageKeyType.STRING)
            {
                RalraLio.Properties.LanvaVio.Default[theKey] = "";
            }
        }

        /// <summary>
        /// An empty stored string means no value and leaves result untouched. Otherwise the text is
        /// decrypted, which throws if it is not something Encrypt produced. There is no whitelist
        /// or machine check at this level.
        /// </summary>
        private static bool GetStringKey(string theKey, ref string result)
        {
            string encryptedString = (string)RalraLio.Properties.LanvaVio.Default[theKey];
            if (encryptedString.Length < 1)
            {
                return false;
            }

            result = Utils.Decrypt(encryptedString);
            return true;
        }
        public static bool Get(StorageKey key, ref string result)
        {
            string theKey = key.Value;
            if (!IsValidKey(theKey)) { return false; }
            if (GetKeyType(theKey) != StorageKeyType.STRING) { return false; }
            // The machine check runs on every read and queries WMI each time. On a mismatch the
            // caller's value is cleared, so a stale value never looks loaded.
            if (!IsSamePC())
            {
                result = "";
                return false;
            }
            return GetStringKey(theKey, ref result);
        }

        /// <summary>
        /// Joins the Manufacturer and SerialNumber of each Win32_BIOS instance as
        /// "manufacturer:serial". A null property adds nothing, and having no instance yields an
        /// empty string, which PersistMachineId then declines to store.
        /// </summary>
        private static String UniqueMachineId()
        {
            StringBuilder devIdBuff = new StringBuilder();
            ManagementObjectSearcher mos = new ManagementObjectSearcher("SELECT * FROM Win32_BIOS");
            // The searcher and its results hold COM objects, so both are released here.
            using (mos)
            using (ManagementObjectCollection results = mos.Get())
            foreach (ManagementObject each in results)
            {
                object theId = each["Manufacturer"];
                devIdBuff.Append(Convert.ToString(theId));
                devIdBuff.Append(':');
                theId = each["SerialNumber"];
                devIdBuff.Append(Convert.ToString(theId));
            }
            return devIdBuff.ToString();
        }

        public static void PersistMachineId()
        {
            string previousVisit = "";
            string theKey = "lastVisit";
            // Runs its body only while lastVisit is empty. Once it holds a value, later calls
            // return here, so the recorded machine is the first one on which the id was captured.
            bool hasValue = GetStringKey(theKey, ref previousVisit);
            if (hasValue)
            {
                return;
            }
            try
            {
                Reset();                //开机时多运行一次， 避免IsSamePC函数被以暴力登录的时间点前置
            }
            catch { }

            string currentMachineId = "";
            try
            {
                currentMachineId = UniqueMachineId();
            }
            catch
            {
                currentMachineId = "";
            }

            // If WMI failed or returned nothing, lastVisit stays empty but the settings are still
            // committed. IsSamePC then keeps failing, so every Get returns false.
            if (currentMachineId.Length > 0)
            {
                string encryptedString = Utils.Encrypt(currentMachineId);
                RalraLio.Properties.LanvaVio.Default[theKey] = encryptedString;
            }
            Storage.Persist();
        }

        private static bool IsSamePC()
        {
            string theKey = "lastVisit";
            string id = UniqueMachineId();
            string previousId = "";
            bool valueRetrieved = GetStringKey(theKey, ref previousId);
            // Both a readable stored record and equality are required. A missing or empty record
            // gives false even when the live id is also empty.
            bool isSameId = valueRetrieved && (previousId == id);
            return isSameId;
        }
    }
}
