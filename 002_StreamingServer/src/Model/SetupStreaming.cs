/*
 * Holds the setup endpoint's response body, read case-insensitively by StreamingWorker, with
 * Ficheros listing every media entry.
 */
namespace StreamingServer.Model
{
    public class SetupStreaming
    {
        public int Result { get; set; }
        public int TiempoReproduccion { get; set; }
        public int TiempoReproduccionIframe { get; set; }
        public Fichero[] Ficheros { get; set; }
    }
}
