/*
 * Immutable value type holding one set of conversion settings.
 */
namespace WaveSmith.Desktop;

internal readonly record struct ConvertSpec(string Format, int SampleRate, int Channels, int BitDepth, int Bitrate)
{
    /// <summary>
    /// Recomputed from Format on every read; nothing is cached.
    /// </summary>
    public string Ext => NativeTools.Ext(Format);
}
