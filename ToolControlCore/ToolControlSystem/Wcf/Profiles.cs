using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using ToolControlSystem.Enums;

namespace ToolControlSystem.Wcf
{
    [Serializable]
    [DataContract]
    public class WcfProfile
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public string Name { get; set; }
        /// <summary>
        /// A system default profile that cannot be edited.
        /// </summary>
        [DataMember] public bool Protected { get; set; }
        [DataMember] public WcfPermission[] Permissions { get; set; }
        [DataMember] public bool Delete { get; set; }

        public string LogInfo()
        {
            var allowed = Permissions?.Where(p => p.Allowed).Select(p => p.Task.ToString()) ?? Enumerable.Empty<string>();
            return $"Profile {Id} '{Name}' protected={Protected} delete={Delete} allowed=[{string.Join(",", allowed)}]";
        }
    }

    [Serializable]
    [DataContract]
    public class WcfPermission
    {
        public WcfPermission(Permissions task, bool allowed)
        {
            Task = task;
            Allowed = allowed;
        }

        public Permissions Task { get; set; }
        // Sent as its number: the tool status permissions (ids from 1024) are no Permissions members, which WCF refuses.
        [DataMember(Name = nameof(Task))] private int TaskId { get => (int)Task; set => Task = (Permissions)value; }
        [DataMember] public bool Allowed { get; set; }
    }

    /// <summary>
    /// A profile that may be granted by the profile the update is for.
    /// </summary>
    [Serializable]
    [DataContract]
    [KnownType(typeof(WcfProfileGranting))]
    public class WcfProfileGranted
    {
        [DataMember] public int TargetProfileId { get; set; }
    }

    [Serializable]
    [DataContract]
    public class WcfProfileGranting : WcfProfileGranted
    {
        [DataMember] public int GrantingProfileId { get; set; }
    }

    [Serializable]
    [DataContract]
    public class WcfProfileWithGrantables
    {
        [DataMember] public WcfProfile Profile { get; set; }
        [DataMember] public List<WcfProfileGranting> GrantableProfiles { get; set; }
    }

    /// <summary>
    /// Replaces the set of profiles that ProfileId may grant.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfProfilesGrantingUpdate
    {
        [DataMember] public int ProfileId { get; set; }
        private WcfProfileGranted[] mProfilesGranted;
        // Copied into an array of this type: Mono's WCF cannot send an array of the derived type through it.
        [DataMember] public WcfProfileGranted[] ProfilesGranted { get => mProfilesGranted; set => mProfilesGranted = value?.ToArray(); }

        /// <summary>
        /// Sets the granting profile once a new profile has been given its id.
        /// </summary>
        public void UpdateGrantingProfileId(int profileId)
        {
            ProfileId = profileId;
            foreach (var granting in ProfilesGranted?.OfType<WcfProfileGranting>() ?? Enumerable.Empty<WcfProfileGranting>())
                granting.GrantingProfileId = profileId;
        }

        public string LogInfo() =>
            $"Profile {ProfileId} grants [{string.Join(",", ProfilesGranted?.Select(p => p.TargetProfileId) ?? Enumerable.Empty<int>())}]";
    }
}
