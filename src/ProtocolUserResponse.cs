/*
 * User profile records as returned by a user lookup, with UserResponse wrapping UserData and a
 * metadata object whose update field stays untyped. UserData is also the value type of the users
 * dictionary in listing metadata, so a change here affects both responses.
 */
using System;
using System.Collections.Generic;

#nullable disable

namespace ElmeMex
{
    public class UserBadge
    {
        public string name { get; set; }
        public bool? status { get; set; }
        public string type { get; set; }
    }

    public class UserImage
    {
        public string externalId { get; set; }
        public int? height { get; set; }
        public string id { get; set; }
        public string url { get; set; }
        public int? width { get; set; }
        /// <summary>
        /// The four sizes share one UserImageSize class, unlike listing images, which declare a
        /// class per size; externalId is camelCase here, whereas the listing image uses
        /// external_id.
        /// </summary>
        public UserImageSize medium { get; set; }
        public UserImageSize background { get; set; }
        public UserImageSize small { get; set; }
        public UserImageSize big { get; set; }
    }

    public class UserLocation
    {
        public string city_id { get; set; }
        public string district_id { get; set; }
        public double? lat { get; set; }
        public double? lon { get; set; }
        public string region_id { get; set; }
        public string subregion_id { get; set; }
    }

    public class UserData
    {
        public string about { get; set; }
        public bool? anonymous { get; set; }
        public string avatar_id { get; set; }
        /// <summary>
        /// Lists are null when their key is absent, and the nullable flags stay null rather than
        /// false.
        /// </summary>
        public List<UserBadge> badges { get; set; }
        public DateTime? created_at { get; set; }
        public bool? has_phone { get; set; }
        public string id { get; set; }
        public List<UserImage> images { get; set; }
        public bool? is_banned { get; set; }
        public bool? is_business { get; set; }
        public bool? is_phone_visible { get; set; }
        public string lang { get; set; }
        public List<UserLocation> locations { get; set; }
        public string name { get; set; }
        public bool? name_provided { get; set; }
        /// <summary>
        /// phone is left untyped, so the JSON value comes through without a fixed shape and callers
        /// must check its runtime type.
        /// </summary>
        public object phone { get; set; }
        public string verification_status { get; set; }
    }

    public class UserImageSize
    {
        public int? height { get; set; }
        public string url { get; set; }
        public int? width { get; set; }
    }

    public class UserMetadata
    {
        public object update { get; set; }
    }

    public class UserResponse
    {
        public UserData data { get; set; }
        public UserMetadata metadata { get; set; }
    }
}
