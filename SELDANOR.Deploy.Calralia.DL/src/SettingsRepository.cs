/*
 * Builds a name-to-value map for a profile from its own settings first, then from each profile up
 * its MasterProfile chain, so a name set lower in the chain wins. Each value's [Name] placeholders
 * are filled from the same profile or, failing that, from its masters. An unknown profile id falls
 * back to the default profile, and if neither exists the result is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SELDANOR.Deploy.Calralia.DL
{
    public class SettingsRepository : BasicRepository
    {
        public SettingsRepository(string connectionString) : base(connectionString) { }

        /// <summary>
        /// A null or unknown profileId matches no row, so the profile flagged IsDefault is loaded
        /// instead.
        /// </summary>
        public Dictionary<string, string> GetSettings(Guid? profileId = null, Dictionary<string, string> settings = null)
        {
            var profile = DataContext.Profiles.Include("ProfileSettings").FirstOrDefault(el => el.Id == profileId);

            if (profile == null) //Get Default
                profile = DataContext.Profiles.Include("ProfileSettings").FirstOrDefault(el => el.IsDefault == true);

            return GetSettings(profile, settings);
        }

        /// <summary>
        /// The given dictionary is filled in place and returned. Names already in it are kept,
        /// which is how a child's setting hides its master's. Keys use the default comparer, so
        /// names that differ only in case stay separate.
        /// </summary>
        public Dictionary<string, string> GetSettings(Profile profile, Dictionary<string, string> settings = null)
        {
            if (profile == null)
                return null;

            settings = settings ?? new Dictionary<string, string>();

            foreach (var setting in profile.ProfileSettings)
            {
                if (!settings.ContainsKey(setting.Name))
                {
                    var value = SolveSetting(setting.Value, profile);

                    if (!settings.ContainsKey(setting.Name))
                        settings.Add(setting.Name, value);
                }
            }

            // The same dictionary is passed up the chain until a profile has no master.
            if (profile.MasterProfile != null)
                settings = GetSettings(profile.MasterProfile, settings);

            return settings;
        }

        private string SolveSetting(string value, Profile profile)
        {
            if (string.IsNullOrWhiteSpace(value) || profile == null)
                return null;

            // The lazy match splits "[a]x[b]" into two placeholders rather than one that spans
            // both.
            var matches = Regex.Matches(value, "\\[(.*?)\\]");

            foreach (Match match in matches)
            {
                if (match.Success && !string.IsNullOrWhiteSpace(match.Value))
                {
                    var param = match.Value.Replace("[", string.Empty).Replace("]", string.Empty);
                    // Placeholder names match setting names regardless of case, unlike the
                    // dictionary keys.
                    var setting = profile.ProfileSettings.FirstOrDefault(el => el.Name.Equals(param, StringComparison.InvariantCultureIgnoreCase));

                    if (setting != null)
                        value = value.Replace("[" + param + "]", setting.Value ?? string.Empty);
                    else if (profile != null)
                    {
                        // Reaching a null master returns null, which is replaced with empty text.
                        var matchValue = SolveSetting("[" + param + "]", profile.MasterProfile);
                        value = value.Replace("[" + param + "]", matchValue ?? string.Empty);
                    }
                }
            }

            return value;
        }
    }
}
