/*
 * Answers GET api/Playlist with the shared Player.Current, which StreamingWorker hands to
 * Player.ChangeCurrent after each successful poll.
 */
using Microsoft.AspNetCore.Mvc;
using StreamingServer.Model;

namespace StreamingServer.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class Playlist : ControllerBase
    {
        [HttpGet]
        public Player Get()
        {
            return Model.Player.Current;
        }
    }
}
