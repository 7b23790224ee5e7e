using System.Collections.Generic;
using System.Linq;
using System.Text;
using ToolControlDatabase.Update;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.TableFillers
{
    /// <summary>
    /// The protected (system default) profiles: their permissions and the profiles each may
    /// grant. The schema adds them to a new database; at every start the service compares the
    /// stored ones with these and applies the updates this class gives.
    /// </summary>
    public static class ProfilesTableFiller
    {
        public const string AdministratorName = "Administrator";
        public const string ToolUserName = "Tool User";

        /// <summary>
        /// Each protected profile's name, its allowed permission ids, and whether it may grant
        /// every active profile (else none).
        /// </summary>
        public static readonly IReadOnlyList<(string Name, int[] Permissions, bool GrantsAll)> ProtectedProfiles = new[]
        {
            (AdministratorName, ProfilePermissions.Listed.ToArray(), true),
            (ToolUserName, new[] { Permissions.CreateCompleteToolSessions, Permissions.ReadTool, Permissions.View_Tool, Permissions.ReadDevice }
                .Select(p => (int)p).ToArray(), false),
        };

        /// <summary>
        /// The protected profiles that are missing (as new profiles) or whose permissions or
        /// protection differ from their definition, as the updates that put them right.
        /// </summary>
        public static IEnumerable<WcfProfile> GetUpdatesToProtectedProfiles(List<WcfProfile> profiles, StringBuilder info)
        {
            foreach (var definition in ProtectedProfiles)
            {
                var stored = Find(profiles, definition.Name);
                var allowed = new HashSet<int>(definition.Permissions);
                var wanted = new WcfProfile
                {
                    Id = stored?.Id ?? ToolControlSystem.StdId.NewId,
                    Name = definition.Name,
                    Protected = true,
                    Permissions = ProfilePermissions.Listed.Union(stored?.Permissions?.Select(p => (int)p.Task) ?? Enumerable.Empty<int>())
                        .Select(id => new WcfPermission((Permissions)id, allowed.Contains(id))).ToArray(),
                };
                if (stored == null)
                {
                    info.AppendLine($"Protected profile {definition.Name} is missing");
                    yield return wanted;
                }
                else if (!stored.Protected || !allowed.SetEquals(stored.Permissions?.Where(p => p.Allowed).Select(p => (int)p.Task) ?? Enumerable.Empty<int>()))
                {
                    info.AppendLine($"Protected profile {definition.Name} ({stored.Id}) differs from its definition");
                    yield return wanted;
                }
            }
        }

        /// <summary>
        /// The granting lists of the protected profiles that differ from their definition.
        /// </summary>
        public static IEnumerable<WcfProfilesGrantingUpdate> GetUpdatesToProtectedProfilesGranting(List<WcfProfile> profiles, ProfilesGrantingDb grantings, StringBuilder info)
        {
            foreach (var definition in ProtectedProfiles)
            {
                var stored = Find(profiles, definition.Name);
                if (stored == null)
                {
                    continue;
                }
                var wanted = definition.GrantsAll ? profiles.Select(p => p.Id).ToList() : new List<int>();
                var current = grantings.GetProfilesGrantingForId(stored.Id).Select(g => g.TargetProfileId);
                if (!new HashSet<int>(wanted).SetEquals(current))
                {
                    info.AppendLine($"Granting of protected profile {definition.Name} ({stored.Id}) differs from its definition");
                    yield return new WcfProfilesGrantingUpdate
                    {
                        ProfileId = stored.Id,
                        ProfilesGranted = wanted.Select(id => (WcfProfileGranted)new WcfProfileGranting { GrantingProfileId = stored.Id, TargetProfileId = id }).ToArray(),
                    };
                }
            }
        }

        private static WcfProfile Find(List<WcfProfile> profiles, string name) =>
            profiles.FirstOrDefault(p => p.Protected && p.Name == name) ?? profiles.FirstOrDefault(p => p.Name == name);
    }
}
