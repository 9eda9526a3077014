namespace Dallavel.Core.Logic
{
    /// <summary>
    /// How a known service's name reads.
    ///
    /// A preset is stored as its Chinese name, and the English words come from here.
    /// </summary>
    public static class AiServiceLabelText
    {
        public static string Display(string label, bool english)
        {
            if (!english)
            {
                return label;
            }

            // Matches the stored Chinese strings exactly. If a preset's stored name changes, this
            // table must change with it, or the name shows untranslated.
            return label switch
            {
                "未启用" => "Disabled",
                "Ollama (本地)" => "Ollama (local)",
                "OpenRouter (聚合)" => "OpenRouter",
                "阿里云百炼 (Qwen)" => "Alibaba Qwen",
                "智谱 GLM" => "Zhipu GLM",
                "自定义" => "Custom",
                // What a person typed themselves, or a preset this build does not
                // know: shown as it is.
                _ => label,
            };
        }

        /// <summary>
        /// Reads the shared setting at each call, so a language switch applies to the next display.
        /// </summary>
        public static string Display(string label) => Display(label, Bilingual.English);
    }
}
