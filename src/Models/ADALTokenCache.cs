using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.IdentityModel.Clients.ActiveDirectory;

namespace RecordImporter.Models
{

    /// <summary>
    /// Keeps each user's serialized token cache in the static in-process list
    /// ApplicationDbContext.UserTokenCacheList, keyed by webUserUniqueId, so it is lost when the
    /// process exits.
    /// </summary>
    public class ADALTokenCache : TokenCache
    {
        private string User;
        private UserTokenCache Cache;

        public ADALTokenCache()
        {
            // The parameterless constructor replaces the shared static list, dropping the cached
            // entries of every user.
            ApplicationDbContext.UserTokenCacheList = new List<UserTokenCache>();
        }

        public ADALTokenCache(string user)
        {
            // associate the cache to the current user of the web app
            User = user;
            this.AfterAccess = AfterAccessNotification;
            this.BeforeAccess = BeforeAccessNotification;
            this.BeforeWrite = BeforeWriteNotification;
            // look up the entry in the list
            if (ApplicationDbContext.UserTokenCacheList == null)
            {
                ApplicationDbContext.UserTokenCacheList = new List<UserTokenCache>();
            }
            // Picks the first entry for this user; with none, Deserialize(null) starts an empty
            // cache.
            Cache = ApplicationDbContext.UserTokenCacheList
                .FirstOrDefault(c => c.webUserUniqueId == User);
            // place the entry in memory
            this.Deserialize((Cache == null) ? null : Cache.cacheBits);
        }

        public override void Clear()
        {
            base.Clear();
            // Empties the shared list for all users, not only this cache's user.
            ApplicationDbContext.UserTokenCacheList.Clear();
        }

        // Notification raised before ADAL accesses the cache.
        // This is your chance to update the in-memory copy from the list, if the in-memory version is stale
        void BeforeAccessNotification(TokenCacheNotificationArgs args)
        {
            if (Cache == null)
            {
                // first time access
                Cache = ApplicationDbContext.UserTokenCacheList.FirstOrDefault(c => c.webUserUniqueId == User);
            }
            else // check whether the cache entry has been 
            {   // modified after you last read this cache
                // With no entry left for this user, the in-memory copy is kept.
                if (ApplicationDbContext.UserTokenCacheList
                    .Where(e => e.webUserUniqueId == User)
                    .Select(e => new { lastWrite = e.LastWrite })
                    .FirstOrDefault()?.lastWrite > Cache.LastWrite)
                {
                    // re-read the latest version of the cache entry if it's stale
                    Cache = ApplicationDbContext.UserTokenCacheList
                        .FirstOrDefault(c => c.webUserUniqueId == User);
                }
            }
            this.Deserialize((Cache == null) ? null : Cache.cacheBits);
        }

        // Notification raised after ADAL accessed the cache.
        // If the HasStateChanged flag is set, ADAL changed the content of the cache
        void AfterAccessNotification(TokenCacheNotificationArgs args)
        {
            // if state changed
            if (this.HasStateChanged)
            {
                // A fresh object always has UserTokenCacheId 0, so the else branch never runs; the
                // user's earlier entry is removed first, so the list keeps one entry per user.
                ApplicationDbContext.UserTokenCacheList.RemoveAll(c => c.webUserUniqueId == User);
                Cache = new UserTokenCache
                {
                    webUserUniqueId = User,
                    cacheBits = this.Serialize(),
                    LastWrite = DateTime.Now
                };
                //  if the entry already has a value, remove it from the list
                if (Cache.UserTokenCacheId == 0)
                {
                    ApplicationDbContext.UserTokenCacheList.Add(Cache);
                }
                else
                {
                    ApplicationDbContext.UserTokenCacheList.Remove(Cache);
                    ApplicationDbContext.UserTokenCacheList.Add(Cache);

                }

                // Resetting the flag stops the same state from being stored again on the next
                // access.
                this.HasStateChanged = false;
            }
        }

        void BeforeWriteNotification(TokenCacheNotificationArgs args)
        {
        }
       
    }
}
