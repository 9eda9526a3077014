using System.Collections.Concurrent;
using System.Security.Cryptography;
using Dallavel.Core;
using Dallavel.Core.Logic;
using Dallavel.Transcription;

namespace Dallavel.Application;

/// <summary>
/// Manages local ASR models stored in Library/models.
///
/// Downloads go through <see cref="ModelDownloader"/>. Sources are tried mirror-or-primary per
/// preference, with the other as a fallback, and a network stall is bounded by a timeout.
/// Finished files are checked against their size and SHA-256 before being trusted. Partial
/// files live as <c>{name}.part</c>, where a restart can resume them.
///
/// Two engines share the folder: <c>whisper</c> holds one <c>ggml-*.bin</c> (PathIn).
/// <c>qwen3-asr</c> is a folder of its own holding every file the model needs (PathIn).
/// </summary>
public sealed class WhisperModelManager
{
    public const string HuggingFace = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main";

    // Same ggml weights mirrored in China.
    public const string HfMirrorCn = "https://hf-mirror.com/ggerganov/whisper.cpp/resolve/main";

    public const string WhisperEngine = "whisper";
    public const string Qwen3AsrEngine = "qwen3-asr";
    public const string GpuFormatSuffix = "-gguf";

    private const string Qwen06 = "csukuangfj2/sherpa-onnx-qwen3-asr-0.6B-int8-2026-03-25/resolve/main";
    private const string QwenModelScope = "https://modelscope.cn/models/zengshuishui/Qwen3-ASR-onnx/resolve/master";

    private readonly string _modelsDir;
    private readonly Func<bool> _useMirror;
    private readonly Func<bool> _allowNetwork;
    private readonly Action<string> _log;
    private readonly ModelDownloader _downloader;

    /// <summary>Qwen3-ASR tokenizer, fetched alongside the ONNX weights. It lives under these
    /// exact names in every repository below.</summary>
    private static readonly (string Path, long Bytes, string Sha256)[] QwenTokenizer =
    [
        ("tokenizer/merges.txt", 1671853L, "8831e4f1a044471340f7c0a83d7bd71306a5b867e95fd870f74d0c5308a904d5"),
        ("tokenizer/tokenizer_config.json", 12487L, "4942d005604266809309cabc9f4e9cb89ce855d59b14681fdc0e1cc62ea26c4c"),
        ("tokenizer/vocab.json", 2776833L, "ca10d7e9fb3ed18575dd1e277a2579c16d108e32f27439684afa0e10b1440910"),
    ];

    // Sizes and SHA-256 hashes are recorded per file.
    private static readonly Spec[] Known =
    [
        Whisper("tiny", 77691713, "be07e048e1e599ad46341c8d2a135645097a538221678b7acdd1b1919c6e1b21"),
        Whisper("base", 147951465, "60ed5bc3dd14eea856493d334349b405782ddcaf0028d4b5df4088345fba2efe"),
        Whisper("small", 487601967, "1be3a9b2063867b937e64e2ec7483364a79917e157fa98c5d94b5c1fffea987b"),
        Whisper("medium", 1533763059, "6c14d5adee5f86394037b4e4e8b59f1673b6cee10e3cf0b11bbdbee79c156208"),
        Whisper("large-v3", 3095033483, "64d182b440b98d5203c4f9bd541544d84c605196c4f7b845dfa11fb23594d1e2"),
        Qwen("qwen3-asr-0.6b",
            file => (
                $"https://huggingface.co/{Qwen06}/{file}",
                $"https://hf-mirror.com/{Qwen06}/{file}"),
            ("conv_frontend.onnx", 44148281L, "d22dc4423e0940e49884e903d2ea2f7e5567c14fc1aed97e4e26d6b8f208ef9e"),
            ("encoder.int8.onnx", 182491662L, "60748d3e6744a57c9c91e1b17424a6c2990567e8adceb0783940c03ed98fa9d9"),
            ("decoder.int8.onnx", 755914231L, "4f6885be5959ae26af3089d38ee7972c5fafbeeb1cf8d5e76eab6d8b61ca5771")),

        // On ModelScope the tokenizer sits at the repository root and the 1.7B weights under
        // model_1.7B/; both sources use the same URL.
        Qwen("qwen3-asr-1.7b",
            file =>
            {
                string url = file.StartsWith("tokenizer/")
                    ? $"{QwenModelScope}/{file}"
                    : $"{QwenModelScope}/model_1.7B/{file}";
                // Both entries are equal, so SourcesOf collapses them to a single source and this
                // model has no fallback.
                return (url, url);
            },
            ("conv_frontend.onnx", 48080441L, "fa894a4ba53da6a4238f2a6ca0b09362e505d39cecbd646051b033e2e8d7e2fb"),
            ("encoder.int8.onnx", 314222162L, "436fbd910a0c8914851e5ac1354e807be9f283d08a5da728adaa609731c41469"),
            ("decoder.int8.onnx", 2037458645L, "c43c853fa6e97d08365cb8a5502b360b595cd43c00dc60e4d8ca7cc18cad460b")),

        // Qwen3-ASR for the GPU build (Dallavel.Transcription.TranscribeCpp).
        //
        // One GGUF per size at Q8_0. The file is named after the repository minus "-gguf".
        QwenGguf("qwen3-asr-0.6b", "Qwen3-ASR-0.6B-gguf", 850423456L,
            "f081b2d5e23bd669d92cc331d722a8a0681943b8e6f34b48996fd5c319b5acd8"),
        QwenGguf("qwen3-asr-1.7b", "Qwen3-ASR-1.7B-gguf", 2185030624L,
            "9a0d81792dfea2d5f278b8a63deb3ea6e02139ce42c2301f32ea19c4f77526b7"),
    ];

    /// <summary>
    /// GPU formats are left out. They are reached through GpuFormatOf and reported under their
    /// plain model.
    /// </summary>
    public static IReadOnlyList<string> ModelNames { get; } =
        Array.AsReadOnly(Known.Where(k => k.FormatOf == null).Select(k => k.Name).ToArray());

    /// <summary>Every file of every model, flattened.</summary>
    public static IReadOnlyList<(string Model, ModelFile File)> CatalogFiles { get; } =
        Known.SelectMany(k => k.Files.Select(f => (k.Name, f))).ToArray();

    /// <summary>Verification hashes the whole file and can take seconds for hundreds of megabytes.
    /// A cached result is reused only while both size and modification time match.</summary>
    private static readonly ConcurrentDictionary<string, (long Length, long WriteTicks)> VerifiedFiles =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>One catalogued model. Adding one to Known is what puts a row in the picker.</summary>
    private sealed record Spec(string Name, string Engine, ModelFile[] Files, string? FormatOf = null)
    {
        // Total size of all the model's files.
        public long Bytes { get; } = Files.Sum(f => f.Bytes);
    }

    private static Spec Whisper(string name, long bytes, string hash) => new(name, WhisperEngine,
        [new ModelFile($"ggml-{name}.bin", bytes, hash,
            Url: $"{HuggingFace}/ggml-{name}.bin",
            MirrorUrl: $"{HfMirrorCn}/ggml-{name}.bin")]);

    // weightSources maps a file name to its Url and MirrorUrl, which differ per repository.
    private static Spec Qwen(string name,
        Func<string, (string Url, string MirrorUrl)> weightSources,
        params (string Path, long Bytes, string Sha256)[] weights) => new(name, Qwen3AsrEngine,
        weights.Concat(QwenTokenizer).Select(f =>
        {
            // Tokenizer paths go through weightSources too. Every RelativePath is prefixed with
            // the model name, so each Qwen model keeps its own tokenizer copy.
            var (url, mirror) = weightSources(f.Path);
            return new ModelFile($"{name}/{f.Path}", f.Bytes, f.Sha256, url, mirror);
        }).ToArray());

    /// <summary>A GGUF is a single file at Q8_0, with its recorded size and hash.</summary>
    private static Spec QwenGguf(string model, string repository, long bytes, string hash)
    {
        // "Qwen3-ASR-0.6B-gguf" drops its 5-character suffix and becomes the file
        // "Qwen3-ASR-0.6B-Q8_0.gguf". It is stored in the same qwen3-asr-0.6b folder as the ONNX
        // files.
        string file = repository[..^GpuFormatSuffix.Length] + "-Q8_0.gguf";
        string path = $"handy-computer/{repository}/resolve/main/{file}";
        return new Spec(model + GpuFormatSuffix, Qwen3AsrEngine,
            [new ModelFile($"{model}/{file}", bytes, hash,
                Url: $"https://huggingface.co/{path}",
                MirrorUrl: $"https://hf-mirror.com/{path}")],
            FormatOf: model);
    }

    private static Spec? Find(string name) => Known.FirstOrDefault(k => k.Name == name);

    /// <summary>The GPU-format name of <paramref name="model"/>, or null when the model has no
    /// GPU format.</summary>
    public static string? GpuFormatOf(string model) => Find(model + GpuFormatSuffix)?.Name;

    /// <summary>The declared size of a model, or 0 for a model this build does not know.</summary>
    public static long BytesOf(string name) => Find(name)?.Bytes ?? 0;

    /// <summary>
    /// Throws for a name not in the catalogue. For a multi-file model this is only the first file's
    /// hash.
    /// </summary>
    public static string HashOf(string model) =>
        Known.First(k => k.Name == model).Files[0].Hash;

    /// <summary>Which engine a model name belongs to.</summary>
    public static string EngineOf(string model) => Known.FirstOrDefault(k => k.Name == model)?.Engine ?? WhisperEngine;

    /// <summary>
    /// Other non-empty names get a capitalised first letter, so "small" becomes "Whisper Small". An
    /// empty name comes back unchanged.
    /// </summary>
    public static string DisplayNameOf(string model) => model switch
    {
        "qwen3-asr-0.6b" or "qwen3-asr-0.6b-gguf" => "Qwen3-ASR 0.6B",
        "qwen3-asr-1.7b" or "qwen3-asr-1.7b-gguf" => "Qwen3-ASR 1.7B",
        "large-v3" => "Whisper Large v3",
        { Length: > 0 } m => $"Whisper {char.ToUpperInvariant(m[0])}{m[1..]}",
        _ => model,
    };

    /// <summary>Models directory under the default library.</summary>
    public static string DefaultDirectory => Path.Combine(AppPaths.DefaultLibraryRoot, "models");

    /// <summary>Where a model lives inside a given models directory.</summary>
    public static string PathIn(string modelsDirectory, string model)
    {
        Spec? spec = Find(model);
        // A GPU format resolves to its single .gguf file, not to the model folder.
        if (spec?.FormatOf != null)
            return Path.Combine(modelsDirectory, spec.Files[0].RelativePath.Replace('/', Path.DirectorySeparatorChar));
        // Names outside the catalogue fall back to the Whisper file naming through EngineOf.
        return EngineOf(model) == WhisperEngine
            ? Path.Combine(modelsDirectory, "ggml-" + model + ".bin")
            : Path.Combine(modelsDirectory, model); // whole folder
    }

    public static bool HasFiles(string modelsDirectory, string name)
    {
        Spec? spec = Find(name);
        // Only sizes are compared here, never hashes. An unknown name counts as absent.
        return spec != null && spec.Files.All(f =>
        {
            var fi = new FileInfo(Path.Combine(modelsDirectory, f.RelativePath));
            return fi.Exists && fi.Length == f.Bytes;
        });
    }

    /// <summary>Whether the model is on disk in either its plain or its GPU format.</summary>
    public static bool IsPresent(string modelsDirectory, string model)
    {
        if (HasFiles(modelsDirectory, model)) return true;
        string? gpu = GpuFormatOf(model);
        return gpu != null && HasFiles(modelsDirectory, gpu);
    }

    /// <summary>The stored model name and path to load: the GPU format when it is on disk and
    /// either preferred or the only copy present, otherwise the plain model.</summary>
    public static (string Model, string Path) Resolve(string modelsDirectory, string model, bool preferGpu)
    {
        string? gpu = GpuFormatOf(model);
        // Without preferGpu, the GPU format is used only when the plain model is incomplete. When
        // neither is on disk, the plain path comes back even though nothing is there.
        if (gpu != null && HasFiles(modelsDirectory, gpu) && (preferGpu || !HasFiles(modelsDirectory, model)))
            return (gpu, PathIn(modelsDirectory, gpu));
        return (model, PathIn(modelsDirectory, model));
    }

    /// <summary>Whether this machine should use the GPU format of <paramref name="model"/>.</summary>
    public static bool WantsGpuFormat(string model)
    {
        string? gpu = GpuFormatOf(model);
        // The size passed is the GGUF's, for example 850,423,456 bytes for qwen3-asr-0.6b.
        return gpu != null && TranscribeCpp.IsInstalled && GpuAcceleration.CanRun(BytesOf(gpu));
    }

    public static (string Model, string Path) ResolveForThisMachine(string modelsDirectory, string model) =>
        Resolve(modelsDirectory, model, WantsGpuFormat(model));

    public WhisperModelManager(
        string? modelsDir = null, Func<bool>? useMirror = null, Action<string>? log = null,
        HttpClient? http = null, Func<bool>? allowNetwork = null, TimeSpan? stallTimeout = null)
    {
        _modelsDir = modelsDir ?? DefaultDirectory;
        _useMirror = useMirror ?? (() => false);
        _allowNetwork = allowNetwork ?? (() => true);
        _log = log ?? (_ => { });
        // HttpClient's default 100-second timeout would end multi-gigabyte transfers. With an
        // infinite timeout, stalls are left to the stallTimeout handed to ModelDownloader.
        _downloader = new ModelDownloader(
            http ?? new HttpClient { Timeout = Timeout.InfiniteTimeSpan },
            _allowNetwork, _log, stallTimeout, null);
    }

    /// <summary>Source order: the mirror first when preferred, otherwise the primary host first;
    /// duplicates removed.</summary>
    public static IReadOnlyList<string> SourcesOf(ModelFile file, bool mirrorFirst) =>
        (mirrorFirst ? new[] { file.MirrorUrl, file.Url } : new[] { file.Url, file.MirrorUrl }).Select(Hosted).Distinct().ToArray();

    /// <summary>The URL on the host DownloadSources.Host names for its prefix (the mirror, or Hugging
    /// Face and ModelScope as the primary), path kept.</summary>
    private static string Hosted(string url) =>
        url.StartsWith(DownloadSources.Mirror + "/") ? DownloadSources.Host(DownloadSources.MirrorVariable, DownloadSources.Mirror) + url[DownloadSources.Mirror.Length..]
        : new[] { DownloadSources.HuggingFace, "https://modelscope.cn" }.FirstOrDefault(h => url.StartsWith(h + "/")) is { } primary
            ? DownloadSources.Host(DownloadSources.HostVariable, primary) + url[primary.Length..] : url;

    public string ModelsDirectory => _modelsDir;

    /// <summary>A model already downloading is joined rather than started twice. Returns the Task
    /// so callers can await completion.</summary>
    /// <param name="model">The logical model.</param>
    /// <param name="gpuFormat">Whether to fetch the model's GPU format instead.</param>
    public async Task DownloadAsync(string model, bool gpuFormat = false)
    {
        // Unknown names throw before the local-only check. The slot key is spec.Name, so the plain
        // model and its GPU format download in separate slots.
        Spec spec = Find(gpuFormat ? model + GpuFormatSuffix : model)
                    ?? throw new ArgumentException(Bilingual.Pick("未知模型 " + model, "Unknown model " + model));

        // Local-only mode fetches nothing; models already on disk stay usable.
        if (!_allowNetwork()) throw new InvalidOperationException(
            "Local-only mode blocks model downloads. Existing models remain usable.");

        // A whole composite shares one slot.
        Task task;
        lock (_gate)
        {
            if (_active.TryGetValue(spec.Name, out var active))
            {
                task = active.Task;
            }
            else
            {
                var cts = new CancellationTokenSource();
                // CancellationToken.None makes Task.Run always start RunDownloadAsync, so its
                // finally always frees the slot. A task cancelled before it started would leave
                // its entry in _active, and every later call would join it.
                task = Task.Run(() => RunDownloadAsync(model, spec, cts), CancellationToken.None);
                _active[spec.Name] = (cts, task);
            }
        }

        // Every caller joined to the same task sees its exception or cancellation.
        await task;
    }

    private async Task RunDownloadAsync(string model, Spec spec, CancellationTokenSource cts)
    {
        // Fires on the worker thread. A handler that calls List waits on _gate until DownloadAsync
        // has stored the slot, so the model already reports Downloading.
        Changed?.Invoke();
        try
        {
            Directory.CreateDirectory(_modelsDir);
            bool mirrorFirst = _useMirror();
            _log($"downloading {spec.Name}, {(mirrorFirst ? "mirror" : "primary source")} first");

            // One progress figure over the whole composite, not per file. A file already on
            // disk counts only once its size and hash have checked out.
            long finished = 0;
            var pending = new List<ModelFile>(); // whatever still has bytes to fetch
            foreach (ModelFile file in spec.Files)
            {
                string target = FilePath(file);
                bool done = File.Exists(target) && new FileInfo(target).Length == file.Bytes;
                // Hashing runs only for a file of the right size, and a cached verification skips
                // it.
                if (done) done = await ValidateAsync(target, file, cts.Token);
                if (done) finished += file.Bytes;
                else pending.Add(file);
            }

            // What remains to fetch: each pending file minus any partial transfer already on disk.
            long remaining = pending.Sum(f => f.Bytes - PartLength(FilePath(f) + ".part", f.Bytes));

            // Free space is checked once for the whole composite.
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(_modelsDir))!);
            // Requires the bytes still to fetch plus a 64 MiB (67,108,864-byte) margin. When the
            // drive is not ready, free space is passed as null and HasRoom makes the decision.
            if (!DownloadResume.HasRoom(drive.IsReady ? drive.AvailableFreeSpace : null, remaining, ModelDownloader.DiskMargin))
                throw new DiskFullException("Not enough free disk space for this model.");

            foreach (ModelFile file in pending)
            {
                // Copied for each file because finished grows after this file. For example, with
                // 100 bytes already done and 40 received here, Progress reports 140 out of
                // spec.Bytes.
                long before = finished;
                // Each downloaded file is checked against its size and hash.
                var target = new DownloadTarget(FilePath(file), file.Bytes, file.Hash,
                    SourcesOf(file, mirrorFirst));
                await _downloader.DownloadAsync(target,
                    done => Progress?.Invoke(model, before + done, spec.Bytes), cts.Token,
                    verify: (path, ct) => ValidateAsync(path, file, ct));
                // Records size and write time so List and VerifyAsync treat the file as verified
                // without hashing it again.
                RememberVerified(target.Path);
                finished += file.Bytes;
            }

            // Integer division, so 77,691,713 bytes is logged as 74 MB.
            _log($"model {spec.Name} downloaded ({spec.Bytes / 1024 / 1024} MB)");
        }
        finally
        {
            // The slot is removed under _gate before the source is disposed, so Cancel, which also
            // takes _gate, never reaches a disposed source. Removal on failure or cancel lets the
            // next DownloadAsync start afresh.
            lock (_gate) _active.Remove(spec.Name);
            cts.Dispose();
            Changed?.Invoke();
        }
    }

    /// <summary>Bytes held by <paramref name="part"/> that a resume may keep — none of it when
    /// the file is larger than expected.</summary>
    private static long PartLength(string part, long expected)
    {
        long have = File.Exists(part) ? new FileInfo(part).Length : 0L;
        // A .part larger than the expected size counts as holding nothing, so no file's remaining
        // bytes can drop below zero.
        return have <= expected ? have : 0L;
    }

    /// <summary>Whether <paramref name="path"/> was already verified at this exact size and
    /// last-write time.</summary>
    private static bool IsVerified(string path)
    {
        var fi = new FileInfo(path);
        // Keyed by full path, case-insensitively. The cache lives in memory only, so after a
        // restart every file is unverified until it is hashed again.
        return fi.Exists && VerifiedFiles.TryGetValue(Path.GetFullPath(path), out var verified)
            && verified == (fi.Length, fi.LastWriteTimeUtc.Ticks);
    }

    private static void RememberVerified(string path)
    {
        var fi = new FileInfo(path);
        VerifiedFiles[Path.GetFullPath(path)] = (fi.Length, fi.LastWriteTimeUtc.Ticks);
    }

    private static async Task<bool> ValidateAsync(string path, ModelFile file, CancellationToken ct)
    {
        // A missing or wrong-size file returns false instead of throwing. Cancelling ct surfaces
        // from the hash as OperationCanceledException.
        if (!File.Exists(path) || new FileInfo(path).Length != file.Bytes) return false;
        // A cache hit skips hashing. The size was just checked, and IsVerified also requires the
        // same last-write time.
        if (IsVerified(path)) return true;
        await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 128 * 1024, useAsync: true);
        // ToHexString yields uppercase hex, so the comparison ignores case against the lowercase
        // catalogue hashes.
        string hash = Convert.ToHexString(await SHA256.HashDataAsync(input, ct));
        bool matches = hash.Equals(file.Hash, StringComparison.OrdinalIgnoreCase);
        if (matches) RememberVerified(path);
        return matches;
    }

    /// <summary>Verifies every file of a catalogued model at the supplied path, using the
    /// same exact-size and SHA-256 rule as downloaded files.</summary>
    public static async Task<bool> ValidateFileAsync(string path, string model, CancellationToken ct = default)
    {
        Spec? spec = Find(model);
        if (spec is null) return false;
        string directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        foreach (ModelFile file in spec.Files)
        {
            // A single-file model is validated at the path given; any other shape is looked
            // up by its RelativePath under the path's directory.
            string target = spec.Files.Length == 1
                ? path
                : Path.Combine(directory, file.RelativePath.Replace('/', Path.DirectorySeparatorChar));
            if (!await ValidateAsync(target, file, ct)) return false;
        }
        return true;
    }

    /// <summary>Hashes what is on disk — the <paramref name="model"/> and its GPU format —
    /// and keeps the result. A cached file is not rehashed.</summary>
    public async Task<bool> VerifyAsync(string model, CancellationToken ct = default)
    {
        // Whatever is physically on disk is hashed, whether the plain model, its GPU format or both.
        var stored = new[] { model, GpuFormatOf(model) }.Where(n => n != null && HasFiles(_modelsDir, n!))
            .Cast<string>().ToList();
        // With nothing on disk the plain model is still checked, so the result is false rather
        // than vacuously true.
        if (stored.Count == 0) stored.Add(model);
        bool ok = true;
        // &= does not short-circuit, so every stored format is hashed even after one fails. For a
        // Qwen3-ASR folder, PathOf gives models/qwen3-asr-0.6b. ValidateFileAsync then takes its
        // parent and appends each RelativePath, such as qwen3-asr-0.6b/encoder.int8.onnx.
        foreach (string name in stored) ok &= await ValidateFileAsync(PathOf(name), name, ct);
        Changed?.Invoke();
        return ok;
    }

    // MARK: - Cancel & delete

    public void Cancel(string model)
    {
        lock (_gate)
        {
            // Takes the logical name and stops both the plain and the GPU-format transfer.
            if (_active.TryGetValue(model, out var a)) a.Cts.Cancel();
            if (_active.TryGetValue(model + GpuFormatSuffix, out var gpu)) gpu.Cts.Cancel();
        }
    }

    public void Delete(string model)
    {
        lock (_gate)
        {
            if (_active.ContainsKey(model) || _active.ContainsKey(model + GpuFormatSuffix))
                throw new InvalidOperationException(Bilingual.Pick(
                    "下载中的模型不能删除，请先取消",
                    "A model that is downloading cannot be deleted; cancel the download first"));
        }
        Spec? spec = Find(model);
        if (spec == null) return;

        // Both formats are removed together. The GPU-format file shares the model's folder.
        foreach (ModelFile file in spec.Files.Concat(Find(model + GpuFormatSuffix)?.Files ?? System.Array.Empty<ModelFile>()))
        {
            string path = FilePath(file);
            // Absent files and missing .part leftovers are skipped, since File.Delete throws when
            // the containing folder itself is missing.
            if (File.Exists(path)) File.Delete(path);
            if (File.Exists(path + ".part")) File.Delete(path + ".part");
        }

        // Only a Qwen3-ASR model lives in a folder of its own; a Whisper model is a single
        // .bin and leaves no folder behind. Folders are removed only when empty.
        if (spec.Engine != WhisperEngine)
        {
            string root = PathOf(model);
            // The tokenizer folder is tried first, because the root cannot be empty while it still
            // holds that folder.
            foreach (string dir in new[] { Path.Combine(root, "tokenizer"), root })
                if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
        }
        Changed?.Invoke();
    }

    public string PathOf(string model) => PathIn(_modelsDir, model);

    private string FilePath(ModelFile file) => Path.Combine(
        _modelsDir, file.RelativePath.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>One row per logical model: downloading while a transfer for it or its GPU format
    /// is active, downloaded when either format is complete on disk, missing otherwise.</summary>
    public IReadOnlyList<ModelInfo> List()
    {
        // The lock keeps _active steady for the whole listing. Downloads starting or finishing
        // wait until the disk scan ends.
        lock (_gate)
        {
            return Known.Where(k => k.FormatOf == null).Select(k =>
            {
                var plain = Measure(k);
                Spec? gpu = Find(k.Name + GpuFormatSuffix);
                // default gives zero bytes and Complete false when the model has no GPU format.
                var gpuBytes = gpu is { } g ? Measure(g) : default;
                bool gpuDownloaded = gpu != null && gpuBytes.Complete;
                var state = _active.ContainsKey(k.Name) || (gpu != null && _active.ContainsKey(gpu.Name))
                    ? ModelState.Downloading
                    : plain.Complete || gpuDownloaded ? ModelState.Downloaded : ModelState.Missing;
                return new ModelInfo(
                    k.Name,
                    k.Bytes,
                    state,
                    plain.Bytes + gpuBytes.Bytes,
                    (plain.Complete || gpuDownloaded) && (!plain.Complete || plain.Verified) &&
                    (!gpuDownloaded || gpuBytes.Verified),
                    plain.Part + gpuBytes.Part,
                    gpu?.Bytes ?? 0L,
                    plain.Complete,
                    gpuDownloaded);
            }).ToList();
        }
    }

    /// <summary>A model's state on disk: bytes present, partial bytes, whether complete and
    /// whether every file is verified.</summary>
    private (long Bytes, long Part, bool Complete, bool Verified) Measure(Spec spec)
    {
        long total = 0, part = 0;
        bool complete = true;
        // Verified only when every file's hash has been checked.
        bool verified = true;
        foreach (ModelFile file in spec.Files)
        {
            string path = FilePath(file);
            long have = File.Exists(path) ? new FileInfo(path).Length : 0L;
            total += have;
            // A file larger than expected also counts as incomplete.
            if (have != file.Bytes) complete = false;
            if (!IsVerified(path)) verified = false;
            if (File.Exists(path + ".part")) part += new FileInfo(path + ".part").Length;
        }
        // An incomplete multi-file model counts its finished files as progress too.
        if (!complete && spec.Files.Length > 1) part += total;
        return (total, part, complete, verified);
    }

    // Every download and delete touches the active map; a single object lock guards it.
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by spec name, either plain or with the -gguf suffix.
    /// </summary>
    private readonly Dictionary<string, (CancellationTokenSource Cts, Task Task)> _active = new();

    /// <summary>Fired during a download with the logical model, the bytes downloaded so far and
    /// the total.</summary>
    public event Action<string, long, long>? Progress;

    /// <summary>Fired when the on-disk state of the manager changes (download start/finish/cancel,
    /// verify, delete). Hosts subscribe to refresh their model lists.</summary>
    public event Action? Changed;
}
