// Stand-in for the host product's MqCenCore locations and attachments.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VNDBUtils;

namespace MqCenCore
{
    public class VNLocation
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public VNLocation Parent { get; set; }
        public List<string> Aliases { get; } = new List<string>();

        /// <summary>The names from the top level down, at most levels of them, joined by "\".</summary>
        public string ResolveFullName(int levels)
        {
            var names = new List<string>();
            for (VNLocation loc = this; loc != null; loc = loc.Parent)
                names.Insert(0, loc.Name);
            return string.Join("\\", names.Take(levels));
        }
    }

    public class LocationCollection : List<VNLocation>
    {
        /// <summary>The first location whose name, full name or ID is the key.</summary>
        public VNLocation FirstWithAnyKey(string key)
        {
            return Find(l => string.Equals(l.Name, key, StringComparison.OrdinalIgnoreCase)
                || string.Equals(l.ResolveFullName(int.MaxValue), key, StringComparison.OrdinalIgnoreCase)
                || l.ID.ToString() == key);
        }

        /// <summary>
        /// The location under parent (any level when null) that has the value as an alias; when
        /// there is none and create is set, a new location of that name under parent.
        /// </summary>
        public VNLocation FindMatchOrCreateInLevel(string value, VNLocation parent, Field field, bool create)
        {
            VNLocation match = Find(l => (parent == null || l.Parent == parent) && l.Aliases.Exists(a => string.Equals(a, value, StringComparison.OrdinalIgnoreCase)));
            if (match == null && create)
            {
                match = new VNLocation { ID = Census.NextID(this.Select(l => l.ID)), Name = value, Parent = parent };
                Add(match);
            }
            return match;
        }
    }

    public class LocationBase
    {
        public string Country { get; set; }
        public string City { get; set; }
        public string Building_School { get; set; }
        public string Floor { get; set; }
        public string Room { get; set; }
        public string RoomSubLocation { get; set; }
    }

    public enum AttachmentSource { User, System }

    /// <summary>A file of a record, under the census attachments folder: GID\ID\Name.</summary>
    public class VNAttachment
    {
        public VNAttachment(VNProject project)
        {
        }

        public int ID { get; set; }
        public string Name { get; set; }
        public AttachmentSource Source { get; set; }

        public string BasePath(string gid)
        {
            return System.IO.Path.Combine(Census.Current.AttachmentsFolder, gid, ID.ToString());
        }

        public string Path(string gid)
        {
            return System.IO.Path.Combine(BasePath(gid), Name);
        }
    }

    public class VNAttachmentCollection : List<VNAttachment>
    {
        public VNAttachmentCollection(VNProject project)
        {
        }
    }
}
