/*
 * Maps a small JSON record of five string fields to and from a class. Both directions share one
 * settings object, which turns off metadata handling and date parsing, so date text keeps its
 * exact written form.
 */
namespace JalvaLin
{
    using Newtonsoft.Json;
    using System;

    public class BarCodeDto
    {
        [JsonProperty("docno")]
        public string Docno { get; set; }

        [JsonProperty("useorgnam")]
        public string Useorgnam { get; set; }

        [JsonProperty("date")]
        public string Date { get; set; }

        [JsonProperty("customformatheadertext")]
        public string Customformatheadertext { get; set; }

        [JsonProperty("textAlign")]
        public string TextAlign { get; set; }

        public static BarCodeDto FromJson(string json) => JsonConvert.DeserializeObject<BarCodeDto>(json, Converter.Settings);
    }

    public static class Serialize
    {
        public static string ToJson(this BarCodeDto self) => JsonConvert.SerializeObject(self, Converter.Settings);
    }

    internal static class Converter
    {
        /// <summary>
        /// DateParseHandling.None stops date-like text from being converted to a DateTime before it
        /// reaches the string Date property.
        /// </summary>
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
            Converters =
            {
                new Newtonsoft.Json.Converters.IsoDateTimeConverter { DateTimeStyles = System.Globalization.DateTimeStyles.AssumeUniversal }
            },
        };
    }
}
