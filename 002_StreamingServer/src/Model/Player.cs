/*
 * Player holds two playback durations and a growing playlist of media entries, each classed as
 * video, image or web by its file extension. One process-wide current player lives in a static
 * field, read through Current and replaced through ChangeCurrent. Equality is by value: both
 * durations plus the playlist compared entry by entry in order, with a hash built from the same
 * values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace StreamingServer.Model
{
    public class Player : IEquatable<Player>
    {
        public static readonly string ContentFolder = "wwwstreaming";

        /// <summary>
        /// Stays null until ChangeCurrent is first called.
        /// </summary>
        private static Player _current;

        public static Player Current => _current;

        public static void ChangeCurrent(Player current) => _current = current;

        public Player(int tiempoReproduccion, int tiempoReproduccionIframe)
        {
            TiempoReproduccion = tiempoReproduccion;
            TiempoReproduccionIframe = tiempoReproduccionIframe;
            Playlist = Enumerable.Empty<SourceMultimedia>();
        }

        public int TiempoReproduccion { get; }

        public int TiempoReproduccionIframe { get; }

        public IEnumerable<SourceMultimedia> Playlist { get; private set; }

        public void Add(string path)
        {
            // The extension test is case-sensitive, so "clip.MP4" falls through to Web.
            var mediaType = path.EndsWith(".mp4") || path.EndsWith(".avi")
                ? MediaType.Video
                : path.EndsWith(".jpg") || path.EndsWith(".jpeg") || path.EndsWith(".gif") || path.EndsWith(".png")
                    ? MediaType.Image
                    : MediaType.Web;
            if (mediaType == MediaType.Video || mediaType == MediaType.Image)
            {
                var uri = new Uri(path);
                path = ContentFolder + uri.LocalPath;
            }
            var sourceMultimedia = new SourceMultimedia(path, mediaType);
            // Playlist is reassigned to a new appended sequence rather than changed in place.
            Playlist = Playlist.Append(sourceMultimedia);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Player);
        }

        public bool Equals(Player other)
        {
            return other != null &&
                   TiempoReproduccion == other.TiempoReproduccion &&
                   TiempoReproduccionIframe == other.TiempoReproduccionIframe &&
                   Playlist.SequenceEqual(other.Playlist);
        }

        public override int GetHashCode()
        {
            // Entry hashes are folded in order, so two playlists with the same entries in a
            // different order hash differently, which matches SequenceEqual in Equals.
            return HashCode.Combine(TiempoReproduccion, TiempoReproduccionIframe, Playlist.Aggregate(0, HashCode.Combine));
        }

        public static bool operator ==(Player left, Player right)
        {
            // The default comparer treats two nulls as equal and a single null as unequal before
            // calling Equals(Player).
            return EqualityComparer<Player>.Default.Equals(left, right);
        }

        public static bool operator !=(Player left, Player right)
        {
            return !(left == right);
        }

        public enum MediaType
        {
            Web,
            Image,
            Video
        }

        public class SourceMultimedia : IEquatable<SourceMultimedia>
        {
            public SourceMultimedia(string source, MediaType type)
            {
                Source = source ?? throw new ArgumentNullException(nameof(source));
                Type = type;
            }

            public string Source { get; }

            public MediaType Type { get; }

            public override bool Equals(object obj)
            {
                return Equals(obj as SourceMultimedia);
            }

            public bool Equals(SourceMultimedia other)
            {
                return other != null &&
                       Source == other.Source &&
                       Type == other.Type;
            }

            public override int GetHashCode()
            {
                return HashCode.Combine(Source, Type);
            }
        }
    }
}
