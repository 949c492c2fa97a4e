/*
 * Holds one media entry from the setup response. Two properties bind to snake_case JSON names, and
 * Orden and Visible stay as text.
 */
using System.Text.Json.Serialization;

namespace StreamingServer.Model
{
    public class Fichero
    {
        [JsonPropertyName("contenido_id")]
        public string ContenidoId { get; set; }
        [JsonPropertyName("url_contenido")]
        public string UrlContenido { get; set; }
        public string Orden { get; set; }
        public string Visible { get; set; }
    }
}
