/*
 * Maps a Google user location onto a local location, taking the country from the organization
 * account and blanking a city that reads "desk" in any letter case.
 */
using System;
using VNDBUtils;
using MqCenCore;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using MqUtilsNET;

namespace RecordImporter
{
    class GoogleLocation
    {
        public static LocationBase ConvertTo(UserLocation glocation, OrganizationAccount Organization)
        {
            LocationBase loc = new LocationBase();
            loc.Country = Organization.ResolveCountry();
            loc.City = glocation.Area;
            // ToLower makes the check case-insensitive, so "Desk" and "DESK" are also cleared.
            if (loc.City != null && loc.City.ToLower() == "desk") loc.City = "";
            loc.Building_School = glocation.BuildingId;
            loc.Floor = glocation.FloorName;
            loc.Room = glocation.FloorSection;
            loc.RoomSubLocation = glocation.DeskCode;
            return loc;
        }
    }
}
