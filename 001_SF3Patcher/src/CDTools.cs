// SKELETON: replaced by the disc helper
using System.Collections.Generic;
using System.IO;
using SF3Patcher.Views;
namespace SF3Patcher
{
    public static class CDTools
    {
        public static List<(DriveInfo, string, string)> GetDrives() => throw new System.NotImplementedException();
        public static bool VersionKnown(string product, string version) => throw new System.NotImplementedException();
        public static List<byte[]> GenerateISO(DriveInfo drive, bool bin, List<ListBoxModel> patches) => throw new System.NotImplementedException();
    }
    public class CDDrive
    {
        public static uint SectorToAddress(int sector) => throw new System.NotImplementedException();
    }
    public class CueSheet
    {
        public void AddTrack(Track track) { }
        public void SaveCue(string path) { }
    }
    public class Track
    {
        public Track(int number, DataType type) { }
        public DataFile DataFile { get; set; }
        public void AddIndex(int number, int minutes, int seconds, int frames) { }
    }
    public class DataFile
    {
        public DataFile(string name, FileType type) { }
    }
}
