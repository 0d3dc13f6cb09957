/*
 * Collects tracks in the order they are added and writes them as cue sheet text. Each track that
 * has a data file gets a FILE line first, then every track gets its TRACK line and its INDEX
 * lines, in the order they were added.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SF3Patcher
{
    public class CueSheet
    {
        /// <summary>
        /// Tracks are written in the order added; track numbers are neither checked nor sorted.
        /// </summary>
        readonly List<Track> tracks = new();

        public void AddTrack(Track track)
        {
            tracks.Add(track);
        }

        /// <summary>
        /// A track's FILE line is written only when it has a data file.
        /// </summary>
        public void SaveCue(string path)
        {
            StringBuilder text = new();
            foreach (Track track in tracks)
            {
                // A track without a data file is written under the last FILE line above it, since
                // a cue sheet places each track in the file named before it.
                if (track.DataFile != null)
                {
                    text.AppendLine($"FILE \"{track.DataFile.Name}\" {track.DataFile.Type}");
                }

                // MODE1_2048 is written MODE1/2048.
                text.AppendLine($"  TRACK {track.Number:00} {track.Type.ToString().Replace('_', '/')}");
                foreach ((int number, int minutes, int seconds, int frames) in track.Indexes)
                {
                    // Each field is padded to two digits, so 3 minutes, 5 seconds and 7 frames
                    // gives 03:05:07; values past 99 print in full.
                    text.AppendLine($"    INDEX {number:00} {minutes:00}:{seconds:00}:{frames:00}");
                }
            }

            File.WriteAllText(path, text.ToString());
        }
    }

    public class Track
    {
        internal readonly int Number;
        internal readonly DataType Type;
        /// <summary>
        /// Each tuple holds the index number, minutes, seconds and frames.
        /// </summary>
        internal readonly List<(int, int, int, int)> Indexes = new();

        public Track(int number, DataType type)
        {
            Number = number;
            Type = type;
        }

        public DataFile DataFile { get; set; }

        public void AddIndex(int number, int minutes, int seconds, int frames)
        {
            Indexes.Add((number, minutes, seconds, frames));
        }
    }

    public class DataFile
    {
        internal readonly string Name;
        internal readonly FileType Type;

        public DataFile(string name, FileType type)
        {
            Name = name;
            Type = type;
        }
    }
}
