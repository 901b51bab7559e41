namespace WaveSmith.Desktop;

/// <summary>One format the program writes: its id, file extension, dialog label, ffmpeg muxer and codec.</summary>
internal sealed record AudioFormat(string Id, string Ext, string Label, string Muxer, string Codec)
{
    public string Filter => Label + "|*." + Ext;
}

/// <summary>The formats the program opens and writes, and the dialog filters built from them.</summary>
internal static class AudioFormats
{
    private static readonly AudioFormat Wav = new("wav", "wav", "WAV audio", "wav", "pcm_s16le");
    private static readonly AudioFormat Mp3 = new("mp3", "mp3", "MP3 audio", "mp3", "libmp3lame");
    private static readonly AudioFormat Flac = new("flac", "flac", "FLAC audio", "flac", "flac");
    private static readonly AudioFormat Ogg = new("ogg", "ogg", "Ogg Vorbis audio", "ogg", "libvorbis");
    private static readonly AudioFormat M4a = new("m4a", "m4a", "M4A (AAC) audio", "ipod", "aac");

    /// <summary>The WAV family, each written as .wav, and the compressed formats.</summary>
    public static readonly AudioFormat[] All =
    [
        Wav,
        new("wavalaw", "wav", "WAV A-law", "wav", "pcm_alaw"),
        new("wavulaw", "wav", "WAV u-law", "wav", "pcm_mulaw"),
        new("wavima", "wav", "WAV IMA ADPCM", "wav", "adpcm_ima_wav"),
        new("wavms", "wav", "WAV Microsoft ADPCM", "wav", "adpcm_ms"),
        new("g726", "wav", "WAV G.726", "wav", "g726"),
        Mp3, Flac, Ogg, M4a,
    ];

    /// <summary>The export dialog's list, in filter order.</summary>
    public static readonly AudioFormat[] Export = [Wav, Mp3, Flac, Ogg, M4a];

    private static readonly string[] OpenExtensions =
    [
        "wav", "mp3", "flac", "ogg", "oga", "opus", "m4a", "aac", "wma", "aif", "aiff",
        "mp4", "m4v", "mkv", "webm", "mov", "avi", "wmv", "flv",
    ];

    /// <summary>The format with that id; an unknown one is refused.</summary>
    public static AudioFormat Get(string format) =>
        All.FirstOrDefault(f => f.Id.Equals((format ?? "").Trim().TrimStart('.'), StringComparison.OrdinalIgnoreCase))
        ?? throw new InvalidOperationException("Unsupported format: " + format);

    public static string OpenFilter(string brandName) =>
        "Audio and video|" + string.Join(";", OpenExtensions.Select(e => "*." + e)) +
        "|" + brandName + " Project|*.wsmith|Session|*.amss|All files|*.*";

    /// <summary>The export formats, then the project and session entries right after them.</summary>
    public static string AllSaveFilter() =>
        string.Join("|", Export.Select(f => f.Filter)) +
        "|" + BrandConfiguration.Current.Name + " Project|*.wsmith|Session|*.amss";

    /// <summary>The export format at a 1-based filter index.</summary>
    public static string IdFromFilterIndex(int index) => Export[index - 1].Id;

    /// <summary>The export format written with that extension, or the extension itself.</summary>
    public static string IdFromExt(string ext)
    {
        var clean = (ext ?? "").TrimStart('.').ToLowerInvariant();
        return Export.FirstOrDefault(f => f.Ext == clean)?.Id ?? clean;
    }

    /// <summary>
    /// ffmpeg's output options for a spec. A number of 0 keeps the source's: for plain WAV that is
    /// the source's PCM codec when WAV can hold it. G.726 is always 8000 Hz mono.
    /// </summary>
    public static List<string> EncodeArgs(ConvertSpec spec, string sourceCodec)
    {
        var format = Get(spec.Format);
        var args = new List<string> { "-c:a", format == Wav ? PcmCodec(spec.BitDepth, sourceCodec) : format.Codec };
        if (format.Id == "g726")
            args.AddRange(["-ar", "8000", "-ac", "1"]);
        else
        {
            if (spec.SampleRate > 0) args.AddRange(["-ar", spec.SampleRate.ToString()]);
            if (spec.Channels > 0) args.AddRange(["-ac", spec.Channels.ToString()]);
        }
        if (format == Flac && spec.BitDepth > 0) args.AddRange(["-sample_fmt", spec.BitDepth > 16 ? "s32" : "s16"]);
        if (spec.Bitrate > 0 && (format == Mp3 || format == Ogg || format == M4a)) args.AddRange(["-b:a", spec.Bitrate + "k"]);
        args.AddRange(["-f", format.Muxer]);
        return args;
    }

    private static string PcmCodec(int bitDepth, string sourceCodec) => bitDepth switch
    {
        8 => "pcm_u8",
        16 => "pcm_s16le",
        24 => "pcm_s24le",
        32 => "pcm_f32le",
        _ => sourceCodec is "pcm_u8" or "pcm_s16le" or "pcm_s24le" or "pcm_s32le" or "pcm_f32le" or "pcm_f64le"
            ? sourceCodec : Wav.Codec,
    };
}
