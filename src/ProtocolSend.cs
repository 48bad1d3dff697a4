/*
 * Outgoing stanza shapes for the same JSON-and-XML mapping: properties named with @ become
 * attributes, #text becomes an element's text, and other properties become child elements. The
 * login types cover the opening element, authentication with a mechanism and a text payload, an
 * element with a resume attribute, and binding a resource inside an element carrying type and id.
 * The message types for text, image, location and voice share the to, from, type, id, body,
 * markable and extras layout and differ only in their media child. Unlike the received types, none
 * of the message types declares an @xmlns attribute.
 */
using Newtonsoft.Json;

#nullable disable

namespace ElmeMex
{
    public class OlxCoIdLoginOpen
    {
        /// <summary>
        /// These are the attributes of the opening element, including its namespace; each value is
        /// written as given, so it must be set before serializing.
        /// </summary>
        [JsonProperty("@version")]
        public string version { get; set; }

        [JsonProperty("@lang")]
        public string lang { get; set; }

        [JsonProperty("@to")]
        public string to { get; set; }

        [JsonProperty("@xmlns")]
        public string xmlns { get; set; }
    }


    public class OlxCoIdLogin
    {
        [JsonProperty("@mechanism")]
        public string mechanism { get; set; }

        /// <summary>
        /// #text makes this string the element's text content rather than an attribute or child,
        /// and the mechanism attribute sits beside it on the same element.
        /// </summary>
        [JsonProperty("#text")]
        public string text { get; set; }
    }

    public class OlxCoIdSession
    {
        /// <summary>
        /// No attribute mappings are declared here, so these two properties serialize under their
        /// plain names.
        /// </summary>
        public string ct { get; set; }
        public string user { get; set; }
    }

    /// <summary>
    /// A plain id and name pair with no XML attribute mappings.
    /// </summary>
    public class OlxCoIdUser
    {
        public string id { get; set; }
        public string name { get; set; }
    }

    public class OlxCoIdLoginEnable
    {
        [JsonProperty("@resume")]
        public string resume { get; set; }
    }


    /// <summary>
    /// type and id are attributes, while bind becomes a child element holding a resource child with
    /// the string as its text.
    /// </summary>
    public class OlxCoIdJabberResource
    {
        [JsonProperty("@type")]
        public string type { get; set; }

        [JsonProperty("@id")]
        public string id { get; set; }
        public OlxCoIdJabberResourceBind bind { get; set; }
    }

    public class OlxCoIdJabberResourceBind
    {
        public string resource { get; set; }
    }

    public class SendText
    {
        [JsonProperty("@to")]
        public string to { get; set; }

        [JsonProperty("@from")]
        public string from { get; set; }

        [JsonProperty("@type")]
        public string type { get; set; }

        [JsonProperty("@id")]
        public string id { get; set; }
        public string body { get; set; }
        /// <summary>
        /// markable and text are typed object, so whatever value is assigned is written as is;
        /// these classes give those elements no fields of their own.
        /// </summary>
        public object markable { get; set; }
        public SendTextExtras extras { get; set; }

        public object text { get; set; }
    }

    public class SendTextExtras
    {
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

        /// <summary>
        /// actionId and interventionId appear only on text extras; the image, location and voice
        /// extras declare the other seven attributes without them.
        /// </summary>
        [JsonProperty("@actionId")]
        public string actionId { get; set; }

        [JsonProperty("@interventionId")]
        public string interventionId { get; set; }

    }


    public class SendImage
    {
        [JsonProperty("@to")]
        public string to { get; set; }

        [JsonProperty("@from")]
        public string from { get; set; }

        [JsonProperty("@type")]
        public string type { get; set; }

        [JsonProperty("@id")]
        public string id { get; set; }
        public string body { get; set; }
        public object markable { get; set; }
        public SendImageExtras extras { get; set; }
        /// <summary>
        /// The image child carries url and thumb as attributes, both plain strings supplied by the
        /// caller.
        /// </summary>
        public SendImageImage image { get; set; }
    }

    public class SendImageExtras
    {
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

    public class SendImageImage
    {
        [JsonProperty("@url")]
        public string url { get; set; }

        [JsonProperty("@thumb")]
        public string thumb { get; set; }
    }

    public class SendLocation
    {
        [JsonProperty("@to")]
        public string to { get; set; }

        [JsonProperty("@from")]
        public string from { get; set; }

        [JsonProperty("@type")]
        public string type { get; set; }

        [JsonProperty("@id")]
        public string id { get; set; }
        public string body { get; set; }
        public object markable { get; set; }
        public SendLocationExtras extras { get; set; }
        public SendLocationLocation location { get; set; }
    }

    public class SendLocationExtras
    {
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

    public class SendLocationLocation
    {
        /// <summary>
        /// Coordinates are strings, so the caller decides their formatting; converting with a
        /// culture that uses a comma as the decimal separator would put a comma in the attribute.
        /// </summary>
        [JsonProperty("@lat")]
        public string lat { get; set; }

        [JsonProperty("@lon")]
        public string lon { get; set; }
    }

    public class SendVoice
    {
        [JsonProperty("@to")]
        public string to { get; set; }

        [JsonProperty("@from")]
        public string from { get; set; }

        [JsonProperty("@type")]
        public string type { get; set; }

        [JsonProperty("@id")]
        public string id { get; set; }
        public string body { get; set; }
        public object markable { get; set; }
        public SendVoiceExtras extras { get; set; }
        public SendVoiceVoice voice { get; set; }
    }

    public class SendVoiceExtras
    {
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

    public class SendVoiceVoice
    {
        /// <summary>
        /// Only url is declared; unlike the received voice element, there is no duration attribute.
        /// </summary>
        [JsonProperty("@url")]
        public string url { get; set; }
    }
}
