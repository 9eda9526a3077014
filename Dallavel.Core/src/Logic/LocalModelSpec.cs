using System.Collections.Generic;
using System.Linq;

namespace Dallavel.Core.Logic
{
    /// <summary>A speech-recognition model file that can be downloaded and run locally.</summary>
    public sealed record LocalModelSpec(
        string Id,
        string Title,
        string TitleEn,
        /// <summary>Label shown beside a transcript, e.g. ＂qwen3-asr＂.</summary>
        string TranscriptSource,
        /// <summary>Hugging Face repository name, e.g. ＂handy-computer/Qwen3-ASR-0.6B-gguf＂.</summary>
        string Repository,
        string FileName,
        long Bytes,
        string Sha256,
        /// <summary>Smallest installed memory on which this model is offered.</summary>
        int MinimumMemoryGB)
    {
        /// <summary>
        /// Offered only with at least 8 GB, as rounded by MemoryGB.
        /// </summary>
        public static readonly LocalModelSpec Qwen06 = new LocalModelSpec(
            "qwen3-asr-0.6b", "千问 0.6B", "Qwen 0.6B", "qwen3-asr",
            "handy-computer/Qwen3-ASR-0.6B-gguf", "Qwen3-ASR-0.6B-Q8_0.gguf", 850423456,
            "f081b2d5e23bd669d92cc331d722a8a0681943b8e6f34b48996fd5c319b5acd8", 8);

        public static readonly LocalModelSpec Qwen17 = new LocalModelSpec(
            "qwen3-asr-1.7b", "千问 1.7B", "Qwen 1.7B", "qwen3-asr",
            "handy-computer/Qwen3-ASR-1.7B-gguf", "Qwen3-ASR-1.7B-Q8_0.gguf", 2185030624,
            "9a0d81792dfea2d5f278b8a63deb3ea6e02139ce42c2301f32ea19c4f77526b7", 16);

        public static IReadOnlyList<LocalModelSpec> All { get; } = new[] { Qwen06, Qwen17 };

        public IReadOnlyList<System.Uri> DownloadUrls(bool mirrorFirst)
        {
            // One URL per host, in the order DownloadSources.Hosts gives for mirrorFirst.
            return DownloadSources.Hosts(mirrorFirst)
                .Select(host => new System.Uri($"{host}/{Repository}/resolve/main/{FileName}"))
                .ToArray();
        }
        public bool Fits(int memoryGB) => memoryGB >= MinimumMemoryGB;
        /// <summary>
        /// A missing file (null) is never complete. Any size but the exact one, larger or smaller,
        /// is also incomplete.
        /// </summary>
        public bool IsComplete(long? fileSize) => fileSize == Bytes;

        /// <summary>
        /// Ordinal, case-sensitive match. Returns null for an unknown id.
        /// </summary>
        public static LocalModelSpec Named(string id) => All.FirstOrDefault(spec => spec.Id == id);

        /// <summary>The model used for live captions: 千问 0.6B when it has been downloaded, otherwise the first downloaded model.</summary>
        public static LocalModelSpec ForLiveCaptions(IReadOnlyList<LocalModelSpec> downloaded)
        {
            // Record == compares member values, so an equal instance also matches. An empty list
            // gives null.
            return downloaded.FirstOrDefault(spec => spec == Qwen06) ?? downloaded.FirstOrDefault();
        }

        /// <summary>
        /// Math.Round defaults to rounding halves to even. For example, 7.6 GiB reports 8 and so
        /// fits Qwen06, and 8.5 reports 8.
        /// </summary>
        public static int MemoryGB(long physicalBytes) => (int)System.Math.Round(physicalBytes / 1_073_741_824.0);
    }
}
