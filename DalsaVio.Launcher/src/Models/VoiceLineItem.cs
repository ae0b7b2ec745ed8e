/*
 * Holds a voice clip path. FileName and DisplayName are derived from FilePath on every read, so
 * they follow later changes to the path.
 */
using System.IO;

namespace DalsaVio.Launcher.Models;

public class VoiceLineItem
{
    public string FilePath { get; set; } = "";
    public string FileName => Path.GetFileName(FilePath);
    public string DisplayName => Path.GetFileNameWithoutExtension(FilePath);

    public VoiceLineItem() { }
    public VoiceLineItem(string filePath)
    {
        FilePath = filePath;
    }
}
