/*
 * One row per user's serialized token cache: key, user identifier, cache bytes and the write time
 * that is compared to detect stale copies.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace RecordImporter.Models
{
    public class UserTokenCache
    {
        [Key]
        public int UserTokenCacheId { get; set; }
        public string webUserUniqueId { get; set; }
        public byte[] cacheBits { get; set; }
        public DateTime LastWrite { get; set; }
    }
}
