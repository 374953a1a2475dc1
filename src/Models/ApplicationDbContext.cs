/*
 * Holds one process-wide list of token cache entries; it stays null until a caller assigns a list.
 */
using System.Collections.Generic;
using RecordImporter.Models;

namespace RecordImporter.Models
{
    public static class ApplicationDbContext
    {
        public static List<UserTokenCache> UserTokenCacheList { get; set; }
    }
}
