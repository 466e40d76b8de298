namespace AlneVia.Services
{
    /// <summary>
    /// One message of the conversation as it is sent to an AI service.
    /// </summary>
    public class MessageInfo
    {
        public string Role { get; set; } // user, assistant, system
        public string Content { get; set; }
    }
}
