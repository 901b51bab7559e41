/*
 * Records audio from one WASAPI endpoint, or from two at once, into per-device float WAV files,
 * then turns the finished take into one output file. Start opens a Slot per device, and OnData
 * converts each packet to float, keeps at most two channels, updates a decaying meter and appends
 * to that slot's writer while the state is recording. Stop waits for the captures to signal
 * stopped and closes the writers. FinishLocked then mixes the two files, resamples the single one,
 * or keeps it as is. Slots, state and error are shared across threads and accessed under _gate.
 */
using System.Text.Json.Nodes;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace WaveSmith.Desktop;

/// <summary>Input recorder over WASAPI (NAudio). Supports microphone/line-in capture, WASAPI loopback of the
/// active render device (what's playing through the speakers), or a "Both" mode that records mic from one
/// device and loopback from another simultaneously and blends them into one track — the combination needed to
/// capture a game together with Discord audio without the Stereo Mix route.</summary>
internal sealed class WasapiRecorder : IDisposable
{
    /// <summary>
    /// Per-device state for one take: endpoint, capture, writer and a file in its own folder, plus
    /// the meters that OnData updates; Stopped is reset when the slot opens and set when the
    /// capture reports stopped or the slot is torn down.
    /// </summary>
    private sealed class Slot
    {
        public MMDevice? Device;
        public WasapiCapture? Capture;
        public WaveFileWriter? Writer;
        public string Path = "";
        public string Kind = "capture"; // capture | loopback
        public string Name = "";
        public int SampleRate = 48000;
        /// <summary>
        /// Holds the written channel count (at most 2), not the device's, so dividing samples by it
        /// gives frames that match the file.
        /// </summary>
        public int Channels = 2;
        public float Peak;
        public long Frames;
        public bool GotData;
        public DateTime StartedUtc;
        /// <summary>
        /// Starts set, so waiting on a slot that never opened does not block.
        /// </summary>
        public readonly ManualResetEventSlim Stopped = new(initialState: true);
    }

    private readonly string _recDir;
    /// <summary>
    /// Called by Stop with the final WAV path; the string it returns goes back to the caller as the
    /// take's token.
    /// </summary>
    private readonly Func<string, string> _registerFile;
    private readonly object _gate = new();

    /// <summary>
    /// _a is the primary device and _b the optional second one; both are null whenever the recorder
    /// is idle.
    /// </summary>
    private Slot? _a;
    private Slot? _b;
    private string _state = "idle"; // idle | recording | stopping | error
    private string _layout = "mix"; // mix | split
    /// <summary>
    /// Zero means keep the capture rate; Start maps anything other than 44100, 48000 or 96000 to
    /// zero.
    /// </summary>
    private int _targetRate;
    private readonly ManualResetEventSlim _stoppedA = new(initialState: true);
    private readonly ManualResetEventSlim _stoppedB = new(initialState: true);
    private string? _error;

    public WasapiRecorder(string dataDir, Func<string, string> registerFile)
    {
        // Each take later gets a GUID-named subfolder under this directory.
        _recDir = Path.Combine(dataDir, "recordings");
        Directory.CreateDirectory(_recDir);
        _registerFile = registerFile;
    }

    // ---------------- devices ----------------

    public JsonArray ListDevices()
    {
        var arr = new JsonArray();
        using var en = new MMDeviceEnumerator();
        // Render endpoints are listed with kind "loopback" because loopback records what a render
        // device plays.
        Add(en, DataFlow.Capture, "capture", arr);
        Add(en, DataFlow.Render, "loopback", arr);
        return arr;
    }

    private static void Add(MMDeviceEnumerator en, DataFlow flow, string kind, JsonArray arr)
    {
        string? defId = null;
        // With no default endpoint the call throws; swallowing it leaves defId null, so no entry
        // is marked default.
        try { using var d = en.GetDefaultAudioEndpoint(flow, Role.Console); defId = d.ID; } catch { /* none */ }
        foreach (var d in en.EnumerateAudioEndPoints(flow, DeviceState.Active))
        {
            try
            {
                arr.Add(new JsonObject
                {
                    ["id"] = d.ID,
                    ["name"] = d.FriendlyName,
                    ["kind"] = kind,
                    ["isDefault"] = defId is not null && string.Equals(d.ID, defId, StringComparison.OrdinalIgnoreCase),
                });
            }
            finally { d.Dispose(); }
        }
    }

    // ---------------- lifecycle ----------------

    public JsonObject Start(string deviceId, string kind, string mixDeviceId, string layout, int targetRate)
    {
        // A new take is refused while recording or stopping; an idle or error recorder is torn
        // down with deletion, which removes any leftover take folders.
        lock (_gate)
        {
            if (_state is "recording" or "stopping") throw new InvalidOperationException("rec-busy");
            TearDownLocked(cancel: true);
        }

        // Any kind other than "loopback" (case-insensitive) becomes "capture", and any layout
        // other than "split" becomes "mix".
        kind = string.Equals(kind, "loopback", StringComparison.OrdinalIgnoreCase) ? "loopback" : "capture";
        layout = string.Equals(layout, "split", StringComparison.OrdinalIgnoreCase) ? "split" : "mix";
        _layout = layout;
        // For example, a request for 22050 becomes 0, so the take keeps the device rate.
        _targetRate = targetRate is 44100 or 48000 or 96000 ? targetRate : 0;
        _error = null;

        var a = OpenSlot(deviceId, kind);
        Slot? b = null;
        if (!string.IsNullOrWhiteSpace(mixDeviceId))
        {
            try
            {
                // The second device gets the opposite kind: a loopback primary pairs with a
                // capture secondary and vice versa.
                var bKind = string.Equals(kind, "loopback", StringComparison.OrdinalIgnoreCase) ? "capture" : "loopback";
                b = OpenSlot(mixDeviceId, bKind);
            }
            catch
            {
                // If the second device fails to open, the first slot's capture, writer and folder
                // are released before rethrowing.
                TearDownSlot(a, cancel: true);
                throw;
            }
        }

        lock (_gate)
        {
            // Slots are published before StartRecording because OnData drops every packet unless
            // the state is recording and the slot still has its writer.
            _a = a;
            _b = b;
            _state = "recording"; // gate the DataAvailable writes before the first sample can land
        }

        try
        {
            // If a starts and b then fails, the catch below stops and tears down both.
            a.Capture!.StartRecording();
            b?.Capture!.StartRecording();
        }
        catch
        {
            lock (_gate)
            {
                // After teardown this is idle — do NOT fall through to _state=recording; that would let
                // OnData write through a disposed writer while _a/_b are null.
                TearDownLocked(cancel: true);
            }
            throw;
        }
        return Status();
    }

    private Slot OpenSlot(string deviceId, string kind)
    {
        MMDevice device;
        using (var en = new MMDeviceEnumerator())
        {
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                // An empty id selects the console default of the flow that matches the kind.
                var flow = kind == "loopback" ? DataFlow.Render : DataFlow.Capture;
                device = en.GetDefaultAudioEndpoint(flow, Role.Console);
            }
            else
            {
                device = en.GetDevice(deviceId);
            }
        }

        // A loopback capture is built on a render device; shared mode lets it run alongside other
        // audio clients.
        var capture = kind == "loopback" ? new WasapiLoopbackCapture(device) : new WasapiCapture(device);
        capture.ShareMode = AudioClientShareMode.Shared;
        var fmt = capture.WaveFormat;

        var dir = Path.Combine(_recDir, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "capture.wav");
        // For example, a 6-channel device writes 2 channels and a mono device writes 1; Math.Max
        // keeps a zero channel count at 1.
        var capChannels = Math.Max(1, fmt.Channels);
        var writeChannels = Math.Min(2, capChannels);
        // The file is always IEEE float because OnData converts every packet to float before
        // writing.
        var writer = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(fmt.SampleRate, writeChannels));

        var slot = new Slot
        {
            Device = device,
            Capture = capture,
            Writer = writer,
            Path = path,
            Kind = kind,
            Name = device.FriendlyName,
            SampleRate = Math.Max(1, fmt.SampleRate),
            Channels = writeChannels,
            StartedUtc = DateTime.UtcNow,
        };
        // Reset so that Stop's Wait blocks until RecordingStopped fires or the slot is torn down.
        slot.Stopped.Reset();
        // The lambda captures this slot, so each packet is written to the writer of the device it
        // came from.
        capture.DataAvailable += (_, e) => OnData(slot, e);
        capture.RecordingStopped += (_, e) =>
        {
            // A capture failure records its message and moves a recording state to error; Stopped
            // is set either way, so Stop does not sit out its timeout.
            if (e.Exception is not null) lock (_gate) { _error = e.Exception.Message; if (_state == "recording") _state = "error"; }
            slot.Stopped.Set();
        };
        return slot;
    }

    public JsonObject Status()
    {
        lock (_gate)
        {
            var a = _a;
            var b = _b;
            // While recording, elapsed is wall-clock time since slot a started; afterwards it is
            // written frames over rate, e.g. 96000 frames at 48000 Hz gives 2.0 s.
            var elapsed = a is not null && _state == "recording"
                ? (DateTime.UtcNow - a.StartedUtc).TotalSeconds
                : a is not null ? a.Frames / (double)Math.Max(1, a.SampleRate) : 0;
            var peak = Math.Max(a?.Peak ?? 0, b?.Peak ?? 0);
            // Loopback slots that never see a packet are the silent-mixer giveaway.
            var silent = _state == "recording" && (
                (a is { Kind: "loopback", GotData: false, StartedUtc: { } aStarted } && (DateTime.UtcNow - aStarted).TotalSeconds > 1.2) ||
                (b is { Kind: "loopback", GotData: false, StartedUtc: { } bStarted } && (DateTime.UtcNow - bStarted).TotalSeconds > 1.2));
            // With a second slot, kind reads "mix" and the name joins both device names with " +
            // ".
            return new JsonObject
            {
                ["state"] = _state,
                ["kind"] = b is not null ? "mix" : a?.Kind ?? "",
                ["name"] = (b is not null ? $"{a?.Name} + {b.Name}" : a?.Name) ?? "",
                ["peak"] = Math.Round(peak, 4),
                ["micPeak"] = Math.Round(SlotPeak(a, "capture"), 4),
                ["loopPeak"] = Math.Round(SlotPeak(a, "loopback") + SlotPeak(b, "loopback") > 0f ? Math.Max(SlotPeak(a, "loopback"), SlotPeak(b, "loopback")) : 0f, 4),
                ["elapsed"] = Math.Round(Math.Max(0, elapsed), 2),
                ["sampleRate"] = a?.SampleRate ?? 0,
                ["channels"] = a?.Channels ?? 0,
                ["mixed"] = b is not null,
                ["layout"] = _layout,
                ["silent"] = silent,
                ["error"] = _error,
            };
        }
    }

    /// <summary>
    /// Keeps the mic and loopback meters apart whichever slot holds which kind.
    /// </summary>
    private static float SlotPeak(Slot? slot, string kind)
        => slot is not null && slot.Kind == kind ? slot.Peak : 0f;

    /// <summary>Signal the capture(s) to finish without blocking the caller.</summary>
    public void RequestStop()
    {
        Slot? a, b;
        lock (_gate)
        {
            // Only acts while recording; switching to stopping first makes OnData drop any packets
            // that arrive after this.
            if (_state != "recording") return;
            _state = "stopping";
            a = _a;
            b = _b;
        }
        // The stop calls run outside the lock, while the RecordingStopped handler and OnData take
        // _gate themselves.
        try { a?.Capture?.StopRecording(); } catch { }
        try { b?.Capture?.StopRecording(); } catch { }
    }

    public JsonObject Stop()
    {
        Slot? a, b;
        lock (_gate)
        {
            // Stopping is accepted too, so a Stop after RequestStop still finishes the take.
            if (_state is not ("recording" or "stopping")) throw new InvalidOperationException("rec-idle");
            a = _a;
            b = _b;
        }
        RequestStop();
        // Waits up to 8 seconds for slot a; if there is no slot or the wait times out, everything
        // is torn down, the files are deleted and rec-timeout is thrown.
        if (a is null || !a.Stopped.Wait(8000))
        {
            lock (_gate) TearDownLocked(cancel: true);
            throw new InvalidOperationException("rec-timeout");
        }
        // The result of b's wait is not checked; finishing proceeds either way.
        b?.Stopped.Wait(8000);

        string path;
        string kind;
        lock (_gate)
        {
            // Writers are closed before FinishLocked reads the files back, because disposing a
            // WaveFileWriter completes the WAV header lengths.
            FinalizeSlot(_a);
            FinalizeSlot(_b);
            // Kind is read here because FinishLocked clears _a and _b.
            kind = _b is not null ? "mix" : _a?.Kind ?? "capture";
            path = FinishLocked();
        }

        // Registering and pruning run outside the lock, after the recorder is already idle.
        var token = _registerFile(path);
        Prune();
        // Duration and format are read from the final file, so they reflect any mixing or
        // resampling.
        using var reader = new AudioFileReader(path);
        return new JsonObject
        {
            ["token"] = token,
            ["path"] = path,
            ["name"] = "recording.wav",
            ["duration"] = Math.Round(reader.TotalTime.TotalSeconds, 2),
            ["sampleRate"] = reader.WaveFormat.SampleRate,
            ["channels"] = reader.WaveFormat.Channels,
            ["kind"] = kind,
        };
    }

    /// <summary>Validates the take, mixes the two slots or resamples as requested into a fresh float WAV, and
    /// leaves the recorder idle. Runs under the gate so a second click cannot replace the writer under us.</summary>
    private string FinishLocked()
    {
        var a = _a ?? throw new InvalidOperationException("rec-empty");
        var b = _b;
        // Under one twentieth of a second counts as too short, e.g. 2399 frames at 48000 Hz
        // against a threshold of 2400.
        var tooShort = a.Frames < Math.Max(1, a.SampleRate / 20);
        // Silent only when neither slot ever crossed OnData's level threshold.
        var silent = !a.GotData && b?.GotData != true;
        // Paths and settings are copied first because TearDownLocked nulls the slots and resets
        // the state.
        var pathA = a.Path;
        var pathB = b?.Path;
        var layout = _layout;
        var targetRate = _targetRate;
        var aKind = a.Kind;
        // No deletion here, so the slot files stay on disk to be read below.
        TearDownLocked(cancel: false);

        if (tooShort || string.IsNullOrWhiteSpace(pathA) || !File.Exists(pathA) || new FileInfo(pathA).Length < 64)
        {
            TryDeleteDir(pathA);
            TryDeleteDir(pathB);
            // rec-silent is reported only for a loopback primary that saw no signal; every other
            // failure is rec-empty.
            throw new InvalidOperationException(aKind == "loopback" && silent ? "rec-silent" : "rec-empty");
        }

        string path;
        // Mixing needs the second file to exist; otherwise the take falls back to slot a's file
        // alone.
        if (b is not null && !string.IsNullOrWhiteSpace(pathB) && File.Exists(pathB))
        {
            path = MixFiles(pathA, pathB, layout, targetRate);
            TryDeleteDir(pathA);
            TryDeleteDir(pathB);
        }
        else if (targetRate > 0)
        {
            path = ResampleFile(pathA, targetRate);
            // ResampleFile returns the input path when the rates already match, so the folder is
            // deleted only when a new file was written.
            if (!string.Equals(path, pathA, StringComparison.OrdinalIgnoreCase)) TryDeleteDir(pathA);
        }
        else
        {
            path = pathA;
        }
        return path;
    }

    public void Cancel()
    {
        // Tears down and deletes files whatever the current state.
        lock (_gate) TearDownLocked(cancel: true);
        _a?.Stopped.Set();
        _b?.Stopped.Set();
    }

    // ---------------- internals ----------------

    private void OnData(Slot slot, WaveInEventArgs e)
    {
        // Empty packets are ignored before taking the lock.
        if (e.BytesRecorded <= 0) return;
        WaveFormat fmt;
        WaveFileWriter? writer;
        // The first lock only snapshots format and writer, so float conversion and peak scanning
        // run without holding _gate.
        lock (_gate)
        {
            if (_state != "recording" || slot.Capture is null || slot.Writer is null) return;
            fmt = slot.Capture.WaveFormat;
            writer = slot.Writer;
        }

        float[] samples;
        // A packet that fails to convert is dropped rather than stopping the capture.
        try { samples = ToFloat(e.Buffer, e.BytesRecorded, fmt); }
        catch { return; }
        if (samples.Length == 0) return;

        var outCh = Math.Min(2, Math.Max(1, fmt.Channels));
        // For example, a 6-channel packet keeps only channels 0 and 1, and a mono packet stays
        // mono.
        if (fmt.Channels != outCh) samples = Downmix(samples, fmt.Channels, outCh);

        // Peak is the largest absolute sample in the packet.
        float peak = 0f;
        for (var i = 0; i < samples.Length; i++)
        {
            var s = samples[i];
            if (s < 0) s = -s;
            if (s > peak) peak = s;
        }

        lock (_gate)
        {
            // Rechecked because a stop or teardown between the two locks may have closed or
            // replaced the writer.
            if (_state != "recording" || slot.Writer != writer) return;
            writer.WriteSamples(samples, 0, samples.Length);
            // For example, 960 stereo samples add 480 frames.
            slot.Frames += samples.Length / Math.Max(1, slot.Channels);
            // The 0.0003 threshold keeps packets of near-silence from counting as real data.
            slot.GotData = slot.GotData || peak > 0.0003f;
            // The meter decays by 0.72 per packet unless a louder peak arrives, e.g. 0.5 followed
            // by a silent packet reads 0.36.
            slot.Peak = Math.Max(peak, slot.Peak * 0.72f);
        }
    }

    private static void FinalizeSlot(Slot? slot)
    {
        if (slot is null) return;
        try { slot.Writer?.Flush(); } catch { }
        try { slot.Writer?.Dispose(); } catch { }
        // Nulling the writer makes OnData reject later packets and makes a second finalize a
        // no-op.
        slot.Writer = null;
    }

    /// <summary>
    /// Callers hold _gate; this always ends idle with both slots cleared.
    /// </summary>
    private void TearDownLocked(bool cancel)
    {
        TearDownSlot(_a, cancel);
        TearDownSlot(_b, cancel);
        _a = null;
        _b = null;
        _state = "idle";
        _stoppedA.Set();
        _stoppedB.Set();
    }

    private static void TearDownSlot(Slot? slot, bool cancel)
    {
        if (slot is null) return;
        var cap = slot.Capture;
        // Capture is nulled before stopping so OnData's check fails for packets still in flight.
        slot.Capture = null;
        if (cap is not null)
        {
            try { cap.StopRecording(); } catch { }
            try { cap.Dispose(); } catch { }
        }
        FinalizeSlot(slot);
        try { slot.Device?.Dispose(); } catch { }
        slot.Device = null;
        // Only a cancel deletes the slot's folder; a normal finish keeps it for FinishLocked.
        if (cancel) TryDeleteDir(slot.Path);
        // Releases anyone waiting in Stop.
        slot.Stopped.Set();
    }

    /// <summary>
    /// Deletes the whole folder that holds the file, since each take file sits in its own GUID
    /// folder.
    /// </summary>
    private static void TryDeleteDir(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        }
        catch { }
    }

    private string MixFiles(string pathA, string pathB, string layout, int targetRate)
    {
        using var ra = new AudioFileReader(pathA);
        using var rb = new AudioFileReader(pathB);
        // Without a target, the higher rate wins, e.g. 44100 and 48000 give 48000 and the 44100
        // source is resampled up.
        var rate = targetRate > 0 ? targetRate : Math.Max(ra.WaveFormat.SampleRate, rb.WaveFormat.SampleRate);
        var (aSamples, aFrames, aCh) = ReadAll(ra, rate);
        var (bSamples, bFrames, bCh) = ReadAll(rb, rate);
        // The shorter source is padded with silence, because Sample returns 0 past its last frame.
        var frames = Math.Max(aFrames, bFrames);
        var split = layout == "split";
        var outCh = 2; // honest stereo: Discord on one side, game on the other
        var dst = new float[frames * outCh];
        for (var i = 0; i < frames; i++)
        {
            var a0 = Sample(aSamples, aFrames, aCh, i, 0);
            // For a mono source the second channel index clamps to 0, so a1 equals a0.
            var a1 = Sample(aSamples, aFrames, aCh, i, Math.Min(1, aCh - 1));
            var b0 = Sample(bSamples, bFrames, bCh, i, 0);
            var b1 = Sample(bSamples, bFrames, bCh, i, Math.Min(1, bCh - 1));
            if (split)
            {
                // Split puts the first channel of slot a on the left and the first channel of slot
                // b on the right.
                dst[i * 2] = Clamp(a0);       // mic/loopback in left
                dst[i * 2 + 1] = Clamp(b0);   // other source right
            }
            else
            {
                // Mix sums the two sources per channel and clamps the sum to the range -1 to 1.
                dst[i * 2] = Clamp(a0 + b0);
                dst[i * 2 + 1] = Clamp(a1 + b1);
            }
        }
        var path = Path.Combine(_recDir, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        var file = Path.Combine(path, "capture.wav");
        WriteFloatWav(file, dst, rate, outCh);
        return file;
    }

    private string ResampleFile(string path, int targetRate)
    {
        using var reader = new AudioFileReader(path);
        if (reader.WaveFormat.SampleRate == targetRate) return path;
        // The resampled output keeps the reader's channel count capped at 2.
        var (samples, frames, ch) = ReadAll(reader, targetRate);
        var dir = Path.Combine(_recDir, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, "capture.wav");
        WriteFloatWav(file, samples, targetRate, ch);
        return file;
    }

    private static (float[] Samples, int Frames, int Channels) ReadAll(AudioFileReader r, int targetRate)
    {
        var ch = Math.Min(2, Math.Max(1, r.WaveFormat.Channels));
        var srcRate = Math.Max(1, r.WaveFormat.SampleRate);
        // The frame count is estimated from the reader's byte length and block alignment; a
        // shorter read trims it below.
        var totalFrames = (int)r.Length / Math.Max(1, r.WaveFormat.BlockAlign);
        var raw = new float[totalFrames * r.WaveFormat.Channels];
        var got = r.Read(raw, 0, raw.Length);
        if (got < raw.Length) Array.Resize(ref raw, Math.Max(0, got));
        totalFrames = raw.Length / Math.Max(1, r.WaveFormat.Channels);
        if (r.WaveFormat.Channels != ch) raw = Downmix(raw, r.WaveFormat.Channels, ch);
        // A source with no frames, e.g. a loopback that got no packets, stays empty at any rate.
        if (srcRate == targetRate || totalFrames == 0) return (raw, totalFrames, ch);

        // For example, 1000 frames from 44100 to 48000 Hz gives round(1088.4) = 1088 output
        // frames.
        var outFrames = Math.Max(1, (int)Math.Round(totalFrames * (targetRate / (double)srcRate)));
        var dst = new float[outFrames * ch];
        for (var i = 0; i < outFrames; i++)
        {
            // Linear interpolation between neighbouring source frames, e.g. output frame 1 reads
            // source position 0.91875.
            var srcPos = i * (srcRate / (double)targetRate);
            var i0 = (int)srcPos;
            var frac = (float)(srcPos - i0);
            // The right neighbour clamps to the last frame, so the final output frames repeat the
            // last sample.
            var i1 = Math.Min(totalFrames - 1, i0 + 1);
            if (i0 >= totalFrames) i0 = totalFrames - 1;
            if (i0 < 0) i0 = 0;
            for (var c = 0; c < ch; c++)
            {
                var a = raw[i0 * ch + c];
                var b = raw[i1 * ch + c];
                dst[i * ch + c] = a + ((b - a) * frac);
            }
        }
        return (dst, outFrames, ch);
    }

    private static float Sample(float[] data, int frames, int ch, int i, int c)
    {
        // Frames or channels out of range read as silence, and the channel index clamps to the
        // last channel.
        if (i < 0 || i >= frames || data.Length == 0) return 0f;
        var idx = i * ch + Math.Min(c, ch - 1);
        return idx < 0 || idx >= data.Length ? 0f : data[idx];
    }

    private static float Clamp(float s) => s > 1f ? 1f : s < -1f ? -1f : s;

    private static void WriteFloatWav(string path, float[] interleaved, int sr, int ch)
    {
        using var w = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(sr, ch));
        w.WriteSamples(interleaved, 0, interleaved.Length);
    }

    private static float[] Downmix(float[] interleaved, int inCh, int outCh)
    {
        // Invalid channel counts, or fewer samples than one frame, give an empty result.
        if (inCh <= 0 || outCh <= 0 || interleaved.Length < inCh) return Array.Empty<float>();
        if (inCh == outCh) return interleaved;
        var frames = interleaved.Length / inCh;
        var dst = new float[frames * outCh];
        for (var i = 0; i < frames; i++)
        {
            // Mono output averages all input channels; stereo output takes the first two channels
            // and duplicates a mono input.
            if (outCh == 1)
            {
                var sum = 0f;
                for (var c = 0; c < inCh; c++) sum += interleaved[i * inCh + c];
                dst[i] = sum / inCh;
            }
            else
            {
                dst[i * 2] = interleaved[i * inCh];
                dst[i * 2 + 1] = inCh > 1 ? interleaved[i * inCh + 1] : interleaved[i * inCh];
            }
        }
        return dst;
    }

    private static float[] ToFloat(byte[] buffer, int bytes, WaveFormat format)
    {
        // Wrap the raw packet so whatever format was received converts to float samples,
        // for capture *and* loopback.
        using var ms = new MemoryStream(buffer, 0, bytes, writable: false, publiclyVisible: true);
        using var raw = new RawSourceWaveStream(ms, format);
        var provider = raw.ToSampleProvider();
        // Capacity is frames times channels, e.g. 3840 bytes at block align 8 in stereo gives 480
        // frames and 960 floats.
        var floats = new float[(bytes / Math.Max(1, format.BlockAlign)) * Math.Max(1, format.Channels)];
        var read = provider.Read(floats, 0, floats.Length);
        // A short read is trimmed so that callers only see converted samples.
        if (read == floats.Length) return floats;
        if (read <= 0) return Array.Empty<float>();
        var trimmed = new float[read];
        Array.Copy(floats, trimmed, read);
        return trimmed;
    }

    private void Prune()
    {
        try
        {
            // Keeps the 24 most recently created take folders, the one just finished among them,
            // and deletes the rest.
            var dirs = new DirectoryInfo(_recDir).GetDirectories().OrderByDescending(d => d.CreationTimeUtc).ToArray();
            foreach (var d in dirs.Skip(24)) { try { d.Delete(true); } catch { } }
        }
        catch { }
    }

    /// <summary>
    /// Disposing cancels any take in progress and deletes its files.
    /// </summary>
    public void Dispose() => Cancel();
}
