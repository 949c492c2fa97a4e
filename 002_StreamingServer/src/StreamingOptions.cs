/*
 * Holds the setup endpoint URL and the sucursal id posted to it on each poll.
 */
namespace StreamingServer
{
    public class StreamingOptions
    {
        public string Endpoint { get; set; }
        public int Sucursal { get; set; }
    }
}
