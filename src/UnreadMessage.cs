namespace EfSignalRClient
{
    public class UnreadMessage
    {
        public string Id { get; set; } = "";
        public string Content { get; set; } = "";
        public string Sender { get; set; } = "";
    }
}
