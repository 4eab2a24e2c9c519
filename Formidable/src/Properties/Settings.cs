/*
 * Typed access to the user-scoped settings. Pen passwords are kept as "penId=password" strings in
 * a single collection. Default is a synchronized wrapper, so pen threads and the window can share
 * it.
 */
using System.Collections.Specialized;
using System.Configuration;
using System.Linq;

namespace Formidable.Properties
{
    /// <summary>
    /// User settings, saved to the user's config folder. Pen passwords are kept as "penId=password".
    /// </summary>
    sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting, DefaultSettingValue("")]
        public string FormidableAddress
        {
            get { return (string)this["FormidableAddress"]; }
            set { this["FormidableAddress"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string PenDataInbox
        {
            get { return (string)this["PenDataInbox"]; }
            set { this["PenDataInbox"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool EnablePenDataInbox
        {
            get { return (bool)this["EnablePenDataInbox"]; }
            set { this["EnablePenDataInbox"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool SyncPenClock
        {
            get { return (bool)this["SyncPenClock"]; }
            set { this["SyncPenClock"] = value; }
        }

        /// <summary>
        /// This setting has no default value, so it is null until it is first saved; both helpers
        /// fall back to an empty collection.
        /// </summary>
        [UserScopedSetting]
        public StringCollection PenPasswords
        {
            get { return (StringCollection)this["PenPasswords"]; }
            set { this["PenPasswords"] = value; }
        }

        public string GetPenPassword(string penId)
        {
            // Matching on the id plus "=" keeps id "A" from matching "AB=x". The value is
            // everything after the id and its "=", so "A=p=q" gives "p=q"; with no entry the
            // result is null.
            return (PenPasswords ?? new StringCollection()).Cast<string>()
                .Where(entry => entry.StartsWith(penId + "=")).Select(entry => entry.Substring(penId.Length + 1)).FirstOrDefault();
        }

        public void SetPenPassword(string penId, string password)
        {
            var passwords = PenPasswords ?? new StringCollection();
            // The old entry is removed before the new one is added, so each id keeps one entry.
            // With no stored entry this removes "id=", which matches only a stored empty password.
            passwords.Remove(penId + "=" + GetPenPassword(penId));
            passwords.Add(penId + "=" + password);
            PenPasswords = passwords;
            Save();
        }
    }
}
