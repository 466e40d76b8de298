namespace AlneVia.Models
{
    /// <summary>
    /// A text-to-speech voice. A struct, so a lookup that finds nothing gives a value whose
    /// VoiceId is null.
    /// </summary>
    public struct VoiceInfo
    {
        public string VoiceId { get; set; }
        public string Name { get; set; }
        public string Gender { get; set; }
        public string Image { get; set; }
    }
}
