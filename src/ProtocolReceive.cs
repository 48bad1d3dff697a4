/*
 * Binding classes for incoming chat stanzas after XML has been converted to JSON in the
 * Newtonsoft.Json style, where attribute names carry an @ prefix and child elements appear as
 * plain properties. There are two root shapes. ReceiveFromMe is a wrapper whose sent, forwarded
 * and message children lead to the actual message. ReceiveFromElse is a message at top level with
 * an extra actionable element. Inside a message, the child elements that are present (text, voice,
 * image, location) indicate the content, body carries the text and extras carries listing and
 * sender identifiers, all attributes being read as strings.
 */
using Newtonsoft.Json;

#nullable disable

namespace ElmeMex
{
    /// FROM ME
    public class ReceiveFromMe
    {
        /// <summary>
        /// These are the outer attributes of the wrapper; the payload sits three levels down at
        /// sent.forwarded.message, and any level is null if its element is missing.
        /// </summary>
        [JsonProperty("@xmlns")]
        public string xmlns { get; set; }

        [JsonProperty("@to")]
        public string to { get; set; }

        [JsonProperty("@from")]
        public string from { get; set; }

        [JsonProperty("@type")]
        public string type { get; set; }

        /// <summary>
        /// sent and then forwarded each add only their own namespace attribute; their role is to
        /// nest the message one level deeper.
        /// </summary>
        public ReceiveFromMeSent sent { get; set; }
    }

    public class ReceiveFromMeSent
    {
        [JsonProperty("@xmlns")]
        public string xmlns { get; set; }
        public ReceiveFromMeForwarded forwarded { get; set; }
    }

    public class ReceiveFromMeForwarded
    {
        [JsonProperty("@xmlns")]
        public string xmlns { get; set; }
        public ReceiveFromMeMessage message { get; set; }
    }

    /// FROM Me and Else
    public class ReceiveFromMeMessage
    {
        /// <summary>
        /// xml:lang keeps its prefix in the JSON key, so the colon must appear in the name string
        /// even though the C# property drops it.
        /// </summary>
        [JsonProperty("@xml:lang")]
        public string xmllang { get; set; }

        [JsonProperty("@to")]
        public string to { get; set; }

        [JsonProperty("@from")]
        public string from { get; set; }

        [JsonProperty("@type")]
        public string type { get; set; }

        [JsonProperty("@id")]
        public string id { get; set; }

        [JsonProperty("@xmlns")]
        public string xmlns { get; set; }
        /// <summary>
        /// Child elements are null when absent; markable and text carry only a namespace, so their
        /// presence, not their content, is the information.
        /// </summary>
        public ReceiveFromMeMarkable markable { get; set; }
        public ReceiveFromMeExtras extras { get; set; }
        public ReceiveFromMeText text { get; set; }
        public ReceiveFromMeVoice voice { get; set; }
        public ReceiveFromMeImage image { get; set; }
        public ReceiveFromMeLocation location { get; set; }
        /// <summary>
        /// body maps a child element's text straight to a string and has no attributes of its own.
        /// </summary>
        public string body { get; set; }
    }

    public class ReceiveFromMeVoice
    {
        [JsonProperty("@xmlns")]
        public string xmlns { get; set; }

        [JsonProperty("@url")]
        public string url { get; set; }

        /// <summary>
        /// duration is kept as the raw attribute string and must be parsed before any arithmetic.
        /// </summary>
        [JsonProperty("@duration")]
        public string duration { get; set; }
    }

    public class ReceiveFromMeImage
    {
        [JsonProperty("@xmlns")]
        public string xmlns { get; set; }

        [JsonProperty("@url")]
        public string url { get; set; }

        [JsonProperty("@thumb")]
        public string thumb { get; set; }
    }

    public class ReceiveFromMeLocation
    {
        [JsonProperty("@xmlns")]
        public string xmlns { get; set; }

        /// <summary>
        /// Coordinates stay strings exactly as they appear in the attribute, so converting them to
        /// numbers needs culture-invariant parsing to read the decimal point correctly.
        /// </summary>
        [JsonProperty("@lat")]
        public string lat { get; set; }

        [JsonProperty("@lon")]
        public string lon { get; set; }
    }

    public class ReceiveFromMeMarkable
    {
        [JsonProperty("@xmlns")]
        public string xmlns { get; set; }
    }

    public class ReceiveFromMeExtras
    {
        [JsonProperty("@xmlns")]
        public string xmlns { get; set; }

        /// <summary>
        /// Listing and sender identifiers travel as attributes on the extras element, all as
        /// strings even where they look numeric.
        /// </summary>
        [JsonProperty("@itemId")]
        public string itemId { get; set; }

        [JsonProperty("@categoryId")]
        public string categoryId { get; set; }

        [JsonProperty("@countryId")]
        public string countryId { get; set; }

        [JsonProperty("@senderType")]
        public string senderType { get; set; }

        [JsonProperty("@sellerId")]
        public string sellerId { get; set; }

        [JsonProperty("@creation_source")]
        public string creation_source { get; set; }

        [JsonProperty("@app_key")]
        public string app_key { get; set; }
    }
    /// <summary>
    /// Empty apart from its namespace; the message text itself is in body on the parent.
    /// </summary>
    public class ReceiveFromMeText
    {
        [JsonProperty("@xmlns")]
        public string xmlns { get; set; }

    }

    /// FROM Else
    public class ReceiveFromElse
    {
        [JsonProperty("@xmlns")]
        public string xmlns { get; set; }

        [JsonProperty("@xml:lang")]
        public string xmllang { get; set; }

        [JsonProperty("@to")]
        public string to { get; set; }

        [JsonProperty("@from")]
        public string from { get; set; }

        [JsonProperty("@type")]
        public string type { get; set; }

        [JsonProperty("@id")]
        public string id { get; set; }
        /// <summary>
        /// This has the same child layout as the forwarded message plus actionable, but the types
        /// are separate classes, so code handling both directions needs a mapping to share logic.
        /// </summary>
        public ReceiveFromElseMarkable markable { get; set; }
        public ReceiveFromElseExtras extras { get; set; }
        public ReceiveFromElseText text { get; set; }
        public ReceiveFromElseVoice voice { get; set; }
        public ReceiveFromElseImage image { get; set; }
        public ReceiveFromElseLocation location { get; set; }
        public ReceiveFromElseActionable actionable { get; set; }
        public string body { get; set; }
    }

    public class ReceiveFromElseVoice
    {
        [JsonProperty("@xmlns")]
        public string xmlns { get; set; }

        [JsonProperty("@url")]
        public string url { get; set; }

        [JsonProperty("@duration")]
        public string duration { get; set; }
    }

    /// <summary>
    /// Offer attributes are all strings; offer_status and buyer_offer are not parsed into enums or
    /// numbers here.
    /// </summary>
    public class ReceiveFromElseActionable
    {
        [JsonProperty("@xmlns")]
        public string xmlns { get; set; }

        [JsonProperty("@subType")]
        public string subType { get; set; }

        [JsonProperty("@offer_id")]
        public string offer_id { get; set; }

        [JsonProperty("@buyer_offer")]
        public string buyer_offer { get; set; }

        [JsonProperty("@offer_status")]
        public string offer_status { get; set; }

        [JsonProperty("@offer_category")]
        public string offer_category { get; set; }
    }

    public class ReceiveFromElseImage
    {
        [JsonProperty("@xmlns")]
        public string xmlns { get; set; }

        [JsonProperty("@url")]
        public string url { get; set; }

        [JsonProperty("@thumb")]
        public string thumb { get; set; }
    }

    public class ReceiveFromElseLocation
    {
        [JsonProperty("@xmlns")]
        public string xmlns { get; set; }

        [JsonProperty("@lat")]
        public string lat { get; set; }

        [JsonProperty("@lon")]
        public string lon { get; set; }
    }

    public class ReceiveFromElseMarkable
    {
        [JsonProperty("@xmlns")]
        public string xmlns { get; set; }
    }

    public class ReceiveFromElseExtras
    {
        [JsonProperty("@xmlns")]
        public string xmlns { get; set; }

        [JsonProperty("@itemId")]
        public string itemId { get; set; }

        [JsonProperty("@categoryId")]
        public string categoryId { get; set; }

        [JsonProperty("@countryId")]
        public string countryId { get; set; }

        [JsonProperty("@senderType")]
        public string senderType { get; set; }

        /// <summary>
        /// messageType exists only on this side; the extras received through the wrapper do not
        /// declare it, so a binder that ignores unknown members drops that attribute there.
        /// </summary>
        [JsonProperty("@messageType")]
        public string messageType { get; set; }

        [JsonProperty("@sellerId")]
        public string sellerId { get; set; }

        [JsonProperty("@creation_source")]
        public string creation_source { get; set; }

        [JsonProperty("@app_key")]
        public string app_key { get; set; }
    }

    public class ReceiveFromElseText
    {
        [JsonProperty("@xmlns")]
        public string xmlns { get; set; }

    }
}
