/*
 * Plain property classes describing the JSON returned for a single listing: PdtResponse holds the
 * listing itself in data and related lookup records in metadata. Reading fills the graph from the
 * top down, from PdtData into its images, price, status, locations and parameters, and from
 * PdtMetadata into user records of type UserData, location trees and category panels. Every
 * value-type field is nullable, so a key missing from the JSON leaves null instead of 0 or false.
 * Fields typed object keep whatever the JSON holds, with no fixed shape. Property names follow the
 * JSON keys as spelled, mostly snake_case, with no renaming attributes in this file.
 */
using System;
using System.Collections.Generic;

#nullable disable

namespace ElmeMex
{
    //Extra Info
    public class PdtBig
    {
        /// <summary>
        /// The four size classes share this exact shape but are distinct types, so a value of one
        /// cannot be assigned to a property of another.
        /// </summary>
        public int? height { get; set; }
        public string url { get; set; }
        public int? width { get; set; }
    }

    public class PdtFull
    {
        public int? height { get; set; }
        public string url { get; set; }
        public int? width { get; set; }
    }

    public class PdtMedium
    {
        public int? height { get; set; }
        public string url { get; set; }
        public int? width { get; set; }
    }

    public class PdtSmall
    {
        public int? height { get; set; }
        public string url { get; set; }
        public int? width { get; set; }
    }

    public class PdtImage
    {
        /// <summary>
        /// Each size variant is its own nested object; a size missing from the JSON leaves its
        /// property null, so check it before reading url.
        /// </summary>
        public PdtBig big { get; set; }
        public string external_id { get; set; }
        public PdtFull full { get; set; }
        public int? height { get; set; }
        public string id { get; set; }
        public PdtMedium medium { get; set; }
        public PdtSmall small { get; set; }
        public string url { get; set; }
        public int? width { get; set; }
    }

    public class PdtCurrency
    {
        public string iso_4217 { get; set; }
        public string locale { get; set; }
        public string post { get; set; }
        public string pre { get; set; }
    }

    public class PdtValue
    {
        public PdtCurrency currency { get; set; }
        public string display { get; set; }
        /// <summary>
        /// The raw amount is a whole number kept beside the preformatted display text; a JSON
        /// number outside the int range cannot bind here.
        /// </summary>
        public int? raw { get; set; }
    }

    public class PdtPrice
    {
        public string key { get; set; }
        public string key_name { get; set; }
        public PdtValue value { get; set; }
    }

    public class PdtBadgesItem
    {
        public string name { get; set; }
        public bool? status { get; set; }
        public string type { get; set; }
    }

    public class PdtLocation
    {
        public string city_id { get; set; }
        public string district_id { get; set; }
        public double? lat { get; set; }
        public double? lon { get; set; }
        public string region_id { get; set; }
        public string subregion_id { get; set; }
    }

    public class PdtResponse
    {
        public PdtData data { get; set; }
        public PdtMetadata metadata { get; set; }
    }

    public class PdtData
    {
        public string id { get; set; }
        public string revision { get; set; }
        public bool? has_phone_param { get; set; }
        public DateTime? created_at { get; set; }
        public DateTime? created_at_first { get; set; }
        /// <summary>
        /// Fields typed object receive the JSON value untyped, so callers must inspect the runtime
        /// type before use; republish_date is not parsed as a date, unlike the DateTime? fields
        /// around it.
        /// </summary>
        public object republish_date { get; set; }
        public DateTime? valid_to { get; set; }
        public string title { get; set; }
        public string location_source { get; set; }
        public string description { get; set; }
        public string category_id { get; set; }
        public PdtFavorites favorites { get; set; }
        public PdtStatus status { get; set; }
        /// <summary>
        /// An absent key leaves this list null rather than empty, and the same holds for images and
        /// parameters.
        /// </summary>
        public List<PdtLocation> locations { get; set; }
        public List<PdtImage> images { get; set; }
        public string user_id { get; set; }
        public PdtPrice price { get; set; }
        public List<PdtParameter> parameters { get; set; }
        public object views { get; set; }
        public object replies { get; set; }
        public object calls { get; set; }
        public PdtMonetizationInfo monetization_info { get; set; }
        public object inspection_info { get; set; }
        public object main_info { get; set; }
        public object partner_id { get; set; }
        public object martner_code { get; set; }
        public DateTime? display_date { get; set; }
        public object inspection_details { get; set; }
        public object value_added_services { get; set; }
        public object reserve { get; set; }
        public object internal_id { get; set; }
    }

    public class PdtFavorites
    {
        public int? count { get; set; }
        public string count_label { get; set; }
        public string count_label_next { get; set; }
        public string count_label_prev { get; set; }
    }

    public class PdtStatus
    {
        public bool? allow_deactivate { get; set; }
        public bool? allow_edit { get; set; }
        public object ban_reason_id { get; set; }
        public string display { get; set; }
        public PdtFlags flags { get; set; }
        public object link { get; set; }
        public object message { get; set; }
        public string status_value { get; set; }
        public string translated_display { get; set; }
    }

    public class PdtFlags
    {
        public bool? hot { get; set; }
        /// <summary>
        /// Capitalized because new is a C# keyword; a lowercase JSON key reaches it only when the
        /// serializer matches names without regard to case.
        /// </summary>
        public bool? New { get; set; }
    }

    public class PdtMonetizationInfo
    {
        /// <summary>
        /// These names are PascalCase, unlike the snake_case fields of PdtData, so they bind to
        /// keys spelled that way or to any casing under case-insensitive matching.
        /// </summary>
        public int? AdId { get; set; }
        public bool? AutoBoostAtAdApplied { get; set; }
        public int? CategoryId { get; set; }
    }

    public class PdtMetadata
    {
        /// <summary>
        /// The dictionary is keyed by the member names of the JSON object, and each value is a full
        /// UserData from the user response model.
        /// </summary>
        public Dictionary<string, UserData> users { get; set; }
        public List<PdtLocationInfo> locations { get; set; }
        public PdtCategory category { get; set; }
        public object update { get; set; }
        public object dentMap { get; set; }
    }

    public class PdtCategory
    {
        public List<string> panels { get; set; }
        /// <summary>
        /// Entries stay untyped objects because no shape is declared for them.
        /// </summary>
        public List<object> main_parameters { get; set; }
    }

    public class PdtParameter
    {
        public string type { get; set; }
        public string key { get; set; }
        public string key_name { get; set; }
        public string value { get; set; }
        public string value_name { get; set; }
        public string formatted_value { get; set; }
    }

    public class PdtAddressComponent
    {
        public int? id { get; set; }
        public double? latitude { get; set; }
        public double? longitude { get; set; }
        public string name { get; set; }
        public int? order { get; set; }
        public string type { get; set; }
    }

    public class PdtTreeItem
    {
        /// <summary>
        /// Components arrive in JSON order; each carries its own order number, and nothing here
        /// sorts by it.
        /// </summary>
        public List<PdtAddressComponent> addressComponents { get; set; }
        public int? id { get; set; }
        public double? latitude { get; set; }
        public double? longitude { get; set; }
        public string name { get; set; }
        /// <summary>
        /// parentId is a string while id is an int?, so linking a child to its parent needs a
        /// conversion between the two.
        /// </summary>
        public string parentId { get; set; }
        public string type { get; set; }
    }

    public class PdtLocationInfo
    {
        public double? lat { get; set; }
        public double? lon { get; set; }
        /// <summary>
        /// Per-location coordinates come with a tree of items, each of which points to its parent
        /// through parentId.
        /// </summary>
        public List<PdtTreeItem> tree { get; set; }
    }

}
